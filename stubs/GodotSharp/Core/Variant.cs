// Stand-in for Godot's engine API (stubs/GodotSharp): Variant, StringName, NodePath and Callable.
using System;
using System.Globalization;
using System.Linq;
using GArray = Godot.Collections.Array;
using GDictionary = Godot.Collections.Dictionary;
using SysType = System.Type;

namespace Godot;

/// <summary>A tagged value: ints are held as long, floats as double, everything else as itself.</summary>
public readonly partial struct Variant : IEquatable<Variant>
{
    public enum Type
    {
        /// <summary>
        /// This stub's From method has no case for Vector3I, Plane, Projection or Signal values and
        /// throws ArgumentException for them, whereas Godot's Variant can hold each of these types.
        /// </summary>
        Nil, Bool, Int, Float, String, Vector2, Vector2I, Rect2, Rect2I, Vector3, Vector3I, Transform2D,
        Vector4, Vector4I, Plane, Quaternion, Aabb, Basis, Transform3D, Projection, Color, StringName,
        NodePath, Rid, Object, Callable, Signal, Dictionary, Array, PackedByteArray, PackedInt32Array,
        PackedInt64Array, PackedFloat32Array, PackedFloat64Array, PackedStringArray, PackedVector2Array,
        PackedVector3Array, PackedColorArray, PackedVector4Array, Max,
    }

    private readonly object? _obj;

    public Type VariantType { get; }

    private Variant(Type type, object? obj)
    {
        VariantType = obj == null && type != Type.Object ? Type.Nil : type;
        _obj = obj;
    }

    /// <summary>The held value (long, double, bool, string, struct, array, GodotObject...).</summary>
    internal object? Obj => _obj;

    /// <summary>Wraps any value the engine knows (numbers normalised to long/double).</summary>
    internal static Variant From(object? value) => value switch
    {
        null => default,
        Variant v => v,
        bool b => new(Type.Bool, b),
        Enum e => new(Type.Int, Convert.ToInt64(e, CultureInfo.InvariantCulture)),
        int or long or uint or short or ushort or byte or sbyte or ulong => new(Type.Int, Convert.ToInt64(value, CultureInfo.InvariantCulture)),
        float or double => new(Type.Float, Convert.ToDouble(value, CultureInfo.InvariantCulture)),
        string => new(Type.String, value),
        StringName => new(Type.StringName, value),
        NodePath => new(Type.NodePath, value),
        Vector2 => new(Type.Vector2, value),
        Vector2I => new(Type.Vector2I, value),
        Vector3 => new(Type.Vector3, value),
        Rect2 => new(Type.Rect2, value),
        Rect2I => new(Type.Rect2I, value),
        Transform2D => new(Type.Transform2D, value),
        Quaternion => new(Type.Quaternion, value),
        Aabb => new(Type.Aabb, value),
        Basis => new(Type.Basis, value),
        Transform3D => new(Type.Transform3D, value),
        Color => new(Type.Color, value),
        Rid => new(Type.Rid, value),
        GodotObject => new(Type.Object, value),
        Callable => new(Type.Callable, value),
        GDictionary => new(Type.Dictionary, value),
        GArray => new(Type.Array, value),
        byte[] => new(Type.PackedByteArray, value),
        int[] => new(Type.PackedInt32Array, value),
        long[] => new(Type.PackedInt64Array, value),
        float[] => new(Type.PackedFloat32Array, value),
        double[] => new(Type.PackedFloat64Array, value),
        string[] => new(Type.PackedStringArray, value),
        Vector2[] => new(Type.PackedVector2Array, value),
        Vector3[] => new(Type.PackedVector3Array, value),
        Color[] => new(Type.PackedColorArray, value),
        _ => throw new ArgumentException($"Variant can't hold a {value.GetType().Name}"),
    };

    /// <summary>Converts the held value to a C# type (numbers, enums, strings, names, arrays; Nil gives the default).</summary>
    internal object? ConvertTo(SysType t)
    {
        if (t == typeof(Variant)) return this;
        var target = Nullable.GetUnderlyingType(t) ?? t;
        if (_obj == null) return t.IsValueType ? Activator.CreateInstance(t) : null;
        if (target.IsInstanceOfType(_obj)) return _obj;
        if (target.IsEnum) return Enum.ToObject(target, Convert.ToInt64(_obj, CultureInfo.InvariantCulture));
        if (target == typeof(string)) return AsString();
        if (target == typeof(StringName)) return new StringName(AsString());
        if (target == typeof(NodePath)) return new NodePath(AsString());
        // A double converted to an integer type goes through Convert, which rounds half to even
        // (3.7 gives 4, 2.5 gives 2), unlike Godot, which truncates toward zero (3.7 gives 3).
        if (_obj is IConvertible && target.IsPrimitive) return Convert.ChangeType(_obj, target, CultureInfo.InvariantCulture);
        if (target.IsArray && _obj is System.Array src)
        {
            var el = target.GetElementType()!;
            var dst = System.Array.CreateInstance(el, src.Length);
            for (int i = 0; i < src.Length; i++) dst.SetValue(From(src.GetValue(i)).ConvertTo(el), i);
            return dst;
        }
        if (target.IsArray && _obj is GArray ga)
        {
            var el = target.GetElementType()!;
            var dst = System.Array.CreateInstance(el, ga.Count);
            for (int i = 0; i < ga.Count; i++) dst.SetValue(ga[i].ConvertTo(el), i);
            return dst;
        }
        if (typeof(GArray).IsAssignableFrom(target) || target.IsGenericType && target.Name.StartsWith("Array`", StringComparison.Ordinal))
        {
            if (_obj is System.Array arr)
            {
                var ga2 = new GArray();
                foreach (var o in arr) ga2.Add(From(o));
                return target == typeof(GArray) ? ga2 : MakeTyped(target, ga2);
            }
            if (_obj is GArray g && target != typeof(GArray)) return MakeTyped(target, g);
        }
        throw new InvalidCastException($"Variant of type {VariantType} can't convert to {t.Name}");
    }

    private static object MakeTyped(SysType arrayOfT, GArray from) =>
        Activator.CreateInstance(arrayOfT, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public, null, new object[] { from }, null)!;

    internal T As<T>() => (T)ConvertTo(typeof(T))!;

    /// <summary>
    /// Any held value not matched above is true in this stub, including a zero Vector2 or an empty
    /// array, unlike Godot, which treats zero and empty values as false.
    /// </summary>
    public bool AsBool() => _obj switch
    {
        bool b => b,
        long l => l != 0,
        double d => d != 0,
        null => false,
        string s => s.Length > 0,
        _ => true,
    };

    /// <summary>
    /// A double is rounded here (3.7 gives 4), where Godot truncates it (3.7 gives 3). A string
    /// that is not a number throws FormatException in this stub, where Godot gives 0.
    /// </summary>
    internal int AsInt32() => _obj == null ? 0 : _obj is bool b ? (b ? 1 : 0) : Convert.ToInt32(_obj, CultureInfo.InvariantCulture);
    /// <summary>
    /// This has the same differences from Godot as AsInt32: a double is rounded instead of
    /// truncated, and a non-numeric string throws FormatException instead of giving 0.
    /// </summary>
    public long AsInt64() => _obj == null ? 0 : _obj is bool b ? (b ? 1 : 0) : Convert.ToInt64(_obj, CultureInfo.InvariantCulture);
    internal float AsSingle() => (float)AsDouble();
    public double AsDouble() => _obj switch
    {
        null => 0,
        bool b => b ? 1 : 0,
        string s => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0,
        _ => Convert.ToDouble(_obj, CultureInfo.InvariantCulture),
    };

    public string AsString() => _obj switch
    {
        null => "<null>",
        string s => s,
        bool b => b ? "true" : "false",
        double d => d == Math.Floor(d) && Math.Abs(d) < 1e15 ? d.ToString("0.0", CultureInfo.InvariantCulture) : d.ToString("R", CultureInfo.InvariantCulture),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => _obj.ToString() ?? "",
    };

    internal StringName AsStringName() => new(AsString());
    public GodotObject AsGodotObject() => (_obj as GodotObject)!;
    public Vector2 AsVector2() => As<Vector2>();
    public Vector3 AsVector3() => As<Vector3>();
    public Color AsColor() => As<Color>();
    public int[] AsInt32Array() => As<int[]>() ?? System.Array.Empty<int>();
    internal float[] AsFloat32Array() => As<float[]>() ?? System.Array.Empty<float>();
    public Vector2[] AsVector2Array() => As<Vector2[]>() ?? System.Array.Empty<Vector2>();
    public Vector3[] AsVector3Array() => As<Vector3[]>() ?? System.Array.Empty<Vector3>();
    public Color[] AsColorArray() => As<Color[]>() ?? System.Array.Empty<Color>();
    internal byte[] AsByteArray() => As<byte[]>() ?? System.Array.Empty<byte>();
    public string[] AsStringArray() => As<string[]>() ?? System.Array.Empty<string>();
    public GArray AsGodotArray() => As<GArray>() ?? new GArray();
    public GDictionary AsGodotDictionary() => (_obj as GDictionary) ?? new GDictionary();

    public static implicit operator Variant(bool from) => From(from);
    public static implicit operator Variant(int from) => From(from);
    public static implicit operator Variant(long from) => From(from);
    public static implicit operator Variant(uint from) => From(from);
    public static implicit operator Variant(ulong from) => From(from);
    public static implicit operator Variant(float from) => From(from);
    public static implicit operator Variant(double from) => From(from);
    public static implicit operator Variant(string from) => From(from);
    public static implicit operator Variant(StringName from) => From(from);
    public static implicit operator Variant(NodePath from) => From(from);
    public static implicit operator Variant(Vector2 from) => From(from);
    public static implicit operator Variant(Vector2I from) => From(from);
    public static implicit operator Variant(Vector3 from) => From(from);
    public static implicit operator Variant(Rect2 from) => From(from);
    public static implicit operator Variant(Transform2D from) => From(from);
    public static implicit operator Variant(Quaternion from) => From(from);
    public static implicit operator Variant(Aabb from) => From(from);
    public static implicit operator Variant(Basis from) => From(from);
    public static implicit operator Variant(Transform3D from) => From(from);
    public static implicit operator Variant(Color from) => From(from);
    public static implicit operator Variant(Rid from) => From(from);
    public static implicit operator Variant(GodotObject from) => From(from);
    public static implicit operator Variant(Callable from) => From(from);
    public static implicit operator Variant(GDictionary from) => From(from);
    public static implicit operator Variant(GArray from) => From(from);
    public static implicit operator Variant(byte[] from) => From(from);
    public static implicit operator Variant(int[] from) => From(from);
    public static implicit operator Variant(long[] from) => From(from);
    public static implicit operator Variant(float[] from) => From(from);
    public static implicit operator Variant(double[] from) => From(from);
    public static implicit operator Variant(string[] from) => From(from);
    public static implicit operator Variant(Vector2[] from) => From(from);
    public static implicit operator Variant(Vector3[] from) => From(from);
    public static implicit operator Variant(Color[] from) => From(from);

    public static explicit operator bool(Variant from) => from.AsBool();
    public static explicit operator int(Variant from) => from.AsInt32();
    public static explicit operator long(Variant from) => from.AsInt64();
    public static explicit operator float(Variant from) => from.AsSingle();
    public static explicit operator double(Variant from) => from.AsDouble();
    public static explicit operator string(Variant from) => from.AsString();
    public static explicit operator StringName(Variant from) => from.AsStringName();
    public static explicit operator Vector2(Variant from) => from.AsVector2();
    public static explicit operator Vector2I(Variant from) => from.As<Vector2I>();
    public static explicit operator Vector3(Variant from) => from.AsVector3();
    public static explicit operator Quaternion(Variant from) => from.As<Quaternion>();
    public static explicit operator Basis(Variant from) => from.As<Basis>();
    public static explicit operator Transform3D(Variant from) => from.As<Transform3D>();
    public static explicit operator Color(Variant from) => from.AsColor();
    public static explicit operator Rect2(Variant from) => from.As<Rect2>();
    public static explicit operator GodotObject(Variant from) => from.AsGodotObject();
    public static explicit operator GArray(Variant from) => from.AsGodotArray();
    public static explicit operator GDictionary(Variant from) => from.AsGodotDictionary();
    public static explicit operator byte[](Variant from) => from.AsByteArray();
    public static explicit operator int[](Variant from) => from.AsInt32Array();
    public static explicit operator float[](Variant from) => from.AsFloat32Array();
    public static explicit operator string[](Variant from) => from.AsStringArray();
    public static explicit operator Vector2[](Variant from) => from.AsVector2Array();
    public static explicit operator Vector3[](Variant from) => from.AsVector3Array();
    public static explicit operator Color[](Variant from) => from.AsColorArray();

    public bool Equals(Variant other) => VariantType == other.VariantType && Equals(_obj, other._obj)
        || _obj is StringName or string && other._obj is StringName or string && AsString() == other.AsString();
    public override bool Equals(object? obj) => obj is Variant v && Equals(v);
    public override int GetHashCode() => _obj is StringName s ? s.ToString().GetHashCode() : _obj?.GetHashCode() ?? 0;
    public override string ToString() => AsString();
}

/// <summary>An interned engine name; compares by its text.</summary>
public sealed class StringName : IEquatable<StringName>
{
    private readonly string _text;

    public StringName() => _text = "";
    public StringName(string from) => _text = from ?? "";

    public static implicit operator StringName(string from) => new(from);
    public static implicit operator string?(StringName? from) => from?._text;

    public bool Equals(StringName? other) => other is not null && other._text == _text;
    public override bool Equals(object? obj) => obj is StringName s && Equals(s) || obj is string t && t == _text;
    public override int GetHashCode() => _text.GetHashCode();
    public override string ToString() => _text;
}

/// <summary>A node path like "Child/Grandchild", "../Sibling" or "/root/GameState" (":property" sub-names allowed).</summary>
public sealed class NodePath : IEquatable<NodePath>
{
    private readonly string _path;

    public NodePath() => _path = "";
    public NodePath(string path) => _path = path ?? "";

    public static implicit operator NodePath(string from) => new(from);

    public bool IsEmpty => _path.Length == 0;
    public bool Equals(NodePath? other) => other is not null && other._path == _path;
    public override bool Equals(object? obj) => obj is NodePath p && Equals(p);
    public override int GetHashCode() => _path.GetHashCode();
    public override string ToString() => _path;
}

/// <summary>A method reference (a C# delegate here) that can be called now or deferred.</summary>
public readonly struct Callable
{
    /// <summary>The wrapped delegate.</summary>
    internal Delegate? Delegate { get; }

    private Callable(Delegate d) => Delegate = d;

    public static Callable From(Action action) => new(action);
    public static Callable From<T0>(Action<T0> action) => new(action);
    public static Callable From<TResult>(Func<TResult> func) => new(func);

    /// <summary>Calls the delegate, converting the arguments to its parameter types (missing ones defaulted).</summary>
    internal Variant InternalCall(params Variant[] args)
    {
        if (Delegate == null) return default;
        if (Delegate.Target is GodotObject { IsFreed: true }) return default;
        var ps = Delegate.Method.GetParameters();
        var values = new object?[ps.Length];
        for (int i = 0; i < ps.Length; i++)
            values[i] = i < args.Length ? args[i].ConvertTo(ps[i].ParameterType) : GodotObject.DefaultOf(ps[i]);
        object? result;
        try { result = Delegate.DynamicInvoke(values); }
        catch (System.Reflection.TargetInvocationException e) when (e.InnerException != null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            throw;
        }
        return Delegate.Method.ReturnType == typeof(void) ? default : Variant.From(result);
    }

    public void CallDeferred(params Variant[] args)
    {
        var self = this;
        EngineLoop.Defer(() => self.InternalCall(args));
    }
}

/// <summary>Plain-object access to Variants and Callables for the engine's own parts (tweens).</summary>
internal static class VariantBridge
{
    /// <summary>The held value (ints as long, floats as double).</summary>
    internal static object Value(Variant v) => v.Obj!;

    internal static object To(Variant v, System.Type type) => v.ConvertTo(type)!;

    /// <summary>Calls the callable with one argument, or none when arg is null.</summary>
    internal static void Call(Callable callable, object? arg)
    {
        if (arg == null) callable.InternalCall();
        else callable.InternalCall(Variant.From(arg));
    }
}

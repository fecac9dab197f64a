// Stand-in for Godot's engine API (stubs/GodotSharp): Tweener and the property, method, callback and interval tweeners.
using System;
using System.Reflection;

namespace Godot;

public abstract class Tweener : RefCounted
{
    private bool _started, _finished;
    private double _elapsed;

    internal Tweener(double duration) => Duration = Math.Max(0, duration);

    internal double Duration { get; }
    internal Tween.TransitionType Trans { get; set; } = Tween.TransitionType.Linear;
    internal Tween.EaseType EaseMode { get; set; } = Tween.EaseType.InOut;

    /// <summary>Runs delta seconds; the time left over once done (>= 0), or -1 while still running.</summary>
    internal double Advance(double delta)
    {
        if (!_started)
        {
            _started = true;
            Start();
        }
        _elapsed += delta;
        if (_finished) return Math.Max(0, _elapsed - Duration); // done before its parallel partners: keep still
        bool done = _elapsed >= Duration - 1e-6; // float durations (1.2f) shouldn't cost an extra frame
        double t = Duration <= 0 || done ? 1 : _elapsed / Duration;
        _finished = done;
        Apply(Tween.Ease(t, Trans, EaseMode));
        return done ? Math.Max(0, _elapsed - Duration) : -1;
    }

    /// <summary>Called when the tweener's step begins (start values are read here).</summary>
    internal virtual void Start() { }

    /// <summary>Applies eased progress (0..1, may overshoot for Back/Elastic).</summary>
    internal abstract void Apply(double k);

    /// <summary>Linear interpolation of the value kinds tweens move: numbers, Vector2/3, Color.</summary>
    internal static object Lerp(object a, object b, double k)
    {
        if (k == 1) return b; // the end value exactly, not a rounding away from it
        float f = (float)k;
        // Only float, double, int, Vector2, Vector3 and Color values are interpolated. Any other
        // type, such as Rect2 or Quaternion, keeps its start value until k reaches 1 and then
        // jumps to the end, whereas Godot's Tween interpolates those types smoothly.
        return a switch
        {
            float x => (float)(x + (Convert.ToSingle(b) - x) * k),
            double x => x + (Convert.ToDouble(b) - x) * k,
            int x => (int)Math.Round(x + (Convert.ToDouble(b) - x) * k),
            Vector2 x => x + ((Vector2)b - x) * f,
            Vector3 x => x + ((Vector3)b - x) * f,
            Color x when b is Color y => new Color(x.R + (y.R - x.R) * f, x.G + (y.G - x.G) * f, x.B + (y.B - x.B) * f, x.A + (y.A - x.A) * f),
            _ => k >= 1 ? b : a,
        };
    }
}

public class PropertyTweener : Tweener
{
    private readonly GodotObject _target;
    private readonly string _path;
    private readonly Variant _final;
    private PropertyPath? _property;
    private object? _from, _to;

    internal PropertyTweener(GodotObject target, string path, Variant finalVal, double duration) : base(duration)
    {
        _target = target;
        _path = path;
        _final = finalVal;
    }

    /// <summary>
    /// This tweener offers only SetEase and SetTrans, whereas Godot's PropertyTweener also has
    /// From, FromCurrent, AsRelative and SetDelay. So here a tween starts from the value read in
    /// Start and moves to the absolute final value.
    /// </summary>
    public PropertyTweener SetEase(Tween.EaseType ease)
    {
        EaseMode = ease;
        return this;
    }

    public PropertyTweener SetTrans(Tween.TransitionType trans)
    {
        Trans = trans;
        return this;
    }

    internal override void Start()
    {
        if (!GodotObject.IsInstanceValid(_target)) return;
        _property = PropertyPath.Resolve(_target, _path);
        _from = _property.Get(_target);
        _to = VariantBridge.To(_final, _from.GetType());
    }

    internal override void Apply(double k)
    {
        if (_property == null || _from == null || _to == null || !GodotObject.IsInstanceValid(_target)) return;
        _property.Set(_target, Lerp(_from, _to, k));
    }
}

public class MethodTweener : Tweener
{
    private readonly Callable _method;
    private readonly object _from, _to;

    internal MethodTweener(Callable method, Variant from, Variant to, double duration) : base(duration)
    {
        _method = method;
        _from = VariantBridge.Value(from);
        _to = VariantBridge.To(to, _from.GetType());
    }

    public MethodTweener SetEase(Tween.EaseType ease)
    {
        EaseMode = ease;
        return this;
    }

    public MethodTweener SetTrans(Tween.TransitionType trans)
    {
        Trans = trans;
        return this;
    }

    internal override void Apply(double k) => VariantBridge.Call(_method, Lerp(_from, _to, k));
}

public class CallbackTweener : Tweener
{
    private readonly Callable _callback;

    /// <summary>
    /// With a fixed zero duration and no SetDelay, the callback runs on the first Advance of its
    /// step, whereas Godot's CallbackTweener can be postponed with SetDelay.
    /// </summary>
    internal CallbackTweener(Callable callback) : base(0) => _callback = callback;

    internal override void Apply(double k) => VariantBridge.Call(_callback, null);
}

public class IntervalTweener : Tweener
{
    internal IntervalTweener(double time) : base(time) { }

    internal override void Apply(double k) { }
}

/// <summary>A resolved Godot property path: a C# property (or field) by its exact or
/// PascalCase'd name, plus an optional ":x"/":a"-style component of a struct value.</summary>
internal sealed class PropertyPath
{
    private readonly MemberInfo _member;
    private readonly MemberInfo? _component;

    private PropertyPath(MemberInfo member, MemberInfo? component)
    {
        _member = member;
        _component = component;
    }

    internal static PropertyPath Resolve(GodotObject target, string path)
    {
        var parts = path.Split(':');
        var member = FindMember(target.GetType(), parts[0])
            ?? throw new MissingMemberException(target.GetType().Name, parts[0]);
        MemberInfo? component = null;
        if (parts.Length > 1)
            component = FindMember(TypeOf(member), parts[1])
                ?? throw new MissingMemberException(TypeOf(member).Name, parts[1]);
        return new PropertyPath(member, component);
    }

    internal object Get(object target)
    {
        var value = GetMember(_member, target)!;
        return _component == null ? value : GetMember(_component, value)!;
    }

    internal void Set(object target, object value)
    {
        if (_component == null)
        {
            SetMember(_member, target, value);
            return;
        }
        var whole = GetMember(_member, target)!; // a boxed copy of the struct: set the component, write it back
        SetMember(_component, whole, value);
        SetMember(_member, target, whole);
    }

    private static MemberInfo? FindMember(Type type, string name)
    {
        const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;
        foreach (var candidate in new[] { name, GodotObject.ToPascal(name) })
            for (var t = type; t != null; t = t.BaseType)
            {
                if (t.GetProperty(candidate, flags) is { } p && p.GetIndexParameters().Length == 0) return p;
                if (t.GetField(candidate, flags) is { } f) return f;
            }
        return null;
    }

    private static Type TypeOf(MemberInfo m) => m is PropertyInfo p ? p.PropertyType : ((FieldInfo)m).FieldType;

    private static object? GetMember(MemberInfo m, object target) =>
        m is PropertyInfo p ? p.GetValue(target) : ((FieldInfo)m).GetValue(target);

    private static void SetMember(MemberInfo m, object target, object value)
    {
        var type = TypeOf(m);
        if (value.GetType() != type && value is IConvertible) value = Convert.ChangeType(value, type);
        if (m is PropertyInfo p) p.SetValue(target, value);
        else ((FieldInfo)m).SetValue(target, value);
    }
}

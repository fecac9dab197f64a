// Stand-in for Godot's engine API (stubs/GodotSharp): GodotObject (lifetime, signals as awaiters, deferred calls) and SignalAwaiter.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

namespace Godot;

public class GodotObject : IDisposable
{
    private static ulong _lastId;
    private Dictionary<string, List<SignalAwaiter>>? _awaiters;
    private ulong _id = System.Threading.Interlocked.Increment(ref _lastId);

    /// <summary>Set once the object has been freed (Free or the QueueFree flush).</summary>
    internal bool IsFreed { get; private set; }

    public static bool IsInstanceValid(GodotObject? instance) => instance != null && !instance.IsFreed;

    public void Free()
    {
        if (IsFreed) return;
        if (this is RefCounted) { GD.PushError($"Can't free a RefCounted object ({GetClass()})."); return; }
        InternalFree();
    }

    /// <summary>Frees this object; Node overrides it to take its subtree out of the tree first.</summary>
    internal virtual void InternalFree() => MarkFreed();

    internal void MarkFreed()
    {
        IsFreed = true;
        _awaiters = null;
    }

    public void Dispose() { }

    public override string ToString() => $"<{GetClass()}#{_id}>";

    /// <summary>Godot's class name: the nearest engine class (a script class reports its native base).</summary>
    public string GetClass()
    {
        var t = GetType();
        while (t.Assembly != typeof(GodotObject).Assembly) t = t.BaseType!;
        return t.Name;
    }

    public SignalAwaiter ToSignal(GodotObject source, StringName signal)
    {
        var awaiter = new SignalAwaiter();
        if (source.IsFreed) return awaiter;
        source._awaiters ??= new();
        var key = signal.ToString();
        if (!source._awaiters.TryGetValue(key, out var list)) source._awaiters[key] = list = new();
        list.Add(awaiter);
        return awaiter;
    }

    /// <summary>Completes every ToSignal awaiter of this object for that signal.</summary>
    protected internal void EmitSignalInternal(StringName signal)
    {
        if (_awaiters == null || !_awaiters.Remove(signal.ToString(), out var list)) return;
        foreach (var a in list) a.Complete();
    }

    internal void ClearAwaiters() => _awaiters = null;

    public Variant CallDeferred(StringName method, params Variant[] args)
    {
        var name = method.ToString();
        EngineLoop.Defer(() =>
        {
            if (!IsFreed) InternalCall(name, args);
        });
        return default;
    }

    /// <summary>Calls a method by its Godot (snake_case) or C# name, converting the Variant arguments.</summary>
    internal object? InternalCall(string name, Variant[] args)
    {
        var pascal = ToPascal(name);
        foreach (var m in GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
        {
            if (m.Name != pascal && m.Name != name) continue;
            var ps = m.GetParameters();
            if (ps.Length < args.Length || m.IsGenericMethodDefinition) continue;
            bool fits = true;
            for (int i = args.Length; i < ps.Length; i++) fits &= ps[i].HasDefaultValue;
            if (!fits) continue;
            var values = new object?[ps.Length];
            for (int i = 0; i < ps.Length; i++)
                values[i] = i < args.Length ? args[i].ConvertTo(ps[i].ParameterType) : DefaultOf(ps[i]);
            return m.Invoke(this, values);
        }
        throw new MissingMethodException(GetType().Name, pascal);
    }

    internal static object? DefaultOf(ParameterInfo p)
    {
        var v = p.DefaultValue;
        var t = p.ParameterType;
        if (v == null || v == DBNull.Value) return t.IsValueType ? Activator.CreateInstance(t) : null;
        if (t.IsEnum) return Enum.ToObject(t, v);
        return v;
    }

    /// <summary>"add_child" -> "AddChild"; names without '_' keep their letters, first upper-cased.</summary>
    internal static string ToPascal(string snake)
    {
        var sb = new StringBuilder(snake.Length);
        bool up = true;
        foreach (var c in snake)
        {
            if (c == '_') { up = true; continue; }
            sb.Append(up ? char.ToUpper(c, CultureInfo.InvariantCulture) : c);
            up = false;
        }
        return sb.ToString();
    }

    /// <summary>A shallow copy whose engine-side state (awaiters, freed flag) starts fresh.</summary>
    internal GodotObject CloneObject()
    {
        var copy = (GodotObject)MemberwiseClone();
        copy._awaiters = null;
        copy.IsFreed = false;
        copy._id = System.Threading.Interlocked.Increment(ref _lastId);
        return copy;
    }
}

/// <summary>What ToSignal returns: awaitable once; the continuation runs when the signal is emitted.</summary>
public sealed class SignalAwaiter : INotifyCompletion
{
    private bool _done;
    private Action? _continuation;

    public SignalAwaiter GetAwaiter() => this;
    public bool IsCompleted => _done;
    public Variant[] GetResult() => System.Array.Empty<Variant>();

    public void OnCompleted(Action continuation)
    {
        if (_done) EngineLoop.Post(continuation);
        else _continuation += continuation;
    }

    internal void Complete()
    {
        if (_done) return;
        _done = true;
        var c = _continuation;
        _continuation = null;
        if (c != null) EngineLoop.Guard(c);
    }
}

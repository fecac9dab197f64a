// Stand-in for Godot's engine API (stubs/GodotSharp): Tween (sequenced/parallel steps, easing, Finished).
using System;
using System.Collections.Generic;

namespace Godot;

public class Tween : RefCounted
{
    public enum TransitionType { Linear = 0, Sine = 1, Quad = 4, Elastic = 6, Back = 10 }
    public enum EaseType { In = 0, Out = 1, InOut = 2 }

    public class SignalName
    {
        public static readonly StringName Finished = "finished";
    }

    /// <summary>Raised once, when every step has run to its end (not on Kill or a freed bound node).</summary>
    public event Action? Finished;

    private readonly Node? _bound;
    private readonly List<List<Tweener>> _steps = new();
    private bool _parallelNext;
    private int _current;
    private bool _done;

    internal Tween(Node? boundNode) => _bound = boundNode;

    public PropertyTweener TweenProperty(GodotObject @object, NodePath property, Variant finalVal, double duration) =>
        Append(new PropertyTweener(@object, property.ToString(), finalVal, duration));

    public MethodTweener TweenMethod(Callable method, Variant from, Variant to, double duration) =>
        Append(new MethodTweener(method, from, to, duration));

    public CallbackTweener TweenCallback(Callable callback) => Append(new CallbackTweener(callback));

    public IntervalTweener TweenInterval(double time) => Append(new IntervalTweener(time));

    /// <summary>The next tweener added runs alongside the previous one instead of after it.</summary>
    public Tween Parallel()
    {
        _parallelNext = true;
        return this;
    }

    public void Kill() => _done = true;

    private T Append<T>(T tweener) where T : Tweener
    {
        if (_parallelNext && _steps.Count > 0) _steps[^1].Add(tweener);
        else _steps.Add(new List<Tweener> { tweener });
        _parallelNext = false;
        return tweener;
    }

    /// <summary>Advances by delta; false once finished, killed, or its bound node is gone
    /// (then SceneTree drops it). Time left over by a step carries into the next one.</summary>
    internal bool Step(double delta)
    {
        if (_done) return false;
        if (_bound != null && !IsInstanceValid(_bound))
        {
            _done = true;
            return false;
        }
        if (_bound != null && !_bound.CanProcess()) return true;
        if (_steps.Count == 0) return !(_done = true); // as Godot: a tween without tweeners just ends
        double left = delta;
        while (_current < _steps.Count)
        {
            var step = _steps[_current];
            double stepLeft = double.MaxValue;
            bool stepDone = true;
            foreach (var t in step)
            {
                double rest;
                try { rest = t.Advance(left); }
                catch (Exception e)
                {
                    EngineLoop.PrintException(e); // as Godot: report it, the tween goes on
                    rest = 0;
                }
                if (_done) return false;
                if (rest < 0) stepDone = false;
                else stepLeft = Math.Min(stepLeft, rest);
            }
            if (!stepDone) return true;
            left = stepLeft;
            _current++;
        }
        _done = true;
        if (Finished is { } handlers) EngineLoop.Guard(handlers);
        EmitSignalInternal(SignalName.Finished);
        return false;
    }

    /// <summary>0..1 progress mapped through a transition and an ease (the usual easing curves).</summary>
    internal static double Ease(double t, TransitionType trans, EaseType ease) => ease switch
    {
        EaseType.In => EaseIn(t, trans),
        EaseType.Out => 1 - EaseIn(1 - t, trans),
        _ => t < 0.5 ? EaseIn(2 * t, trans) / 2 : 1 - EaseIn(2 - 2 * t, trans) / 2,
    };

    private static double EaseIn(double t, TransitionType trans)
    {
        switch (trans)
        {
            case TransitionType.Sine: return 1 - Math.Cos(t * Math.PI / 2);
            case TransitionType.Quad: return t * t;
            case TransitionType.Back:
                const double s = 1.70158;
                return t * t * ((s + 1) * t - s);
            case TransitionType.Elastic:
                if (t <= 0) return 0;
                if (t >= 1) return 1;
                return -Math.Pow(2, 10 * t - 10) * Math.Sin((t * 10 - 10.75) * (2 * Math.PI / 3));
            default: return t;
        }
    }
}

// Stand-in for Godot's engine API (stubs/GodotSharp): Input, the per-action pressed/just-pressed state.
using System;
using System.Collections.Generic;

namespace Godot;

public static class Input
{
    private sealed class State
    {
        public bool Pressed;
        public float Strength;
        public long PressedFrame = -1;
        public bool PressedAfterPhysics;
    }

    private static readonly Dictionary<string, State> States = new();
    private static long _frame;

    /// <summary>Set by the main loop while physics passes run. A press made during a frame's
    /// process pass (after its physics) then still counts as just pressed in the next frame's
    /// physics pass, so _PhysicsProcess readers see it once too.</summary>
    internal static bool InPhysicsFrame
    {
        get => _inPhysics;
        set
        {
            _inPhysics = value;
            _physicsRan |= value;
        }
    }

    private static bool _inPhysics, _physicsRan;

    public static bool IsActionPressed(StringName action, bool exactMatch = false) =>
        States.TryGetValue(action.ToString(), out var s) && s.Pressed;

    /// <summary>True in the frame the press happened (until the next InternalEndFrame).</summary>
    public static bool IsActionJustPressed(StringName action, bool exactMatch = false) =>
        States.TryGetValue(action.ToString(), out var s)
        && (s.PressedFrame == _frame || (_inPhysics && s.PressedAfterPhysics && s.PressedFrame == _frame - 1));

    public static float GetAxis(StringName negativeAction, StringName positiveAction) =>
        Strength(positiveAction.ToString()) - Strength(negativeAction.ToString());

    /// <summary>The four actions as a vector of length at most 1, with a circular deadzone
    /// (the actions' average deadzone unless one is given) and the rest rescaled to 0..1.</summary>
    public static Vector2 GetVector(StringName negativeX, StringName positiveX, StringName negativeY, StringName positiveY, float deadzone = -1)
    {
        string nx = negativeX.ToString(), px = positiveX.ToString(), ny = negativeY.ToString(), py = positiveY.ToString();
        if (deadzone < 0f)
            deadzone = (InputMap.DeadzoneOf(nx) + InputMap.DeadzoneOf(px) + InputMap.DeadzoneOf(ny) + InputMap.DeadzoneOf(py)) / 4f;
        float x = Strength(px) - Strength(nx), y = Strength(py) - Strength(ny);
        float length = MathF.Sqrt(x * x + y * y);
        if (length <= deadzone || length == 0f) return new Vector2(0f, 0f);
        float scaled = deadzone >= 1f ? 1f : Math.Clamp((length - deadzone) / (1f - deadzone), 0f, 1f);
        return new Vector2(x / length * scaled, y / length * scaled);
    }

    public static void ActionPress(StringName action, float strength = 1)
    {
        var s = Get(action.ToString());
        if (!s.Pressed)
        {
            s.PressedFrame = _frame;
            s.PressedAfterPhysics = _physicsRan && !_inPhysics;
        }
        s.Pressed = true;
        s.Strength = strength;
    }

    public static void ActionRelease(StringName action)
    {
        var s = Get(action.ToString());
        s.Pressed = false;
        s.Strength = 0f;
    }

    /// <summary>Core calls this at the end of every process frame: just-pressed states last one frame.</summary>
    internal static void InternalEndFrame()
    {
        _frame++;
        _physicsRan = false;
    }

    /// <summary>Updates the action states an event drives (the host's InputEventAction, or a
    /// key/button/axis event through InputMap's bindings).</summary>
    internal static void ParseInputEvent(InputEvent e)
    {
        if (e is InputEventAction a)
        {
            if (a.Pressed) ActionPress(a.Action, a.Strength);
            else ActionRelease(a.Action);
            return;
        }
        foreach (var action in InputMap.ActionNames)
        {
            if (!InputMap.EventMatches(action, e, out float strength)) continue;
            if (e.IsPressedInternal && strength > 0f && strength >= InputMap.DeadzoneOf(action)) ActionPress(action, strength);
            else ActionRelease(action);
        }
    }

    private static float Strength(string action) =>
        States.TryGetValue(action, out var s) && s.Pressed ? s.Strength : 0f;

    private static State Get(string action)
    {
        if (!States.TryGetValue(action, out var s)) States[action] = s = new State();
        return s;
    }
}

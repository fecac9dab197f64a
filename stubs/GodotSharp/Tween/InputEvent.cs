// Stand-in for Godot's engine API (stubs/GodotSharp): InputEvent and the event kinds src/ builds or reads.
using System;

namespace Godot;

public class InputEvent : Resource
{
    /// <summary>True when this event holds its button/key down (motion events: always; strength decides).</summary>
    internal virtual bool IsPressedInternal => false;

    /// <summary>Whether <paramref name="bound"/> (an event registered in InputMap) is the same
    /// control as this event; <paramref name="strength"/> is how far this event drives it.</summary>
    internal virtual bool MatchesBinding(InputEvent bound, out float strength)
    {
        strength = 0f;
        return false;
    }

    public bool IsActionPressed(StringName action, bool allowEcho = false, bool exactMatch = false) =>
        IsPressedInternal && InputMap.EventMatches(action.ToString(), this, out float strength)
        && strength > 0f && strength >= InputMap.DeadzoneOf(action.ToString());
}

/// <summary>A press or release of a named action; what the host sends for `press`/`release` lines.</summary>
internal sealed class InputEventAction : InputEvent
{
    public StringName Action { get; }
    public bool Pressed { get; }
    public float Strength { get; }

    public InputEventAction(StringName action, bool pressed, float strength = 1f)
    {
        Action = action;
        Pressed = pressed;
        Strength = pressed ? strength : 0f;
    }

    internal override bool IsPressedInternal => Pressed;
}

public class InputEventKey : InputEvent
{
    public InputEventKey() { }

    public Key PhysicalKeycode { get; set; }
    internal bool Pressed { get; set; }
    internal override bool IsPressedInternal => Pressed;

    internal override bool MatchesBinding(InputEvent bound, out float strength)
    {
        strength = Pressed ? 1f : 0f;
        return bound is InputEventKey k && k.PhysicalKeycode == PhysicalKeycode;
    }
}

public class InputEventJoypadButton : InputEvent
{
    public InputEventJoypadButton() { }

    public JoyButton ButtonIndex { get; set; }
    internal bool Pressed { get; set; }
    internal override bool IsPressedInternal => Pressed;

    internal override bool MatchesBinding(InputEvent bound, out float strength)
    {
        strength = Pressed ? 1f : 0f;
        return bound is InputEventJoypadButton b && b.ButtonIndex == ButtonIndex;
    }
}

public class InputEventJoypadMotion : InputEvent
{
    public InputEventJoypadMotion() { }

    public JoyAxis Axis { get; set; }
    public float AxisValue { get; set; }
    internal override bool IsPressedInternal => true;

    /// <summary>Matches a binding on the same axis; only the binding's side of the axis drives it.</summary>
    internal override bool MatchesBinding(InputEvent bound, out float strength)
    {
        strength = 0f;
        if (bound is not InputEventJoypadMotion m || m.Axis != Axis) return false;
        if (Math.Sign(m.AxisValue) == Math.Sign(AxisValue)) strength = Math.Min(1f, Math.Abs(AxisValue));
        return true;
    }
}

public class InputEventMouseButton : InputEvent
{
    public bool Pressed { get; set; }
    public MouseButton ButtonIndex { get; set; }
    internal override bool IsPressedInternal => Pressed;

    internal override bool MatchesBinding(InputEvent bound, out float strength)
    {
        strength = Pressed ? 1f : 0f;
        return bound is InputEventMouseButton b && b.ButtonIndex == ButtonIndex;
    }
}

public class InputEventMouseMotion : InputEvent
{
    public Vector2 Relative { get; set; }
}

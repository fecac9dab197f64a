// Stand-in for Godot's engine API (stubs/GodotSharp): InputMap, the registry of actions and their bound events.
using System.Collections.Generic;

namespace Godot;

public static class InputMap
{
    private sealed class Entry
    {
        public float Deadzone;
        public readonly List<InputEvent> Events = new();
    }

    private static readonly Dictionary<string, Entry> Actions = new();

    public static bool HasAction(StringName action) => Actions.ContainsKey(action.ToString());

    /// <summary>Adds an action with no events; an existing action is left as it is.</summary>
    public static void AddAction(StringName action, float deadzone = 0.2f)
    {
        Actions.TryAdd(action.ToString(), new Entry { Deadzone = deadzone });
    }

    public static void ActionAddEvent(StringName action, InputEvent @event)
    {
        if (Actions.TryGetValue(action.ToString(), out var entry) && !entry.Events.Contains(@event))
            entry.Events.Add(@event);
    }

    /// <summary>The action's deadzone (0.5, Godot's default, for an unknown action).</summary>
    internal static float DeadzoneOf(string action) =>
        Actions.TryGetValue(action, out var entry) ? entry.Deadzone : 0.5f;

    internal static IEnumerable<string> ActionNames => Actions.Keys;

    /// <summary>Whether the event drives the action, and how strongly (0..1).</summary>
    internal static bool EventMatches(string action, InputEvent e, out float strength)
    {
        strength = 0f;
        if (e is InputEventAction a)
        {
            if (a.Action.ToString() != action) return false;
            strength = a.Strength;
            return true;
        }
        if (!Actions.TryGetValue(action, out var entry)) return false;
        foreach (var bound in entry.Events)
            if (e.MatchesBinding(bound, out strength)) return true;
        return false;
    }
}

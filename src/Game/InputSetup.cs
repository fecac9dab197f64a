/*
 * Defines the game's input actions in Godot's InputMap from code. Register maps each action to a
 * physical key, an optional second key, and an optional gamepad button or stick axis. An action
 * that already exists is left untouched, so calling Register again changes nothing.
 */
namespace RaltaFen.Game;

using Godot;

/// <summary>project.godot に依存せずコードで入力アクションを登録する。</summary>
public static class InputSetup {
    public static void Register() {
        Add("move_left", Key.A, Key.Left, joyAxis: JoyAxis.LeftX, axisSign: -1);
        Add("move_right", Key.D, Key.Right, joyAxis: JoyAxis.LeftX, axisSign: 1);
        Add("move_up", Key.W, Key.Up, joyAxis: JoyAxis.LeftY, axisSign: -1);
        Add("move_down", Key.S, Key.Down, joyAxis: JoyAxis.LeftY, axisSign: 1);
        Add("bounce", Key.Space, null, JoyButton.A);
        Add("interact", Key.E, Key.Enter, JoyButton.X);
        Add("sniff", Key.Q, null, JoyButton.Y);
        Add("retry", Key.R, null, JoyButton.Back);
        // Only F3 is bound here; there is no gamepad binding.
        Add("debug_ai", Key.F3, null, null);
        Add("skip", Key.Escape, null, JoyButton.Start);
        Add("cam_rotate_left", Key.Z, null, joyAxis: JoyAxis.RightX, axisSign: -1);
        Add("cam_rotate_right", Key.C, null, joyAxis: JoyAxis.RightX, axisSign: 1);
        Add("cam_pitch_up", Key.T, null, joyAxis: JoyAxis.RightY, axisSign: -1);
        Add("cam_pitch_down", Key.G, null, joyAxis: JoyAxis.RightY, axisSign: 1);
        Add("cam_reset", Key.X, null, JoyButton.RightStick);
    }

    /// <summary>
    /// Actions are created with a 0.3 deadzone. Physical keycodes bind keys by position rather than
    /// by the layout's letters. axisSign goes straight into AxisValue to pick the stick direction;
    /// every axis call passes -1 or 1, and the default of 0 is never paired with an axis.
    /// </summary>
    private static void Add(string action, Key key, Key? alt, JoyButton? button = null,
        JoyAxis? joyAxis = null, int axisSign = 0) {
        // An action that already exists, such as one from a project file or an earlier call, keeps
        // its own bindings and gets none of these.
        if (InputMap.HasAction(action)) return;
        InputMap.AddAction(action, 0.3f);
        InputMap.ActionAddEvent(action, new InputEventKey { PhysicalKeycode = key });
        if (alt is Key k) InputMap.ActionAddEvent(action, new InputEventKey { PhysicalKeycode = k });
        if (button is JoyButton b) InputMap.ActionAddEvent(action, new InputEventJoypadButton { ButtonIndex = b });
        if (joyAxis is JoyAxis a) InputMap.ActionAddEvent(action, new InputEventJoypadMotion { Axis = a, AxisValue = axisSign });
    }
}

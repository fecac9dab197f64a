// Stand-in for Godot's engine API (stubs/GodotSharp): the Key, JoyButton, JoyAxis and MouseButton enums.
namespace Godot;

/// <summary>
/// Only the keys listed are declared; Godot's Key enum has many more.
/// </summary>
public enum Key : long
{
    None = 0,
    Escape = 4194305,
    Enter = 4194309,
    Left = 4194319,
    Up = 4194320,
    Right = 4194321,
    Down = 4194322,
    F3 = 4194334,
    Space = 32,
    A = 65,
    C = 67,
    D = 68,
    E = 69,
    G = 71,
    Q = 81,
    R = 82,
    S = 83,
    T = 84,
    W = 87,
    X = 88,
    Z = 90,
}

public enum JoyButton : long
{
    Invalid = -1,
    A = 0,
    X = 2,
    Y = 3,
    Back = 4,
    Start = 6,
    RightStick = 8,
}

public enum JoyAxis : long
{
    Invalid = -1,
    LeftX = 0,
    LeftY = 1,
    RightX = 2,
    RightY = 3,
}

public enum MouseButton : long
{
    None = 0,
    Left = 1,
    Right = 2,
}

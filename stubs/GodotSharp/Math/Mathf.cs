// Stand-in for Godot's engine API (stubs/GodotSharp): Mathf (the float and int overloads src/ calls).
using System;

namespace Godot;

public static class Mathf
{
    public const float Pi = MathF.PI;
    public const float Tau = MathF.PI * 2f;
    public const float Sqrt2 = 1.41421356f;

    public static float Abs(float s) => MathF.Abs(s);
    public static float Sin(float s) => MathF.Sin(s);
    public static float Cos(float s) => MathF.Cos(s);
    public static float Tan(float s) => MathF.Tan(s);
    public static float Atan(float s) => MathF.Atan(s);
    public static float Atan2(float y, float x) => MathF.Atan2(y, x);
    public static float Sqrt(float s) => MathF.Sqrt(s);
    public static float Exp(float s) => MathF.Exp(s);
    public static float Floor(float s) => MathF.Floor(s);
    public static float Ceil(float s) => MathF.Ceiling(s);
    /// <summary>Nearest whole number; halfway cases go to the even neighbour (as .NET's Round).</summary>
    public static float Round(float s) => MathF.Round(s);
    public static int FloorToInt(float s) => (int)MathF.Floor(s);
    public static int CeilToInt(float s) => (int)MathF.Ceiling(s);
    public static int Sign(float s) => s < 0 ? -1 : s > 0 ? 1 : 0;

    public static int Min(int a, int b) => a < b ? a : b;
    public static float Min(float a, float b) => a < b ? a : b;
    public static int Max(int a, int b) => a > b ? a : b;
    public static float Max(float a, float b) => a > b ? a : b;
    public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;

    public static float DegToRad(float deg) => deg * (Pi / 180f);
    public static float RadToDeg(float rad) => rad * (180f / Pi);

    public static float Lerp(float from, float to, float weight) => from + (to - from) * weight;
    public static float InverseLerp(float from, float to, float weight) => (weight - from) / (to - from);

    /// <summary>Cubic Hermite 0..1 as <paramref name="weight"/> goes from..to (mirrored for from &gt; to; a step when equal).</summary>
    public static float SmoothStep(float from, float to, float weight)
    {
        if (from == to) return weight <= from ? 0 : 1;
        float x = Math.Clamp((weight - from) / (to - from), 0, 1);
        return x * x * (3 - 2 * x);
    }

    public static float MoveToward(float from, float to, float delta) =>
        MathF.Abs(to - from) <= delta ? to : from + MathF.Sign(to - from) * delta;

    /// <summary>Signed shortest angle (radians, -Pi..Pi) from <paramref name="from"/> to <paramref name="to"/>.</summary>
    public static float AngleDifference(float from, float to) { float d = (to - from) % Tau; return 2 * d % Tau - d; }
    public static float LerpAngle(float from, float to, float weight) => from + AngleDifference(from, to) * weight;

    /// <summary>Modulo whose result has the sign of <paramref name="b"/>.</summary>
    public static float PosMod(float a, float b)
    {
        float c = a % b;
        return (c < 0 && b > 0) || (c > 0 && b < 0) ? c + b : c;
    }

    /// <summary>Wraps <paramref name="value"/> into [min, max).</summary>
    public static float Wrap(float value, float min, float max)
    {
        float range = max - min;
        return range == 0 ? min : min + PosMod(value - min, range);
    }
}

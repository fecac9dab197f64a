// Stand-in for Godot's engine API (stubs/GodotSharp): Color (float RGBA) and Colors.
using System;

namespace Godot;

public struct Color : IEquatable<Color>
{
    public float R;
    public float G;
    public float B;
    public float A;

    public Color(float r, float g, float b, float a = 1) { R = r; G = g; B = b; A = a; }
    public Color(Color c, float a = 1) { R = c.R; G = c.G; B = c.B; A = a; }

    /// <summary>Relative luminance (Rec. 709 weights), expected in linear space.</summary>
    public readonly float Luminance => 0.2126f * R + 0.7152f * G + 0.0722f * B;

    /// <summary>RGB moved toward black by <paramref name="amount"/> (0..1); alpha kept.</summary>
    public readonly Color Darkened(float amount) => new(R * (1 - amount), G * (1 - amount), B * (1 - amount), A);

    /// <summary>RGB moved toward white by <paramref name="amount"/> (0..1); alpha kept.</summary>
    public readonly Color Lightened(float amount) =>
        new(R + (1 - R) * amount, G + (1 - G) * amount, B + (1 - B) * amount, A);

    public readonly Color Lerp(Color to, float weight) => new(
        R + (to.R - R) * weight, G + (to.G - G) * weight, B + (to.B - B) * weight, A + (to.A - A) * weight);

    /// <summary>Lower-case hex "rrggbb" or "rrggbbaa", no leading '#'.</summary>
    public readonly string ToHtml(bool includeAlpha = true)
    {
        static string H(float v) => ((int)Math.Clamp(MathF.Round(v * 255f, MidpointRounding.AwayFromZero), 0, 255)).ToString("x2");
        return H(R) + H(G) + H(B) + (includeAlpha ? H(A) : "");
    }

    public readonly bool Equals(Color other) => R == other.R && G == other.G && B == other.B && A == other.A;
    public override readonly bool Equals(object? obj) => obj is Color c && Equals(c);
    public override readonly int GetHashCode() => HashCode.Combine(R, G, B, A);
    public override readonly string ToString() => $"({Fmt.F(R)}, {Fmt.F(G)}, {Fmt.F(B)}, {Fmt.F(A)})";
}

public static class Colors
{
    public static Color Black => new(0, 0, 0);
    public static Color White => new(1, 1, 1);
}

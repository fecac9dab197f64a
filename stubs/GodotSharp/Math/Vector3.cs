// Stand-in for Godot's engine API (stubs/GodotSharp): Vector3 (right-handed, Y up, -Z forward).
using System;

namespace Godot;

public struct Vector3 : IEquatable<Vector3>
{
    public float X;
    public float Y;
    public float Z;

    public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }

    public static Vector3 Zero => new(0, 0, 0);
    public static Vector3 One => new(1, 1, 1);
    public static Vector3 Up => new(0, 1, 0);
    public static Vector3 Down => new(0, -1, 0);
    public static Vector3 Right => new(1, 0, 0);
    public static Vector3 Forward => new(0, 0, -1);
    public static Vector3 Back => new(0, 0, 1);

    /// <summary>Component by axis index 0..2 (for the stand-in's own matrix code).</summary>
    internal float this[int axis]
    {
        // The indexer is internal in this stub, while Godot's Vector3 indexer is public. Both
        // throw ArgumentOutOfRangeException for an index outside 0..2.
        readonly get => axis switch { 0 => X, 1 => Y, 2 => Z, _ => throw new ArgumentOutOfRangeException(nameof(axis)) };
        set { if (axis == 0) X = value; else if (axis == 1) Y = value; else if (axis == 2) Z = value; else throw new ArgumentOutOfRangeException(nameof(axis)); }
    }

    public readonly float Length() => MathF.Sqrt(X * X + Y * Y + Z * Z);
    public readonly float LengthSquared() => X * X + Y * Y + Z * Z;
    public readonly float Dot(Vector3 with) => X * with.X + Y * with.Y + Z * with.Z;
    public readonly Vector3 Cross(Vector3 with) =>
        new(Y * with.Z - Z * with.Y, Z * with.X - X * with.Z, X * with.Y - Y * with.X);
    public readonly float DistanceTo(Vector3 to) => (to - this).Length();
    public readonly float DistanceSquaredTo(Vector3 to) => (to - this).LengthSquared();
    public readonly Vector3 Lerp(Vector3 to, float weight) =>
        new(X + (to.X - X) * weight, Y + (to.Y - Y) * weight, Z + (to.Z - Z) * weight);

    /// <summary>Unit vector in the same direction; the zero vector stays zero.</summary>
    public readonly Vector3 Normalized()
    {
        float l = LengthSquared();
        if (l == 0) return new Vector3();
        l = MathF.Sqrt(l);
        return new Vector3(X / l, Y / l, Z / l);
    }

    /// <summary>Rotated around <paramref name="axis"/> (must be normalized) by <paramref name="angle"/> radians.</summary>
    public readonly Vector3 Rotated(Vector3 axis, float angle) => new Basis(axis, angle) * this;

    /// <summary>
    /// This componentwise product is a static helper in this stub. Godot exposes it as operator *
    /// on two Vector3 values, which this stub does not define.
    /// </summary>
    internal static Vector3 Mul(Vector3 a, Vector3 b) => new(a.X * b.X, a.Y * b.Y, a.Z * b.Z);

    public static Vector3 operator +(Vector3 left, Vector3 right) => new(left.X + right.X, left.Y + right.Y, left.Z + right.Z);
    public static Vector3 operator -(Vector3 left, Vector3 right) => new(left.X - right.X, left.Y - right.Y, left.Z - right.Z);
    public static Vector3 operator -(Vector3 vec) => new(-vec.X, -vec.Y, -vec.Z);
    public static Vector3 operator *(Vector3 vec, float scale) => new(vec.X * scale, vec.Y * scale, vec.Z * scale);
    public static Vector3 operator *(float scale, Vector3 vec) => new(vec.X * scale, vec.Y * scale, vec.Z * scale);
    public static Vector3 operator /(Vector3 vec, float divisor) => new(vec.X / divisor, vec.Y / divisor, vec.Z / divisor);
    public static bool operator ==(Vector3 left, Vector3 right) => left.Equals(right);
    public static bool operator !=(Vector3 left, Vector3 right) => !left.Equals(right);

    public readonly bool Equals(Vector3 other) => X == other.X && Y == other.Y && Z == other.Z;
    public override readonly bool Equals(object? obj) => obj is Vector3 v && Equals(v);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z);
    public override readonly string ToString() => $"({Fmt.F(X)}, {Fmt.F(Y)}, {Fmt.F(Z)})";
}

// Stand-in for Godot's engine API (stubs/GodotSharp): Transform3D (Basis + Origin) and Transform2D.
using System;

namespace Godot;

public struct Transform3D : IEquatable<Transform3D>
{
    public Basis Basis;
    public Vector3 Origin;

    public Transform3D(Basis basis, Vector3 origin) { Basis = basis; Origin = origin; }

    public static Transform3D Identity => new(Basis.Identity, Vector3.Zero);

    /// <summary>Inverse of a transform with any (invertible) basis, scale and skew included.</summary>
    public readonly Transform3D AffineInverse()
    {
        Basis inv = Basis.Inverse();
        return new Transform3D(inv, inv * -Origin);
    }

    /// <summary>Translated by <paramref name="offset"/> in the parent frame (T * this).</summary>
    public readonly Transform3D Translated(Vector3 offset) => new(Basis, Origin + offset);

    public static Transform3D operator *(Transform3D left, Transform3D right) =>
        new(left.Basis * right.Basis, left.Basis * right.Origin + left.Origin);

    public static Vector3 operator *(Transform3D transform, Vector3 vector) => transform.Basis * vector + transform.Origin;

    /// <summary>The axis-aligned box enclosing the transformed box.</summary>
    public static Aabb operator *(Transform3D transform, Aabb aabb)
    {
        Vector3 min = transform.Origin, max = transform.Origin;
        Vector3 lo = aabb.Position, hi = aabb.Position + aabb.Size;
        for (int i = 0; i < 3; i++)
            for (int j = 0; j < 3; j++)
            {
                float m = transform.Basis[i, j], a = m * lo[j], b = m * hi[j];
                min[i] += MathF.Min(a, b);
                max[i] += MathF.Max(a, b);
            }
        return new Aabb(min, max - min);
    }

    public readonly bool Equals(Transform3D other) => Basis.Equals(other.Basis) && Origin.Equals(other.Origin);
    public override readonly bool Equals(object? obj) => obj is Transform3D t && Equals(t);
    public override readonly int GetHashCode() => HashCode.Combine(Basis, Origin);
    public override readonly string ToString() => $"[X: {Basis.X}, Y: {Basis.Y}, Z: {Basis.Z}, O: {Origin}]";
}

/// <summary>2D affine transform: columns X, Y and Origin.</summary>
public struct Transform2D : IEquatable<Transform2D>
{
    public Vector2 X;
    public Vector2 Y;
    public Vector2 Origin;

    internal Transform2D(Vector2 x, Vector2 y, Vector2 origin) { X = x; Y = y; Origin = origin; }

    public static Transform2D Identity => new(new Vector2(1, 0), new Vector2(0, 1), Vector2.Zero);

    /// <summary>Scaled in the parent frame (S * this): every column's components are multiplied.</summary>
    public readonly Transform2D Scaled(Vector2 scale)
    {
        Vector2 M(Vector2 v) => new(v.X * scale.X, v.Y * scale.Y);
        return new Transform2D(M(X), M(Y), M(Origin));
    }

    public readonly bool Equals(Transform2D other) => X.Equals(other.X) && Y.Equals(other.Y) && Origin.Equals(other.Origin);
    public override readonly bool Equals(object? obj) => obj is Transform2D t && Equals(t);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Origin);
    public override readonly string ToString() => $"[X: {X}, Y: {Y}, O: {Origin}]";
}

// Stand-in for Godot's engine API (stubs/GodotSharp): Basis (3x3, column vectors X/Y/Z), Quaternion, EulerOrder.
using System;

namespace Godot;

public enum EulerOrder { Xyz, Xzy, Yxz, Yzx, Zxy, Zyx }

/// <summary>3x3 matrix stored as its columns X, Y, Z (the local axes); <c>basis * v = X*v.X + Y*v.Y + Z*v.Z</c>.</summary>
public struct Basis : IEquatable<Basis>
{
    public Vector3 X;
    public Vector3 Y;
    public Vector3 Z;

    public Basis(Vector3 column0, Vector3 column1, Vector3 column2) { X = column0; Y = column1; Z = column2; }

    /// <summary>Rotation of <paramref name="angle"/> radians around the normalized <paramref name="axis"/> (counter-clockwise looking down the axis).</summary>
    public Basis(Vector3 axis, float angle)
    {
        float c = MathF.Cos(angle), s = MathF.Sin(angle), t = 1 - c;
        float x = axis.X, y = axis.Y, z = axis.Z;
        X = new Vector3(t * x * x + c, t * x * y + s * z, t * x * z - s * y);
        Y = new Vector3(t * x * y - s * z, t * y * y + c, t * y * z + s * x);
        Z = new Vector3(t * x * z + s * y, t * y * z - s * x, t * z * z + c);
    }

    public static Basis Identity => new(new Vector3(1, 0, 0), new Vector3(0, 1, 0), new Vector3(0, 0, 1));

    /// <summary>Element at <paramref name="row"/>, <paramref name="col"/>.</summary>
    internal float this[int row, int col]
    {
        readonly get => col switch { 0 => X[row], 1 => Y[row], _ => Z[row] };
        set { if (col == 0) X[row] = value; else if (col == 1) Y[row] = value; else Z[row] = value; }
    }

    /// <summary>
    /// Rotation from Euler angles (radians). The order names the matrix product: Yxz = Ry * Rx * Rz,
    /// so Z is applied first, then X, then Y (Node3D's default).
    /// </summary>
    public static Basis FromEuler(Vector3 euler, EulerOrder order = EulerOrder.Yxz)
    {
        Basis x = new(new Vector3(1, 0, 0), euler.X), y = new(new Vector3(0, 1, 0), euler.Y), z = new(new Vector3(0, 0, 1), euler.Z);
        return order switch
        {
            EulerOrder.Xyz => x * y * z,
            EulerOrder.Xzy => x * z * y,
            EulerOrder.Yxz => y * x * z,
            EulerOrder.Yzx => y * z * x,
            EulerOrder.Zxy => z * x * y,
            _ => z * y * x,
        };
    }

    /// <summary>A rotation whose -Z axis points at <paramref name="target"/> and whose +Y is as close to <paramref name="up"/> as possible.</summary>
    public static Basis LookingAt(Vector3 target, Vector3 up)
    {
        Vector3 z = -target.Normalized();
        Vector3 x = up.Cross(z);
        if (x.LengthSquared() < 1e-12f)
            x = (MathF.Abs(z.Y) < 0.99f ? new Vector3(0, 1, 0) : new Vector3(0, 0, 1)).Cross(z);
        x = x.Normalized();
        return new Basis(x, z.Cross(x), z);
    }

    public readonly Vector3 Scale
    {
        get
        {
            float sign = Determinant() < 0 ? -1 : 1;
            return new Vector3(X.Length(), Y.Length(), Z.Length()) * sign;
        }
    }

    internal readonly float Determinant() => X.Dot(Y.Cross(Z));

    public readonly Basis Inverse()
    {
        // Rows of the inverse are the cross products of the columns over the determinant.
        Vector3 r0 = Y.Cross(Z), r1 = Z.Cross(X), r2 = X.Cross(Y);
        float det = X.Dot(r0);
        if (det == 0) return this; // singular: Godot reports an error; keep the input
        float inv = 1f / det;
        return new Basis(new Vector3(r0.X, r1.X, r2.X) * inv, new Vector3(r0.Y, r1.Y, r2.Y) * inv, new Vector3(r0.Z, r1.Z, r2.Z) * inv);
    }

    /// <summary>Gram-Schmidt on the columns, X first.</summary>
    public readonly Basis Orthonormalized()
    {
        Vector3 x = X.Normalized();
        Vector3 y = (Y - x * x.Dot(Y)).Normalized();
        Vector3 z = (Z - x * x.Dot(Z) - y * y.Dot(Z)).Normalized();
        return new Basis(x, y, z);
    }

    /// <summary>Global scaling: row i is multiplied by scale[i] (diag(scale) * this).</summary>
    public readonly Basis Scaled(Vector3 scale) => new(Vector3.Mul(X, scale), Vector3.Mul(Y, scale), Vector3.Mul(Z, scale));

    public static Basis operator *(Basis left, Basis right) => new(left * right.X, left * right.Y, left * right.Z);
    public static Vector3 operator *(Basis basis, Vector3 vector) => basis.X * vector.X + basis.Y * vector.Y + basis.Z * vector.Z;

    public readonly bool Equals(Basis other) => X.Equals(other.X) && Y.Equals(other.Y) && Z.Equals(other.Z);
    public override readonly bool Equals(object? obj) => obj is Basis b && Equals(b);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z);
    public override readonly string ToString() => $"[X: {X}, Y: {Y}, Z: {Z}]";
}

public struct Quaternion : IEquatable<Quaternion>
{
    public float X;
    public float Y;
    public float Z;
    public float W;

    internal Quaternion(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }

    /// <summary>Rotation of <paramref name="angle"/> radians around the normalized <paramref name="axis"/>.</summary>
    public Quaternion(Vector3 axis, float angle)
    {
        float s = MathF.Sin(angle * 0.5f);
        X = axis.X * s; Y = axis.Y * s; Z = axis.Z * s; W = MathF.Cos(angle * 0.5f);
    }

    /// <summary>Hamilton product: the rotation <paramref name="right"/> followed by <paramref name="left"/>.</summary>
    public static Quaternion operator *(Quaternion left, Quaternion right) => new(
        left.W * right.X + left.X * right.W + left.Y * right.Z - left.Z * right.Y,
        left.W * right.Y + left.Y * right.W + left.Z * right.X - left.X * right.Z,
        left.W * right.Z + left.Z * right.W + left.X * right.Y - left.Y * right.X,
        left.W * right.W - left.X * right.X - left.Y * right.Y - left.Z * right.Z);

    public readonly bool Equals(Quaternion other) => X == other.X && Y == other.Y && Z == other.Z && W == other.W;
    public override readonly bool Equals(object? obj) => obj is Quaternion q && Equals(q);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z, W);
    public override readonly string ToString() => $"({Fmt.F(X)}, {Fmt.F(Y)}, {Fmt.F(Z)}, {Fmt.F(W)})";
}

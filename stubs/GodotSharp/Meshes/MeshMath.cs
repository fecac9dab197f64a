// Stand-in for Godot's engine API (stubs/GodotSharp): internal math shared by the mesh, skeleton and animation stand-ins.
using System;

namespace Godot;

/// <summary>Rotation/scale/translation helpers (own code) used by Skeleton3D, Animation and the glTF reader.</summary>
internal static class MeshMath
{
    public static readonly Quaternion IdentityQ = new(0, 0, 0, 1);

    public static Vector3 Col(Basis b, int i) => b * (i == 0 ? Vector3.Right : i == 1 ? Vector3.Up : Vector3.Back);

    public static Quaternion Normalize(Quaternion q)
    {
        float l = MathF.Sqrt(q.X * q.X + q.Y * q.Y + q.Z * q.Z + q.W * q.W);
        return l < 1e-12f ? IdentityQ : new Quaternion(q.X / l, q.Y / l, q.Z / l, q.W / l);
    }

    public static Quaternion Slerp(Quaternion a, Quaternion b, float t)
    {
        float dot = a.X * b.X + a.Y * b.Y + a.Z * b.Z + a.W * b.W;
        if (dot < 0) { dot = -dot; b = new Quaternion(-b.X, -b.Y, -b.Z, -b.W); }
        float wa, wb;
        if (dot > 0.9995f) { wa = 1 - t; wb = t; }
        else
        {
            float th = MathF.Acos(Math.Clamp(dot, -1f, 1f)), s = MathF.Sin(th);
            wa = MathF.Sin((1 - t) * th) / s;
            wb = MathF.Sin(t * th) / s;
        }
        return Normalize(new Quaternion(a.X * wa + b.X * wb, a.Y * wa + b.Y * wb, a.Z * wa + b.Z * wb, a.W * wa + b.W * wb));
    }

    /// <summary>Rotation basis of a quaternion, its columns scaled by <paramref name="s"/>.</summary>
    public static Basis ToBasis(Quaternion q, Vector3 s)
    {
        q = Normalize(q);
        float x = q.X, y = q.Y, z = q.Z, w = q.W;
        return new Basis(
            new Vector3(1 - 2 * (y * y + z * z), 2 * (x * y + w * z), 2 * (x * z - w * y)) * s.X,
            new Vector3(2 * (x * y - w * z), 1 - 2 * (x * x + z * z), 2 * (y * z + w * x)) * s.Y,
            new Vector3(2 * (x * z + w * y), 2 * (y * z - w * x), 1 - 2 * (x * x + y * y)) * s.Z);
    }

    public static Transform3D Compose(Vector3 p, Quaternion q, Vector3 s) => new(ToBasis(q, s), p);

    /// <summary>Splits a basis into rotation (quaternion) and per-axis scale (negative X scale for mirrored bases).</summary>
    public static (Quaternion Rot, Vector3 Scale) Decompose(Basis b)
    {
        Vector3 c0 = Col(b, 0), c1 = Col(b, 1), c2 = Col(b, 2);
        var s = new Vector3(c0.Length(), c1.Length(), c2.Length());
        if (c0.Cross(c1).Dot(c2) < 0) s = new Vector3(-s.X, s.Y, s.Z);
        if (s.X != 0) c0 /= s.X;
        if (s.Y != 0) c1 /= s.Y;
        if (s.Z != 0) c2 /= s.Z;
        return (FromColumns(c0, c1, c2), s);
    }

    static Quaternion FromColumns(Vector3 c0, Vector3 c1, Vector3 c2)
    {
        float m00 = c0.X, m10 = c0.Y, m20 = c0.Z, m01 = c1.X, m11 = c1.Y, m21 = c1.Z, m02 = c2.X, m12 = c2.Y, m22 = c2.Z;
        float tr = m00 + m11 + m22, s;
        if (tr > 0)
        {
            s = MathF.Sqrt(tr + 1) * 2;
            return Normalize(new Quaternion((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, 0.25f * s));
        }
        if (m00 > m11 && m00 > m22)
        {
            s = MathF.Sqrt(1 + m00 - m11 - m22) * 2;
            return Normalize(new Quaternion(0.25f * s, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s));
        }
        if (m11 > m22)
        {
            s = MathF.Sqrt(1 + m11 - m00 - m22) * 2;
            return Normalize(new Quaternion((m01 + m10) / s, 0.25f * s, (m12 + m21) / s, (m02 - m20) / s));
        }
        s = MathF.Sqrt(1 + m22 - m00 - m11) * 2;
        return Normalize(new Quaternion((m02 + m20) / s, (m12 + m21) / s, 0.25f * s, (m10 - m01) / s));
    }

    public static Vector3 Min(Vector3 a, Vector3 b) => new(MathF.Min(a.X, b.X), MathF.Min(a.Y, b.Y), MathF.Min(a.Z, b.Z));
    public static Vector3 Max(Vector3 a, Vector3 b) => new(MathF.Max(a.X, b.X), MathF.Max(a.Y, b.Y), MathF.Max(a.Z, b.Z));
}

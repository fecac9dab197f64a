// Stand-in for Godot's engine API (stubs/GodotSharp): collision shapes (box, sphere, cylinder, height map, concave faces) and their sphere-contact geometry.
using System;
using System.Collections.Generic;

namespace Godot;

/// <summary>
/// A sphere touching a shape (world space): Push moves the sphere out, WallPush too when the surface
/// is too steep to stand on (they differ only for height maps), Normal is the surface normal there.
/// </summary>
internal readonly record struct ShapeContact(Vector3 Normal, Vector3 Push, Vector3 Point, Vector3? Wall = null)
{
    public float Depth => Push.Length();
    public Vector3 WallPush => Wall ?? Push;
}

public abstract partial class Shape3D : Resource
{
    /// <summary>Radius of a ball around the shape's origin holding it (local units; infinity when not meaningful).</summary>
    internal abstract float BoundRadius { get; }

    /// <summary>The deepest contact of a world-space sphere with this shape placed at xf, or null when apart.</summary>
    internal virtual ShapeContact? SphereContact(Transform3D xf, Vector3 centre, float radius)
    {
        var p = xf.AffineInverse() * centre;
        var (q, n, inside) = Closest(p);
        var qw = xf * q;
        var d = centre - qw;
        float dist = d.Length();
        if (!inside)
        {
            if (dist >= radius) return null;
            var nw = dist > 1e-6f ? d / dist : (xf.Basis * n).Normalized();
            return new ShapeContact(nw, nw * (radius - dist), qw);
        }
        var ni = (xf.Basis * n).Normalized();
        return new ShapeContact(ni, ni * (radius + dist), qw);
    }

    /// <summary>
    /// Convex shapes: the closest surface point to a local point; when the point is inside, the
    /// nearest face point and its outward normal. Shapes that override SphereContact don't need it.
    /// </summary>
    internal virtual (Vector3 Point, Vector3 Normal, bool Inside) Closest(Vector3 p) => (p + new Vector3(float.MaxValue, 0, 0), Vector3.Up, false);

    /// <summary>Whether this shape at xf overlaps the other shape at otherXf (exact when either is a sphere, otherwise through a bounding ball).</summary>
    internal bool Overlaps(Transform3D xf, Shape3D other, Transform3D otherXf)
    {
        if (other is SphereShape3D s) return SphereContact(xf, otherXf.Origin, s.Radius * Node3DMath.MaxScale(otherXf.Basis)) is { Depth: > 0 };
        if (this is SphereShape3D || BoundRadius < other.BoundRadius) return other.Overlaps(otherXf, this, xf);
        return SphereContact(xf, otherXf.Origin, other.BoundRadius * Node3DMath.MaxScale(otherXf.Basis)) is { Depth: > 0 };
    }
}

public partial class SphereShape3D : Shape3D
{
    public SphereShape3D() { }

    public float Radius { get; set; } = 0.5f;

    internal override float BoundRadius => Radius;

    internal override (Vector3, Vector3, bool) Closest(Vector3 p)
    {
        float l = p.Length();
        var n = l > 1e-6f ? p / l : Vector3.Up;
        return (n * Radius, n, l < Radius);
    }
}

public partial class BoxShape3D : Shape3D
{
    public BoxShape3D() { }

    public Vector3 Size { get; set; } = new Vector3(1, 1, 1);

    internal override float BoundRadius => Size.Length() / 2;

    internal override (Vector3, Vector3, bool) Closest(Vector3 p)
    {
        var h = Size / 2;
        var q = new Vector3(Math.Clamp(p.X, -h.X, h.X), Math.Clamp(p.Y, -h.Y, h.Y), Math.Clamp(p.Z, -h.Z, h.Z));
        if (q != p) return (q, Vector3.Zero, false);
        // Inside: leave through the face with the least penetration.
        float dx = h.X - MathF.Abs(p.X), dy = h.Y - MathF.Abs(p.Y), dz = h.Z - MathF.Abs(p.Z);
        if (dy <= dx && dy <= dz) return (new Vector3(p.X, MathF.CopySign(h.Y, p.Y), p.Z), new Vector3(0, MathF.CopySign(1, p.Y), 0), true);
        if (dx <= dz) return (new Vector3(MathF.CopySign(h.X, p.X), p.Y, p.Z), new Vector3(MathF.CopySign(1, p.X), 0, 0), true);
        return (new Vector3(p.X, p.Y, MathF.CopySign(h.Z, p.Z)), new Vector3(0, 0, MathF.CopySign(1, p.Z)), true);
    }
}

public partial class CylinderShape3D : Shape3D
{
    public CylinderShape3D() { }

    public float Height { get; set; } = 2f;
    public float Radius { get; set; } = 0.5f;

    internal override float BoundRadius => MathF.Sqrt(Radius * Radius + Height * Height / 4);

    internal override (Vector3, Vector3, bool) Closest(Vector3 p)
    {
        float hh = Height / 2, l = MathF.Sqrt(p.X * p.X + p.Z * p.Z);
        var radial = l > 1e-6f ? new Vector3(p.X / l, 0, p.Z / l) : new Vector3(1, 0, 0);
        bool inside = l <= Radius && MathF.Abs(p.Y) <= hh;
        if (!inside)
        {
            var r = radial * MathF.Min(l, Radius);
            return (new Vector3(r.X, Math.Clamp(p.Y, -hh, hh), r.Z), Vector3.Zero, false);
        }
        if (Radius - l < hh - MathF.Abs(p.Y))
            return (new Vector3(radial.X * Radius, p.Y, radial.Z * Radius), radial, true);
        return (new Vector3(p.X, MathF.CopySign(hh, p.Y), p.Z), new Vector3(0, MathF.CopySign(1, p.Y), 0), true);
    }
}

/// <summary>Heights on a MapWidth x MapDepth grid, one unit per cell, centred on the shape's origin; solid below the surface.</summary>
public partial class HeightMapShape3D : Shape3D
{
    int _width = 2, _depth = 2;
    float[] _data = new float[4];

    public HeightMapShape3D() { }

    public int MapWidth { get => _width; set { _width = Math.Max(2, value); Resize(); } }
    public int MapDepth { get => _depth; set { _depth = Math.Max(2, value); Resize(); } }

    public float[] MapData
    {
        get => (float[])_data.Clone();
        set
        {
            if (value.Length != _width * _depth) { GD.PushError("HeightMapShape3D.MapData: size must be MapWidth * MapDepth."); return; }
            _data = (float[])value.Clone();
        }
    }

    void Resize()
    {
        if (_data.Length != _width * _depth) Array.Resize(ref _data, _width * _depth);
    }

    internal override float BoundRadius => float.PositiveInfinity;

    /// <summary>Bilinear height and its slopes (dh/dx, dh/dz) at a local point, or null outside the grid.</summary>
    internal (float H, float Dx, float Dz)? Sample(float x, float z)
    {
        float fx = x + (_width - 1) / 2f, fz = z + (_depth - 1) / 2f;
        if (fx < 0 || fz < 0 || fx > _width - 1 || fz > _depth - 1) return null;
        int i = Math.Min((int)fx, _width - 2), j = Math.Min((int)fz, _depth - 2);
        float u = fx - i, v = fz - j;
        float h00 = _data[j * _width + i], h10 = _data[j * _width + i + 1];
        float h01 = _data[(j + 1) * _width + i], h11 = _data[(j + 1) * _width + i + 1];
        float a = h00 + (h10 - h00) * u, b = h01 + (h11 - h01) * u;
        return (a + (b - a) * v, (h10 - h00) * (1 - v) + (h11 - h01) * v, b - a);
    }

    /// <summary>
    /// Floors are met straight below the sphere (its lowest point rests on the surface height);
    /// Push is vertical, Normal the surface normal, so the mover can tell floor from wall.
    /// </summary>
    internal override ShapeContact? SphereContact(Transform3D xf, Vector3 centre, float radius)
    {
        var p = xf.AffineInverse() * centre;
        if (Sample(p.X, p.Z) is not var (h, dx, dz)) return null;
        var s = xf * new Vector3(p.X, h, p.Z);
        float gap = centre.Y - s.Y;
        if (gap >= radius) return null;
        var n = (xf.Basis * new Vector3(0, dz, 1)).Cross(xf.Basis * new Vector3(1, dx, 0)).Normalized();
        return new ShapeContact(n, new Vector3(0, radius - gap, 0), s, n * MathF.Max(0, radius - gap * n.Y));
    }
}

/// <summary>A triangle soup; a sphere touches its nearest faces (from behind too when BackfaceCollision).</summary>
public partial class ConcavePolygonShape3D : Shape3D
{
    const float Cell = 2f;
    Vector3[] _faces = System.Array.Empty<Vector3>();
    Dictionary<(int, int), List<int>>? _grid;
    int[] _seen = System.Array.Empty<int>();
    int _stamp;

    public ConcavePolygonShape3D() { }

    public bool BackfaceCollision { get; set; }

    public void SetFaces(Vector3[] faces)
    {
        _faces = (Vector3[])faces.Clone();
        _grid = null;
    }

    internal override float BoundRadius => float.PositiveInfinity;

    /// <summary>Triangles bucketed on an XZ grid so a query looks only at the faces nearby.</summary>
    Dictionary<(int, int), List<int>> Grid()
    {
        if (_grid != null) return _grid;
        _grid = new();
        _seen = new int[_faces.Length / 3];
        for (int t = 0; t + 2 < _faces.Length; t += 3)
        {
            Vector3 a = _faces[t], b = _faces[t + 1], c = _faces[t + 2];
            int x0 = Key(MathF.Min(a.X, MathF.Min(b.X, c.X))), x1 = Key(MathF.Max(a.X, MathF.Max(b.X, c.X)));
            int z0 = Key(MathF.Min(a.Z, MathF.Min(b.Z, c.Z))), z1 = Key(MathF.Max(a.Z, MathF.Max(b.Z, c.Z)));
            for (int x = x0; x <= x1; x++)
                for (int z = z0; z <= z1; z++)
                {
                    if (!_grid.TryGetValue((x, z), out var list)) _grid[(x, z)] = list = new();
                    list.Add(t / 3);
                }
        }
        return _grid;
    }

    static int Key(float v) => (int)MathF.Floor(v / Cell);

    internal override ShapeContact? SphereContact(Transform3D xf, Vector3 centre, float radius)
    {
        var grid = Grid();
        var p = xf.AffineInverse() * centre;
        float r = radius / MathF.Max(Node3DMath.MaxScale(xf.Basis), 1e-6f);
        ShapeContact? best = null;
        float bestDepth = 0;
        _stamp++;
        for (int x = Key(p.X - r); x <= Key(p.X + r); x++)
            for (int z = Key(p.Z - r); z <= Key(p.Z + r); z++)
            {
                if (!grid.TryGetValue((x, z), out var list)) continue;
                foreach (int t in list)
                {
                    if (_seen[t] == _stamp) continue;
                    _seen[t] = _stamp;
                    Vector3 a = _faces[t * 3], b = _faces[t * 3 + 1], c = _faces[t * 3 + 2];
                    var q = ClosestOnTriangle(p, a, b, c);
                    var d = p - q;
                    float dist = d.Length();
                    if (dist >= r) continue;
                    var face = (b - a).Cross(c - a).Normalized();
                    if (!BackfaceCollision && d.Dot(face) < 0) continue;
                    var n = dist > 1e-6f ? d / dist : face;
                    if (r - dist <= bestDepth) continue;
                    bestDepth = r - dist;
                    var nw = (xf.Basis * n).Normalized();
                    best = new ShapeContact(nw, nw * (radius - dist * (radius / r)), xf * q);
                }
            }
        return best;
    }

    /// <summary>Closest point of triangle abc to p (Voronoi regions of the vertices, edges and face).</summary>
    static Vector3 ClosestOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
    {
        Vector3 ab = b - a, ac = c - a, ap = p - a;
        float d1 = ab.Dot(ap), d2 = ac.Dot(ap);
        if (d1 <= 0 && d2 <= 0) return a;
        var bp = p - b;
        float d3 = ab.Dot(bp), d4 = ac.Dot(bp);
        if (d3 >= 0 && d4 <= d3) return b;
        float vc = d1 * d4 - d3 * d2;
        if (vc <= 0 && d1 >= 0 && d3 <= 0) return a + ab * (d1 / (d1 - d3));
        var cp = p - c;
        float d5 = ab.Dot(cp), d6 = ac.Dot(cp);
        if (d6 >= 0 && d5 <= d6) return c;
        float vb = d5 * d2 - d1 * d6;
        if (vb <= 0 && d2 >= 0 && d6 <= 0) return a + ac * (d2 / (d2 - d6));
        float va = d3 * d6 - d5 * d4;
        if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) return b + (c - b) * ((d4 - d3) / (d4 - d3 + d5 - d6));
        float den = 1 / (va + vb + vc);
        return a + ab * (vb * den) + ac * (vc * den);
    }
}

public partial class CollisionShape3D : Node3D
{
    public CollisionShape3D() { }

    public Shape3D? Shape { get; set; }
}

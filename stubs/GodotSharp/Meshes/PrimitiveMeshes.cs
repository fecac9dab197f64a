// Stand-in for Godot's engine API (stubs/GodotSharp): PrimitiveMesh and the built-in shapes (box, sphere, cylinder, capsule, plane, prism, torus).
using System;
using System.Collections.Generic;

namespace Godot;

/// <summary>A shape whose single indexed triangle surface is generated from its properties (Godot's default
/// sizes), regenerated whenever they change.</summary>
public abstract partial class PrimitiveMesh : Mesh
{
    private readonly List<MeshSurface> _one = new();
    private object? _builtFor;

    public Material Material { get; set; }

    /// <summary>The property values the surface depends on.</summary>
    private protected abstract object Key { get; }
    private protected abstract void Build(PrimBuilder b);

    internal override List<MeshSurface> Surfaces
    {
        get
        {
            var key = Key;
            if (_one.Count == 0 || !Equals(key, _builtFor))
            {
                var b = new PrimBuilder();
                Build(b);
                _one.Clear();
                _one.Add(b.ToSurface());
                _builtFor = key;
            }
            _one[0].Material = Material;
            return _one;
        }
    }

    internal override void CopyBuffers() => _builtFor = null;

    public override Material SurfaceGetMaterial(int surfIdx) => surfIdx == 0 ? Material : base.SurfaceGetMaterial(surfIdx);

    public override void SurfaceSetMaterial(int surfIdx, Material material)
    {
        if (surfIdx == 0) Material = material; else base.SurfaceSetMaterial(surfIdx, material);
    }
}

/// <summary>Triangle lists for the primitives; every triangle is wound with Godot's clockwise front face
/// towards its vertices' normals.</summary>
internal sealed class PrimBuilder
{
    private readonly List<Vector3> _v = new(), _n = new();
    private readonly List<Vector2> _uv = new();
    private readonly List<int> _i = new();

    public int Vertex(Vector3 p, Vector3 n, Vector2 uv) { _v.Add(p); _n.Add(n); _uv.Add(uv); return _v.Count - 1; }

    public void Tri(int a, int b, int c)
    {
        var face = (_v[a] - _v[c]).Cross(_v[a] - _v[b]);
        if (face.Dot(_n[a] + _n[b] + _n[c]) < 0) (b, c) = (c, b);
        _i.Add(a); _i.Add(b); _i.Add(c);
    }

    public void Quad(int a, int b, int c, int d) { Tri(a, b, c); Tri(a, c, d); }

    /// <summary>A flat rectangle from corner <paramref name="o"/> spanning <paramref name="u"/> and <paramref name="v"/>.</summary>
    public void Rect(Vector3 o, Vector3 u, Vector3 v, Vector3 n)
    {
        int a = Vertex(o, n, new Vector2(0, 1)), b = Vertex(o + u, n, new Vector2(1, 1));
        int c = Vertex(o + u + v, n, new Vector2(1, 0)), d = Vertex(o + v, n, new Vector2(0, 0));
        Quad(a, b, c, d);
    }

    /// <summary>Turns a profile of (radius, height, normal in the radial plane) about the Y axis.</summary>
    public void Revolve(IReadOnlyList<(float W, float Y, Vector2 N)> profile, int segments)
    {
        segments = Math.Max(3, segments);
        int start = _v.Count;
        for (int r = 0; r < profile.Count; r++)
            for (int s = 0; s <= segments; s++)
            {
                float th = s * MathF.Tau / segments, sn = MathF.Sin(th), cs = MathF.Cos(th);
                var (w, y, n) = profile[r];
                var nn = new Vector3(sn * n.X, n.Y, cs * n.X);
                Vertex(new Vector3(sn * w, y, cs * w), nn.LengthSquared() > 0 ? nn.Normalized() : Vector3.Up,
                    new Vector2(s / (float)segments, r / (float)Math.Max(1, profile.Count - 1)));
            }
        int row = segments + 1;
        for (int r = 0; r + 1 < profile.Count; r++)
            for (int s = 0; s < segments; s++)
            {
                int a = start + r * row + s;
                Quad(a, a + 1, a + row + 1, a + row);
            }
    }

    /// <summary>A flat disc cap at height <paramref name="y"/> facing up (+1) or down (-1).</summary>
    public void Disc(float y, float radius, float facing, int segments)
    {
        if (radius <= 0) return;
        var n = new Vector2(0, facing);
        Revolve(new[] { (0f, y, n), (radius, y, n) }, segments);
    }

    public MeshSurface ToSurface() =>
        new() { Vertices = _v.ToArray(), Normals = _n.ToArray(), UVs = _uv.ToArray(), Indices = _i.ToArray() };

    /// <summary>Profile of an ellipsoid arc: polar angle from <paramref name="a0"/> to <paramref name="a1"/>
    /// (0 = top), radius <paramref name="r"/>, half-height <paramref name="hy"/>, centred at <paramref name="cy"/>.</summary>
    public static IEnumerable<(float, float, Vector2)> Arc(float a0, float a1, int steps, float r, float hy, float cy)
    {
        for (int i = 0; i <= steps; i++)
        {
            float a = a0 + (a1 - a0) * i / steps, w = MathF.Sin(a), y = MathF.Cos(a);
            var n = new Vector2(w / MathF.Max(r, 1e-6f), y / MathF.Max(hy, 1e-6f));
            yield return (w * r, cy + y * hy, n / MathF.Max(n.Length(), 1e-6f));
        }
    }
}

public partial class BoxMesh : PrimitiveMesh
{
    public BoxMesh() { }
    public Vector3 Size { get; set; } = new(1, 1, 1);
    private protected override object Key => Size;

    private protected override void Build(PrimBuilder b)
    {
        var h = Size / 2;
        Vector3 x = new(Size.X, 0, 0), y = new(0, Size.Y, 0), z = new(0, 0, Size.Z);
        // Every face gets the full 0 to 1 UV square here. Godot's BoxMesh lays the six faces out
        // in a 3 by 2 grid of the texture, and it has subdivision properties that this stub lacks.
        b.Rect(new Vector3(-h.X, -h.Y, h.Z), x, y, Vector3.Back);
        b.Rect(new Vector3(h.X, -h.Y, -h.Z), -x, y, Vector3.Forward);
        b.Rect(new Vector3(h.X, -h.Y, h.Z), -z, y, Vector3.Right);
        b.Rect(new Vector3(-h.X, -h.Y, -h.Z), z, y, -Vector3.Right);
        b.Rect(new Vector3(-h.X, h.Y, h.Z), x, -z, Vector3.Up);
        b.Rect(new Vector3(-h.X, -h.Y, -h.Z), x, z, Vector3.Down);
    }
}

/// <summary>A full sphere spans y in [-Height/2, Height/2]; a hemisphere is the dome y in [0, Height] over a flat base.</summary>
public partial class SphereMesh : PrimitiveMesh
{
    public SphereMesh() { }
    public float Radius { get; set; } = 0.5f;
    public float Height { get; set; } = 1f;
    public int RadialSegments { get; set; } = 64;
    public int Rings { get; set; } = 32;
    public bool IsHemisphere { get; set; }
    private protected override object Key => (Radius, Height, RadialSegments, Rings, IsHemisphere);

    private protected override void Build(PrimBuilder b)
    {
        int steps = Math.Max(2, Rings);
        if (!IsHemisphere) { b.Revolve(new List<(float, float, Vector2)>(PrimBuilder.Arc(0, MathF.PI, steps, Radius, Height / 2, 0)), RadialSegments); return; }
        b.Revolve(new List<(float, float, Vector2)>(PrimBuilder.Arc(0, MathF.PI / 2, steps, Radius, Height, 0)), RadialSegments);
        b.Disc(0, Radius, -1, RadialSegments);
    }
}

public partial class CylinderMesh : PrimitiveMesh
{
    public CylinderMesh() { }
    public float TopRadius { get; set; } = 0.5f;
    public float BottomRadius { get; set; } = 0.5f;
    public float Height { get; set; } = 2f;
    public int RadialSegments { get; set; } = 64;
    public int Rings { get; set; } = 4;
    private protected override object Key => (TopRadius, BottomRadius, Height, RadialSegments, Rings);

    private protected override void Build(PrimBuilder b)
    {
        float h = Height / 2;
        var n = new Vector2(Height, BottomRadius - TopRadius);
        n /= MathF.Max(n.Length(), 1e-6f);
        var side = new List<(float, float, Vector2)>();
        int rows = Math.Max(0, Rings) + 1;
        for (int r = 0; r <= rows; r++)
        {
            float t = r / (float)rows;
            side.Add((TopRadius + (BottomRadius - TopRadius) * t, h - Height * t, n));
        }
        b.Revolve(side, RadialSegments);
        // Both caps are added whenever their radius is above zero. Godot's CylinderMesh can leave
        // either cap out through CapTop and CapBottom.
        b.Disc(h, TopRadius, 1, RadialSegments);
        b.Disc(-h, BottomRadius, -1, RadialSegments);
    }
}

/// <summary>Height is the full height, caps included.</summary>
public partial class CapsuleMesh : PrimitiveMesh
{
    public CapsuleMesh() { }
    public float Radius { get; set; } = 0.5f;
    public float Height { get; set; } = 2f;
    public int RadialSegments { get; set; } = 64;
    public int Rings { get; set; } = 8;
    private protected override object Key => (Radius, Height, RadialSegments, Rings);

    private protected override void Build(PrimBuilder b)
    {
        float r = MathF.Min(Radius, Height / 2), mid = Height / 2 - r;
        int steps = Math.Max(2, Rings + 1);
        var p = new List<(float, float, Vector2)>(PrimBuilder.Arc(0, MathF.PI / 2, steps, r, r, mid));
        p.AddRange(PrimBuilder.Arc(MathF.PI / 2, MathF.PI, steps, r, r, -mid));
        b.Revolve(p, RadialSegments);
    }
}

/// <summary>Flat on y = 0, facing up, Size.X by Size.Y (along Z).</summary>
public partial class PlaneMesh : PrimitiveMesh
{
    public PlaneMesh() { }
    public Vector2 Size { get; set; } = new(2, 2);
    private protected override object Key => Size;

    /// <summary>
    /// The plane always lies flat facing +Y as one quad. Godot's PlaneMesh can face another axis
    /// through Orientation and can be split through its subdivide properties.
    /// </summary>
    private protected override void Build(PrimBuilder b) =>
        b.Rect(new Vector3(-Size.X / 2, 0, Size.Y / 2), new Vector3(Size.X, 0, 0), new Vector3(0, 0, -Size.Y), Vector3.Up);
}

/// <summary>A triangular prism: apex centred on top, base Size.X wide, extruded along Z.</summary>
public partial class PrismMesh : PrimitiveMesh
{
    public PrismMesh() { }
    public Vector3 Size { get; set; } = new(1, 1, 1);
    private protected override object Key => Size;

    private protected override void Build(PrimBuilder b)
    {
        var h = Size / 2;
        // The apex always sits at the centre in X. Godot's PrismMesh moves it with LeftToRight,
        // whose default of 0.5 gives this same centred apex.
        Vector3 l = new(-h.X, -h.Y, 0), r = new(h.X, -h.Y, 0), t = new(0, h.Y, 0), dz = new(0, 0, h.Z);
        foreach (float s in new[] { 1f, -1f })
        {
            var n = new Vector3(0, 0, s);
            b.Tri(b.Vertex(l + dz * s, n, new Vector2(0, 1)), b.Vertex(r + dz * s, n, new Vector2(1, 1)), b.Vertex(t + dz * s, n, new Vector2(0.5f, 0)));
        }
        var z = new Vector3(0, 0, Size.Z);
        b.Rect(l - dz, z, t - l, new Vector3(-Size.Y, h.X, 0).Normalized());
        b.Rect(r - dz, z, t - r, new Vector3(Size.Y, h.X, 0).Normalized());
        b.Rect(l - dz, r - l, z, Vector3.Down);
    }
}

/// <summary>A ring about the Y axis between InnerRadius and OuterRadius.</summary>
public partial class TorusMesh : PrimitiveMesh
{
    public TorusMesh() { }
    public float InnerRadius { get; set; } = 0.5f;
    public float OuterRadius { get; set; } = 1f;
    public int Rings { get; set; } = 64;
    public int RingSegments { get; set; } = 32;
    private protected override object Key => (InnerRadius, OuterRadius, Rings, RingSegments);

    private protected override void Build(PrimBuilder b)
    {
        float c = (InnerRadius + OuterRadius) / 2, tube = MathF.Abs(OuterRadius - InnerRadius) / 2;
        int seg = Math.Max(3, RingSegments);
        var p = new List<(float, float, Vector2)>();
        for (int i = 0; i <= seg; i++)
        {
            float a = i * MathF.Tau / seg;
            p.Add((c + tube * MathF.Cos(a), tube * MathF.Sin(a), new Vector2(MathF.Cos(a), MathF.Sin(a))));
        }
        b.Revolve(p, Rings);
    }
}

// Stand-in for Godot's engine API (stubs/GodotSharp): SurfaceTool, building ArrayMesh surfaces vertex by vertex.
using System.Collections.Generic;

namespace Godot;

/// <summary>Collects vertices with the attributes set before each AddVertex; an attribute is kept when it was
/// set for the first vertex. Appending an indexed surface to an empty tool keeps its index array.</summary>
public partial class SurfaceTool : RefCounted
{
    private readonly List<Vector3> _verts = new();
    private readonly List<Vector3> _normals = new();
    private readonly List<Vector2> _uvs = new();
    private readonly List<Color> _colors = new();
    private List<int>? _indices;
    private bool _hasNormal, _hasUV, _hasColor;
    private Vector3 _normal;
    private Vector2 _uv;
    private Color _color = new(1, 1, 1, 1);
    private bool _setNormal, _setUV, _setColor;

    public SurfaceTool() { }

    public void Begin(Mesh.PrimitiveType primitive)
    {
        // Any other primitive type only raises a warning here, and its vertices are still stored
        // and committed as a triangle list. Godot builds the primitive type that was asked for.
        if (primitive != Mesh.PrimitiveType.Triangles) GD.PushWarning("SurfaceTool: only triangles are kept by the stand-in");
        _verts.Clear(); _normals.Clear(); _uvs.Clear(); _colors.Clear();
        _indices = null;
        _hasNormal = _hasUV = _hasColor = _setNormal = _setUV = _setColor = false;
    }

    public void SetNormal(Vector3 normal) { _normal = normal; _setNormal = true; }
    public void SetUV(Vector2 uV) { _uv = uV; _setUV = true; }
    public void SetColor(Color color) { _color = color; _setColor = true; }

    public void AddVertex(Vector3 vertex)
    {
        if (_verts.Count == 0) (_hasNormal, _hasUV, _hasColor) = (_setNormal, _setUV, _setColor);
        _indices?.Add(_verts.Count);
        _verts.Add(vertex);
        _normals.Add(_normal);
        _uvs.Add(_uv);
        _colors.Add(_color);
    }

    /// <summary>Smooth normals: each triangle's face normal (Godot's clockwise front faces) summed per position.</summary>
    public void GenerateNormals(bool flip = false)
    {
        int count = _indices?.Count ?? _verts.Count;
        var sum = new Dictionary<Vector3, Vector3>();
        for (int t = 0; t + 2 < count; t += 3)
        {
            Vector3 a = _verts[Idx(t)], b = _verts[Idx(t + 1)], c = _verts[Idx(t + 2)];
            var n = (a - c).Cross(a - b);
            foreach (var p in new[] { a, b, c }) sum[p] = sum.TryGetValue(p, out var s) ? s + n : n;
        }
        for (int i = 0; i < _verts.Count; i++)
        {
            var n = sum.TryGetValue(_verts[i], out var s) && s.LengthSquared() > 0 ? s.Normalized() : Vector3.Up;
            _normals[i] = flip ? -n : n;
        }
        _hasNormal = true;
    }

    private int Idx(int i) => _indices != null ? _indices[i] : i;

    /// <summary>Appends a surface of <paramref name="existing"/>, its positions and normals transformed.</summary>
    public void AppendFrom(Mesh existing, int surface, Transform3D transform)
    {
        if (existing?.Surface(surface) is not { } s) return;
        if (_verts.Count == 0)
        {
            (_hasNormal, _hasUV, _hasColor) = (s.Normals != null, s.UVs != null, s.Colors != null);
            if (s.Indices != null) _indices = new List<int>();
        }
        var nb = transform.Basis.Inverse();
        int start = _verts.Count;
        void Add(int i)
        {
            _verts.Add(transform * s.Vertices[i]);
            var n = s.Normals != null && i < s.Normals.Length ? s.Normals[i] : Vector3.Up;
            // Normals go through the inverse transpose so non-uniform scale keeps them perpendicular.
            var tn = new Vector3(MeshMath.Col(nb, 0).Dot(n), MeshMath.Col(nb, 1).Dot(n), MeshMath.Col(nb, 2).Dot(n));
            _normals.Add(tn.LengthSquared() > 0 ? tn.Normalized() : n);
            _uvs.Add(s.UVs != null && i < s.UVs.Length ? s.UVs[i] : default);
            _colors.Add(s.Colors != null && i < s.Colors.Length ? s.Colors[i] : new Color(1, 1, 1, 1));
        }
        if (_indices != null)
        {
            for (int i = 0; i < s.Vertices.Length; i++) Add(i);
            if (s.Indices != null) foreach (int i in s.Indices) _indices.Add(start + i);
            else for (int i = 0; i < s.Vertices.Length; i++) _indices.Add(start + i);
        }
        else if (s.Indices != null) foreach (int i in s.Indices) Add(i);
        else for (int i = 0; i < s.Vertices.Length; i++) Add(i);
    }

    /// <summary>
    /// The flags argument is ignored here, whereas Godot passes it on as the array format flags of
    /// the new surface.
    /// </summary>
    public ArrayMesh Commit(ArrayMesh existing = null, ulong flags = 0)
    {
        var mesh = existing ?? new ArrayMesh();
        if (_verts.Count == 0) return mesh;
        mesh.AddSurface(new MeshSurface
        {
            Vertices = _verts.ToArray(),
            Normals = _hasNormal ? _normals.ToArray() : null,
            UVs = _hasUV ? _uvs.ToArray() : null,
            Colors = _hasColor ? _colors.ToArray() : null,
            Indices = _indices?.ToArray(),
        });
        return mesh;
    }
}

// Stand-in for Godot's engine API (stubs/GodotSharp): Mesh, ArrayMesh, ImporterMesh and their surface arrays.
using System;
using System.Collections.Generic;
using Godot.Collections;

namespace Godot;

/// <summary>One triangle surface as the stand-in keeps it (null arrays are absent).</summary>
internal sealed class MeshSurface
{
    public Vector3[] Vertices = System.Array.Empty<Vector3>();
    public Vector3[]? Normals;
    public Vector2[]? UVs;
    public Color[]? Colors;
    public int[]? Indices;
    public Material? Material;

    public MeshSurface Copy() => (MeshSurface)MemberwiseClone();

    public Aabb Bounds()
    {
        if (Vertices.Length == 0) return default;
        Vector3 min = Vertices[0], max = Vertices[0];
        foreach (var v in Vertices) (min, max) = (MeshMath.Min(min, v), MeshMath.Max(max, v));
        return new Aabb(min, max - min);
    }
}

public partial class Mesh : Resource
{
    public enum ArrayType : long
    {
        Vertex = 0, Normal = 1, Tangent = 2, Color = 3, TexUV = 4, TexUV2 = 5,
        Custom0 = 6, Custom1 = 7, Custom2 = 8, Custom3 = 9, Bones = 10, Weights = 11, Index = 12, Max = 13,
    }

    public enum PrimitiveType : long { Points = 0, Lines = 1, LineStrip = 2, Triangles = 3, TriangleStrip = 4 }

    [Flags]
    public enum ArrayFormat : long { FormatVertex = 1, FormatNormal = 2, FormatTangent = 4, FormatColor = 8, FormatTexUV = 16, FormatIndex = 4096 }

    /// <summary>The surfaces (ArrayMesh: stored; PrimitiveMesh: generated from its properties).</summary>
    internal virtual List<MeshSurface> Surfaces { get; } = new();

    internal MeshSurface? Surface(int idx)
    {
        var s = Surfaces;
        if (idx >= 0 && idx < s.Count) return s[idx];
        GD.PushError($"Mesh: surface index {idx} out of range ({s.Count} surfaces)");
        return null;
    }

    public int GetSurfaceCount() => Surfaces.Count;

    /// <summary>
    /// The tangent, second UV, bone, weight and custom slots stay nil in this stub, because its
    /// surfaces keep none of them; Godot returns them when the surface has them.
    /// </summary>
    public Godot.Collections.Array SurfaceGetArrays(int surfIdx)
    {
        var arr = new Godot.Collections.Array();
        if (Surface(surfIdx) is not { } s) return arr;
        arr.Resize((int)ArrayType.Max);
        arr[(int)ArrayType.Vertex] = (Vector3[])s.Vertices.Clone();
        if (s.Normals != null) arr[(int)ArrayType.Normal] = (Vector3[])s.Normals.Clone();
        if (s.UVs != null) arr[(int)ArrayType.TexUV] = (Vector2[])s.UVs.Clone();
        if (s.Colors != null) arr[(int)ArrayType.Color] = (Color[])s.Colors.Clone();
        if (s.Indices != null) arr[(int)ArrayType.Index] = (int[])s.Indices.Clone();
        return arr;
    }

    public virtual Material SurfaceGetMaterial(int surfIdx) => Surface(surfIdx)?.Material!;

    public virtual void SurfaceSetMaterial(int surfIdx, Material material)
    {
        if (Surface(surfIdx) is { } s) s.Material = material;
    }

    public Aabb GetAabb()
    {
        bool has = false;
        Aabb box = default;
        foreach (var s in Surfaces)
        {
            if (s.Vertices.Length == 0) continue;
            box = has ? box.Merge(s.Bounds()) : s.Bounds();
            has = true;
        }
        return box;
    }
}

public partial class ArrayMesh : Mesh
{
    private List<MeshSurface> _surfaces = new();

    public ArrayMesh() { }

    internal override List<MeshSurface> Surfaces => _surfaces;

    internal override void CopyBuffers() => _surfaces = _surfaces.ConvertAll(s => s.Copy());

    /// <summary>
    /// The primitive type, blendShapes, lods and flags are not kept, and only the vertex, normal,
    /// colour, UV and index arrays are read; Godot stores the other primitive types, blend shapes,
    /// LODs, tangents, second UVs, bones, weights and custom arrays.
    /// </summary>
    public void AddSurfaceFromArrays(PrimitiveType primitive, Godot.Collections.Array arrays, Array<Godot.Collections.Array> blendShapes = null, Dictionary lods = null, ArrayFormat flags = (ArrayFormat)0)
    {
        if (primitive != PrimitiveType.Triangles) GD.PushWarning("ArrayMesh: only triangle surfaces are kept by the stand-in");
        Variant At(ArrayType t) => arrays != null && arrays.Count > (int)t ? arrays[(int)t] : default;
        bool Has(ArrayType t) => At(t).VariantType != Variant.Type.Nil;
        var verts = At(ArrayType.Vertex).AsVector3Array();
        if (verts == null || verts.Length == 0) { GD.PushError("ArrayMesh.AddSurfaceFromArrays: no vertex array"); return; }
        _surfaces.Add(new MeshSurface
        {
            Vertices = verts,
            Normals = Has(ArrayType.Normal) ? At(ArrayType.Normal).AsVector3Array() : null,
            UVs = Has(ArrayType.TexUV) ? At(ArrayType.TexUV).AsVector2Array() : null,
            Colors = Has(ArrayType.Color) ? At(ArrayType.Color).AsColorArray() : null,
            Indices = Has(ArrayType.Index) ? At(ArrayType.Index).AsInt32Array() : null,
        });
    }

    internal void AddSurface(MeshSurface surface) => _surfaces.Add(surface);
}

/// <summary>The importer's mesh: here a holder of the ArrayMesh it turns into.</summary>
public partial class ImporterMesh : Resource
{
    internal ArrayMesh Mesh { get; set; } = new();

    public ArrayMesh GetMesh(ArrayMesh baseMesh = null)
    {
        if (baseMesh == null) return Mesh;
        foreach (var s in Mesh.Surfaces) baseMesh.AddSurface(s.Copy());
        return baseMesh;
    }
}

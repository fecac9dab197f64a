/*
 * Builds and caches render meshes for asset slots. ForSlot instantiates a slot's node tree, and
 * FromNode walks it through Collect, baking each node's transform into the vertices and grouping
 * surfaces by material reference into one surface per material. ForScatter reuses a generated
 * asset's mesh directly when the asset holds exactly one single-surface mesh, returning the
 * transform chain as Fit plus an adjusted material, and otherwise falls back to ForSlot.
 * ForImpostor builds a cross of two textured quads. Each entry point memoizes results in its own
 * static dictionary, and ClearCache empties only the merged-mesh one.
 */
using Godot;

namespace RaltaFen.Game.Terrain;

/// <summary>
/// 将带材质节点的 GLTF 子树合并为单个 ArrayMesh：每个唯一材质一个表面。
/// </summary>
public static class MeshMerge
{
    private static Shader _foliage;
    private static Shader _foliageSolid;

    private static readonly System.Collections.Generic.Dictionary<string, ArrayMesh> Cache = new();

    /// <summary>合并 GLTF 子树；同 slot/seed 复用缓存网格。</summary>
    public static ArrayMesh ForSlot(string slot, int seed = 0)
    {
        // The key joins slot and seed, so slot "rock" with seed 3 gives "rock#3", and each seed
        // variant gets its own merged mesh.
        string key = slot + "#" + seed;
        if (Cache.TryGetValue(key, out var m)) return m;
        var source = AssetLibrary.Instantiate(slot, seed);
        m = FromNode(source);
        // The instantiated tree is only needed while FromNode reads it, so it is freed before the
        // result is cached.
        source.Free();
        Cache[key] = m;
        return m;
    }

    public static void ClearCache() => Cache.Clear();

    private static Shader FoliageShader =>
        _foliage ??= GD.Load<Shader>("res://shaders/foliage.gdshader");

    public static Shader FoliageSolidShader =>
        _foliageSolid ??= GD.Load<Shader>("res://shaders/foliage_solid.gdshader");

    /// <summary>复制镂空叶片材质，换成实心叶片着色器。</summary>
    public static ShaderMaterial SolidTwin(ShaderMaterial cutout)
    {
        // Duplicating first means changing the shader affects only the twin and leaves the cutout
        // material as it was.
        var twin = (ShaderMaterial)cutout.Duplicate();
        twin.Shader = FoliageSolidShader;
        return twin;
    }

    /// <summary>散布用：生成资产只有一个单表面网格时直接复用该网格（Fit = 到根的节点变换链）；
    /// 否则回退到合并网格。</summary>
    public static ScatterMesh ForScatter(string slot, int seed = 0, float sway = 0f)
    {
        // sway > 0 → 返回带摇摆幅度的 ShaderMaterial
        string key = slot + "#" + seed + "#" + sway;
        // Sway is part of the key, so the same slot and seed with different sway amounts are
        // cached as separate entries.
        if (ScatterCache.TryGetValue(key, out var cached)) return cached;
        if (AssetLibrary.HasGenerated(slot))
        {
            var full = AssetLibrary.Instantiate(slot, seed);
            var meshes = new System.Collections.Generic.List<MeshInstance3D>();
            FindMeshes(full, meshes);
            // The mesh can be shared as-is only when there is a single MeshInstance3D and it has a
            // single surface; anything else goes through the merge.
            Mesh mesh = meshes.Count == 1 ? meshes[0].Mesh : null;
            if (mesh != null && mesh.GetSurfaceCount() == 1)
            {
                var mi = meshes[0];
                var fit = Transform3D.Identity;
                // Fit collects local transforms from the mesh node up to the instantiated root,
                // without the root itself, with each parent multiplied on the left. For example,
                // root then A (offset y 1) then mesh (scale 2) gives Fit = A * scale.
                for (Node p = mi; p != null && p != full; p = p.GetParent())
                {
                    if (p is Node3D n3) fit = n3.Transform * fit;
                }
                // The material precedence matches Collect: the instance override first, then the
                // surface override, then the mesh's own surface material.
                var src = mi.MaterialOverride ?? mi.GetSurfaceOverrideMaterial(0) ?? mesh.SurfaceGetMaterial(0);
                Material over = null;
                // Only a BaseMaterial3D source gets an override. A ShaderMaterial or a missing
                // material leaves Override null.
                if (src?.Duplicate() is BaseMaterial3D bm)
                {
                    // The copy takes its colour from vertex colours, drops the normal, AO,
                    // metallic and roughness maps, and fixes roughness at 0.85.
                    bm.VertexColorUseAsAlbedo = true;
                    bm.VertexColorIsSrgb = true;
                    bm.NormalEnabled = false;
                    bm.AOEnabled = false;
                    bm.MetallicTexture = null;
                    bm.Metallic = 0f;
                    bm.RoughnessTexture = null;
                    bm.Roughness = 0.85f;
                    over = bm;
                    if (sway > 0f)
                    {
                        var swayMat = new ShaderMaterial { Shader = FoliageShader };
                        swayMat.SetShaderParameter("albedo_tex", bm.AlbedoTexture);
                        swayMat.SetShaderParameter("albedo_color", bm.AlbedoColor);
                        swayMat.SetShaderParameter("sway_amount", sway);
                        swayMat.SetShaderParameter("sway_height", AssetLibrary.HeightFor(slot));
                        // Assets taller than 3 sway at speed 1, and shorter ones at 1.7.
                        swayMat.SetShaderParameter("sway_speed", AssetLibrary.HeightFor(slot) > 3f ? 1f : 1.7f);
                        over = swayMat;
                    }
                }
                var shared = new ScatterMesh(mesh, fit, over);
                full.Free();
                ScatterCache[key] = shared;
                return shared;
            }
            full.Free();
        }
        // This is reached when the slot isn't generated or isn't a single surface. The merged mesh
        // already has its transforms baked, so Fit is identity and no override is set.
        ScatterCache[key] = new ScatterMesh(ForSlot(slot, seed), Transform3D.Identity, null);
        return ScatterCache[key];
    }
    private static readonly System.Collections.Generic.Dictionary<string, ScatterMesh> ScatterCache = new();

    /// <summary>远景 impostor：两片十字交叉的贴图面片。</summary>
    public static Impostor ForImpostor(string slot, bool skyFade)
    {
        string key = slot + "#" + skyFade;
        if (ImpostorCache.TryGetValue(key, out var hit)) return hit;
        string png = "res://assets/generated/impostor_" + slot + ".png";
        // A missing texture or a missing generated asset caches null, so later calls with that key
        // return at once.
        if (!ResourceLoader.Exists(png) || !AssetLibrary.HasGenerated(slot))
        {
            ImpostorCache[key] = null; return null;
        }
        var full = AssetLibrary.Instantiate(slot, 0);
        var local = RaltaFen.Ai.GlbLoader.LocalAabb(full);
        full.Free();
        // The quad side is the largest AABB extent plus 2%. For a size of (2, 5, 3) that gives
        // 5.1, so the asset fits inside both quads.
        float square = Mathf.Max(local.Size.Y, Mathf.Max(local.Size.X, local.Size.Z)) * 1.02f;
        var c = local.GetCenter();
        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);
        var axes = new[] { Vector3.Right, Vector3.Back };
        for (int axi = 0; axi < axes.Length; axi++)
        {
            var axis = axes[axi];
            // The quad spanning Right faces Back, and the quad spanning Back faces Right.
            var n = axis == Vector3.Right ? Vector3.Back : Vector3.Right;
            // v 递增 = 世界向下
            Vector3 P(float u, float v) => c + axis * (u - 0.5f) * square
                + Vector3.Up * (0.5f - v) * square;
            void Q(float u, float v) { st.SetUV(new Vector2(u, v)); st.SetNormal(n); st.AddVertex(P(u, v)); }
            // Each quad is two triangles that share the (0,0) and (1,1) corners, centred on the
            // AABB centre.
            Q(0, 0); Q(1, 0); Q(1, 1); Q(0, 0); Q(1, 1); Q(0, 1);
        }
        var sm = new ShaderMaterial();
        sm.Shader = GD.Load<Shader>("res://shaders/impostor.gdshader");
        sm.SetShaderParameter("impostor_tex", GD.Load<Texture2D>(png));
        if (skyFade)
        {
            sm.SetShaderParameter("use_sky_fade", true);
            sm.SetShaderParameter("fade_start", 420f);
            sm.SetShaderParameter("fade_end", 1150f);
            // The fade runs from 420 to 1150, and SkyController receives the material so it can
            // drive that fade.
            SkyController.RegisterFade(sm);
        }
        return ImpostorCache[key] = new Impostor(st.Commit(), sm);
    }
    private static readonly System.Collections.Generic.Dictionary<string, Impostor> ImpostorCache = new();

    private static void FindMeshes(Node node, System.Collections.Generic.List<MeshInstance3D> into)
    {
        // Depth-first, including the root itself, and skipping instances that have no mesh.
        if (node is MeshInstance3D mi && mi.Mesh != null) into.Add(mi);
        foreach (Node c in node.GetChildren()) FindMeshes(c, into);
    }

    public static ArrayMesh FromNode(Node3D root)
    {
        // 材质键用对象引用。
        var groups = new System.Collections.Generic.Dictionary<Material, SurfaceTool>();
        // The list keeps materials in the order they were first seen, so surface order is
        // deterministic. Dictionary enumeration order is not guaranteed.
        var order = new System.Collections.Generic.List<Material>();
        Collect(root, Transform3D.Identity, true, groups, order);
        var arr = new ArrayMesh();
        foreach (var material in order)
        {
            // Commit appends a new surface, so right afterwards its index is GetSurfaceCount() -
            // 1.
            groups[material].Commit(arr);
            // 材质颜色取顶点色。
            var dup = material.Duplicate() as Material;
            if (dup is BaseMaterial3D bm)
            {
                bm.VertexColorUseAsAlbedo = true;
                bm.VertexColorIsSrgb = true;
            }
            arr.SurfaceSetMaterial(arr.GetSurfaceCount() - 1, dup);
        }
        return arr;
    }

    private static void Collect(Node node, Transform3D parent, bool isRoot,
        System.Collections.Generic.Dictionary<Material, SurfaceTool> groups,
        System.Collections.Generic.List<Material> order)
    {
        var xf = parent;
        // The root's own transform is skipped so the merged mesh stays in root-local space, and
        // each descendant composes parent * local.
        if (node is Node3D n3 && !isRoot) xf = parent * n3.Transform;
        Mesh mesh = node switch
        {
            MeshInstance3D mi => mi.Mesh,
            ImporterMeshInstance3D imi => imi.Mesh?.GetMesh(),
            _ => null,
        };
        if (mesh != null)
        {
            for (int s = 0; s < mesh.GetSurfaceCount(); s++)
            {
                var mat = (node as GeometryInstance3D)?.MaterialOverride
                    ?? (node as MeshInstance3D)?.GetSurfaceOverrideMaterial(s)
                    ?? mesh.SurfaceGetMaterial(s)
                    ?? Placeholders.Mat(Colors.White, 0.75f, 0f, 0.3f, false);
                // Grouping compares Material references, so two equal-looking but distinct
                // materials still produce separate surfaces.
                if (!groups.TryGetValue(mat, out var tool))
                {
                    tool = new SurfaceTool();
                    tool.Begin(Mesh.PrimitiveType.Triangles);
                    groups[mat] = tool;
                    order.Add(mat);
                }
                // AppendFrom bakes xf into the appended vertices of surface s.
                tool.AppendFrom(mesh, s, xf);
            }
        }
        foreach (Node child in node.GetChildren()) Collect(child, xf, false, groups, order);
    }

    public sealed record ScatterMesh(Mesh Mesh, Transform3D Fit, Material Override);

    public sealed record Impostor(Mesh Mesh, ShaderMaterial Material);
}

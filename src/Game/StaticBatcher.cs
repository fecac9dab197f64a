using Godot;

namespace RaltaFen.Game;

// Display polish that never affects play: a finished room's many small meshes are merged into
// one instance per material and shadow setting, and the originals are freed (one with children only
// loses its mesh). Subtrees under areas, animation players, skeletons and hidden nodes, skinned
// meshes, and meshes with a surface lacking a material are left untouched.
public static class StaticBatcher
{
    public static int Batch(Node3D root)
    {
        // Vertices are baked relative to root, so the batched meshes added under root land where
        // the originals were.
        var inverse = root.GlobalTransform.AffineInverse();
        var groups = new System.Collections.Generic.Dictionary<(Material material, GeometryInstance3D.ShadowCastingSetting shadow), SurfaceTool>();
        var merged = new System.Collections.Generic.List<MeshInstance3D>();
        Collect(root, inverse, groups, merged);
        // Freeing is deferred, so the traversal above never sees removed nodes; childless originals
        // go away at frame end, and the others only drop their mesh so their children stay.
        foreach (var original in merged)
            if (original.GetChildCount() > 0) original.Mesh = null;
            else original.QueueFree();
        foreach (var ((material, shadow), tool) in groups)
        {
            var mesh = tool.Commit();
            root.AddChild(new MeshInstance3D { Name = "Batched", Mesh = mesh, MaterialOverride = material,
                CastShadow = shadow });
        }
        return merged.Count;
    }

    private static void Collect(Node node, Transform3D inverse,
        System.Collections.Generic.Dictionary<(Material, GeometryInstance3D.ShadowCastingSetting), SurfaceTool> groups,
        System.Collections.Generic.List<MeshInstance3D> merged)
    {
        // Animated, skinned or trigger subtrees may move or be queried, and hidden ones must stay
        // hidden, so nothing beneath them is merged.
        if (node is Area3D or AnimationPlayer || node is Skeleton3D || node is Node3D { Visible: false })
            return;
        if (node is MeshInstance3D instance && instance.Mesh != null && instance.Skeleton.IsEmpty
            && instance.Visible)
        {
            var transform = inverse * instance.GlobalTransform;
            bool anyMaterial = true;
            for (int surface = 0; surface < instance.Mesh.GetSurfaceCount(); surface++)
            {
                // Same precedence as rendering: instance override, then surface override, then the
                // mesh's own material.
                var material = instance.MaterialOverride ?? instance.GetSurfaceOverrideMaterial(surface) ?? instance.Mesh.SurfaceGetMaterial(surface);
                if (material == null)
                {
                    // One surface without a material leaves the whole instance unbatched rather
                    // than splitting it.
                    anyMaterial = false;
                    break;
                }
            }
            if (anyMaterial)
            {
                for (int surface = 0; surface < instance.Mesh.GetSurfaceCount(); surface++)
                {
                    var material = instance.MaterialOverride ?? instance.GetSurfaceOverrideMaterial(surface) ?? instance.Mesh.SurfaceGetMaterial(surface);
                    // Grouping by shadow setting as well keeps shadow-only or no-shadow meshes
                    // distinct after merging.
                    var key = (material, instance.CastShadow);
                    if (!groups.TryGetValue(key, out var tool))
                    {
                        tool = new SurfaceTool();
                        tool.Begin(Mesh.PrimitiveType.Triangles);
                        groups[key] = tool;
                    }
                    tool.AppendFrom(instance.Mesh, surface, transform);
                }
                merged.Add(instance);
            }
        }
        foreach (Node child in node.GetChildren())
            Collect(child, inverse, groups, merged);
    }
}

using Godot;
using System.Collections.Generic;

namespace RaltaFen.Ai;

/// <summary>
/// Loads GLB/GLTF models and normalizes them for display. <c>Fit</c> builds a
/// pivot Node3D (game code touches ONLY the pivot's origin/scale/rotation) over a
/// <c>Fit</c> node that owns the normalization transform, with the model inside it.
/// </summary>
public static class GlbLoader
{
    /// <summary>Load a GLB/GLTF from disk as a Godot scene-node instance;
    /// res:// scenes go through the resource loader first.</summary>
    public static Node3D LoadFile(string path)
    {
        if (path.StartsWith("res://") && ResourceLoader.Exists(path))
        {
            var packed = ResourceLoader.Load<PackedScene>(path, cacheMode: ResourceLoader.CacheMode.Reuse);
            if (packed?.Instantiate() is Node3D n) return n;
        }
        string fs = path.StartsWith("res://") || path.StartsWith("user://") ? ProjectSettings.GlobalizePath(path) : path;
        if (!System.IO.File.Exists(fs)) return null;
        var doc = new GltfDocument();
        var state = new GltfState();
        if (doc.AppendFromFile(fs, state) != Error.Ok) return null;
        return doc.GenerateScene(state) as Node3D;
    }

    /// <summary>
    /// Downscale every material's textures larger than <paramref name="max"/> px
    /// so their longest side is <paramref name="max"/>, regenerating mipmaps.
    /// </summary>
    public static void ShrinkTextures(Node node, int max)
    {
        if (node is MeshInstance3D mi && mi.Mesh != null)
            for (int s = 0; s < mi.Mesh.GetSurfaceCount(); s++)
            {
                if (mi.Mesh.SurfaceGetMaterial(s) is not BaseMaterial3D m) continue;
                foreach (var p in System.Enum.GetValues<BaseMaterial3D.TextureParam>())
                {
                    // Max is the enum's count sentinel, not a real texture slot.
                    if (p == BaseMaterial3D.TextureParam.Max) continue;
                    if (m.GetTexture(p) is not Texture2D tex) continue;
                    if (Mathf.Max(tex.GetWidth(), tex.GetHeight()) <= max) continue;
                    var img = tex.GetImage();
                    if (img == null || img.IsEmpty()) continue;
                    // Resizing needs uncompressed pixel data, so compressed images are
                    // decompressed first.
                    if (img.IsCompressed()) img.Decompress();
                    // Scale by the longest side to keep the aspect ratio; e.g. max 1024 on a
                    // 4096x2048 texture gives 0.25, so 1024x512.
                    float sc = max / (float)Mathf.Max(img.GetWidth(), img.GetHeight());
                    // Clamp to 1 so a very thin texture never gets a zero-pixel side.
                    img.Resize(Mathf.Max(1, (int)(img.GetWidth() * sc)),
                               Mathf.Max(1, (int)(img.GetHeight() * sc)),
                               Image.Interpolation.Bilinear);
                    img.GenerateMipmaps(false);
                    // A new texture replaces the old one on the shared material, so every mesh
                    // that uses this material sees the shrunk copy.
                    m.SetTexture(p, ImageTexture.CreateFromImage(img));
                }
            }
        foreach (var c in node.GetChildren()) ShrinkTextures(c, max);
    }

    /// <summary>Load a GLB from an in-memory byte array (a batched result).</summary>
    public static Node3D LoadBuffer(byte[] glb)
    {
        var doc = new GltfDocument();
        var state = new GltfState();
        if (doc.AppendFromBuffer(glb, "", state) != Error.Ok) return null;
        return doc.GenerateScene(state) as Node3D;
    }

    /// <summary>
    /// Returns a new <c>Fit</c>-normalized <paramref name="name"/> pivot with
    /// <paramref name="model"/> inside, so its aabb is [0,height] vertically,
    /// centered in XZ at the pivot origin. <paramref name="fitLargest"/> scales
    /// to the AABB's largest axis instead of its height; the fit node is then
    /// turned by <paramref name="yawDegrees"/>.
    /// </summary>
    public static Node3D Fit(Node3D model, float height, float yawDegrees = 0, string name = "ModelPivot",
        bool fitLargest = false)
    {
        // The box is measured before reparenting, in the model's own frame, so the model's
        // existing transform is not included.
        var box = LocalAabb(model);
        var pivot = new Node3D { Name = name };
        var fit = new Node3D { Name = "Fit" };
        pivot.AddChild(fit);
        fit.AddChild(model);
        float dim = fitLargest ? Mathf.Max(box.Size.X, Mathf.Max(box.Size.Y, box.Size.Z)) : box.Size.Y;
        // A flat or empty box (dim near zero) keeps scale 1 rather than dividing by zero.
        float s = dim > 1e-4f ? height / dim : 1f;
        var c = box.GetCenter();
        // Shift so the box's XZ center sits on the origin and its bottom on y=0; the shift is in
        // the model's frame and the Fit node's scale applies on top of it.
        model.Position -= new Vector3(c.X, box.Position.Y, c.Z);
        fit.Scale = Vector3.One * s;
        // Yaw goes on the Fit node, leaving the pivot's rotation free for game code.
        fit.RotationDegrees = new Vector3(0, yawDegrees, 0);
        return pivot;
    }

    /// <summary>4-legged rig feet: for every bone whose name ends in
    /// <c>_Limb_0</c>, the descendant with the lowest rest origin. Returns the
    /// skeleton and those bones only when exactly four limbs are found.
    /// </summary>
    public static (Skeleton3D skel, int[] legs)? FindFeet(Node root)
    {
        var skel = FindSkeleton(root);
        if (skel == null) return null;
        var legs = new List<int>();
        for (int b = 0; b < skel.GetBoneCount(); b++)
        {
            // the foot is the lowest rest point in the limb.
            string name = skel.GetBoneName(b);
            // Every bone ending in _Limb_0 starts its own search, whether or not it lies inside
            // another limb.
            if (!name.EndsWith("_Limb_0")) continue;
            var best = b;
            var stack = new Stack<int>();
            stack.Push(b);
            while (stack.Count > 0)
            {
                int idx = stack.Pop();
                // Ties keep the earlier bone, so the limb's root wins when nothing lies lower.
                if (skel.GetBoneGlobalRest(idx).Origin.Y < skel.GetBoneGlobalRest(best).Origin.Y) best = idx;
                foreach (int ci in skel.GetBoneChildren(idx)) stack.Push(ci);
            }
            legs.Add(best);
        }
        // Any count other than four, including zero, gives null rather than a partial list.
        return legs.Count == 4 ? (skel, legs.ToArray()) : null;
    }

    /// <summary>First <see cref="Skeleton3D"/> anywhere under <paramref name="root"/>.</summary>
    public static Skeleton3D FindSkeleton(Node root)
    {
        if (root is Skeleton3D s) return s;
        foreach (var c in root.GetChildren())
            if (FindSkeleton(c) is { } found) return found;
        return null;
    }

    /// <summary>LOCAL aabb of all mesh data under <paramref name="root"/>,
    /// in the root's frame. A skinned mesh whose skin has a bind entry is placed
    /// by its first bind: skeleton rest transform * bone global rest * bind pose.
    /// Falls back to a unit box standing on the origin when there is no mesh.</summary>
    public static Aabb LocalAabb(Node3D root)
    {
        bool has = false;
        var box = default(Aabb);
        // The root's own transform is skipped (isRoot), so the box lies in the root's local frame.
        Accumulate(root, Transform3D.Identity, ref box, ref has, isRoot: true, root);
        // The fallback is a 1x1x1 box with its base on y=0, which Fit scales as if the model were
        // one unit tall.
        return has ? box : new Aabb(new Vector3(-0.5f, 0, -0.5f), Vector3.One);
    }

    /// <summary>Relative transform of <paramref name="node"/> in
    /// <paramref name="root"/>'s space (product of ancestor node
    /// transforms), valid for a node under <paramref name="root"/>.</summary>
    static Transform3D RelativeTo(Node root, Node node)
    {
        var xf = Transform3D.Identity;
        for (var p = node; p != null && p != root; p = p.GetParent())
            if (p is Node3D n3) xf = n3.Transform * xf;
        return xf;
    }

    static void Accumulate(Node node, Transform3D parentToRoot, ref Aabb result, ref bool has,
        bool isRoot, Node root)
    {
        var xform = parentToRoot;
        if (node is Node3D n && !isRoot) xform = parentToRoot * n.Transform;
        if (node is MeshInstance3D mi && mi.Mesh != null)
        {
            // Skinned meshes are placed by their first bind entry.
            var pose = xform;
            var skin = mi.Skin;
            if (skin != null && skin.GetBindCount() > 0
                && !mi.Skeleton.IsEmpty
                && mi.GetNodeOrNull(mi.Skeleton) is Skeleton3D skel)
            {
                int b = skin.GetBindBone(0);
                // A bind with no bone index is looked up by its bind name instead.
                if (b < 0) b = skel.FindBone(skin.GetBindName(0));
                // When the bone cannot be found either, the mesh keeps its plain node transform.
                if (b >= 0) pose = RelativeTo(root, skel) * skel.GetBoneGlobalRest(b) * skin.GetBindPose(0);
            }
            // Transforming an AABB yields the axis-aligned box around the rotated one, so
            // rotations can enlarge it.
            var box = pose * mi.Mesh.GetAabb();
            result = has ? result.Merge(box) : box;
            has = true;
        }
        foreach (var c in node.GetChildren()) Accumulate(c, xform, ref result, ref has, false, root);
    }

    /// <summary>First <see cref="AnimationPlayer"/> anywhere under
    /// <paramref name="root"/>.</summary>
    public static AnimationPlayer FindAnimationPlayer(Node root)
    {
        if (root is AnimationPlayer ap) return ap;
        foreach (var c in root.GetChildren())
            if (FindAnimationPlayer(c) is { } found) return found;
        return null;
    }
}

/// <summary>Builder-style helpers so scene-wiring code can read top-down.</summary>
public static class NodeExtensions
{
    /// <summary>Add <paramref name="child"/> to <paramref name="parent"/> and
    /// return the parent — lets wiring code read top-down as a nested-call tree.</summary>
    public static T WithChild<T>(this T parent, Node child) where T : Node
    {
        // Returns the parent rather than the child, so calls can be nested.
        parent.AddChild(child);
        return parent;
    }
}

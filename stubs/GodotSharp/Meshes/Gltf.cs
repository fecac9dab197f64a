// Stand-in for Godot's engine API (stubs/GodotSharp): GltfDocument/GltfState (GLB/glTF read through SharpGLTF.Core) and ImporterMeshInstance3D.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using G = SharpGLTF.Schema2;

namespace Godot;

/// <summary>Holds what AppendFrom* read: the parsed glTF model and the scene's name.</summary>
public partial class GltfState : Resource
{
    internal G.ModelRoot? Model;
    internal string SceneName = "";

    public GltfState() { }
}

/// <summary>Reads GLB/glTF with SharpGLTF and builds Godot-shaped node trees: Node3D per glTF node,
/// MeshInstance3D with an ArrayMesh (+StandardMaterial3D) per mesh, one Skeleton3D named "Skeleton3D" holding
/// the skins' joints with the skinned meshes under it, and an AnimationPlayer named "AnimationPlayer".</summary>
public partial class GltfDocument : Resource
{
    public GltfDocument() { }

    private static readonly G.ReadSettings Settings = new() { Validation = SharpGLTF.Validation.ValidationMode.TryFix };

    /// <summary>
    /// The flags argument is ignored in this stub, unlike Godot, which reads it as import flags.
    /// </summary>
    public Error AppendFromBuffer(byte[] bytes, string basePath, GltfState state, uint flags = 0) =>
        Read(bytes, basePath, state, "");

    /// <summary>
    /// The flags argument is ignored here too, unlike Godot.
    /// </summary>
    public Error AppendFromFile(string path, GltfState state, uint flags = 0, string basePath = "")
    {
        string fs = path.StartsWith("res://") || path.StartsWith("user://") ? ProjectSettings.GlobalizePath(path) : path;
        if (!File.Exists(fs)) return Error.FileNotFound;
        byte[] bytes;
        try { bytes = File.ReadAllBytes(fs); }
        catch (IOException) { return Error.FileCantOpen; }
        return Read(bytes, string.IsNullOrEmpty(basePath) ? Path.GetDirectoryName(Path.GetFullPath(fs)) ?? "" : basePath,
            state, Path.GetFileNameWithoutExtension(fs));
    }

    private static Error Read(byte[] bytes, string basePath, GltfState state, string name)
    {
        if (bytes == null || bytes.Length == 0 || state == null) return Error.InvalidParameter;
        try
        {
            bool glb = bytes.Length >= 4 && bytes[0] == 'g' && bytes[1] == 'l' && bytes[2] == 'T' && bytes[3] == 'F';
            if (glb) state.Model = G.ModelRoot.ParseGLB(bytes, Settings);
            else
            {
                var ctx = G.ReadContext.Create(uri => File.ReadAllBytes(Path.Combine(basePath ?? "", Uri.UnescapeDataString(uri))))
                    .WithSettingsFrom(Settings);
                state.Model = ctx.ReadTextSchema2(new MemoryStream(bytes));
            }
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            GD.PushError($"GltfDocument: cannot read glTF data: {e.Message}");
            return Error.FileCorrupt;
        }
        state.SceneName = name;
        return Error.Ok;
    }

    /// <summary>
    /// bakeFps, trimming and removeImmutableTracks are ignored in this stub, unlike Godot, which
    /// uses them when it bakes and trims imported animations; here the glTF keys are copied as they
    /// are.
    /// </summary>
    public Node GenerateScene(GltfState state, float bakeFps = 30, bool trimming = false, bool removeImmutableTracks = true)
    {
        if (state?.Model is not { } model) return null!;
        try { return new SceneBuilder(model).Build(string.IsNullOrEmpty(state.SceneName) ? "Scene" : state.SceneName); }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            GD.PushError($"GltfDocument: cannot build the scene: {e.Message}");
            return null!;
        }
    }

    private sealed class SceneBuilder
    {
        private readonly G.ModelRoot _m;
        private readonly Dictionary<int, Node3D> _nodes = new();
        private readonly Dictionary<int, int> _bones = new();   // glTF joint node -> bone index
        private readonly Dictionary<int, ArrayMesh> _meshes = new();
        private readonly Dictionary<int, Material> _materials = new();
        private readonly Dictionary<int, Texture2D?> _textures = new();
        private readonly HashSet<int> _joints;
        private Skeleton3D? _skeleton;
        private Node3D _root = null!;

        public SceneBuilder(G.ModelRoot m)
        {
            _m = m;
            _joints = m.LogicalSkins.SelectMany(s => s.Joints).Select(n => n.LogicalIndex).ToHashSet();
        }

        public Node3D Build(string name)
        {
            _root = new Node3D { Name = Clean(name) };
            var scene = _m.DefaultScene ?? _m.LogicalScenes.FirstOrDefault();
            if (scene == null) return _root;
            if (_m.LogicalAnimations.Count > 0)
                _root.AddChild(new AnimationPlayer { Name = "AnimationPlayer" });   // first, so it poses the bones before modifiers run
            var tops = scene.VisualChildren.ToList();
            if (_joints.Count > 0) BuildSkeleton(tops);
            foreach (var n in tops) Visit(n, _root);
            if (_root.GetNodeOrNull("AnimationPlayer") is AnimationPlayer player) BuildAnimations(player);
            return _root;
        }

        private static string Clean(string? s) =>
            string.IsNullOrEmpty(s) ? "" : new string(s.Select(c => c is '.' or ':' or '@' or '/' or '"' or '%' ? '_' : c).ToArray());

        private static Transform3D Xf(System.Numerics.Matrix4x4 m) => new(
            new Basis(new Vector3(m.M11, m.M12, m.M13), new Vector3(m.M21, m.M22, m.M23), new Vector3(m.M31, m.M32, m.M33)),
            new Vector3(m.M41, m.M42, m.M43));

        private bool IsJoint(G.Node n) => _joints.Contains(n.LogicalIndex);

        private G.Node? JointAncestor(G.Node n)
        {
            for (var p = n.VisualParent; p != null; p = p.VisualParent) if (IsJoint(p)) return p;
            return null;
        }

        /// <summary>All joints become bones of one Skeleton3D, placed where the first root joint's parent is;
        /// bone rests are the joints' transforms relative to their nearest joint ancestor (or that parent).</summary>
        private void BuildSkeleton(List<G.Node> tops)
        {
            // All skins' joints go into one Skeleton3D here, whereas Godot builds separate
            // skeletons for skins whose joint sets do not connect.
            var all = tops.SelectMany(t => Flatten(t)).ToList();
            var firstRoot = all.FirstOrDefault(n => IsJoint(n) && JointAncestor(n) == null);
            if (firstRoot == null) return;
            _skeleton = new Skeleton3D { Name = "Skeleton3D" };
            var skelParent = firstRoot.VisualParent;
            var skelWorldInv = skelParent != null ? Xf(skelParent.WorldMatrix).AffineInverse() : Transform3D.Identity;
            foreach (var n in all.Where(IsJoint))
            {
                var anc = JointAncestor(n);
                var rest = (anc != null ? Xf(anc.WorldMatrix).AffineInverse() : skelWorldInv) * Xf(n.WorldMatrix);
                string bone = Clean(n.Name);
                if (bone.Length == 0 || _skeleton.FindBone(bone) >= 0) bone = $"{(bone.Length == 0 ? "bone" : bone)}_{n.LogicalIndex}";
                _bones[n.LogicalIndex] = _skeleton.AddBoneInternal(bone, anc != null ? _bones[anc.LogicalIndex] : -1, rest);
            }
            _skelParentIndex = skelParent?.LogicalIndex ?? -1;
            if (_skelParentIndex < 0) _root.AddChild(_skeleton);
        }

        private int _skelParentIndex = -1;

        private static IEnumerable<G.Node> Flatten(G.Node n) => new[] { n }.Concat(n.VisualChildren.SelectMany(Flatten));

        private void Visit(G.Node n, Node parent)
        {
            Node next;
            if (IsJoint(n)) next = _skeleton!;
            else
            {
                Node3D node;
                bool skinned = n.Mesh != null && n.Skin != null && _skeleton != null;
                if (n.Mesh != null)
                {
                    var mi = new MeshInstance3D { Mesh = MeshFor(n.Mesh) };
                    if (skinned) { mi.Skin = SkinFor(n.Skin!); mi.Skeleton = new NodePath(".."); }
                    node = mi;
                }
                else node = new Node3D();
                node.Name = Clean(n.Name) is { Length: > 0 } nm ? nm : (n.Mesh != null ? "MeshInstance3D" : "Node3D") + n.LogicalIndex;
                if (skinned) _skeleton!.AddChild(node);   // skinned meshes live under their skeleton, unmoved
                else
                {
                    // Under a bone the node keeps its rest placement relative to the skeleton.
                    node.Transform = parent == _skeleton && JointAncestor(n) is { } j
                        ? _skeleton.GetBoneGlobalRest(_bones[j.LogicalIndex]) * Xf(n.LocalMatrix)
                        : Xf(n.LocalMatrix);
                    parent.AddChild(node);
                }
                _nodes[n.LogicalIndex] = node;
                if (n.LogicalIndex == _skelParentIndex && _skeleton != null) node.AddChild(_skeleton);
                next = skinned ? parent : node;
            }
            foreach (var c in n.VisualChildren) Visit(c, next);
        }

        private Skin SkinFor(G.Skin s)
        {
            var skin = new Skin();
            for (int i = 0; i < s.JointsCount; i++)
            {
                var (joint, ibm) = s.GetJoint(i);
                if (_bones.TryGetValue(joint.LogicalIndex, out int bone))
                    skin.AddBindInternal(bone, _skeleton!.GetBoneName(bone), Xf(ibm));
            }
            return skin;
        }

        private ArrayMesh MeshFor(G.Mesh gm)
        {
            if (_meshes.TryGetValue(gm.LogicalIndex, out var cached)) return cached;
            var mesh = new ArrayMesh();
            foreach (var p in gm.Primitives)
            {
                // Only triangle primitives are kept in this stub; Godot also imports point and
                // line primitives.
                if (p.DrawPrimitiveType != G.PrimitiveType.TRIANGLES || p.GetVertexAccessor("POSITION") is not { } pos) continue;
                var verts = pos.AsVector3Array().Select(v => new Vector3(v.X, v.Y, v.Z)).ToArray();
                // glTF's front faces are counter-clockwise, Godot's clockwise: each triangle is flipped.
                var idx = p.IndexAccessor != null ? p.GetIndices().Select(i => (int)i).ToArray() : Enumerable.Range(0, verts.Length).ToArray();
                for (int t = 0; t + 2 < idx.Length; t += 3) (idx[t + 1], idx[t + 2]) = (idx[t + 2], idx[t + 1]);
                // Tangents, TEXCOORD_1, JOINTS_0/WEIGHTS_0 and morph targets are not read here, so
                // skinned surfaces carry no bone weights, unlike Godot's importer, which imports
                // them.
                mesh.AddSurface(new MeshSurface
                {
                    Vertices = verts,
                    Normals = p.GetVertexAccessor("NORMAL")?.AsVector3Array().Select(v => new Vector3(v.X, v.Y, v.Z)).ToArray(),
                    UVs = p.GetVertexAccessor("TEXCOORD_0")?.AsVector2Array().Select(v => new Vector2(v.X, v.Y)).ToArray(),
                    Colors = p.GetVertexAccessor("COLOR_0")?.AsColorArray(1f).Select(c => new Color(c.X, c.Y, c.Z, c.W)).ToArray(),
                    Indices = idx,
                    Material = p.Material != null ? MaterialFor(p.Material) : null,
                });
            }
            return _meshes[gm.LogicalIndex] = mesh;
        }

        private static float ToSrgb(float c) =>
            c <= 0.0031308f ? c * 12.92f : 1.055f * MathF.Pow(c, 1f / 2.4f) - 0.055f;

        private Material MaterialFor(G.Material gm)
        {
            if (_materials.TryGetValue(gm.LogicalIndex, out var cached)) return cached;
            // Only base colour (factor and texture), the metallic and roughness factors, BLEND
            // alpha and double-sidedness are read here; Godot also imports normal, emission,
            // occlusion and metallic-roughness textures and the MASK alpha cutoff.
            var mat = new StandardMaterial3D();
            if (gm.FindChannel("BaseColor") is { } bc)
            {
                var c = bc.Color;
                mat.AlbedoColor = new Color(ToSrgb(c.X), ToSrgb(c.Y), ToSrgb(c.Z), c.W);
                if (bc.Texture?.PrimaryImage is { } img && TextureFor(img) is { } tex) mat.AlbedoTexture = tex;
            }
            if (gm.FindChannel("MetallicRoughness") is { } mr)
            {
                mat.Metallic = mr.GetFactor("MetallicFactor");
                mat.Roughness = mr.GetFactor("RoughnessFactor");
            }
            if (gm.Alpha == G.AlphaMode.BLEND) mat.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
            if (gm.DoubleSided) mat.CullMode = BaseMaterial3D.CullModeEnum.Disabled;
            return _materials[gm.LogicalIndex] = mat;
        }

        private Texture2D? TextureFor(G.Image gi)
        {
            if (_textures.TryGetValue(gi.LogicalIndex, out var cached)) return cached;
            var content = gi.Content;
            var img = new Image();
            byte[] bytes = content.Content.ToArray();
            var err = content.IsPng ? img.LoadPngFromBuffer(bytes) : content.IsJpg ? img.LoadJpgFromBuffer(bytes)
                : content.IsWebp ? img.LoadWebpFromBuffer(bytes) : Error.FileUnrecognized;
            return _textures[gi.LogicalIndex] = err == Error.Ok ? ImageTexture.CreateFromImage(img) : null;
        }

        /// <summary>Path from the scene root to a node, as the player's tracks name it.</summary>
        private string PathOf(Node n)
        {
            var parts = new List<string>();
            for (var p = n; p != null && p != _root; p = p.GetParent()) parts.Insert(0, p.Name.ToString());
            return string.Join('/', parts);
        }

        private void BuildAnimations(AnimationPlayer player)
        {
            var lib = new AnimationLibrary();
            foreach (var ga in _m.LogicalAnimations)
            {
                string name = Clean(ga.Name) is { Length: > 0 } nm ? nm : "animation_" + ga.LogicalIndex;
                var anim = new Animation { Length = ga.Duration };
                string lower = name.ToLowerInvariant();
                if (lower.StartsWith("loop") || lower.EndsWith("loop") || lower.StartsWith("cycle") || lower.EndsWith("cycle"))
                    anim.LoopMode = Animation.LoopModeEnum.Linear;
                foreach (var ch in ga.Channels)
                {
                    if (ch.TargetNode is not { } tn) continue;
                    string path = _bones.TryGetValue(tn.LogicalIndex, out int bone)
                        ? PathOf(_skeleton!) + ":" + _skeleton!.GetBoneName(bone)
                        : _nodes.TryGetValue(tn.LogicalIndex, out var node) ? PathOf(node) : "";
                    if (path.Length == 0) continue;
                    switch (ch.TargetNodePath)
                    {
                        case G.PropertyPath.translation when ch.GetTranslationSampler() is { } s:
                            AddTrack(anim, Animation.TrackType.Position3D, path, s.InterpolationMode, Keys(s), (a, i, t, v) => a.PositionTrackInsertKey(i, t, new Vector3(v.X, v.Y, v.Z)));
                            break;
                        case G.PropertyPath.scale when ch.GetScaleSampler() is { } s:
                            AddTrack(anim, Animation.TrackType.Scale3D, path, s.InterpolationMode, Keys(s), (a, i, t, v) => a.ScaleTrackInsertKey(i, t, new Vector3(v.X, v.Y, v.Z)));
                            break;
                        case G.PropertyPath.rotation when ch.GetRotationSampler() is { } s:
                            AddTrack(anim, Animation.TrackType.Rotation3D, path, s.InterpolationMode, Keys(s), (a, i, t, q) => a.RotationTrackInsertKey(i, t, new Quaternion(q.X, q.Y, q.Z, q.W)));
                            break;
                    }
                }
                lib.AddAnimation(name, anim);
            }
            player.AddAnimationLibraryInternal("", lib);
        }

        /// <summary>The sampler's keyed values (cubic-spline keys keep their value, not their tangents).</summary>
        private static IEnumerable<(float, T)> Keys<T>(G.IAnimationSampler<T> s) =>
            s.InterpolationMode == G.AnimationInterpolationMode.CUBICSPLINE ? s.GetCubicKeys().Select(k => (k.Item1, k.Item2.Item2)) : s.GetLinearKeys();

        private static void AddTrack<T>(Animation anim, Animation.TrackType type, string path, G.AnimationInterpolationMode mode,
            IEnumerable<(float, T)> keys, Action<Animation, int, double, T> insert)
        {
            int track = anim.AddTrack(type);
            anim.TrackSetPath(track, new NodePath(path));
            if (mode == G.AnimationInterpolationMode.STEP) anim.TrackSetInterpolationType(track, Animation.InterpolationType.Nearest);
            foreach (var (t, v) in keys) insert(anim, track, t, v);
        }
    }
}

/// <summary>The importer's mesh node (kept for callers that look for it; GenerateScene makes MeshInstance3D).</summary>
public partial class ImporterMeshInstance3D : Node3D
{
    public ImporterMesh Mesh { get; set; }
}

// Stand-in for the AI vendors' servers: the 3D models it makes (GLB through SharpGLTF.Core): a
// textured lathe from an input picture's silhouette, and a rigged, animated quadruped.
using System.Numerics;
using SharpGLTF.Schema2;

namespace AiServices;

/// <summary>
/// Builds binary glTF (GLB) models with SharpGLTF in place of a vendor's 3D generation. Part
/// gathers positions, UVs, colours and at most two joint weights per vertex, Grid stitches each
/// rings-by-segments patch into triangles, and Mesh makes each Part one primitive with its own
/// material. FromPicture lathes the picture's per-row subject width around the Y axis and textures
/// it with the source PNG, so the mesh follows only the input's silhouette and colours. Quadruped
/// gives every source the same 25-bone pig and the same walk; the picture sets only its two
/// colours.
/// </summary>
public static class Models
{
    /// <summary>Mesh data of one primitive (one material).</summary>
    sealed class Part
    {
        public readonly List<Vector3> Pos = [];
        public readonly List<Vector2> Uv = [];
        public readonly List<Vector4> Col = [];
        public readonly List<(int J0, int J1, float W1)> Joints = [];
        public readonly List<int> Idx = [];
        public Vector4 Colour = Vector4.One;

        /// <summary>A rings x segs grid closed around its axis: vertex(ring, seg) gives each point.</summary>
        public void Grid(int rings, int segs, Func<int, int, (Vector3 P, Vector2 Uv, Vector4 C, (int, int, float) J)> vertex)
        {
            int b = Pos.Count;
            for (int r = 0; r <= rings; r++)
            for (int s = 0; s <= segs; s++)
            {
                var v = vertex(r, s);
                Pos.Add(v.P); Uv.Add(v.Uv); Col.Add(v.C); Joints.Add(v.J);
            }
            for (int r = 0; r < rings; r++)
            for (int s = 0; s < segs; s++)
            {
                int a = b + r * (segs + 1) + s, c = a + segs + 1;
                Idx.AddRange([a, a + 1, c, a + 1, c + 1, c]);
            }
        }

        /// <summary>An ellipsoid; weight(point) picks its joints.</summary>
        public void Ellipsoid(Vector3 centre, Vector3 radii, Func<Vector3, (int, int, float)> weight, int segs = 16) =>
            Grid(segs / 2, segs, (r, s) =>
            {
                float th = MathF.PI * r / (segs / 2), ph = 2 * MathF.PI * s / segs;
                var p = centre + radii * new Vector3(MathF.Cos(th), MathF.Sin(th) * MathF.Cos(ph), -MathF.Sin(th) * MathF.Sin(ph));   // winding outward
                return (p, new Vector2(s / (float)segs, r / (segs / 2f)), Colour, weight(p));
            });

        /// <summary>A capped tube from a to b (radius ra at a, rb at b).</summary>
        public void Tube(Vector3 a, Vector3 b, float ra, float rb, Func<Vector3, (int, int, float)> weight, int segs = 10)
        {
            var axis = Vector3.Normalize(b - a);
            var u = Vector3.Normalize(Vector3.Cross(axis, MathF.Abs(axis.Y) < .9f ? Vector3.UnitY : Vector3.UnitX));
            var v = Vector3.Cross(axis, u);
            Grid(5, segs, (r, s) =>
            {
                // rings 0 and 5 are the cap centres, 1..4 the wall
                float t = Math.Clamp((r - 1) / 3f, 0, 1), rad = r is 0 or 5 ? 0 : ra + (rb - ra) * t, ph = 2 * MathF.PI * s / segs;
                var p = a + (b - a) * t + rad * (MathF.Cos(ph) * u + MathF.Sin(ph) * v);
                return (p, new Vector2(s / (float)segs, t), Colour, weight(p));
            });
        }
    }

    /// <summary>
    /// image_to_model / text_to_model: a lathe whose radius per height follows the width of the
    /// picture's subject on that row, textured with the picture and vertex-coloured from it.
    /// The face count stays within faceLimit.
    /// </summary>
    public static byte[] FromPicture(Pic src, int faceLimit)
    {
        var pic = src.Cover(128, 128);
        var bg = pic.Background();
        int n = 64;
        while (n > 8 && 2 * n * (n + 2) > faceLimit) n--;
        var half = new float[n + 1];
        for (int r = 0; r <= n; r++)
        {
            int y = (int)(r / (float)n * 127), lo = 128, hi = -1;
            for (int x = 0; x < 128; x++)
                if (Pic.Dist(pic.Get(x, y), bg) > .12f) { lo = Math.Min(lo, x); hi = x; }
            half[r] = hi < 0 ? 0 : (hi - lo + 1) / 256f;
        }
        if (half.All(h => h == 0))   // no subject to follow: a rounded pot shape
            for (int r = 0; r <= n; r++) half[r] = .3f + .15f * MathF.Sin(MathF.PI * r / n);
        var part = new Part { Colour = Vector4.One };
        part.Grid(n + 2, n, (r, s) =>
        {
            // ring 0 / n+2 are the poles; ring k in 1..n+1 is picture row k-1 (top to bottom)
            int row = Math.Clamp(r - 1, 0, n);
            float rad = r == 0 || r == n + 2 ? 0 : half[row], ph = 2 * MathF.PI * s / n, y = 1 - row / (float)n;
            float u = .5f + rad * MathF.Cos(ph), v = row / (float)n;
            var c = pic.Get((int)(u * 127), (int)(v * 127));
            return (new Vector3(rad * MathF.Cos(ph), y, rad * MathF.Sin(ph)), new Vector2(u, v), new Vector4(c.R, c.G, c.B, 1), default);
        });
        var model = ModelRoot.CreateModel();
        var mesh = Mesh(model, "model", [part], src.Png(), skinned: false);
        model.UseScene("Scene").CreateNode("model").Mesh = mesh;
        return model.WriteGLB().ToArray();
    }

    // The quadruped's bones: name, parent index, rest position in model space (+X forward, +Y up, +Z right).
    static readonly (string Name, int Parent, Vector3 At)[] Bones =
    [
        ("Root", -1, new(0, 0, 0)),                     // 0
        ("Spine_0", 0, new(-.25f, .55f, 0)),            // 1 hips
        ("Spine_1", 1, new(.22f, .58f, 0)),             // 2 chest
        ("Head_0", 2, new(.5f, .7f, 0)),                // 3
        ("Ear_Left_0", 3, new(.5f, .86f, -.1f)),        // 4
        ("Ear_Left_1", 4, new(.53f, .97f, -.14f)),      // 5
        ("Ear_Right_0", 3, new(.5f, .86f, .1f)),        // 6
        ("Ear_Right_1", 6, new(.53f, .97f, .14f)),      // 7
        ("Snout_0", 3, new(.66f, .66f, 0)),             // 8
        ("Snout_1", 8, new(.76f, .65f, 0)),             // 9
        ("Tail_0", 1, new(-.46f, .62f, 0)),             // 10
        ("Tail_1", 10, new(-.55f, .68f, 0)),            // 11
        ("Tail_2", 11, new(-.6f, .74f, 0)),             // 12
    ];

    static readonly (string Pair, string Side, float X, float Z, int Parent)[] Legs =
        [("0", "Left", .25f, -.15f, 2), ("0", "Right", .25f, .15f, 2), ("1", "Left", -.25f, -.15f, 1), ("1", "Right", -.25f, .15f, 1)];

    /// <summary>
    /// animate_rig / animate_retarget: a skinned quadruped (Root, Spine, Head with ears and snout,
    /// tail, four legs whose chains end in _Limb_0.._Limb_2) coloured from the source picture, with
    /// a looping walk clip named <paramref name="clip"/> and a RESET clip.
    /// </summary>
    public static byte[] Quadruped(Pic src, string clip)
    {
        var bones = Bones.ToList();
        foreach (var (pair, side, x, z, parent) in Legs)
        {
            int l0 = bones.Count;
            bones.Add(($"{pair}_{side}_Limb_0", parent, new(x, .45f, z)));
            bones.Add(($"{pair}_{side}_Limb_1", l0, new(x, .25f, z)));
            bones.Add(($"{pair}_{side}_Limb_2", l0 + 1, new(x, .04f, z)));
        }
        var skin = src.SubjectColour();
        var body = new Part { Colour = new(skin.R, skin.G, skin.B, 1) };
        var dark = skin.Scale(.55f);
        var accent = new Part { Colour = new(dark.R, dark.G, dark.B, 1) };
        (int, int, float) One(int j) => (j, j, 0);
        body.Ellipsoid(new(0, .57f, 0), new(.48f, .26f, .28f), p => (1, 2, Math.Clamp((p.X + .15f) / .35f, 0, 1)), 20);
        body.Ellipsoid(new(.52f, .7f, 0), new(.2f, .19f, .19f), _ => One(3));
        accent.Tube(new(.64f, .67f, 0), new(.8f, .65f, 0), .09f, .08f, _ => One(8));
        foreach (var (e0, z) in new[] { (4, -1f), (6, 1f) })
            body.Tube(Bones[e0].At - new Vector3(0, .04f, 0), Bones[e0 + 1].At + new Vector3(0, .02f, .02f * z), .06f, .01f, p => p.Y > .9f ? One(e0 + 1) : One(e0), 6);
        body.Tube(Bones[10].At, Bones[12].At + new Vector3(-.02f, .03f, 0), .03f, .015f, p => p.X < -.57f ? One(12) : p.X < -.5f ? One(11) : One(10), 6);
        for (int i = 0; i < 4; i++)
        {
            int l0 = Bones.Length + i * 3;
            var top = bones[l0].At + new Vector3(0, .08f, 0);
            body.Tube(top, bones[l0 + 1].At, .085f, .07f, p => p.Y > .3f ? One(l0) : (l0, l0 + 1, Math.Clamp((.3f - p.Y) / .1f, 0, 1)));
            body.Tube(bones[l0 + 1].At, bones[l0 + 2].At + new Vector3(0, .03f, 0), .07f, .065f, p => p.Y > .2f ? (l0, l0 + 1, Math.Clamp((.3f - p.Y) / .1f, 0, 1)) : One(l0 + 1));
            accent.Tube(bones[l0 + 2].At + new Vector3(0, .04f, 0), new Vector3(bones[l0 + 2].At.X, 0, bones[l0 + 2].At.Z), .068f, .072f, _ => One(l0 + 2));
        }

        var model = ModelRoot.CreateModel();
        var scene = model.UseScene("Scene");
        var armature = scene.CreateNode("Armature");
        var nodes = new Node[bones.Count];
        for (int i = 0; i < bones.Count; i++)
        {
            var (name, parent, at) = bones[i];
            nodes[i] = (parent < 0 ? armature : nodes[parent]).CreateNode(name);
            nodes[i].LocalTransform = new SharpGLTF.Transforms.AffineTransform(null, null, at - (parent < 0 ? Vector3.Zero : bones[parent].At));
        }
        var gskin = model.CreateSkin("Skin");
        gskin.BindJoints(Matrix4x4.Identity, nodes);
        var meshNode = scene.CreateNode("Pig");
        meshNode.Mesh = Mesh(model, "pig", [body, accent], null, skinned: true);
        meshNode.Skin = gskin;

        // The walk: diagonal legs in phase, a 1 s loop; the body bobs twice a cycle.
        var walk = model.CreateAnimation(clip);
        var reset = model.CreateAnimation("RESET");
        const int Keys = 9;
        for (int i = 0; i < 4; i++)
        {
            int l0 = Bones.Length + i * 3;
            float phase = i is 0 or 3 ? 0 : MathF.PI;
            var upper = new Dictionary<float, Quaternion>();
            var lower = new Dictionary<float, Quaternion>();
            for (int k = 0; k < Keys; k++)
            {
                float t = k / (float)(Keys - 1), a = 2 * MathF.PI * t + phase;
                upper[t] = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, .45f * MathF.Sin(a));
                lower[t] = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, -.5f * MathF.Max(0, MathF.Cos(a)));
            }
            walk.CreateRotationChannel(nodes[l0], upper, true);
            walk.CreateRotationChannel(nodes[l0 + 1], lower, true);
            reset.CreateRotationChannel(nodes[l0], new Dictionary<float, Quaternion> { [0] = Quaternion.Identity }, true);
            reset.CreateRotationChannel(nodes[l0 + 1], new Dictionary<float, Quaternion> { [0] = Quaternion.Identity }, true);
        }
        var bob = new Dictionary<float, Vector3>();
        for (int k = 0; k < Keys; k++)
        {
            float t = k / (float)(Keys - 1);
            bob[t] = Bones[1].At + new Vector3(0, .02f * MathF.Abs(MathF.Sin(2 * MathF.PI * t)), 0);
        }
        walk.CreateTranslationChannel(nodes[1], bob, true);
        reset.CreateTranslationChannel(nodes[1], new Dictionary<float, Vector3> { [0] = Bones[1].At }, true);
        return model.WriteGLB().ToArray();
    }

    /// <summary>One mesh with a primitive per part: positions, normals, uvs, colours, (joints, weights), indices.</summary>
    static SharpGLTF.Schema2.Mesh Mesh(ModelRoot model, string name, Part[] parts, byte[]? texture, bool skinned)
    {
        var mesh = model.CreateMesh(name);
        foreach (var part in parts)
        {
            var prim = mesh.CreatePrimitive();
            prim.SetVertexAccessor("POSITION", Floats(model, part.Pos.SelectMany(p => new[] { p.X, p.Y, p.Z }), DimensionType.VEC3));
            prim.SetVertexAccessor("NORMAL", Floats(model, Normals(part).SelectMany(p => new[] { p.X, p.Y, p.Z }), DimensionType.VEC3));
            prim.SetVertexAccessor("TEXCOORD_0", Floats(model, part.Uv.SelectMany(p => new[] { p.X, p.Y }), DimensionType.VEC2));
            prim.SetVertexAccessor("COLOR_0", Floats(model, part.Col.SelectMany(p => new[] { p.X, p.Y, p.Z, p.W }), DimensionType.VEC4));
            if (skinned)
            {
                var j = part.Joints.SelectMany(x => new[] { (byte)x.J0, (byte)x.J1, (byte)0, (byte)0 }).ToArray();
                var ja = model.CreateAccessor();
                ja.SetVertexData(model.UseBufferView(j, 0, null, 0, BufferMode.ARRAY_BUFFER), 0, part.Pos.Count, new SharpGLTF.Memory.AttributeFormat(DimensionType.VEC4, EncodingType.UNSIGNED_BYTE, false));
                prim.SetVertexAccessor("JOINTS_0", ja);
                prim.SetVertexAccessor("WEIGHTS_0", Floats(model, part.Joints.SelectMany(x => x.J0 == x.J1 ? new[] { 1f, 0, 0, 0 } : new[] { 1 - x.W1, x.W1, 0, 0 }), DimensionType.VEC4));
            }
            var idx = new byte[part.Idx.Count * 4];
            System.Buffer.BlockCopy(part.Idx.ToArray(), 0, idx, 0, idx.Length);
            var ia = model.CreateAccessor();
            ia.SetIndexData(model.UseBufferView(idx, 0, null, 0, BufferMode.ELEMENT_ARRAY_BUFFER), 0, part.Idx.Count, IndexEncodingType.UNSIGNED_INT);
            prim.SetIndexAccessor(ia);
            var mat = model.CreateMaterial(name + "_" + prim.LogicalIndex);
            mat.InitializePBRMetallicRoughness();
            var colour = mat.FindChannel("BaseColor")!.Value;
            colour.Color = part.Colour;
            if (texture != null)
                colour.SetTexture(0, model.UseImage(new SharpGLTF.Memory.MemoryImage(texture)), null!, TextureWrapMode.CLAMP_TO_EDGE,
                    TextureWrapMode.CLAMP_TO_EDGE, TextureMipMapFilter.LINEAR_MIPMAP_LINEAR, TextureInterpolationFilter.LINEAR);
            var mr = mat.FindChannel("MetallicRoughness")!.Value;
            mr.SetFactor("MetallicFactor", 0);
            mr.SetFactor("RoughnessFactor", .8f);
            prim.Material = mat;
        }
        return mesh;
    }

    static Accessor Floats(ModelRoot model, IEnumerable<float> values, DimensionType dim)
    {
        var f = values.ToArray();
        var bytes = new byte[f.Length * 4];
        System.Buffer.BlockCopy(f, 0, bytes, 0, bytes.Length);
        var a = model.CreateAccessor();
        a.SetVertexData(model.UseBufferView(bytes, 0, null, 0, BufferMode.ARRAY_BUFFER), 0, f.Length / (dim == DimensionType.VEC2 ? 2 : dim == DimensionType.VEC3 ? 3 : 4), new SharpGLTF.Memory.AttributeFormat(dim, EncodingType.FLOAT, false));
        return a;
    }

    static Vector3[] Normals(Part part)
    {
        var n = new Vector3[part.Pos.Count];
        for (int i = 0; i < part.Idx.Count; i += 3)
        {
            int a = part.Idx[i], b = part.Idx[i + 1], c = part.Idx[i + 2];
            var f = Vector3.Cross(part.Pos[b] - part.Pos[a], part.Pos[c] - part.Pos[a]);
            n[a] += f; n[b] += f; n[c] += f;
        }
        return n.Select(v => v.LengthSquared() > 1e-12f ? Vector3.Normalize(v) : Vector3.UnitY).ToArray();
    }
}

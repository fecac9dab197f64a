using Godot;
using System.Collections.Generic;
using RaltaFen.Game.Terrain;

namespace RaltaFen.Game;

/// <summary>
/// Grass tufts scattered over a ring of tiles around the pig.
///
/// Cells are uniform 8×8 m tiles; a tile holds at most one MultiMesh. Tiles inside the near
/// radius use a denser, finer tuft; farther tiles use a sparser, coarser one. Tiles that drop
/// out of range are hidden and pooled for reuse.
/// </summary>
public partial class GrassField : Node3D
{
    /// <summary>
    /// Tile edge in metres; every key (x, z) covers world X in [x*Cell, (x+1)*Cell) and likewise Z,
    /// so key centres sit at (x + 0.5) * Cell.
    /// </summary>
    private const float Cell = 8f;
    private const float NearRadius = 20f;
    private const float FarRadius = 44f;
    private const float NearDensity = 18f;
    private const float FarDensity = 9f;
    private const int BuildsPerFrame = 3;

    private readonly Dictionary<(int, int), MultiMeshInstance3D> _cells = new();
    private readonly Stack<MultiMeshInstance3D> _pool = new();
    private readonly List<(int, int)> _wanted = new();
    private ShaderMaterial _mat;
    private Mesh _tuftNear, _tuftFar;

    public override void _Ready()
    {
        _mat = new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/grass.gdshader") };
        _mat.SetShaderParameter("tex_grass", GD.Load<Texture2D>("res://assets/textures/terrain_grass.png"));
        _mat.SetShaderParameter("noise_tex", TerrainBuilder.NoiseTexture);
        _mat.SetShaderParameter("summit_height", MountainDesign.PlateauHeight - 4f);
        _mat.SetShaderParameter("fade_radius", FarRadius - 2f);
        _tuftNear = Tuft(7, 2, 0.085f, 0.46f, 1);
        _tuftFar = Tuft(5, 1, 0.13f, 0.5f, 2);
    }

    public override void _Process(double delta)
    {
        var root = GameRoot.Current;
        if (root == null) return;
        var focus = root.Pig.GlobalPosition;
        int ccx = (int)Mathf.Floor(focus.X / Cell), ccz = (int)Mathf.Floor(focus.Z / Cell);
        // Ring of tiles to scan on each side: ceil(44 / 8) = 6, so an 13×13 block is tested and
        // only tiles whose centre lies within FarRadius are kept.
        int ring = (int)Mathf.Ceil(FarRadius / Cell);

        // Recycle cells that left the (hysteretic) keep range.
        _wanted.Clear();
        // Keys are gathered first and removed in a second loop because a Dictionary cannot be
        // modified while its keys are enumerated.
        foreach (var key in _cells.Keys)
            if (CellDistance(key, focus) > FarRadius + 8f) _wanted.Add(key);
        foreach (var key in _wanted)
        {
            var inst = _cells[key];
            _cells.Remove(key);
            inst.Visible = false;
            _pool.Push(inst);
        }

        // Fill missing cells nearest-first, but only a few per frame.
        _wanted.Clear();
        for (int z = ccz - ring; z <= ccz + ring; z++)
            for (int x = ccx - ring; x <= ccx + ring; x++)
            {
                var key = (x, z);
                // A tile built with the far tuft is built again once it comes inside the near radius.
                if (_cells.TryGetValue(key, out var cell) && (cell.Multimesh.Mesh == _tuftNear || CellDistance(key, focus) >= NearRadius)) continue;
                if (CellDistance(key, focus) > FarRadius) continue;
                _wanted.Add(key);
            }
        // Nearest first, so with the per-frame cap the ground right around the pig fills before
        // distant tiles.
        _wanted.Sort((a, b) => CellDistance(a, focus).CompareTo(CellDistance(b, focus)));
        for (int i = 0; i < _wanted.Count && i < BuildsPerFrame; i++)
            Build(_wanted[i], CellDistance(_wanted[i], focus) < NearRadius);
    }

    private static float CellDistance((int, int) key, Vector3 p) =>
        new Vector2((key.Item1 + 0.5f) * Cell - p.X, (key.Item2 + 0.5f) * Cell - p.Z).Length();

    private float[] _buffer = new float[16384];

    private void Build((int, int) key, bool near)
    {
        var field = Heightfield.Get();
        float density = near ? NearDensity : FarDensity;
        // Jittered lattice: one candidate per grid cell + a keep-chance mapped from the
        // grass weight, so tufts are evenly spread but still organic.
        float step = 1f / Mathf.Sqrt(density);
        // Near: step = 1/sqrt(18) ≈ 0.236 m, n = ceil(8 / 0.236) = 34, so 1156 candidates; far:
        // step ≈ 0.333 m, n = 24, 576 candidates.
        int n = Mathf.CeilToInt(Cell / step);
        // The seed depends only on the tile key, so a tile rebuilt later scatters the same tufts
        // in the same places.
        var rng = new RandomNumberGenerator { Seed = (ulong)(key.Item1 * 73856093 ^ key.Item2 * 19349663) + 7UL };
        int count = 0;
        // The MultiMesh buffer is a flat float[] reused across builds. It is sized for the
        // worst case (every candidate kept); count tells MultiMesh how many instances to draw.
        int worst = n * n * 16;
        if (_buffer.Length < worst) _buffer = new float[worst];
        for (int j = 0; j < n; j++)
            for (int i = 0; i < n; i++)
            {
                float x = key.Item1 * Cell + (i + rng.Randf()) * step;
                float z = key.Item2 * Cell + (j + rng.Randf()) * step;
                float r = rng.Randf();
                float weight = TerrainBuilder.GrassWeight(x, z);
                // The grass weight is the keep-chance; ground with weight ≤ 0.02 stays bare.
                if (weight <= 0.02f || r > weight) continue;
                if (Water.NearWater(x, z, 0.2f)) continue;
                float groundY = field.Sample(x, z);
                // Tufts shrink toward 60% width on thin grass: width scales by 0.6 + 0.4 * weight.
                float width = rng.RandfRange(0.7f, 1.35f) * (0.6f + 0.4f * weight);
                float yaw = rng.Randf() * Mathf.Tau;
                float top = width * rng.RandfRange(0.8f, 1.25f);
                // Basis = X * width (in the XZ plane, at yaw); Y axis scales height; Z direction.
                float cx = Mathf.Cos(yaw), sx = Mathf.Sin(yaw);
                int o = count * 16;
                // row 0: basis.x.x, basis.y.x, basis.z.x, origin.x
                _buffer[o + 0] = cx * width; _buffer[o + 1] = 0f; _buffer[o + 2] = sx * width; _buffer[o + 3] = x;
                // row 1: basis.x.y, basis.y.y (height), basis.z.y, origin.y
                _buffer[o + 4] = 0f; _buffer[o + 5] = top; _buffer[o + 6] = 0f; _buffer[o + 7] = groundY - 0.02f;
                // row 2: basis.x.z, basis.y.z, basis.z.z, origin.z
                _buffer[o + 8] = -sx * width; _buffer[o + 9] = 0f; _buffer[o + 10] = cx * width; _buffer[o + 11] = z;
                // per-instance colour multiplier (read by the shader)
                float shade = rng.RandfRange(0.88f, 1.1f);
                _buffer[o + 12] = shade;
                _buffer[o + 13] = shade * rng.RandfRange(0.96f, 1.04f);
                _buffer[o + 14] = shade * rng.RandfRange(0.85f, 1f);
                _buffer[o + 15] = 1f;
                count++;
            }

        // A tile built again keeps its own instance.
        var inst = _cells.TryGetValue(key, out var built) ? built : _pool.Count > 0 ? _pool.Pop() : NewInstance();
        var mm = inst.Multimesh;
        // Zeroing the count first lets the mesh be swapped on a pooled instance before the new
        // count takes effect.
        mm.InstanceCount = 0;
        mm.Mesh = near ? _tuftNear : _tuftFar;
        mm.InstanceCount = count;
        // With no kept tufts the buffer is left untouched; the instance is then hidden instead.
        if (count > 0)
        {
            // MultiMesh.Buffer needs a float[] with exactly count * 16 entries.
            var final = new float[count * 16];
            System.Array.Copy(_buffer, final, count * 16);
            mm.Buffer = final;
        }
        inst.Visible = count > 0;
        // Empty tiles are still recorded so they are not rebuilt every frame.
        _cells[key] = inst;
    }

    private MultiMeshInstance3D NewInstance()
    {
        var inst = new MultiMeshInstance3D
        {
            Multimesh = new MultiMesh { TransformFormat = MultiMesh.TransformFormatEnum.Transform3D, UseColors = true },
            // One shared material for every instance.
            MaterialOverride = _mat,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            ExtraCullMargin = 1f,
        };
        AddChild(inst);
        return inst;
    }

    /// <summary>
    /// One grass tuft: a number of blades, each a short tapering strip rising from near the
    /// tuft's centre and leaning out in its own direction.
    /// </summary>
    private static ArrayMesh Tuft(int blades, int segments, float width, float height, int seed)
    {
        // Fixed seeds make the near and far tuft meshes identical from run to run.
        var rng = new RandomNumberGenerator { Seed = (ulong)(seed * 977) };
        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);
        // Each blade is a strip of triangles from root to tip, bending in its own
        // direction. UV.y = height, so the shader can fade the tip into the land.
        for (int b = 0; b < blades; b++)
        {
            float yaw = rng.Randf() * Mathf.Tau;
            float lean = rng.RandfRange(0.15f, 0.55f);
            float h = height * rng.RandfRange(0.65f, 1.15f);
            var root = new Vector3(rng.RandfRange(-0.07f, 0.07f), 0f,
                                   rng.RandfRange(-0.07f, 0.07f));
            var dir = new Vector3(Mathf.Cos(yaw), 0f, Mathf.Sin(yaw));
            var side = new Vector3(-dir.Z, 0f, dir.X);
            // point along the bent path at vertical fraction t
            Vector3 Arc(float t) => root + dir * lean * h * t * t + Vector3.Up * h * t;
            void Vert(Vector3 p, float t)
            {
                st.SetUV(new Vector2(0.5f, t));
                st.SetNormal(Vector3.Up);
                st.AddVertex(p);
            }
            for (int s = 0; s < segments; s++)
            {
                float t0 = (float)s / segments, t1 = (float)(s + 1) / segments;
                // Width tapers linearly from full at the root (t = 0) to zero at the tip (t = 1).
                float w0 = width * (1f - t0), w1 = width * (1f - t1);
                var a0 = Arc(t0) - side * w0; var a1 = Arc(t0) + side * w0;
                var c0 = Arc(t1) - side * w1; var c1 = Arc(t1) + side * w1;
                // The last segment closes to a single point at the tip, so it is one triangle
                // instead of two.
                if (s == segments - 1)
                {
                    Vert(a0, t0); Vert(a1, t0); Vert(Arc(t1), t1);
                }
                else
                {
                    Vert(a0, t0); Vert(a1, t0); Vert(c1, t1);
                    Vert(a0, t0); Vert(c1, t1); Vert(c0, t1);
                }
            }
        }
        return st.Commit();
    }
}

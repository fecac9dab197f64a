using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RaltaFen.Game.Terrain;

public static partial class TerrainBuilder
{
    // Terrain meshes are built in 32-cell chunks; collision is a single
    // height-map shape over the whole field.
    public const int ChunkCells = 32;
    public const float WalkableNormalY = 0.79f; // ~38°
    public const float GuardHeight = 11f;
    public static readonly List<Vector3> BorderStones = new();

    private static readonly Color GrassA = new(0.34f, 0.68f, 0.24f);
    private static readonly Color GrassB = new(0.47f, 0.82f, 0.30f);
    private static readonly Color HighGrass = new(0.55f, 0.82f, 0.32f);
    private static readonly Color RockA = new(0.74f, 0.45f, 0.28f);
    private static readonly Color RockB = new(0.56f, 0.33f, 0.22f);
    private static readonly Color PathDirt = new(0.80f, 0.64f, 0.43f);
    private static readonly Color ForestDirt = new(0.68f, 0.53f, 0.35f);
    // Six terrain texture layers, each with an optional "_n" normal map.
    private const string TerrainTexList =
        "grass,dirt,rock,pebbles,forest,forest_empty";

    private static ShaderMaterial _terrainMaterial;
    private static Texture2D _noise;

    public static Node3D Build(Heightfield hf)
    {
        var root = new Node3D { Name = "Terrain" };
        var material = TerrainMaterial();
        // The shader path reads colours as material weights and also fills the grass table; the
        // fallback path gets plain colours, so GrassWeight stays 0 there.
        var colors = material is ShaderMaterial ? ComputeWeights(hf) : ComputeColors(hf);
        // Chunks step by 32 cells over Nx-1 by Nz-1 cells; the last chunk in each direction is
        // narrower, e.g. Nx = 70 gives chunk widths 32, 32 and 5.
        for (int cj = 0; cj < hf.Nz - 1; cj += ChunkCells)
            for (int ci = 0; ci < hf.Nx - 1; ci += ChunkCells)
            {
                var mesh = BuildChunk(hf, colors, ci, cj,
                    Math.Min(ChunkCells, hf.Nx - 1 - ci), Math.Min(ChunkCells, hf.Nz - 1 - cj));
                root.AddChild(new MeshInstance3D
                {
                    Mesh = mesh,
                    MaterialOverride = material,
                    Name = $"Chunk_{ci}_{cj}",
                    CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                });
            }
        var body = new StaticBody3D { Name = "TerrainBody", CollisionLayer = Layers.World, CollisionMask = 0 };
        // The height-map shape takes the heights as one row-major grid, one sample per unit; it
        // must match the Nx by Nz layout that Index uses.
        var shape = new HeightMapShape3D { MapWidth = hf.Nx, MapDepth = hf.Nz, MapData = hf.H };
        body.AddChild(new CollisionShape3D
        {
            Shape = shape,
            Position = new Vector3(hf.MinX + (hf.Nx - 1) * 0.5f, 0f, hf.MinZ + (hf.Nz - 1) * 0.5f),
        });
        root.AddChild(body);
        // Guards are built after the weights are computed; the guard pass clears and refills
        // BorderStones on every Build.
        root.AddChild(BuildGuards(hf));
        return root;
    }

    public static Material TerrainMaterial()
    {
        // The first material that loads is cached; the fallback is never cached, so each call
        // checks the texture files again until all exist.
        if (_terrainMaterial != null) return _terrainMaterial;
        // Degraded fallback: no textures → flat vertex colours.
        string[] texNames = TerrainTexList.Split(',');
        // Every layer texture must exist for the shader path; the "_n" normal maps are optional
        // and only set when present.
        if (System.Linq.Enumerable.Any(texNames,
                n => !ResourceLoader.Exists($"res://assets/textures/terrain_{n}.png")))
            return new StandardMaterial3D { VertexColorUseAsAlbedo = true, VertexColorIsSrgb = true, Roughness = 0.95f };

        var m = new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/terrain.gdshader") };
        foreach (string n in texNames)
        {
            m.SetShaderParameter($"tex_{n}", GD.Load<Texture2D>($"res://assets/textures/terrain_{n}.png"));
            if (ResourceLoader.Exists($"res://assets/textures/terrain_{n}_n.png"))
                m.SetShaderParameter($"n_{n}", GD.Load<Texture2D>($"res://assets/textures/terrain_{n}_n.png"));
        }
        m.SetShaderParameter("noise_tex", NoiseTexture);
        // Summit band a little below the plateau; distant terrain fades out
        // between 420 and 1150 units.
        m.SetShaderParameter("summit_height", MountainDesign.PlateauHeight - 4f);
        m.SetShaderParameter("fade_start", 420f);
        m.SetShaderParameter("fade_end", 1150f);
        // The material is registered only once, because later calls return the cached instance
        // before this line.
        SkyController.RegisterFade(m);
        return _terrainMaterial = m;
    }

    // Deterministic seamless fBm (FastNoiseLite::get_seamless_image) for the
    // terrain shader — fixed seed, so it is the same on every run.
    public static Texture2D NoiseTexture
    {
        get
        {
            if (_noise != null) return _noise;
            // The fixed seed and size make the texture the same each run, so shader patterns stay
            // put between sessions.
            var image = new FastNoiseLite { Seed = 5, Frequency = 0.012f, FractalOctaves = 3 }
                .GetSeamlessImage(256, 256);
            // Mipmaps are built before the texture is made, so distant sampling of the noise does
            // not shimmer.
            image.GenerateMipmaps();
            return _noise = ImageTexture.CreateFromImage(image);
        }
    }

    /// <summary>
    /// Empty until ComputeWeights runs; GrassWeight uses the length mismatch to return 0 before
    /// then.
    /// </summary>
    private static byte[] _grass = System.Array.Empty<byte>();

    /// <summary>
    /// Plain albedo per vertex for the untextured fallback, picked by surface as the minimap
    /// colours its map: dirt on the paths, rock on the crags, grass elsewhere (lighter near the
    /// plateau), the two grass and rock shades mixed by noise.
    /// </summary>
    private static Color[] ComputeColors(Heightfield hf)
    {
        var c = new Color[hf.H.Length];
        var mix = new FastNoiseLite { Seed = 17, Frequency = 0.08f };
        for (int j = 0; j < hf.Nz; j++)
            for (int i = 0; i < hf.Nx; i++)
        {
            int k = hf.Index(i, j);
            float n = mix.GetNoise2D(hf.MinX + i, hf.MinZ + j) * 0.5f + 0.5f;
            c[k] = hf.SurfaceAt(i, j) switch
            {
                Heightfield.Surface.MountainPath => PathDirt,
                Heightfield.Surface.ForestTrail => ForestDirt,
                Heightfield.Surface.Rock => RockA.Lerp(RockB, n),
                _ => hf.H[k] > MountainDesign.PlateauHeight - 4f ? HighGrass : GrassA.Lerp(GrassB, n),
            };
        }
        return c;
    }

    /// <summary>
    /// Vertex colours as terrain *material weights*:
    /// R = clearing / path openness, G = low-ground mud,
    /// B = soil (dropped on the downhill bank below the road),
    /// A = 1 − hollow depth below the surrounding 3-unit ring.
    /// Also fills the per-cell grass weight used by <see cref="GrassWeight"/>.
    /// </summary>
    private static Color[] ComputeWeights(Heightfield hf)
    {
        var d = MountainDesign.Get();
        var c = new Color[hf.H.Length];
        _grass = new byte[hf.H.Length];
        var rocky = new FastNoiseLite { Seed = 61, Frequency = 0.06f };
        for (int j = 0; j < hf.Nz; j++)
            for (int i = 0; i < hf.Nx; i++)
        {
            int k = hf.Index(i, j);
            float x = hf.MinX + i, z = hf.MinZ + j;
            float n = rocky.GetNoise2D(x, z) * 0.5f + 0.5f;
            // The path band width varies with noise between 1.25 and 2.0 units, so the clearing
            // edge along mountain paths is ragged rather than a straight line.
            float band = 1.25f + n * 0.75f;
            // Openness is 1 up to band - 0.5 from the path and 0 past band + 0.5; with band 1.5 it
            // runs from 1.0 inside 1.0 units to 0 beyond 2.0.
            float openness = 1f - Mathf.SmoothStep(band - 0.5f, band + 0.5f, hf.MountainPathDistance[k]);
            // Pads always count as at least 0.75 open, even far from any path.
            if (hf.OnPad[k]) openness = Mathf.Max(openness, 0.75f);
            openness = Mathf.Max(openness, 1f - Mathf.SmoothStep(0.8f, 2f, hf.TrailDistance[k]));
            float mud = hf.MassifAt(i, j) < 0.2f
                // Low ground only, faded in from z = -102 and out by z = 114.
                ? Mathf.SmoothStep(-102f, -92f, z) * (1f - Mathf.SmoothStep(104f, 114f, z)) : 0f;
            // Each clearing multiplies the mud down to zero within its Y value minus 1 of the
            // centre, so mud never pools inside a clearing.
            foreach (var cl in d.Clearings)
                mud *= Mathf.SmoothStep(cl.Y - 1f, cl.Y + 3f, new Vector2(cl.X - x, cl.Z - z).Length());
            float h = hf.H[k], ring = 0f;
            for (int a = 0; a < 8; a++)
            {
                float ang = a * MathF.PI * 2f / 8f;
                // Taps at radius 3 are rounded to whole cells, e.g. 45° gives offset (2, 2), not a
                // true circle.
                ring += hf.At(i + (int)Mathf.Round(Mathf.Cos(ang) * 3f),
                             j + (int)Mathf.Round(Mathf.Sin(ang) * 3f));
            }
            ring /= 8f; // 3-unit 8-tap average
            // A hollow 5 units below its ring gives 1 - 0.45 = 0.55; the clamp keeps the A weight
            // between 0.55 and 1.
            float dip = 1f - Mathf.Clamp((ring - h) * 0.09f, 0f, 0.45f);
            // Soil is cut back on the downhill bank just beyond the road edge.
            float soil = 0.5f;
            const float road = 2.3f;
            float pd = hf.MountainPathDistance[k];
            if (pd > road && pd < road + 3.2f
                    && hf.MassifAt(i, j) > 0.5f && BelowRoad(hf, i, j, 0.4f))
                soil = pd <= road + 0.3f ? 0.5f
                    : pd <= road + 0.6f ? 0.5f * (1f - Mathf.SmoothStep(road + 0.3f, road + 0.6f, pd))
                    : pd <= road + 2.2f ? 0f
                    : 0.5f * Mathf.SmoothStep(road + 2.2f, road + 3.2f, pd);
            c[k] = new Color(openness, mud, soil, dip);
            // Grass needs soil above 0.3 and a surface normal Y from 0.74 to 0.8 or flatter;
            // steeper slopes get none.
            float flat = soil <= 0.3f ? 0f : Mathf.SmoothStep(0.74f, 0.8f, hf.Normal(i, j).Y);
            // Openness is squared so grass falls off fast toward paths; e.g. openness 0.5, flat
            // ground, no mud gives 0.25, stored as byte 63.
            _grass[k] = (byte)(Mathf.Clamp((1f - openness) * (1f - openness)
                * flat * (1f - 0.3f * mud), 0f, 1f)
                * 255f);
        }
        return c;
    }

    // Walks up to six cells down the path-distance gradient from (i, j); once
    // it reaches the road it reports whether the road sits more than `margin`
    // above the starting cell.
    private static bool BelowRoad(Heightfield hf, int i, int j, float margin)
    {
        const float half = 2.3f;
        int bi = i, bj = j;
        float best = hf.MountainPathDistance[hf.Index(i, j)];
        for (int k = 0; k < 6; k++) // one cell per step
        {
            // Each step moves to the neighbour with the smallest path distance, including
            // diagonals; ties keep the first found.
            var next = (bi, bj);
            float nextBest = best;
            for (int dj = -1; dj <= 1; dj++)
                for (int di = -1; di <= 1; di++)
                {
                    int ci = bi + di, cj = bj + dj;
                    if (ci < 0 || cj < 0 || ci >= hf.Nx || cj >= hf.Nz) continue;
                    float m = hf.MountainPathDistance[hf.Index(ci, cj)];
                    if (m < nextBest) { nextBest = m; next = (ci, cj); }
                }
            if (next == (bi, bj)) return false; // local minimum, no way closer
            (bi, bj) = next;
            best = nextBest;
            // The height test runs only once the walk reaches the 2.3 road half-width; six steps
            // without arriving gives false.
            if (nextBest <= half) return hf.At(bi, bj) - hf.H[hf.Index(i, j)] > margin;
        }
        return false;
    }

    /// <summary>
    /// Grass weight (0..1) at a world (x, z), nearest cell; 0 outside the
    /// field or before the weights have been computed.
    /// </summary>
    public static float GrassWeight(float x, float z)
    {
        var hf = Heightfield.Get();
        if (_grass.Length != hf.H.Length) return 0f;
        // The nearest cell is taken by rounding, since cells lie one unit apart starting at MinX
        // and MinZ.
        int i = (int)Mathf.Round(x - hf.MinX), j = (int)Mathf.Round(z - hf.MinZ);
        return i < 0 || j < 0 || i >= hf.Nx || j >= hf.Nz ? 0f : _grass[hf.Index(i, j)] / 255f;
    }

    /// <summary>
    /// Runs of (centre, outward unit) points along both edges of every trail
    /// and around every pad rim, kept only where the ground falls away
    /// outside the edge and no other trail runs close by. Runs shorter than
    /// two points are dropped.
    /// </summary>
    public static List<List<(Vector3 C, Vector3 O)>> DownhillRuns(Heightfield hf, MountainDesign d)
    {
        var mountainTrails = d.MountainTrails.ToList();
        const float hw = 2.3f;
        var runs = new List<List<(Vector3 C, Vector3 O)>>();
        for (int ti = 0; ti < mountainTrails.Count; ti++)
        {
            var pts = mountainTrails[ti].Points;
            // Each trail is tested only against the other trails, so its own points never suppress
            // its edge.
            var others = mountainTrails.Where((_, idx) => idx != ti).ToList();
            foreach (float side in new[] { 1f, -1f })
            {
                var run = new List<(Vector3 C, Vector3 O)>();
                for (int k = 0; k < pts.Count; k++)
                {
                    // Indices are clamped at the ends, so the first and last points use a
                    // one-sided direction.
                    var a = pts[Math.Max(0, k - 1)];
                    var b = pts[Math.Min(pts.Count - 1, k + 1)];
                    var tangent = new Vector3(b.X - a.X, 0, b.Z - a.Z).Normalized();
                    // The outward vector is the tangent turned 90° in XZ; side picks the left or
                    // right edge.
                    var o = new Vector3(-tangent.Z, 0, tangent.X) * side;
                    var q = pts[k] + o * (hw + 0.35f);
                    // Points at Y 1.5 or below never count, so low trails get no runs.
                    bool ok = pts[k].Y > 1.5f && Downhill(pts[k], o, hf, hw)
                        && !TrailNear(others, q, hw + 0.6f);
                    if (ok) run.Add((pts[k], o)); else End(ref run);
                }
                End(ref run);
            }
        }
        // Pad rims, sampled every ~1.2 units.
        foreach (var pad in d.Pads)
        {
            var run = new List<(Vector3 C, Vector3 O)>();
            // Rim samples are about 1.2 units apart, e.g. radius 6 gives 32 segments; i runs to n
            // inclusive so the ring closes on its start.
            int n = Mathf.CeilToInt(Mathf.Tau * pad.Radius / 1.2f);
            for (int i = 0; i <= n; i++)
            {
                float ang = i / (float)n * Mathf.Tau;
                var o = new Vector3(Mathf.Sin(ang), 0, Mathf.Cos(ang));
                var c = pad.Center + o * (pad.Radius - hw);
                bool ok = Downhill(c, o, hf, hw) && !TrailNear(mountainTrails, c + o * (hw + 0.35f), hw + 0.6f);
                if (ok) run.Add((c, o)); else End(ref run);
            }
            End(ref run);
        }
        return runs;

        // Any run with one point is discarded and a new list is begun, so runs never share a list.
        void End(ref List<(Vector3 C, Vector3 O)> r) // keep only runs of two or more points
        {
            if (r.Count >= 2) runs.Add(r);
            r = new List<(Vector3 C, Vector3 O)>();
        }
    }

    private static bool Downhill(Vector3 at, Vector3 outward, Heightfield hf, float hw)
        => hf.Sample(at.X + outward.X * (hw + 1.8f), at.Z + outward.Z * (hw + 1.8f)) < at.Y - 0.5f;

    // Grass lips along each downhill run: a grass lid from just inside the
    // edge out past it, then an earth shelf dropping below. Both quads are
    // emitted with both windings so they render double-sided.
    private static ArrayMesh BuildGrassLips(Heightfield hf, MountainDesign d)
    {
        var verts = new List<Vector3>();
        var normals = new List<Vector3>();
        var colors = new List<Color>();
        var indices = new List<int>();
        // Fixed seed, so the lip jitter is the same on every build.
        var rng = new RandomNumberGenerator { Seed = 77 };
        const float hw = 2.3f;
        foreach (var run in DownhillRuns(hf, d))
        {
            // Each run needs two points for at least one quad.
            if (run.Count < 2) continue;
            int baseI = verts.Count;
            for (int t = 0; t < run.Count; t++)
            {
                var (c, o) = run[t];
                float taper = Mathf.Sin(t * 1.3f + c.X * 0.2f) * 0.12f + rng.RandfRange(-0.05f, 0.05f);
                var root = c + o * (hw - 0.45f) + new Vector3(0, 0.03f, 0); // 0.45 inside the edge
                var tip = c + o * (hw + 0.38f + taper) + new Vector3(0, 0.07f, 0); // proud of the edge
                float drop = 0.38f + Mathf.Sin(t * 0.9f + c.Z * 0.15f) * 0.16f + rng.RandfRange(0, 0.12f);
                var bot = c + o * (hw + 0.50f + taper) + new Vector3(0, -drop, 0); // shelf at the toe
                // The lid sits on the ground: roots can't start below the terrain.
                root.Y = Mathf.Max(root.Y, hf.Sample(root.X, root.Z) + 0.03f);
                var earth = (o * 0.75f + Vector3.Up * 0.35f).Normalized();
                verts.Add(root);
                normals.Add(Vector3.Up);
                colors.Add(new Color(0, 0, 1, 1));
                verts.Add(tip);
                normals.Add(Vector3.Up);
                colors.Add(new Color(0, 0, 1, 1));
                verts.Add(bot);
                normals.Add(earth);
                colors.Add(new Color(0, 0, 1, 0.55f)); // shelf: darker
            }
            for (int t = 0; t < run.Count - 1; t++)
            {
                // Three vertices are added per run point, so the next point's vertices start 3
                // further on.
                int v = baseI + t * 3, w = v + 3; // root, tip, bot per point
                foreach (var (q, r) in new[] { (0, 1), (1, 2) }) // lid quad, shelf quad
                {
                    indices.AddRange(new[] { v + q, w + q, w + r, v + q, w + r, v + r });
                    // The second set repeats each quad with reversed winding so backface culling
                    // never hides it.
                    indices.AddRange(new[] { v + q, w + r, w + q, v + q, v + r, w + r });
                }
            }
        }
        var arr = new Godot.Collections.Array();
        arr.Resize((int)Mesh.ArrayType.Max);
        arr[(int)Mesh.ArrayType.Vertex] = verts.ToArray();
        arr[(int)Mesh.ArrayType.Normal] = normals.ToArray();
        arr[(int)Mesh.ArrayType.Color] = colors.ToArray();
        arr[(int)Mesh.ArrayType.Index] = indices.ToArray();
        var mesh = new ArrayMesh();
        mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arr);
        GD.Print($"[terrain] grass lips: {verts.Count / 3} points");
        return mesh;
    }

    // 9-point smoothed normal, centre weighted double.
    private static Vector3 SmoothNormal(Heightfield hf, int i, int j)
    {
        var n = Vector3.Zero;
        for (int dj = -1; dj <= 1; dj++)
            for (int di = -1; di <= 1; di++)
                n += hf.Normal(i + di, j + dj) * (di == 0 && dj == 0 ? 2f : 1f);
        return n.Normalized();
    }

    // ---- geometry ---------------------------------------------------------

    // One chunk mesh: vertices in (cells+1)² order, world-XZ UVs shared
    // across chunk seams.
    private static ArrayMesh BuildChunk(
        Heightfield hf, Color[] colors, int ci, int cj, int w, int d)
    {
        int vn = (w + 1) * (d + 1);
        var v = new Vector3[vn];
        var nrm = new Vector3[vn];
        var col = new Color[vn];
        var uv = new Vector2[vn];
        var ind = new int[w * d * 6];
        for (int j = 0; j <= d; j++)
            for (int i = 0; i <= w; i++)
            {
                int gi = ci + i, gj = cj + j, at = j * (w + 1) + i;
                float x = hf.MinX + gi, z = hf.MinZ + gj;
                v[at] = new Vector3(x, hf.At(gi, gj), z);
                nrm[at] = SmoothNormal(hf, gi, gj);
                col[at] = colors[hf.Index(gi, gj)];
                // UVs come from world position over 8, so a texture repeats every 8 units and
                // lines up across chunk seams.
                uv[at] = new Vector2(x, z) / 8f;
            }
        int t = 0;
        for (int j = 0; j < d; j++)
            for (int i = 0; i < w; i++)
            {
                int a = j * (w + 1) + i;
                // Split each quad along the diagonal with the smaller height
                // difference.
                int b = a + 1, c = a + (w + 1), tl = c + 1;
                // Picking the flatter diagonal keeps ridges and valleys from being cut across,
                // which would show as zigzags.
                bool sw = Mathf.Abs(v[b].Y - v[c].Y) <= Mathf.Abs(v[a].Y - v[tl].Y);
                if (sw)
                {
                    ind[t++] = a; ind[t++] = b; ind[t++] = c;
                    ind[t++] = b; ind[t++] = tl; ind[t++] = c;
                }
                else
                {
                    ind[t++] = a; ind[t++] = tl; ind[t++] = c;
                    ind[t++] = a; ind[t++] = b; ind[t++] = tl;
                }
            }
        var arrays = new Godot.Collections.Array();
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = v;
        arrays[(int)Mesh.ArrayType.Normal] = nrm;
        arrays[(int)Mesh.ArrayType.Color] = col;
        arrays[(int)Mesh.ArrayType.TexUV] = uv;
        arrays[(int)Mesh.ArrayType.Index] = ind;
        var m = new ArrayMesh();
        m.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
        return m;
    }

    private static bool Walkable(Heightfield hf, int i, int j) => hf.Normal(i, j).Y >= WalkableNormalY;

    // Invisible guard walls along every drop from walkable massif ground onto
    // an unwalkable slope, with border stones along those lips; road, rim and
    // water walls go into the same collider.
    private static Godot.StaticBody3D BuildGuards(Heightfield hf)
    {
        var faces = new List<Vector3>();
        BorderStones.Clear();
        // Stones are keyed by a 2.6-unit world grid, so lips close together share one stone.
        var stoned = new System.Collections.Generic.HashSet<(int, int)>(); // one stone per 2.6-unit grid cell
        var dirs = new (int, int)[] { (1, 0), (-1, 0), (0, 1), (0, -1) };
        // The outer ring of cells is skipped so every four-way neighbour stays in the field.
        for (int j = 1; j < hf.Nz - 1; j++)
            for (int i = 1; i < hf.Nx - 1; i++)
            {
                if (hf.MassifAt(i, j) < 0.8f || !Walkable(hf, i, j)) continue;
                float h = hf.At(i, j);
                foreach (var (di, dj) in dirs)
                {
                    float nb = hf.At(i + di, j + dj);
                    // A wall needs a drop of at least 0.15 onto a neighbour that is itself too
                    // steep to walk.
                    if (h - nb < 0.15f || Walkable(hf, i + di, j + dj)) continue;
                    // Lip at world (x, z), outward normal (di, dj).
                    float x = hf.MinX + i + di * 0.5f, z = hf.MinZ + j + dj * 0.5f;
                    // Bridges stay open.
                    if (Water.InBridgeSpan(x, z, 1.2f)) continue;
                    // Each lip segment is 1.4 units wide, lying across the step direction.
                    var perp = new Vector3(dj, 0, di) * 0.7f;
                    // The wall starts 0.3 below the lip so no gap opens at its foot.
                    var a = new Vector3(x, h - 0.3f, z) - perp;
                    var b = new Vector3(x, h - 0.3f, z) + perp;
                    var up = new Vector3(0, GuardHeight, 0);
                    faces.Add(a); faces.Add(b); faces.Add(b + up);
                    faces.Add(a); faces.Add(b + up); faces.Add(a + up);
                    var stoneCell = (Mathf.FloorToInt(x / 2.6f), Mathf.FloorToInt(z / 2.6f));
                    if (stoned.Add(stoneCell))
                    {
                        var at = new Vector3(x - di * 0.25f, h, z - dj * 0.25f);
                        BorderStones.Add(at);
                    }
                }
            }
        // Every segment is two triangles, six vertices, so counts are faces over 6.
        int floorWalls = faces.Count / 6;
        PolylineWalls(hf, MountainDesign.Get(), faces);
        int roadWalls = faces.Count / 6 - floorWalls;
        WaterWalls(hf, faces);
        GD.Print($"[terrain] {floorWalls} cell guard segments + {roadWalls} " +
            $"road/rim wall segments + {faces.Count / 6 - floorWalls - roadWalls} " +
            "water wall segments");
        var body = new StaticBody3D { Name = "LedgeGuards", CollisionLayer = Layers.LedgeGuard, CollisionMask = 0 };
        // Backface collision lets the one-sided quads block from both sides.
        var shape = new ConcavePolygonShape3D { BackfaceCollision = true };
        shape.SetFaces(faces.ToArray());
        body.AddChild(new CollisionShape3D { Shape = shape });
        // "--dev-dumpwalls=minX,minZ,maxX,maxZ": prints every wall segment
        // crossing that XZ box.
        var dumpArg = OS.GetCmdlineUserArgs().FirstOrDefault(a => a.StartsWith("--dev-dumpwalls="));
        if (dumpArg != null)
        {
            // The argument prefix is 16 characters long; the rest must be four invariant-culture
            // floats.
            var box = dumpArg[16..].Split(',').Select(v =>
                float.Parse(v, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            for (int f = 0; f + 5 < faces.Count; f += 6)
            {
                var a = faces[f]; var b = faces[f + 1];
                if (Mathf.Max(a.X, b.X) < box[0] || Mathf.Min(a.X, b.X) > box[2]
                    || Mathf.Max(a.Z, b.Z) < box[1] || Mathf.Min(a.Z, b.Z) > box[3])
                    continue;
                // The section is found from the segment's position, since floor, road and water
                // walls are appended in that order.
                var what = f / 6 < floorWalls ? "cell" : f / 6 < floorWalls + roadWalls ? "road" : "water";
                GD.Print($"[wall] {what} {a.X:0.00} {a.Z:0.00} {b.X:0.00} {b.Z:0.00} {a.Y:0.0}");
            }
        }
        GD.Print($"[terrain] {BorderStones.Count} border stones");
        return body;
    }

    // Walls along both edges of every trail and around pad and summit rims,
    // wherever the ground outside drops away or rises as a scarp, and never
    // where another trail runs close by.
    private static void PolylineWalls(Heightfield hf, MountainDesign d, List<Godot.Vector3> faces)
    {
        var mountainTrails = d.MountainTrails.ToList();
        const float half = 2.3f;
        // Trail points bucketed in a 4-unit grid for the near-other-trail test.
        var grid = new Dictionary<(int, int), List<(int, Vector3)>>();
        for (int ti = 0; ti < mountainTrails.Count; ti++)
            foreach (var node in mountainTrails[ti].Points)
            {
                // Buckets are 4 units, larger than the 2.9 test radius, so the 3 by 3 neighbour
                // scan finds every close point.
                var key = ((int)Mathf.Floor(node.X / 4f), (int)Mathf.Floor(node.Z / 4f));
                if (!grid.TryGetValue(key, out var l)) grid[key] = l = new();
                l.Add((ti, node));
            }
        bool NearTrail(Vector3 q, int self)
        {
            var (ci, cj) = ((int)Mathf.Floor(q.X / 4f), (int)Mathf.Floor(q.Z / 4f));
            for (int di = -1; di <= 1; di++)
                for (int dj = -1; dj <= 1; dj++)
                    if (grid.TryGetValue((ci + di, cj + dj), out var l))
                        foreach (var (ti, node) in l)
                            if (ti != self && new Vector2(node.X - q.X, node.Z - q.Z).Length() < half + 0.6f) return true;
            return false;
        }
        // Ground at `probe` outward lies more than 0.5 below `level`.
        bool Drops(Vector3 at, Vector3 outward, float level, float probe)
            => hf.Sample(at.X + outward.X * probe, at.Z + outward.Z * probe) < level - 0.5f;
        // A sharp rise just outside `probe` that ends more than 1 above `level`.
        bool Rises(Vector3 at, Vector3 outward, float level, float probe)
        {
            float prev = hf.Sample(at.X + outward.X * (probe - 1.8f), at.Z + outward.Z * (probe - 1.8f));
            // Samples start 1.8 inside the probe and step 0.5 out to 2.7 beyond it.
            for (float s = probe - 1.3f; s <= probe + 2.7f; s += 0.5f)
            {
                float h = hf.Sample(at.X + outward.X * s, at.Z + outward.Z * s);
                if (h - prev > 0.45f && h > level + 1f) return true;
                prev = h;
            }
            return false;
        }
        bool NearOpen(Vector3 at, Vector3 outward, float level, float probe)
            => Drops(at, outward, level, probe) || Rises(at, outward, level, probe);

        for (int ti = 0; ti < mountainTrails.Count; ti++)
        {
            var pts = mountainTrails[ti].Points;
            foreach (float side in new[] { 1f, -1f })
            {
                var run = new List<Vector3>();
                for (int k = 0; k < pts.Count; k++)
                {
                    var a = pts[Math.Max(0, k - 1)];
                    var b = pts[Math.Min(pts.Count - 1, k + 1)];
                    var tangent = new Vector3(b.X - a.X, 0, b.Z - a.Z).Normalized();
                    var o = new Vector3(-tangent.Z, 0, tangent.X) * side;
                    var q = pts[k] + o * (half + 0.35f);
                    bool open = pts[k].Y > 1.5f && NearOpen(pts[k], o, pts[k].Y, half + 1.8f)
                        && !NearTrail(q, ti);
                    // On any closed point the run so far is walled and a new one begins, so a gap
                    // is never bridged.
                    if (open) run.Add(q); else { Close(ref run); run = new(); }
                }
                Close(ref run);
            }
        }
        // Pad rims (radius + 0.3) and the summit rim, whose radius follows
        // the warped plateau edge; the summit only walls off real drops.
        var rims = d.Pads
            .Select(p => (p.Center, p.Radius + 0.3f, false))
            .Append((d.SummitPoint, 0f, true)).ToList();
        foreach (var (center, radius, summit) in rims)
        {
            var run = new List<Vector3>();
            // The summit takes 360 samples because its warped edge needs finer steps than the
            // one-unit pad spacing.
            int n = summit ? 360 : Mathf.CeilToInt(Mathf.Tau * radius);
            for (int i = 0; i <= n; i++)
            {
                float ang = i / (float)n * Mathf.Tau;
                var o = new Vector3(Mathf.Sin(ang), 0, Mathf.Cos(ang));
                // The summit radius is 28 plus the warp at that angle, drawn 0.4 inside.
                var r = summit ? MountainDesign.PlateauRadius + MountainDesign.Warp(ang) - 0.4f : radius;
                var q = new Godot.Vector3(center.X + o.X * r, 0, center.Z + o.Z * r);
                q.Y = hf.Sample(q.X, q.Z);
                bool open = (summit ? Drops(q, o, q.Y, 2f) : NearOpen(q, o, q.Y, 2f))
                    && !NearTrail(q, -1) && !TrailNear(mountainTrails, q, half + 0.6f);
                if (open) run.Add(q); else { Close(ref run); run = new(); }
            }
            Close(ref run);
        }

        void Close(ref List<Godot.Vector3> run)
        {
            for (int t = 1; t < run.Count; t++)
            {
                // Wall feet sit 0.4 below the run points so they reach under the ground line.
                var a = run[t - 1] + Godot.Vector3.Down * 0.4f;
                var b = run[t] + Godot.Vector3.Down * 0.4f;
                var up = new Godot.Vector3(0, GuardHeight, 0);
                faces.Add(a); faces.Add(b); faces.Add(b + up);
                faces.Add(a); faces.Add(b + up); faces.Add(a + up);
            }
            run.Clear();
        }
    }

    // Walls along bridge edges, the open river banks and pond rims.
    private static void WaterWalls(Heightfield hf, List<Godot.Vector3> faces)
    {
        const float half = 2.3f;
        // Highest ground within 1.5 units, so a wall never dips under a bank.
        float SurfaceY(float x, float z)
        {
            float y = hf.Sample(x, z);
            for (int k = 0; k < 8; k++)
                y = Mathf.Max(y, hf.Sample(x + Mathf.Cos(k * Mathf.Pi / 4f) * 1.5f,
                                           z + Mathf.Sin(k * Mathf.Pi / 4f) * 1.5f));
            return y;
        }
        void Close(ref List<Godot.Vector3> run)
        {
            for (int t = 1; t < run.Count; t++)
            {
                var a = run[t - 1] + Godot.Vector3.Down * 0.4f;
                var b = run[t] + Godot.Vector3.Down * 0.4f;
                var up = new Godot.Vector3(0, GuardHeight, 0);
                faces.Add(a); faces.Add(b); faces.Add(b + up);
                faces.Add(a); faces.Add(b + up); faces.Add(a + up);
            }
            run.Clear();
        }
        // Bridges: 13 points along each edge, following the deck height.
        foreach (var span in Water.Spans)
        {
            var across = new Godot.Vector3(-span.Along.Z, 0, span.Along.X);
            foreach (float side in new[] { 1f, -1f })
            {
                var run = new List<Godot.Vector3>();
                // p runs 0 to 12 inclusive, giving 13 points and 12 segments per edge.
                for (int p = 0; p <= 12; p++)
                {
                    float t = p / 12f;
                    var q = span.Centre + span.Along
                        * Mathf.Lerp(-span.HalfLength, span.HalfLength, t) + across * side * (half + 0.1f);
                    q.Y = Mathf.Lerp(span.YStart, span.YEnd, t);
                    run.Add(q);
                }
                Close(ref run);
            }
        }
        // River: both banks, 4.2 units out, except at bridges, ponds and trails.
        var river = Water.River;
        foreach (float side in new[] { 1f, -1f })
        {
            var rim = new List<Godot.Vector3>();
            for (int k = 0; k < river.Count; k++)
            {
                var a = river[Math.Max(0, k - 1)]; var b = river[Math.Min(river.Count - 1, k + 1)];
                var tangent = new Godot.Vector3(b.X - a.X, 0, b.Z - a.Z).Normalized();
                var q = river[k] + new Godot.Vector3(-tangent.Z, 0, tangent.X) * side * 4.2f;
                q.Y = SurfaceY(q.X, q.Z);
                bool open = !(Water.InBridgeSpan(q.X, q.Z, 0) || Water.InPond(q.X, q.Z, -0.2f))
                    && hf.TrailDistanceAt(q.X, q.Z) >= half - 0.2f;
                if (open) rim.Add(q); else Close(ref rim);
            }
            Close(ref rim);
        }
        // Ponds: a ring 0.3 outside the rim, every ~0.6 units.
        foreach (var (c, radius) in Water.Ponds)
        {
            var run = new List<Godot.Vector3>();
            // Segments are about 0.6 units long; e.g. a rim of radius 5 gives 56.
            for (int i = 0; i <= Mathf.CeilToInt(Mathf.Tau * (radius + 0.3f) / 0.6f); i++)
            {
                float ang = i / (float)Mathf.CeilToInt(Mathf.Tau * (radius + 0.3f) / 0.6f) * Mathf.Tau;
                var q = new Godot.Vector3(c.X + Mathf.Sin(ang) * (radius + 0.3f), 0,
                    c.Z + Mathf.Cos(ang) * (radius + 0.3f));
                q.Y = SurfaceY(q.X, q.Z);
                // Ponds need 2.5 trail clearance, wider than the river's 2.1.
                if (!Water.InBridgeSpan(q.X, q.Z, 0.3f) && hf.TrailDistanceAt(q.X, q.Z) >= half + 0.2f) run.Add(q);
                else Close(ref run);
            }
            Close(ref run);
        }
    }

    private static bool TrailNear(List<Trail> trails, Godot.Vector3 q, float dist)
    {
        foreach (var tr in trails)
            foreach (var p in tr.Points)
                if (Mathf.Abs(p.X - q.X) < dist && Mathf.Abs(p.Z - q.Z) < dist
                    && new Vector2(p.X - q.X, p.Z - q.Z).Length() < dist) return true;
        return false;
    }
}

/*
 * Builds the playable level under a root node as a staged generator. Stages yields a label and a
 * progress value before each step, and that step's work runs only when the caller asks for the
 * next item. As nodes are made it records them in a LevelRefs: the design, heightfield, mushrooms,
 * mud, ingredients, truffle and trigger zones. Later steps read those lists to keep placements
 * apart. Mud, ingredients, dig spots and the truffle draw from a daySeed generator, while the
 * scatter and the clearing mushrooms use fixed seeds. Private helpers build the yard, boundary
 * walls and box colliders, and search for open lowland spots.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using RaltaFen.Ai;
using RaltaFen.Game.Terrain;

namespace RaltaFen.Game;

public static class LevelBuilder
{
    /// <summary>
    /// The enumerator must be run to the end. The mud, truffle and both zones are only created on
    /// the final MoveNext, the one that returns false.
    /// </summary>
    public static IEnumerable<(string label, float progress)> Stages(Node3D root, int daySeed, LevelRefs refs)
    {
        yield return ("Shaping the mountain", 0.02f);
        MountainDesign design = refs.Design = MountainDesign.Get();
        Heightfield hf = refs.Heights = Heightfield.Get();

        Node3D world = new() { Name = "World" };
        root.AddChild(world);

        // Same daySeed gives the same layout only while every draw from rng happens in the same
        // order. Adding or moving a draw shifts every later placement.
        var rng = new Random(daySeed);

        yield return ("Carving the waterfall", 0.02f);
        // Called on hf before the terrain mesh is built from it.
        Water.CarveTerrain(hf);

        yield return ("Raising the hills", 0.03f);
        world.AddChild(TerrainBuilder.Build(hf));

        yield return ("Painting the countryside", 0.10f);
        // With the "--gfx-nofar" user argument the far land is skipped. The boundary walls are
        // added either way.
        if (System.Array.IndexOf(OS.GetCmdlineUserArgs(), "--gfx-nofar") < 0)
            world.AddChild(FarLand.Build());           // the distance you actually see
        Bounds(world);

        yield return ("Planting the forest", 0.18f);
        var scatter = new Scatter { Name = "Scatter" };
        world.AddChild(scatter);
        // Fixed seed, so the scatter layout does not change with daySeed.
        scatter.Build(hf, design, 1234);

        yield return ("Building the yard", 0.38f);
        BuildYard(world);

        yield return ("Decorating the summit and the trails", 0.42f);
        LevelDressing.Build(world);

        yield return ("Filling the lakes", 0.68f);
        Water.Build(world);

        yield return ("Hiding mushrooms and mud", 0.71f);
        // Fixed seed, so clearing mushrooms sit in the same places every day.
        var clearingRng = new Random(99);
        foreach (Vector3 c in design.Clearings)
        {
            int count = clearingRng.NextDouble() < 0.35 ? 2 : 1;   // most clearings have one, some have two
            for (int n = 0; n < count; n++)
            {
                // c.Y is used as the clearing's radius here, not a height. The distance falls in
                // [0, c.Y/2), so a clearing with Y = 10 places mushrooms within 5 of its centre.
                float ang = (float)clearingRng.NextDouble() * Mathf.Tau, dist = (float)clearingRng.NextDouble() * c.Y * 0.5f;
                float x = c.X + Mathf.Cos(ang) * dist, z = c.Z + Mathf.Sin(ang) * dist;
                // A point near water is mirrored through the clearing centre. For example, centre
                // (10, 20) and point (13, 24) become (7, 16). The mirrored point is not checked
                // again.
                if (Water.NearWater(x, z, 0.8f)) { x = 2 * c.X - x; z = 2 * c.Z - z; }
                AddMushroom(world, refs, hf, x, z);
            }
        }
        // Mushrooms along the climb are a reward for going somewhere.
        // Keep them out of the water.
        foreach (Vector3 m in design.MountainMushrooms)
        {
            Vector3 p = m;
            foreach ((Vector3 pos, float radius) in Water.Ponds)
            {
                // Any pond whose edge is within 1.5 pushes the mushroom out along the line from
                // its centre to radius + 1.8. Example: a radius-5 pond at the origin moves (3, 4)
                // to about (4.08, 5.44). Y is dropped because only X and Z are used after this.
                Vector2 away = new(p.X - pos.X, p.Z - pos.Z);
                if (away.Length() < radius + 1.5f)
                    p = new Vector3(pos.X, 0, pos.Z) + new Vector3(away.X, 0, away.Y).Normalized() * (radius + 1.8f);
            }
            // Mushrooms inside the waterfall slice are dropped, not moved.
            if (Water.InSlice(p.X, p.Z, 1.0f)) continue;
            AddMushroom(world, refs, hf, p.X, p.Z);
        }

        // Candidates within 6 below the plateau height, or higher, count as indoor. One indoor and
        // up to three outdoor spots are chosen. Except also removes duplicate points.
        var indoor = design.MudCandidates.Where(m => m.Y > MountainDesign.PlateauHeight - 6).ToList();
        IEnumerable<Vector3> outdoor = design.MudCandidates.Except(indoor).OrderBy(_ => rng.Next()).Take(3);
        // These queries are lazy, so their rng draws happen in the foreach below, after the
        // ingredient and dig-spot searches.
        IEnumerable<Vector3> mud = indoor.OrderBy(_ => rng.Next()).Take(1).Concat(outdoor);

        yield return ("Burying Rosie's ingredients", 0.73f);

        // Ingredients as pickups, clear of the mushrooms and of each other.
        var picks = new List<Vector3>();
        for (int i = 0; i < 3; i++)
        {
            // The search tries 55 apart and 9 from mushrooms first, then relaxes to 30 and 6. The
            // last fallback is a fixed point (-40, 0, 40), (0, 0, 40) or (40, 0, 40) at height
            // zero.
            Vector3 pick = AsSpot(hf, rng, refs, 55, 9, picks) ?? AsSpot(hf, rng, refs, 30, 6, picks) ?? new Vector3(-40 + 40 * i, 0, 40);
            picks.Add(pick);
            var ing = new IngredientSpot { Name = $"Ingredient{i}", Index = i };
            world.AddChild(ing);
            ing.GlobalPosition = pick;
            refs.Ingredients.Add(ing);
        }

        var digs = new List<Vector3>();
        for (int i = 0; i < 2; i++)
            if (AsSpot(hf, rng, refs, 22, 8, picks.Concat(digs)) is Vector3 n) digs.Add(n);

        foreach (Vector3 m in mud.Concat(digs))
        {
            var puddle = new MudPuddle { Radius = LevelLayout.MudRadius, Name = "Mud" };
            world.AddChild(puddle);
            puddle.GlobalPosition = new Vector3(m.X, hf.Sample(m.X, m.Z), m.Z);
            refs.Mud.Add(puddle);
            for (int n = 0; n < 3; n++)
            {
                // Three props ring each puddle at radius 2.6, spaced about 2.1 radians apart plus
                // up to one radian of jitter. The middle one is a boulder at scale 0.6 and the
                // other two are bushes at 0.75, each sunk 0.1 into the ground.
                float angle = n * 2.1f + (float)rng.NextDouble();
                Node3D rock = AssetLibrary.Instantiate(n == 1 ? "boulder_a" : "bush_a", rng.Next());
                world.AddChild(rock);
                Vector3 o = new(m.X + Mathf.Cos(angle) * 2.6f, 0, m.Z + Mathf.Sin(angle) * 2.6f);
                rock.GlobalPosition = new Vector3(o.X, hf.Sample(o.X, o.Z) - 0.1f, o.Z);
                rock.Scale = Vector3.One * (n == 1 ? 0.6f : 0.75f);
            }
        }

        // The truffle goes somewhere on the plateau, away from the mud and the
        // mushrooms and from anything the dressing or the water rule out.
        Vector3 spot;
        // Post-increment allows 61 attempts. If none pass, the spot from the last attempt is kept.
        int tries = 0;
        do
        {
            // dist ranges over [0.15, 0.75) and is passed to PlateauPoint with the direction.
            float dir = (float)rng.NextDouble() * Mathf.Tau, dist = 0.15f + (float)rng.NextDouble() * 0.6f;
            spot = MountainDesign.PlateauPoint(dir, dist);
            bool nearMud = refs.Mud.Any(m => m.GlobalPosition.DistanceTo(spot) < 8);
            if (!nearMud && !LevelDressing.BlocksTruffle(spot) && !Water.BlocksTruffle(spot) &&
                !refs.Mushrooms.Any(m => m.GlobalPosition.DistanceTo(spot) < 7)) break;
        } while (tries++ < 60);
        refs.Truffle = new TruffleSpot { Name = "TruffleSpot" };
        world.AddChild(refs.Truffle);
        refs.Truffle.GlobalPosition = spot;

        // Its width of 320 matches the gap between the side walls at ±160.5. In depth it spans z
        // 124 to 170, against the near wall.
        refs.HomeZone = new ZoneTrigger
        {
            Name = "HomeZone",
            Size = new Vector3(320, 8, 46),
            Position = new Vector3(0, 2, 147),
        };
        world.AddChild(refs.HomeZone);

        float opening = 56f;
        // A 56 × 14 × 56 box centred on the summit point.
        refs.Lookout = new ZoneTrigger
        {
            Name = "Lookout",
            Size = new Vector3(opening, 14, opening),
            Position = design.SummitPoint,
        };
        world.AddChild(refs.Lookout);
    }

    /// <summary>
    /// Places the mushroom on the terrain surface and registers it in refs.Mushrooms. The
    /// ingredient, dig-spot and truffle checks read that list, so mushrooms must exist before those
    /// searches run.
    /// </summary>
    private static void AddMushroom(Node3D world, LevelRefs refs, Heightfield hf, float x, float z)
    {
        var m = new SpringMushroom { RespawnSeconds = DayTuning.Default.MushroomRespawnSeconds, Name = "Mushroom" };
        world.AddChild(m);
        m.GlobalPosition = new Vector3(x, hf.Sample(x, z), z);
        refs.Mushrooms.Add(m);
    }

    private static void BuildYard(Node3D world)
    {
        var yard = new Node3D { Name = "Yard" };
        world.AddChild(yard);

        Node3D house = AssetLibrary.Instantiate("house", 0);
        house.Position = LevelLayout.HousePos;
        yard.AddChild(house);
        // Chimney smoke at the top of the house mesh.
        if (FindMesh(house) is { Mesh: { } hm } found)
        {
            // Uses the first surface only. The crown is every vertex within the top 6% of the
            // mesh's height, and its X and Z are averaged. The mesh-local point is then taken to
            // world space through the mesh node's global transform.
            Vector3[] verts = hm.SurfaceGetArrays(0)[0].AsVector3Array();
            float top = verts.Max(v => v.Y);
            Vector3[] crown = verts.Where(v => v.Y > top - hm.GetAabb().Size.Y * 0.06f).ToArray();
            var chimney = new Vector3(crown.Average(v => v.X), top, crown.Average(v => v.Z));
            Fx.AttachSmoke(world, found.GlobalTransform * chimney);
        }

        // Plain box colliders for the house and the cooking pot.
        Solid(yard, LevelLayout.HousePos + new Vector3(0f, 2.5f, 0f), new Vector3(7.4f, 5f, 6.2f));
        // Pot and bench go under world, not yard, so StaticBatcher.Batch(yard) leaves them alone.
        var pot = new CookingPot { Name = "CookingPot", Position = LevelLayout.PotPos };
        world.AddChild(pot);
        Solid(yard, LevelLayout.PotPos + Vector3.Up * 0.5f, new Vector3(1.0f, 1.0f, 1.0f));
        var bench = new Bench { Name = "Bench", Position = LevelLayout.BenchPos };
        world.AddChild(bench);

        // Fence sections laid edge to edge, with a gap in the middle for the path.
        Node3D fenceRef = AssetLibrary.Instantiate("fence", 0);
        // A throwaway instance measures one section. Using 97% of its width makes neighbours
        // overlap slightly, and the step is clamped to 0.8–3.0.
        float fenceRunWidth = Mathf.Clamp(GlbLoader.LocalAabb(fenceRef).Size.X * 0.97f, 0.8f, 3.0f);
        fenceRef.Free();
        for (float x = -46f; x <= 46f; x += fenceRunWidth)
        {
            // Leaves a gap of about 12 for the path. With a step of 2, sections at x = -4 through
            // 4 are skipped.
            if (Mathf.Abs(x) < 6f)
                continue;
            Node3D section = AssetLibrary.Instantiate("fence", 0);
            section.Position = new Vector3(x, 0, 120f);
            yard.AddChild(section);
        }

        // Sign at the edge of the yard.
        Node3D sign = AssetLibrary.Instantiate("signpost", 0);
        sign.Position = new Vector3(4, 0, 119);
        yard.AddChild(sign);

        // Runs after every yard child has been added.
        StaticBatcher.Batch(yard);
    }

    /// <summary>
    /// Depth-first search that checks the node before its children and returns the first
    /// MeshInstance3D that has a mesh, or null.
    /// </summary>
    private static MeshInstance3D? FindMesh(Node node)
    {
        if (node is MeshInstance3D mi && mi.Mesh is not null)
            return mi;
        foreach (Node child in node.GetChildren())
            if (FindMesh(child) is MeshInstance3D found)
                return found;
        return null;
    }

    // Hills past the world edge: colour only, no collider.
    private static MeshInstance3D Horizon()
    {
        // Fixed noise seed, so the horizon is the same every run.
        var noise = new FastNoiseLite { Seed = 21, Frequency = 0.008f, FractalOctaves = 4 };
        var centre = new Vector2(0f, -65f);                          // the mountain's foot
        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);
        // Builds an annulus around the mountain's foot from radius 300 to 590, with 18 × 160 quads
        // of two triangles each. Segment 160 lands at angle Tau, which closes the ring.
        const int rings = 18, segs = 160;

        Vector3 P(int ring, int seg)
        {
            float f = ring / (float)rings;
            float r = Mathf.Lerp(300f, 590f, f);
            float ang = seg / (float)segs * Mathf.Tau;
            float x = centre.X + Mathf.Cos(ang) * r, z = centre.Y + Mathf.Sin(ang) * r;
            // Flat at the inner edge where it meets the main terrain, rising from
            // there and easing down again toward the outer edge.
            float sink = Mathf.SmoothStep(0f, 0.35f, f) * (1f - Mathf.SmoothStep(0.75f, 1f, f) * 0.6f);
            return new Vector3(x, (noise.GetNoise2D(x, z) * 0.5f + 0.6f) * 46f * sink - 1.0f, z);
        }

        void V(Vector3 p)
        {
            // Shades from light green at height 0 to darker green at 40 or above.
            float h = Mathf.Clamp(p.Y / 40f, 0f, 1f);
            st.SetColor(new Color(0.36f, 0.66f, 0.27f, 1).Lerp(new Color(0.22f, 0.48f, 0.26f, 1), h));
            st.AddVertex(p);
        }

        for (int r = 0; r < rings; r++)
            for (int s = 0; s < segs; s++)
            {
                Vector3 a = P(r, s), b = P(r + 1, s), c = P(r + 1, s + 1), d = P(r, s + 1);
                // Both triangles share one winding order, which GenerateNormals relies on.
                // Swapping vertices would flip those faces.
                V(a); V(c); V(b);
                V(a); V(d); V(c);
            }
        st.GenerateNormals();

        var mi = new MeshInstance3D { Name = "HorizonHills", Mesh = st.Commit() };
        var mat = new StandardMaterial3D { VertexColorUseAsAlbedo = true, VertexColorIsSrgb = true, Roughness = 1f };
        mi.MaterialOverride = mat;
        mi.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        return mi;
    }

    /// <summary>
    /// Four one-unit-thick walls enclose x from -160 to 160 and z from -300 to 170. They span
    /// heights -60 to 180.
    /// </summary>
    private static void Bounds(Node3D parent)
    {
        const float D = 470f;        // arena depth
        const float ZC = -65f;
        const float H = 240f;

        void Wall(Vector3 c, Vector3 size)
        {
            // Mask 0 means the walls detect nothing themselves. Other bodies collide with them on
            // the World layer.
            var body = new StaticBody3D { CollisionLayer = Layers.World, CollisionMask = 0, Position = c };
            body.AddChild(new CollisionShape3D { Shape = new BoxShape3D { Size = size } });
            parent.AddChild(body);
        }

        Wall(new Vector3(-160.5f, 60f, ZC), new Vector3(1, H, D));
        Wall(new Vector3(160.5f, 60f, ZC), new Vector3(1, H, D));
        Wall(new Vector3(0, 60f, 170.5f), new Vector3(320, H, 1));
        Wall(new Vector3(0, 60f, -300.5f), new Vector3(320, H, 1));
    }
    private static void Solid(Node3D parent, Vector3 center, Vector3 size)
    {
        var body = new StaticBody3D { CollisionLayer = Layers.World, CollisionMask = 0 };
        body.Position = center;
        body.AddChild(new CollisionShape3D { Shape = new BoxShape3D { Size = size } });
        parent.AddChild(body);
    }
    // Somewhere on the open lowland: off the mountain, clear of water and scatter,
    // apart from the given spots and away from the mushrooms.
    private static Vector3? AsSpot(Heightfield hf, Random rng, LevelRefs refs, float apart, float minFromMushrooms, IEnumerable<Vector3> avoid)
    {
        // Samples up to 400 points in x [-130, 130) and z [-55, 88), returning null if none
        // qualifies. The avoid list is compared in X and Z only, while mushrooms are compared by
        // full 3D distance.
        for (int tries = 0; tries < 400; tries++)
        {
            float x = -130 + (float)rng.NextDouble() * 260, z = -55 + (float)rng.NextDouble() * 143;
            if (MountainDesign.MassifHeight(x, z) > 0.05f) continue;   // not on the mountain
            if (hf.Sample(x, z) > 1.5f) continue;                      // not up above

            if (Water.NearWater(x, z, 3.0f)) continue;

            if (!Scatter.Clear(x, z, 1.6f)) continue;

            var spot = new Vector3(x, hf.Sample(x, z), z);
            if (avoid.Any(a => new Vector2(a.X - x, a.Z - z).Length() < apart)) continue;
            if (refs.Mushrooms.Any(m => m.GlobalPosition.DistanceTo(spot) < minFromMushrooms)) continue;
            return spot;
        }
        return null;
    }
}

using System.Collections.Generic;
using Godot;

namespace RaltaFen.Game;

/// <summary>
/// Static factory for 3D placeholder meshes. Colors share materials via a tiny cache so a forest of
/// trees doesn't allocate one material per tree.
/// </summary>
public static class Placeholders
{
    /// <summary>
    /// Shared palette, reused by the builders below; equal colours produce equal cache keys in Mat
    /// and so share one material.
    /// </summary>
    public static readonly Color Pink = new(1f, 0.62f, 0.72f);
    public static readonly Color DeepPink = new(0.93f, 0.38f, 0.52f);
    public static readonly Color SpringRed = new(0.95f, 0.16f, 0.18f);
    public static readonly Color Grass = new(0.36f, 0.78f, 0.28f);
    public static readonly Color Rock = new(0.62f, 0.52f, 0.44f);
    public static readonly Color Mud = new(0.33f, 0.2f, 0.11f);
    public static readonly Color TruffleColor = new(0.24f, 0.16f, 0.12f);

    /// <summary>
    /// Keyed by colour and every surface setting. Entries are only ever added, so each distinct
    /// seeded tint (from Tree, Bush, Pine, RockLump) adds one more material for the life of the
    /// program.
    /// </summary>
    private static readonly Dictionary<string, StandardMaterial3D> MatCache = new();

    /// <summary>
    /// Returns the cached material when the same arguments were seen before, so callers get a
    /// shared instance: changing a returned material's properties changes every part that uses it.
    /// Rim lighting is switched on only for a positive rim, and RimTint is fixed at 0.4.
    /// </summary>
    public static StandardMaterial3D Mat(Color color, float roughness = 0.75f, float metallic = 0f, float rim = 0.3f, bool unshaded = false)
    {
        // Floats are formatted into the key with their default string form, so arguments that
        // print differently get separate materials.
        var key = $"{color.ToHtml()}_{roughness}_{metallic}_{rim}_{unshaded}";
        if (MatCache.TryGetValue(key, out var cached)) return cached;
        var m = new StandardMaterial3D
        {
            AlbedoColor = color,
            Roughness = roughness,
            Metallic = metallic,
            RimEnabled = rim > 0f,
            Rim = rim,
            RimTint = 0.4f,
            ShadingMode = unshaded
                ? BaseMaterial3D.ShadingModeEnum.Unshaded
                : BaseMaterial3D.ShadingModeEnum.PerPixel,
        };
        // Any colour with alpha below 1 turns on alpha blending, so translucent tints render
        // see-through instead of opaque.
        if (color.A < 1f) m.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
        MatCache[key] = m;
        return m;
    }

    /// <summary>
    /// The argument order here is metallic then roughness, while Mat takes roughness then metallic.
    /// Call sites that pass trailing numbers, such as CookingPot's 0.6f, 0.35f, mean metallic 0.6
    /// and roughness 0.35. The rim always keeps Mat's default of 0.3.
    /// </summary>
    public static MeshInstance3D Part(Mesh mesh, Color color, Vector3 pos, Vector3? rotDeg = null, Vector3? scale = null, float metallic = 0f, float roughness = 0.75f)
    {
        var mi = new MeshInstance3D { Mesh = mesh, Position = pos };
        // Null rotation and scale fall back to no rotation and unit scale.
        mi.RotationDegrees = rotDeg ?? Vector3.Zero;
        mi.Scale = scale ?? Vector3.One;
        mi.MaterialOverride = Mat(color, roughness, metallic);
        return mi;
    }

    // --- Pig ------------------------------------------------------------

    public static readonly Vector3[] LegSockets =
    {
        new(-0.22f, 0, -0.32f), new(0.22f, 0, -0.32f),
        new(-0.22f, 0, 0.32f), new(0.22f, 0, 0.32f),
    };

    /// <summary>A chubby placeholder pig. Snout at -Z, front/forward facing -Z.</summary>
    public static Node3D Pig(Color body)
    {
        // The node name is fixed, so several pigs under one parent get their names made unique by
        // Godot when added.
        var root = new Node3D { Name = "PlaceholderPig" };
        // One darker shade is used for snout, ears, tail and legs; Darkened(0.25) moves each
        // channel a quarter of the way towards black.
        var dark = body.Darkened(0.25f);

        // body — a capsule laid on its side
        root.AddChild(Part(new CapsuleMesh { Radius = 0.38f, Height = 1.15f, Rings = 4, RadialSegments = 16 },
            body, new Vector3(0, 0.55f, 0), new Vector3(90, 0, 0)));
        // head
        root.AddChild(Part(new SphereMesh { Radius = 0.33f, Height = 0.62f, Rings = 7, RadialSegments = 14 },
            body, new Vector3(0, 0.72f, -0.5f)));
        // snout + nostrils
        root.AddChild(Part(new CylinderMesh { TopRadius = 0.13f, BottomRadius = 0.15f, Height = 0.14f, RadialSegments = 12 },
            dark, new Vector3(0, 0.66f, -0.83f), new Vector3(90, 0, 0)));
        // The snout cylinder is turned onto the Z axis, so its front face is at -0.83 - 0.07 =
        // -0.90. Nostril centres at -0.905 therefore poke just out of that face.
        foreach (var x in new[] { -0.05f, 0.05f })
            root.AddChild(Part(new SphereMesh { Radius = 0.025f, Height = 0.05f, Rings = 7, RadialSegments = 14 },
                new Color(0.2f, 0.05f, 0.08f), new Vector3(x, 0.66f, -0.905f)));
        // eyes, and ears (triangular prisms pointing up and back)
        foreach (var x in new[] { -0.14f, 0.14f })
        {
            // Eyes sit at x ±0.14, slightly forward of the head sphere centred at z -0.5.
            root.AddChild(Part(new SphereMesh { Radius = 0.05f, Height = 0.1f, Rings = 7, RadialSegments = 14 },
                new Color(0.05f, 0.05f, 0.08f), new Vector3(x, 0.84f, -0.76f)));
            // Ears are pushed out to x ±0.182 (1.3 times the eye offset) and rolled 20 degrees,
            // with the sign flipped by side so the pair mirror each other.
            root.AddChild(Part(new PrismMesh { Size = new Vector3(0.2f, 0.22f, 0.06f) }, dark,
                new Vector3(x * 1.3f, 1.03f, -0.46f), new Vector3(-15, 0, x > 0 ? -20 : 20)));
        }
        // tail curl
        root.AddChild(Part(new TorusMesh { Rings = 16, RingSegments = 8, InnerRadius = 0.03f, OuterRadius = 0.08f },
            dark, new Vector3(0, 0.66f, 0.6f), new Vector3(0, 90, 0)));
        // legs
        foreach (var leg in LegSockets)
            root.AddChild(Part(new CylinderMesh { TopRadius = 0.09f, BottomRadius = 0.08f, Height = 0.22f, RadialSegments = 12 },
                dark, leg + new Vector3(0, 0.11f, 0)));
        // Legs are 0.22 tall and centred 0.11 above their sockets, so the feet stand on y = 0.
        // Their tops overlap the underside of the body capsule, which reaches down to 0.55 - 0.38
        // = 0.17.
        return root;
    }

    // --- Bounce spring ---------------------------------------------------

    public static Node3D SpringCoil(float height = 0.35f, float radius = 0.11f)
    {
        // With the defaults the coil rises from y 0 to 0.35. Its tube runs at radius 0.11 with
        // thickness 0.028, so it reaches out to 0.138, inside the plate's 0.14 radius.
        var root = new Node3D { Name = "SpringCoil" };
        // a coil drawn as a helix tube
        var coil = new MeshInstance3D { Mesh = HelixTube(radius, height, 3.2f, 0.028f) };
        // The coil bypasses Part, so it keeps an identity transform and sets its own shiny, more
        // metallic material with a stronger rim.
        coil.MaterialOverride = Mat(SpringRed, 0.25f, 0.6f, 0.4f);
        root.AddChild(coil);
        // base plate
        root.AddChild(Part(new CylinderMesh { TopRadius = radius + 0.03f, BottomRadius = radius + 0.03f, Height = 0.03f, RadialSegments = 12 },
            new Color(0.85f, 0.85f, 0.9f), new Vector3(0, 0.015f, 0), null, null, 0.8f, 0.3f));
        return root;
    }

    /// <summary>
    /// Sweeps a circle of radius tube along a helix around the Y axis and returns an unindexed
    /// triangle mesh with open ends. segmentsPerTurn * turns must be at least 1, or totalSegments
    /// is 0 and the divisions below have no valid result.
    /// </summary>
    public static ArrayMesh HelixTube(float radius, float height, float turns, float tube, int segmentsPerTurn = 24, int sides = 8)
    {
        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);
        // The count is truncated, not rounded. With the SpringCoil call, 24 * 3.2 = 76.8 gives 76
        // segments and 77 rings, so the last ring falls slightly short of the full 3.2 turns.
        var totalSegments = (int)(segmentsPerTurn * turns);
        var rings = new System.Collections.Generic.List<Vector3[]>();
        for (var i = 0; i <= totalSegments; i++)
        {
            var t = i / (float)totalSegments;
            var angle = t * turns * Mathf.Tau;
            // Height is interpolated from tube to height - tube so the tube's surface stays inside
            // 0..height. For the spring that means 0.028 to 0.322.
            var center = new Vector3(Mathf.Cos(angle) * radius, tube + t * (height - 2 * tube), Mathf.Sin(angle) * radius);
            // tangent along the helix for the ring's orientation
            var tangent = new Vector3(
                -Mathf.Sin(angle) * radius * turns * Mathf.Tau,
                height,
                Mathf.Cos(angle) * radius * turns * Mathf.Tau).Normalized();
            // radial direction (outward from the helix axis) and a direction perpendicular to it and the tangent
            var radialOut = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle));
            // radialOut is horizontal and at right angles to the tangent's horizontal part (their
            // dot product is -sin·cos + cos·sin = 0). The cross product therefore gives a second
            // axis, and the two together span the plane across the tube.
            var perp = tangent.Cross(radialOut).Normalized();
            var ring = new Vector3[sides];
            for (var s = 0; s < sides; s++)
            {
                var theta = s / (float)sides * Mathf.Tau;
                // Each ring point lies tube away from the helix centre. theta steps through sides
                // equal angles, and the ring does not repeat its first point.
                ring[s] = center + (radialOut * Mathf.Cos(theta) + perp * Mathf.Sin(theta)) * tube;
            }
            rings.Add(ring);
        }
        // Each pair of neighbouring rings is stitched with two triangles per side. With 77 rings
        // and 8 sides that is 76 * 8 = 608 quads, 1216 triangles, 3648 vertices.
        for (var i = 0; i < rings.Count - 1; i++)
        for (var s = 0; s < sides; s++)
        {
            // Wrapping with the modulo joins the last side back to the first, so the tube is
            // closed around its circumference.
            var s2 = (s + 1) % sides;
            var a = rings[i][s]; var b = rings[i][s2];
            var c = rings[i + 1][s]; var d = rings[i + 1][s2];
            // The winding order (a, c, b and b, c, d) decides which way GenerateNormals points the
            // normals. Swapping it would flip the lighting inward.
            st.AddVertex(a); st.AddVertex(c); st.AddVertex(b);
            st.AddVertex(b); st.AddVertex(c); st.AddVertex(d);
        }
        // Normals must be generated before Commit, because the vertices were added without any.
        st.GenerateNormals();
        return st.Commit();
    }

    // --- Mushroom --------------------------------------------------------

    public static Node3D Mushroom()
    {
        // Stem from y 0 to about 0.45; the cap hemisphere is flattened to 80% of its height.
        var root = new Node3D { Name = "PlaceholderMushroom" };
        root.AddChild(Part(new CylinderMesh { TopRadius = 0.12f, BottomRadius = 0.16f, Height = 0.45f, RadialSegments = 12 },
            new Color(1f, 0.96f, 0.85f), new Vector3(0, 0.22f, 0)));
        root.AddChild(Part(new SphereMesh { Radius = 0.38f, Height = 0.76f, Rings = 7, RadialSegments = 14, IsHemisphere = true },
            new Color(0.15f, 0.55f, 1f), new Vector3(0, 0.4f, 0), null, new Vector3(1, 0.8f, 1)));
        // spots
        var rng = new System.Random(7);
        // Six spots are spaced 60 degrees apart on a ring of radius 0.24. The fixed seed 7 gives
        // every mushroom the same small height jitter of up to 0.02.
        for (var i = 0; i < 6; i++)
        {
            var a = i / 6f * Mathf.Tau;
            root.AddChild(Part(new SphereMesh { Radius = 0.06f, Height = 0.12f, Rings = 7, RadialSegments = 14 },
                new Color(1f, 0.95f, 0.3f), new Vector3(Mathf.Cos(a) * 0.24f, 0.62f + (float)rng.NextDouble() * 0.02f, Mathf.Sin(a) * 0.24f)));
        }
        return root;
    }

    // --- House -----------------------------------------------------------

    public static Node3D House()
    {
        var root = new Node3D { Name = "PlaceholderHouse" };
        // Walls are 3.6 tall and centred at 1.8, so they stand on y = 0. The roof prism, 2.4 tall
        // and centred at 4.8, spans 3.6 to 6.0 and sits right on top of them.
        root.AddChild(Part(new BoxMesh { Size = new Vector3(6, 3.6f, 5) }, new Color(1f, 0.87f, 0.6f), new Vector3(0, 1.8f, 0)));
        // The roof is 0.8 wider and 0.6 deeper than the walls, so it overhangs 0.4 at each side
        // and 0.3 at each end.
        root.AddChild(Part(new PrismMesh { Size = new Vector3(6.8f, 2.4f, 5.6f) }, new Color(0.9f, 0.25f, 0.2f), new Vector3(0, 4.8f, 0)));
        // door
        root.AddChild(Part(new BoxMesh { Size = new Vector3(1.3f, 2.2f, 0.2f) }, new Color(0.55f, 0.32f, 0.16f), new Vector3(0, 1.1f, 2.5f)));
        // windows
        foreach (var x in new[] { -1.9f, 1.9f })
            root.AddChild(Part(new BoxMesh { Size = new Vector3(1, 1, 0.15f) }, new Color(0.55f, 0.85f, 1f), new Vector3(x, 2.1f, 2.5f)));
        // chimney
        root.AddChild(Part(new BoxMesh { Size = new Vector3(0.7f, 1.6f, 0.7f) }, new Color(0.7f, 0.45f, 0.35f), new Vector3(1.6f, 5.4f, -0.8f)));
        // Door and windows are centred on the front wall face at z 2.5, so half their depth sticks
        // out.
        return root;
    }

    // --- Cooking pot -----------------------------------------------------

    public static Node3D CookingPot()
    {
        var root = new Node3D { Name = "PlaceholderPot" };
        // The body spans y 0.2 to 0.9, wider at the top, and the rim ring is placed at its upper
        // edge.
        root.AddChild(Part(new CylinderMesh { TopRadius = 0.55f, BottomRadius = 0.45f, Height = 0.7f, RadialSegments = 12 },
            new Color(0.2f, 0.2f, 0.25f), new Vector3(0, 0.55f, 0), null, null, 0.6f, 0.35f));
        root.AddChild(Part(new TorusMesh { Rings = 16, RingSegments = 8, InnerRadius = 0.5f, OuterRadius = 0.6f },
            new Color(0.3f, 0.3f, 0.35f), new Vector3(0, 0.9f, 0), null, null, 0.6f, 0.75f));
        // legs
        foreach (var a in new[] { 0f, 120f, 240f })
        {
            // Three legs are spaced 120 degrees apart at radius 0.4. At 0.4 tall and centred at
            // 0.2 they reach from the ground into the bottom of the body.
            var r = Mathf.DegToRad(a);
            root.AddChild(Part(new CylinderMesh { TopRadius = 0.05f, BottomRadius = 0.05f, Height = 0.4f, RadialSegments = 12 },
                new Color(0.25f, 0.18f, 0.12f), new Vector3(Mathf.Cos(r) * 0.4f, 0.2f, Mathf.Sin(r) * 0.4f)));
        }
        // The orange disc spans roughly y 0.005 to 0.155 beneath the pot, between the legs.
        root.AddChild(Part(new CylinderMesh { TopRadius = 0.4f, BottomRadius = 0.5f, Height = 0.15f, RadialSegments = 12 },
            new Color(1f, 0.5f, 0.1f), new Vector3(0, 0.08f, 0)));
        return root;
    }

    // --- Truffle dish ------------------------------------------------------

    public static Node3D Dish()
    {
        var root = new Node3D { Name = "PlaceholderDish" };
        // The plate's top is at 0.06; the food mound is flattened to 0.6 height, and the truffle
        // ball rests off centre on it.
        root.AddChild(Part(new CylinderMesh { TopRadius = 0.35f, BottomRadius = 0.28f, Height = 0.06f, RadialSegments = 12 },
            Colors.White, new Vector3(0, 0.03f, 0)));
        root.AddChild(Part(new SphereMesh { Radius = 0.22f, Height = 0.2f, Rings = 7, RadialSegments = 14 },
            new Color(1f, 0.85f, 0.4f), new Vector3(0, 0.1f, 0), null, new Vector3(1, 0.6f, 1)));
        root.AddChild(Part(new SphereMesh { Radius = 0.07f, Height = 0.1f, Rings = 7, RadialSegments = 14 },
            TruffleColor, new Vector3(0.05f, 0.17f, 0)));
        return root;
    }

    // --- Outdoor clearing: park bench and scatter props ------------------

    public static Node3D Bench()
    {
        var root = new Node3D { Name = "PlaceholderBench" };
        var wood = new Color(0.72f, 0.45f, 0.22f);
        // Seat at 0.5 height, with the back slab behind it at z -0.32. The two end supports are
        // 0.5 tall, so the seat rests on them.
        root.AddChild(Part(new BoxMesh { Size = new Vector3(2.4f, 0.12f, 0.7f) }, wood, new Vector3(0, 0.5f, 0)));
        root.AddChild(Part(new BoxMesh { Size = new Vector3(2.4f, 0.6f, 0.1f) }, wood, new Vector3(0, 0.85f, -0.32f)));
        foreach (var x in new[] { -1f, 1f })
            root.AddChild(Part(new BoxMesh { Size = new Vector3(0.12f, 0.5f, 0.6f) }, wood.Darkened(0.2f), new Vector3(x, 0.25f, 0)));
        return root;
    }

    /// <summary>
    /// Draws from rng in a fixed order: trunk height, then the red and green of the foliage.
    /// Inserting or reordering a draw changes every tree built from an existing seed.
    /// </summary>
    public static Node3D Tree(int seed)
    {
        var rng = new System.Random(seed);
        var root = new Node3D { Name = "PlaceholderTree" };
        // Trunk height is in [2.2, 3.2); centring the trunk at half its height puts its base on y
        // = 0.
        var trunkH = 2.2f + (float)rng.NextDouble();
        root.AddChild(Part(new CylinderMesh { TopRadius = 0.22f, BottomRadius = 0.32f, Height = trunkH, RadialSegments = 12 },
            new Color(0.55f, 0.35f, 0.2f), new Vector3(0, trunkH / 2, 0)));
        // Each seed gives its own foliage tint, so it usually creates a new cached material, plus
        // one more for the lightened upper ball.
        var green = new Color(0.2f + (float)rng.NextDouble() * 0.1f, 0.7f + (float)rng.NextDouble() * 0.15f, 0.25f);
        root.AddChild(Part(new SphereMesh { Radius = 1.4f, Height = 2.6f, Rings = 7, RadialSegments = 14 },
            green, new Vector3(0, trunkH + 0.9f, 0)));
        root.AddChild(Part(new SphereMesh { Radius = 0.9f, Height = 1.7f, Rings = 7, RadialSegments = 14 },
            green.Lightened(0.1f), new Vector3(0.5f, trunkH + 1.9f, 0.2f)));
        return root;
    }

    public static Node3D Pine(int seed, bool tall)
    {
        var rng = new System.Random(seed);
        var root = new Node3D { Name = "PlaceholderPine" };
        // tall picks a 5.5 or 4.2 overall height. Every part of the pine is placed in proportion
        // to it.
        var trunkH = tall ? 5.5f : 4.2f;
        root.AddChild(Part(new CylinderMesh { TopRadius = 0.18f, BottomRadius = 0.28f, Height = trunkH * 0.35f, RadialSegments = 8 },
            new Color(0.5f, 0.32f, 0.2f), new Vector3(0, trunkH * 0.17f, 0)));
        var green = new Color(0.12f, 0.52f + (float)rng.NextDouble() * 0.08f, 0.3f);
        // stacked cones form the classic pine silhouette
        for (var tier = 0; tier < 3; tier++)
        {
            // frac is 0, 1/3 and 2/3, so bottom radii shrink 1.5, 1.35, 1.2. For a tall pine the
            // cone centres rise 1.65, 2.09, 2.53, each cone 2.09 high, so the cones overlap into a
            // stacked silhouette.
            var frac = tier / 3f;
            root.AddChild(Part(new CylinderMesh
                {
                    TopRadius = 0.05f,
                    BottomRadius = 1.5f - frac * 0.45f,
                    Height = trunkH * 0.38f,
                    RadialSegments = 10,
                },
                green.Lightened(frac * 0.12f),
                new Vector3(0, trunkH * (0.3f + frac * 0.24f), 0)));
        }
        return root;
    }

    public static Node3D Bush(int seed)
    {
        var rng = new System.Random(seed);
        var root = new Node3D { Name = "PlaceholderBush" };
        var green = new Color(0.25f, 0.62f + (float)rng.NextDouble() * 0.1f, 0.22f);
        // The first draw sets the green. Each of the three spheres then adds up to 1 radian of
        // random turn on top of its 120-degree step, so the lobes are unevenly spaced at radius
        // 0.35.
        for (var i = 0; i < 3; i++)
        {
            var a = i / 3f * Mathf.Tau + (float)rng.NextDouble();
            root.AddChild(Part(new SphereMesh { Radius = 0.6f, Height = 1.1f, Rings = 5, RadialSegments = 10 },
                green.Lightened(i * 0.05f), new Vector3(Mathf.Cos(a) * 0.35f, 0.45f, Mathf.Sin(a) * 0.35f)));
        }
        return root;
    }

    public static Node3D BorderStone(int seed)
    {
        var root = new Node3D { Name = "PlaceholderBorderStone" };
        // The seed only picks the colour. Even seeds give white, and odd seeds, including negative
        // ones where % gives -1, give red.
        var white = seed % 2 == 0;
        root.AddChild(Part(new SphereMesh { Radius = 0.45f, Height = 0.7f, Rings = 5, RadialSegments = 10 },
            white ? new Color(0.95f, 0.93f, 0.88f) : new Color(0.9f, 0.3f, 0.25f),
            new Vector3(0, 0.25f, 0), null, new Vector3(1.2f, 0.9f, 1)));
        return root;
    }

    public static Node3D Fence()
    {
        var root = new Node3D { Name = "PlaceholderFence" };
        var wood = new Color(0.78f, 0.52f, 0.28f);
        // Posts stand at x ±1; the 2.2-wide rails reach 0.1 past each post centre.
        foreach (var x in new[] { -1f, 1f })
            root.AddChild(Part(new BoxMesh { Size = new Vector3(0.18f, 1f, 0.18f) }, wood.Darkened(0.15f), new Vector3(x, 0.5f, 0)));
        foreach (var y in new[] { 0.4f, 0.75f })
            root.AddChild(Part(new BoxMesh { Size = new Vector3(2.2f, 0.14f, 0.08f) }, wood, new Vector3(0, y, 0)));
        return root;
    }

    public static Node3D Signpost()
    {
        var root = new Node3D { Name = "PlaceholderSignpost" };
        var wood = new Color(0.72f, 0.48f, 0.26f);
        root.AddChild(Part(new BoxMesh { Size = new Vector3(0.14f, 1.6f, 0.14f) }, wood.Darkened(0.2f), new Vector3(0, 0.8f, 0)));
        // The board is shifted 0.3 to the right of the post and rolled -6 degrees around Z so it
        // hangs at a slight slant.
        root.AddChild(Part(new BoxMesh { Size = new Vector3(1.1f, 0.35f, 0.08f) }, wood, new Vector3(0.3f, 1.35f, 0), new Vector3(0, 0, -6)));
        return root;
    }

    public static Node3D Stump()
    {
        var root = new Node3D { Name = "PlaceholderStump" };
        root.AddChild(Part(new CylinderMesh { TopRadius = 0.45f, BottomRadius = 0.55f, Height = 0.6f, RadialSegments = 10 },
            new Color(0.6f, 0.4f, 0.24f), new Vector3(0, 0.3f, 0)));
        // A thin light disc just above the 0.6 trunk top shows as the cut face.
        root.AddChild(Part(new CylinderMesh { TopRadius = 0.42f, BottomRadius = 0.42f, Height = 0.02f, RadialSegments = 10 },
            new Color(0.92f, 0.78f, 0.55f), new Vector3(0, 0.61f, 0)));
        return root;
    }

    /// <summary>A black truffle: a knobbly dark lump about 0.3 m tall.</summary>
    public static Node3D Truffle()
    {
        var root = new Node3D { Name = "PlaceholderTruffle" };
        root.AddChild(Part(new SphereMesh { Radius = 0.15f, Height = 0.28f, Rings = 6, RadialSegments = 12 },
            TruffleColor, new Vector3(0, 0.14f, 0), null, null, 0f, 0.95f));
        // Three warts around the top keep it from reading as a plain ball.
        for (var i = 0; i < 3; i++)
        {
            // Three bumps 120 degrees apart at radius 0.09, around the top of the 0.28-tall body,
            // share one darker material.
            var a = i / 3f * Mathf.Tau;
            root.AddChild(Part(new SphereMesh { Radius = 0.06f, Height = 0.12f, Rings = 4, RadialSegments = 8 },
                TruffleColor.Darkened(0.2f), new Vector3(Mathf.Cos(a) * 0.09f, 0.2f, Mathf.Sin(a) * 0.09f), null, null, 0f, 0.95f));
        }
        return root;
    }

    /// <summary>A small plant about 0.6 m tall: a stem and, for most seeds, a bloom.</summary>
    public static Node3D Flower(int seed)
    {
        var rng = new System.Random(seed);
        var root = new Node3D { Name = "PlaceholderFlower" };
        // Stem height is in [0.45, 0.6) and the stem is centred at half of it, so it starts at the
        // ground.
        var h = 0.45f + (float)rng.NextDouble() * 0.15f;
        root.AddChild(Part(new CylinderMesh { TopRadius = 0.015f, BottomRadius = 0.025f, Height = h, RadialSegments = 6 },
            Grass, new Vector3(0, h / 2f, 0)));
        // Next(3) returns 0, 1 or 2, choosing one of three bloom colours. The bloom sphere's
        // centre sits 0.04 above the stem top.
        var bloom = rng.Next(3) switch { 0 => DeepPink, 1 => new Color(1f, 0.85f, 0.2f), _ => new Color(0.45f, 0.55f, 1f) };
        root.AddChild(Part(new SphereMesh { Radius = 0.07f, Height = 0.1f, Rings = 4, RadialSegments = 8 },
            bloom, new Vector3(0, h + 0.04f, 0)));
        return root;
    }

    /// <summary>A rounded rock about 2.2 m tall at scale 1, squashed and tinted by the seed.</summary>
    public static Node3D RockLump(int seed, float scale)
    {
        var rng = new System.Random(seed);
        var root = new Node3D { Name = "PlaceholderRock" };
        // squash is in [0.8, 1.1). Draws come in a fixed order: squash, darkening, then yaw.
        var squash = 0.8f + (float)rng.NextDouble() * 0.3f;
        // Lifting the centre by 1.1 * squash * scale equals half the scaled sphere height, so the
        // base touches y = 0. For example, squash 1 and scale 2 give centre 2.2 and half-height
        // 2.2.
        root.AddChild(Part(new SphereMesh { Radius = 1.3f, Height = 2.2f, Rings = 6, RadialSegments = 10 },
            Rock.Darkened((float)rng.NextDouble() * 0.15f), new Vector3(0, 1.1f * squash * scale, 0),
            new Vector3(0, (float)rng.NextDouble() * 360f, 0), new Vector3(1.1f, squash, 0.9f) * scale));
        return root;
    }

    /// <summary>A tall cliff rock about 6 m high: two stacked slabs turned by the seed.</summary>
    public static Node3D CliffRock(int seed)
    {
        var rng = new System.Random(seed);
        var root = new Node3D { Name = "PlaceholderCliffRock" };
        // Lower slab spans y 0 to 3.6; the upper slab spans 3.6 to 6.0. Each gets its own random
        // yaw in [0, 90).
        root.AddChild(Part(new BoxMesh { Size = new Vector3(4f, 3.6f, 3f) }, Rock,
            new Vector3(0, 1.8f, 0), new Vector3(0, (float)rng.NextDouble() * 90f, 0)));
        // The upper slab is shifted sideways by up to ±0.3 in x and tipped 5 degrees around Z so
        // the stack looks uneven.
        root.AddChild(Part(new BoxMesh { Size = new Vector3(2.8f, 2.4f, 2.2f) }, Rock.Darkened(0.1f),
            new Vector3((float)rng.NextDouble() * 0.6f - 0.3f, 4.8f, 0), new Vector3(0, (float)rng.NextDouble() * 90f, 5f)));
        return root;
    }

    // --- Truffle dig goal: a low earth mound -----------------------------

    public static Node3D DigMound()
    {
        var root = new Node3D { Name = "DigMound" };
        // Centred at the origin and flattened to half height, with roughness 1 and no metal,
        // giving a dull earth look.
        root.AddChild(Part(new SphereMesh { Radius = 0.9f, Height = 0.8f, Rings = 7, RadialSegments = 14, IsHemisphere = true },
            new Color(0.5f, 0.34f, 0.2f), Vector3.Zero, null, new Vector3(1.2f, 0.5f, 1), 0, 1f));
        return root;
    }

    /// <summary>Placeholder dragon.</summary>
    public static Node3D Dragon()
    {
        // Unlike the other props the body is centred at the origin, so it extends 1.2 below the
        // node. The head faces -Z, as the pig's does.
        var root = new Node3D { Name = "PlaceholderDragon" };
        var red = new Color(0.75f, 0.12f, 0.15f);
        // body
        root.AddChild(Part(new CapsuleMesh { Radius = 1.2f, Height = 5f, RadialSegments = 16, Rings = 4 },
            red, new Vector3(0, 0, 0), new Vector3(90, 0, 0)));
        // head
        root.AddChild(Part(new SphereMesh { Radius = 0.9f, Height = 1.6f, RadialSegments = 14, Rings = 7 },
            red, new Vector3(0, 0.6f, -3f)));
        // wings
        foreach (var side in new[] { -1f, 1f })
            root.AddChild(Part(new BoxMesh { Size = new Vector3(5f, 0.1f, 2.4f) },
                red.Darkened(0.3f), new Vector3(side * 3f, 0.4f, 0), new Vector3(0, 0, side * 12f)));
        // eyes
        foreach (var s in new[] { -0.4f, 0.4f })
            root.AddChild(Part(new SphereMesh { Radius = 0.18f, Height = 0.36f, RadialSegments = 14, Rings = 7 },
                new Color(1f, 0.9f, 0.2f), new Vector3(s, 1f, -3.7f)));
        return root;
    }

    /// <summary>A flat, translucent dark disc used as a soft ground shadow.</summary>
    public static MeshInstance3D BlobShadow(float radius)
    {
        // This material is built on every call and does not go through Mat, so each shadow owns
        // its own material. Alpha 0.35 gives a partly see-through black disc.
        var mat = new StandardMaterial3D
        {
            AlbedoColor = new Color(0f, 0f, 0f, 0.35f),
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
        };
        var mi = new MeshInstance3D { Name = "BlobShadow" };
        mi.Mesh = new CylinderMesh { TopRadius = radius, BottomRadius = radius, Height = 0.01f, RadialSegments = 24 };
        mi.MaterialOverride = mat;
        // Shadow casting is turned off so the disc does not itself throw a shadow onto the ground
        // it marks.
        mi.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        return mi;
    }
}

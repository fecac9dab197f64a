/*
 * Provides the game's visual effects. The dust, mud and ring emitters are built once in _Ready and
 * reused in turn, so those three effects create no new nodes. The other methods create short-lived
 * particles, labels and meshes, and each of these frees itself through a tween callback or a
 * scene-tree timer. The static Attach methods add lasting fire and smoke to other nodes. Dust,
 * DirtKick and DustRing depend on _Ready having filled the pools first.
 */
using System.Collections.Generic;
using Godot;

namespace RaltaFen.Game;

// Lightweight particle and UI-in-world helpers.
public partial class Fx : Node3D
{
    public override void _Ready()
    {
        // This one material and the mesh below are shared by every dust and ring emitter, so
        // changing either one restyles both pools.
        var puffMat = new StandardMaterial3D
        {
            AlbedoColor = new Color(0.93f, 0.86f, 0.72f, 0.8f),
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
        };
        var puffMesh = new SphereMesh { Radius = 0.5f, Height = 1f, RadialSegments = 8, Rings = 4, Material = puffMat };
        // The scale curve starts particles at 60% size, swells them to full size at 30% of their
        // life, then shrinks them to nothing at the end. The dust and ring pools share it.
        var curve = new Curve();
        curve.AddPoint(new Vector2(0f, 0.6f));
        curve.AddPoint(new Vector2(0.3f, 1f));
        curve.AddPoint(new Vector2(1f, 0f));
        // The emitters are created idle (Emitting = false), so nothing shows until Dust restarts
        // one of them.
        for (int i = 0; i < DustPoolSize; i++)
        {
            // LocalCoords false keeps the spawned puffs in world space. Positive gravity with
            // damping makes the five near-simultaneous puffs drift up and settle instead of flying
            // off.
            _dust[i] = new CpuParticles3D
            {
                Mesh = puffMesh,
                Amount = 5,
                Lifetime = 0.55,
                OneShot = true,
                Explosiveness = 0.95f,
                Emitting = false,
                Direction = Vector3.Up,
                Spread = 75f,
                InitialVelocityMin = 0.4f,
                InitialVelocityMax = 1.1f,
                Gravity = new Vector3(0f, 0.6f, 0f),
                DampingMin = 2f,
                DampingMax = 3f,
                ScaleAmountMin = 0.06f,
                ScaleAmountMax = 0.11f,
                ScaleAmountCurve = curve,
                LocalCoords = false,
            };
            AddChild(_dust[i]);
        }

        // The mud chunks are opaque and unshaded, so unlike the dust they need no alpha blending.
        var dirtMesh = new SphereMesh
        {
            Radius = 0.5f, Height = 1f, RadialSegments = 6, Rings = 3,
            Material = new StandardMaterial3D { AlbedoColor = new Color(0.36f, 0.22f, 0.12f, 1f), ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded },
        };
        for (int i = 0; i < _dirt.Length; i++)
        {
            // Direction is left unset here because DirtKick sets it on every use. The strong
            // downward gravity pulls each chunk back to the ground within its 0.6 s life.
            _dirt[i] = new CpuParticles3D
            {
                Mesh = dirtMesh,
                Amount = 9,
                Lifetime = 0.6,
                OneShot = true,
                Explosiveness = 0.85f,
                Emitting = false,
                Spread = 28f,   // a tight cone, like water leaving a hose
                InitialVelocityMin = 2.5f,
                InitialVelocityMax = 4.2f,
                Gravity = new Vector3(0f, -9f, 0f),
                ScaleAmountMin = 0.06f,
                ScaleAmountMax = 0.12f,
                LocalCoords = false,
            };
            AddChild(_dirt[i]);
        }

        // dust-kick ring: a hollow circular border of white powder snapping
        // straight outward to the very edge of the tap area
        for (int i = 0; i < _rings.Length; i++)
        {
            // The ring shape spawns particles in a band between 0.35 and 0.45 from the centre.
            // Radial acceleration pushes them outward while heavy damping stops them quickly, and
            // zero gravity keeps the ring flat.
            _rings[i] = new CpuParticles3D
            {
                Mesh = puffMesh,
                Amount = 22,
                Lifetime = 0.6,
                OneShot = true,
                Explosiveness = 1f,
                Emitting = false,
                EmissionShape = CpuParticles3D.EmissionShapeEnum.Ring,
                EmissionRingAxis = Vector3.Up,
                EmissionRingRadius = 0.45f,
                EmissionRingInnerRadius = 0.35f,
                EmissionRingHeight = 0.05f,
                Direction = Vector3.Up,
                Spread = 15f,
                InitialVelocityMin = 0.2f,
                InitialVelocityMax = 0.6f,
                RadialAccelMin = 9f,
                RadialAccelMax = 14f,
                DampingMin = 6f,
                DampingMax = 8f,
                Gravity = Vector3.Zero,
                ScaleAmountMin = 0.1f,
                ScaleAmountMax = 0.18f,
                ScaleAmountCurve = curve,
                LocalCoords = false,
            };
            AddChild(_rings[i]);
        }
    }

    /// <summary>
    /// The pool size caps how many puffs can overlap. With 12, the 13th call reuses the first
    /// emitter, and if that puff is still within its 0.55 s life it is cut short.
    /// </summary>
    private const int DustPoolSize = 12;

    /// <summary>
    /// These pools stay null until _Ready fills them, so the pooled effect methods need the node to
    /// be in the tree first.
    /// </summary>
    private readonly CpuParticles3D[] _dust = new CpuParticles3D[DustPoolSize];
    private readonly CpuParticles3D[] _rings = new CpuParticles3D[3];
    private readonly CpuParticles3D[] _dirt = new CpuParticles3D[6];
    /// <summary>
    /// These are round-robin cursors, one per pool, and each wraps to 0 at its own array length.
    /// </summary>
    private int _nextDirt, _nextDust, _nextRing;

    /// <summary>
    /// Each sniff mote shares this mesh and material. NoDepthTest and the raised RenderPriority
    /// draw the motes over the scenery.
    /// </summary>
    private static readonly SphereMesh PuffMesh = new SphereMesh { Radius = 0.5f, Height = 1f, RadialSegments = 8, Rings = 4 };
    private static readonly StandardMaterial3D PuffMat = new StandardMaterial3D
    {
        AlbedoColor = new Color(1f, 1f, 1f, 0.95f),
        Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
        ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
        NoDepthTest = true,
        RenderPriority = 10,
    };

    // A soft white dust puff kicked off a stepping pig.
    public void Dust(Vector3 pos, float size = 1f)
    {
        // Take the next pooled emitter and advance the cursor, for example from 11 to (11 + 1) %
        // 12 = 0.
        var p = _dust[_nextDust];
        _nextDust = (_nextDust + 1) % DustPoolSize;
        p.GlobalPosition = pos;
        // Both scale bounds are rewritten on every call, so a previous size never carries over.
        // For example, size 2 gives a range of 0.12 to 0.22.
        p.ScaleAmountMin = 0.06f * size;
        p.ScaleAmountMax = 0.11f * size;
        // Restart clears any particles this emitter still has alive and fires a fresh burst at the
        // new position.
        p.Restart();
    }

    // A mud kick: tiny chunks snapping out horizontally along the stepping
    // direction, so each step throws a little fountain along the way.
    public void DirtKick(Vector3 pos, Vector3 direction)
    {
        var p = _dirt[_nextDirt];
        _nextDirt = (_nextDirt + 1) % _dirt.Length;
        p.GlobalPosition = pos;
        // The given direction becomes the axis of the narrow 28° cone.
        p.Direction = direction;
        p.Restart();
    }

    // The soft white ring that marks where a dust tap landed.
    public void DustRing(Vector3 pos)
    {
        var p = _rings[_nextRing];
        _nextRing = (_nextRing + 1) % _rings.Length;
        // The ring is raised 0.05 above the given point so it sits just above the ground.
        p.GlobalPosition = pos + Vector3.Up * 0.05f;
        p.Restart();
    }

    // A speech sticker that pops in above a pig's head and fades away. It
    // rides along with the pig, keeping the height it settled at.
    public void SpeechBubble(PigController pig, string text, float seconds = 4f)
    {
        // The bubble is a child of the pig, so it follows the pig. Its height is fixed from
        // pig.Lift at creation, and later changes to Lift do not move it.
        var bubble = new Label3D
        {
            Text = text,
            Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
            FontSize = 40,
            OutlineSize = 14,
            Modulate = new Color(1f, 0.98f, 0.92f, 1f),
            OutlineModulate = new Color(0.22f, 0.12f, 0.24f, 1f),
            PixelSize = 0.0085f,
            Width = 520f,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            NoDepthTest = true,
            RenderPriority = 21,
            Position = new Vector3(0f, 2.3f + pig.Lift, 0f),
            Scale = Vector3.One * 0.1f,
        };
        pig.AddChild(bubble);
        // The tween runs scale 0.1 to 1 over 0.18 s with a Back overshoot, holds for the given
        // seconds, fades over 0.4 s, then frees the bubble. The default total is about 4.58 s.
        var tween = bubble.CreateTween();
        tween.TweenProperty(bubble, "scale", Vector3.One, 0.18)
            .SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
        tween.TweenInterval(seconds);
        tween.TweenProperty(bubble, "transparency", 1f, 0.4);
        tween.TweenCallback(Callable.From(bubble.QueueFree));
    }

    // Candle / campfire: a few tiny orange flames, a rising spark or two,
    // and — when a night list is given — a low soft pool of warm light
    // that only the day/night cycle turns on. Children of the given node.
    public static void AttachFire(Node3D parent, Vector3 local, float size, List<OmniLight3D> nightLights = null)
    {
        // Additive blending with vertex colours means each flame takes its colour from the ramp
        // below, going from bright yellow to transparent red as it ages.
        var flameMat = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            VertexColorUseAsAlbedo = true,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            BlendMode = BaseMaterial3D.BlendModeEnum.Add,
        };
        var ramp = new Gradient();
        ramp.SetColor(0, new Color(1f, 0.85f, 0.35f, 1f));
        ramp.SetColor(1, new Color(0.9f, 0.20f, 0.05f, 0f));
        // The flames shrink from full size to 20% over their life.
        var curve = new Curve();
        curve.AddPoint(new Vector2(0f, 1f));
        curve.AddPoint(new Vector2(1f, 0.2f));
        // LocalCoords true makes the flames follow the parent. OneShot is not set, so they emit
        // continuously. The size argument scales the emission radius, the speed and the particle
        // size.
        var flames = new CpuParticles3D
        {
            Name = "Flames",
            Position = local,
            Amount = 18,
            Lifetime = 0.8,
            LocalCoords = true,
            Mesh = new SphereMesh { Radius = 0.5f, Height = 1f, RadialSegments = 8, Rings = 4, Material = flameMat },
            EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere,
            EmissionSphereRadius = 0.18f * size,
            Direction = Vector3.Up,
            Spread = 12f,
            Gravity = new Vector3(0f, 1.2f, 0f),
            InitialVelocityMin = 0.5f * size,
            InitialVelocityMax = 1f * size,
            ScaleAmountMin = 0.22f * size,
            ScaleAmountMax = 0.38f * size,
            ScaleAmountCurve = curve,
            ColorRamp = ramp,
        };
        parent.AddChild(flames);

        var sparkMat = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            AlbedoColor = new Color(1f, 0.7f, 0.25f, 1f),
            EmissionEnabled = true,
            Emission = new Color(1f, 0.6f, 0.2f, 1f),
            EmissionEnergyMultiplier = 3f,
        };
        // The sparks' emission makes them glow. Their speed and scale ignore size, so they look
        // the same on a candle and on a campfire.
        var sparks = new CpuParticles3D
        {
            Name = "Sparks",
            Position = local + Vector3.Up * 0.2f,
            Amount = 8,
            Lifetime = 1.4,
            LocalCoords = true,
            Mesh = new SphereMesh { Radius = 0.5f, Height = 1f, RadialSegments = 6, Rings = 3, Material = sparkMat },
            Direction = Vector3.Up,
            Spread = 35f,
            Gravity = new Vector3(0f, 0.6f, 0f),
            InitialVelocityMin = 0.8f,
            InitialVelocityMax = 1.8f,
            ScaleAmountMin = 0.025f,
            ScaleAmountMax = 0.045f,
        };
        parent.AddChild(sparks);

        // Without a list no light is made. The glow starts dark and hidden, so whoever holds the
        // list has to switch it on.
        if (nightLights == null) return;
        var glow = new OmniLight3D
        {
            LightColor = new Color(1f, 0.6f, 0.3f, 1f),
            OmniRange = 7f,
            LightEnergy = 0f,
            Visible = false,
            Position = local + Vector3.Up * 0.6f,
        };
        parent.AddChild(glow);
        // The light is added to the caller's list, which is how the caller reaches it later.
        nightLights.Add(glow);
    }

    // A lazy wisp of chimney smoke rising from a prop: a few soft
    // whitish puffs drifting slowly up and sideways, growing and
    // fading as they go. Child of the given node.
    public static void AttachSmoke(Node3D parent, Vector3 local)
    {
        var puffMat = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            VertexColorUseAsAlbedo = true,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
        };
        // Each puff fades from half-transparent white to fully clear over its life.
        var ramp = new Gradient();
        ramp.SetColor(0, new Color(0.95f, 0.95f, 0.95f, 0.55f));
        ramp.SetColor(1, new Color(0.85f, 0.85f, 0.9f, 0f));
        // The puffs grow from 0.4 to 1.4 times their base size as they rise.
        var curve = new Curve();
        curve.AddPoint(new Vector2(0f, 0.4f));
        curve.AddPoint(new Vector2(1f, 1.4f));
        // LocalCoords false leaves puffs already emitted behind in world space if the parent
        // moves. The gravity has small sideways parts, which give the slow slanted drift.
        var smoke = new CpuParticles3D
        {
            Name = "Smoke",
            Position = local,
            Amount = 14,
            Lifetime = 4.5,
            LocalCoords = false,
            Mesh = new SphereMesh { Radius = 0.5f, Height = 1f, RadialSegments = 8, Rings = 4, Material = puffMat },
            Direction = Vector3.Up,
            Spread = 10f,
            Gravity = new Vector3(0.35f, 0.25f, 0.1f),
            InitialVelocityMin = 0.6f,
            InitialVelocityMax = 0.9f,
            ScaleAmountMin = 0.45f,
            ScaleAmountMax = 0.7f,
            ScaleAmountCurve = curve,
            ColorRamp = ramp,
        };
        parent.AddChild(smoke);
    }

    // A bounce-in label that floats up and fades, e.g. "+10".
    public void Pop(string text, Vector3 pos, Color color, float size = 1f, float seconds = 0.8f)
    {
        // The label is a child of this node, not of a target, so it stays at the world position it
        // was given.
        var label = new Label3D
        {
            Text = text,
            Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
            FontSize = 96,
            OutlineSize = 22,
            Modulate = color,
            OutlineModulate = new Color(0.25f, 0.1f, 0.2f, 1f),
            PixelSize = 0.006f * size,
            NoDepthTest = true,
            RenderPriority = 20,
            Scale = Vector3.One * 0.1f,
        };
        AddChild(label);
        // The global position is set only after AddChild because it needs the node to be in the
        // tree.
        label.GlobalPosition = pos;

        // The tween overshoots to 1.25 in 0.12 s, then settles to 1 in 0.08 s while rising 0.7
        // over the given seconds. The fade starts after the rise and lasts min(0.25, 0.4 ×
        // seconds), so 0.25 s at the default 0.8 and 0.2 s at 0.5.
        var tween = label.CreateTween();
        tween.TweenProperty(label, "scale", Vector3.One * 1.25f, 0.12).SetTrans(Tween.TransitionType.Back)
            .SetEase(Tween.EaseType.Out);
        tween.TweenProperty(label, "scale", Vector3.One, 0.08);
        tween.Parallel().TweenProperty(label, "global_position", pos + Vector3.Up * 0.7f, seconds).SetEase(Tween.EaseType.Out);
        tween.TweenProperty(label, "transparency", 1f, Mathf.Min(0.25f, seconds * 0.4f));
        tween.TweenCallback(Callable.From(label.QueueFree));
    }

    /// <summary>
    /// The four wrappers differ only in their Spawn settings. Burst arcs down under strong gravity,
    /// Puff and Hearts float up, and Sparkles glow. Each call passes a new mesh because Spawn sets
    /// that mesh's material, and a shared mesh would be recoloured for every user.
    /// </summary>
    public void Burst(Vector3 pos, Color color, int amount = 16, float speed = 4f, float size = 0.12f)
        => Spawn(pos, color, amount, speed, size, 0.7f, new Vector3(0, -9, 0),
            new SphereMesh { RadialSegments = 14, Rings = 7 }, false);

    public void Puff(Vector3 pos, Color color)
        => Spawn(pos, color, 3, 0.6f, 0.25f, 1.2f, new Vector3(0, 1.2f, 0), new SphereMesh { RadialSegments = 14, Rings = 7 }, false);

    public void Hearts(Vector3 pos)
        => Spawn(pos, new Color(1f, 0.3f, 0.45f, 1f), 18, 2.2f, 0.22f, 1.6f, new Vector3(0, 2.5f, 0), HeartMesh(), false);

    public void Sparkles(Vector3 pos, Color color, int amount = 10)
        => Spawn(pos, color, amount, 1.5f, 0.1f, 1f, new Vector3(0, 1f, 0), new SphereMesh { RadialSegments = 14, Rings = 7 }, true);

    // A stream of floating smell motes: each mote pops up somewhere downwind
    // of the pig, then drifts back to its snout, shrinking as it arrives.
    // Later motes start further out and a little later, so the stream
    // reads as flowing in toward the pig.
    public void SniffStream(PigController pig, float yaw, int count, float length, float size)
    {
        // Wind is the direction opposite the facing given by yaw. For example, yaw 0 gives (0, 0,
        // -1), and cross is then the ground perpendicular (-1, 0, 0).
        var wind = new Vector3(-Mathf.Sin(yaw), 0f, -Mathf.Cos(yaw));
        var cross = new Vector3(wind.Z, 0f, -wind.X);
        // The origin is 0.8 downwind at snout height, raised by the pig's Lift. Every mote ends
        // its flight here.
        var origin = pig.GlobalPosition + wind * 0.8f + Vector3.Up * (0.65f + pig.Lift);
        for (int i = 0; i < count; i++)
        {
            // The fraction runs from 0.45 + 0.55 / count up to 1. For count 4 it gives 0.5875,
            // 0.725, 0.8625 and 1.0. With a count of 0 the loop never runs, so there is no
            // division.
            float along = 0.45f + 0.55f * (i + 1f) / count; // fraction of the length downwind
            // The sine of i gives an irregular sideways scatter of up to ±0.35, and odd motes sit
            // 0.2 higher than even ones.
            var target = origin + wind * (length * along)
                + cross * (Mathf.Sin(i * 1.9f) * 0.35f) + Vector3.Up * (0.1f + (i % 2) * 0.2f);
            var puff = new MeshInstance3D { Mesh = PuffMesh, MaterialOverride = PuffMat, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
            puff.Scale = Vector3.One * 0.01f;
            AddChild(puff);
            puff.GlobalPosition = target;
            var tween = puff.CreateTween();
            // Mote i waits 0.05·i s, pops to full size in 0.08 s, then flies to the origin over
            // 0.42 s, speeding up as it goes and shrinking to 30%, before it frees itself.
            tween.TweenInterval(i * 0.05f);
            tween.TweenProperty(puff, "scale", Vector3.One * size, 0.08);
            tween.TweenProperty(puff, "global_position", origin, 0.42).SetTrans(Tween.TransitionType.Quad).SetEase(Tween.EaseType.In);
            tween.Parallel().TweenProperty(puff, "scale", Vector3.One * size * 0.3f, 0.42);
            tween.TweenCallback(Callable.From(puff.QueueFree));
        }
    }

    // A soft "mmm?" thought-bubble hanging over the pig during a sniff.
    public void SniffBubble(PigController pig, string text)
    {
        // The bubble is a child of this node, not of the pig, so it stays where it appeared. It
        // lasts about 1.2 s in all.
        var label = new Label3D
        {
            Text = text,
            Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
            FontSize = 72,
            OutlineSize = 18,
            Modulate = new Color(1f, 1f, 0.95f, 1f),
            OutlineModulate = new Color(0.25f, 0.12f, 0.3f, 1f),
            PixelSize = 0.007f,
            NoDepthTest = true,
            RenderPriority = 20,
            Scale = Vector3.One * 0.1f,
        };
        AddChild(label);
        label.GlobalPosition = pig.GlobalPosition + Vector3.Up * (2.1f + pig.Lift);
        var tween = label.CreateTween();
        tween.TweenProperty(label, "scale", Vector3.One * 1.2f, 0.12).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
        tween.TweenProperty(label, "scale", Vector3.One, 0.08);
        tween.TweenInterval(0.75);
        tween.TweenProperty(label, "transparency", 1f, 0.25);
        tween.TweenCallback(Callable.From(label.QueueFree));
    }

    /// <summary>
    /// Each call makes a new material, emitter and timer, and the mesh it receives is restyled in
    /// place.
    /// </summary>
    private void Spawn(Vector3 pos, Color color, int amount, float speed, float size, float life,
        Vector3 gravity, Mesh mesh, bool emissive = false)
    {
        var mat = new StandardMaterial3D
        {
            AlbedoColor = color,
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            VertexColorUseAsAlbedo = true,
        };
        // Alpha blending is switched on only when the colour is partly transparent.
        if (color.A < 1f) mat.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
        if (emissive)
        {
            mat.EmissionEnabled = true;
            mat.Emission = color;
            mat.EmissionEnergyMultiplier = 2f;
        }
        // The material is put on the mesh's first surface. The sphere meshes and HeartMesh's
        // committed mesh each have one surface.
        mesh.SurfaceSetMaterial(0, mat);

        // Emitting is true from the start, so the burst fires as soon as the node enters the tree.
        var particles = new CpuParticles3D
        {
            Mesh = mesh,
            Amount = amount,
            Lifetime = life,
            OneShot = true,
            Explosiveness = 0.9f,
            Direction = Vector3.Up,
            Spread = 70f,
            InitialVelocityMin = speed * 0.5f,
            InitialVelocityMax = speed,
            Gravity = gravity,
            ScaleAmountMin = size * 0.6f,
            ScaleAmountMax = size,
            Emitting = true,
        };
        // The particles shrink linearly from full size to nothing over their life.
        var curve = new Curve();
        curve.AddPoint(new Vector2(0f, 1f));
        curve.AddPoint(new Vector2(1f, 0f));
        particles.ScaleAmountCurve = curve;
        AddChild(particles);
        // The position is set after AddChild because a global position needs the node to be in the
        // tree.
        particles.GlobalPosition = pos;
        // The timer frees the emitter 0.5 s after its lifetime ends, so the last particles can
        // finish. Its arguments let it keep running while the tree is paused and tie it to the
        // time scale.
        GetTree().CreateTimer(life + 0.5f, true, false, false).Timeout += particles.QueueFree;
    }

    private static Mesh HeartMesh()
    {
        // The heart is two offset spheres for the lobes plus a prism for the point, merged into
        // one surface.
        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);
        var sphere = new SphereMesh { Radius = 0.3f, Height = 0.6f, RadialSegments = 8, Rings = 4 };
        st.AppendFrom(sphere, 0, Transform3D.Identity.Translated(new Vector3(-0.22f, 0.15f, 0)));
        st.AppendFrom(sphere, 0, Transform3D.Identity.Translated(new Vector3(0.22f, 0.15f, 0)));
        var prism = new PrismMesh { Size = new Vector3(0.95f, 0.7f, 0.5f) };
        // A rotation of π about Z turns the prism upside down so its apex points down, and the 0.2
        // shift puts that point below the lobes.
        st.AppendFrom(prism, 0, new Transform3D(Basis.FromEuler(new Vector3(0, 0, Mathf.Pi)), new Vector3(0, -0.2f, 0)));
        return st.Commit();
    }
}

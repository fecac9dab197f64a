using Godot;

namespace RaltaFen.Game;

/// <summary>
/// A round puddle of bubbling mud. The pig splashes when he steps in, and again while he is springy inside it.
/// Detectable by smell like any noteworthy thing.
/// </summary>
public partial class MudPuddle : Area3D, ISniffTarget
{
    public SniffKind Kind => SniffKind.Mud;
    public Vector3 SniffPosition => GlobalPosition + Vector3.Up * 0.2f;
    /// <summary>
    /// The target stops being sniffable once removed from the tree, which also lets the minimap
    /// drop its cross.
    /// </summary>
    public bool SniffActive => IsInsideTree();
    public override void _EnterTree() => SniffSystem.Register(this);
    public override void _ExitTree() => SniffSystem.Unregister(this);

    public float Radius { get; set; } = 2.6f;
    // Animation clock for the bubbles.
    float _t;
    readonly MeshInstance3D[] _bubbles = new MeshInstance3D[5];

    public override void _Ready()
    {
        // Detects only bodies on physics layer 2 and is itself on no layer, so nothing collides
        // with or detects the puddle.
        CollisionLayer = 0; CollisionMask = Layers.Pig;
        // The trigger cylinder is raised by 1 m so its 2.5 m height reaches from just below the
        // ground to above the pig.
        AddChild(new CollisionShape3D { Shape = new CylinderShape3D { Radius = Radius, Height = 2.5f }, Position = new Vector3(0, 1f, 0) });
        var puddleMat = new StandardMaterial3D { AlbedoColor = Placeholders.Mud, Roughness = .12f, Metallic = .1f };
        puddleMat.RimEnabled = true; puddleMat.Rim = .2f;
        var disc = new MeshInstance3D { Mesh = new CylinderMesh { TopRadius = Radius, BottomRadius = Radius + 0.3f, Height = 0.12f, RadialSegments = 32 }, MaterialOverride = puddleMat };
        disc.Position = new Vector3(0, 0.03f, 0); AddChild(disc);
        var silt = new MeshInstance3D { Mesh = new TorusMesh { Rings = 16, RingSegments = 8, InnerRadius = Radius - 0.1f, OuterRadius = Radius + 0.35f }, MaterialOverride = Placeholders.Mat(new Color(.36f, .25f, .15f), roughness: .3f) };
        silt.Scale = new Vector3(1, 0.4f, 1); silt.Position = new Vector3(0, 0.05f, 0); AddChild(silt);
        for (int i = 0; i < _bubbles.Length; i++)
        {
            _bubbles[i] = new MeshInstance3D { Mesh = new SphereMesh { Radius = .12f, Height = .24f, RadialSegments = 14, Rings = 7 }, MaterialOverride = puddleMat };
            AddChild(_bubbles[i]);
        }
        BodyEntered += b => { if (b is PigController p) Splash(p); };
    }

    public override void _PhysicsProcess(double delta)
    {
        _t += (float)delta;
        // Tiny bubbles swell and pop — mud that looks like it's boiling.
        for (int i = 0; i < _bubbles.Length; i++)
        {
            // Each bubble's phase is offset by 0.37 so they pop out of step; life runs 0 to 1, and
            // the sine scale swells from nothing to 0.9 and back.
            float life = (_t * 0.7f + i * 0.37f) % 1f, ang = i * 2.4f;
            // Angles 2.4 rad apart spread five bubbles unevenly around the disc; X and Z use
            // slightly different radii for an oval.
            _bubbles[i].Position = new Vector3(Mathf.Cos(ang) * Radius * .55f, .08f, Mathf.Sin(ang) * Radius * .5f);
            _bubbles[i].Scale = Vector3.One * (Mathf.Sin(life * Mathf.Pi) * .9f);
        }
        // Splash repeats every physics frame while a springy pig stays inside, unlike the single
        // call from BodyEntered.
        foreach (Node3D body in GetOverlappingBodies())
            if (body is PigController p && p.SpringLevel > 0) Splash(p);
    }

    /// <summary>A mud burst at the pig's feet; the mud washes his springs off.</summary>
    void Splash(PigController p)
    {
        GameRoot.Current?.Fx.Burst(p.GlobalPosition + Vector3.Up * 0.3f, Placeholders.Mud, 20, 3f, 0.1f);
        p.ClearSprings();
    }
}

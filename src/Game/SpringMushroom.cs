/*
 * Runs a mushroom that a pig can eat and that later regrows. It registers with the sniff system
 * while in the tree and, each physics tick while Active, sends any overlapping pig that can lunge
 * toward itself. Consume clears Active, squashes and hides the model, and starts a countdown in
 * _Process that regrows it.
 */
using Godot;

namespace RaltaFen.Game;

// A warm spring mushroom. Claim it by lunging + biting (PigController.LungeTo). After
// RespawnSeconds the model regrows + pops back in.
public partial class SpringMushroom : Area3D, ISniffTarget
{
    public float RespawnSeconds { get; set; } = 20f;

    public SniffKind Kind => SniffKind.Mushroom;
    public Vector3 SniffPosition => GlobalPosition + Vector3.Up * 0.5f;
    public bool SniffActive => Active;

    public bool Active { get; private set; } = true;
    public const float EatRadius = 2.8f;

    Node3D _model;
    float _respawn, _t;
    float _glint = (float)GD.RandRange(0.5, 4.0);

    public override void _EnterTree() => SniffSystem.Register(this);
    public override void _ExitTree() => SniffSystem.Unregister(this);

    public override void _Ready()
    {
        // With layer 0 nothing detects this area, and the mask limits overlaps to pig bodies.
        CollisionLayer = 0;
        CollisionMask = Layers.Pig; // layer 2 = the pig
        var col = new CollisionShape3D { Shape = new SphereShape3D { Radius = EatRadius }, Position = new Vector3(0, 0.6f, 0) };
        AddChild(col);
        _model = AssetLibrary.Instantiate("mushroom");
        AddChild(_model);
        _t = GD.Randf() * 10f;
    }

    public override void _PhysicsProcess(double delta)
    {
        if (!Active) return;
        // A pig may be sent here on repeated ticks until Consume clears Active.
        foreach (var body in GetOverlappingBodies())
            if (body is PigController p && p.CanLunge) p.LungeTo(this);
    }

    // Called when a lunge target is reached. Idempotent (returns false if already eaten).
    public bool Consume()
    {
        // A second consumer gets false, so only one lunge eats it.
        if (!Active) return false;
        Active = false;
        var tw = CreateTween();
        tw.TweenProperty(_model, "scale", new Vector3(1.5f, 0.1f, 1.5f), 0.10);
        // Hiding waits until the 0.1 s squash finishes.
        tw.TweenCallback(Callable.From(() => _model.Visible = false));
        _respawn = RespawnSeconds;
        return true;
    }

    public override void _Process(double delta)
    {
        _t += (float)delta;
        if (Active)
        {
            _glint -= (float)delta;
            if (_glint <= 0f)
            {
                // Sparkles show only within 30 units of the pig.
                _glint = (float)GD.RandRange(2.5, 5.0);
                var gr = GameRoot.Current;
                if (gr != null && gr.Pig.GlobalPosition.DistanceTo(GlobalPosition) < 30f)
                    gr.Fx.Sparkles(GlobalPosition + Vector3.Up * 0.75f, new Color(0.7f, 0.9f, 1.0f), 4);
            }
            // The absolute sine gives a 0 to 0.12 hop repeating every π/2.2 ≈ 1.43 s.
            _model.Position = new Vector3(0f, Mathf.Abs(Mathf.Sin(_t * 2.2f)) * 0.12f, 0f);  // bob, and
            _model.RotationDegrees = new Vector3(0f, _t * 30f, 0f);                          // slowly turn
        }
        else
        {
            _respawn -= (float)delta;
            // Regrowth scales from 0.05 to full over 0.4 s, with the Back transition overshooting
            // slightly.
            if (_respawn > 0f) return;
            Active = true;
            _model.Visible = true;
            _model.Scale = Vector3.One * 0.05f;
            CreateTween().TweenProperty(_model, "scale", Vector3.One, 0.4).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
        }
    }
}

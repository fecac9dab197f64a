/*
 * Drives a visiting friend: after WalkTo sets a target, it moves there each frame across the
 * ground at a fixed speed, marks itself Arrived and notifies GameRoot. Turning and bobbing are
 * applied to a child holder node, so the interaction sphere, name label and shadow stay put. Once
 * arrived, it keeps turning toward the player pig. Prompt offers a gift only during the golden
 * hour while a dish or truffle is carried and no ending has begun.
 */
using Godot;

namespace RaltaFen.Game;

/// A visiting friend: walks to a spot, turns to face the player,
/// and celebrates once a gift has been given.
public partial class FriendPig : Interactable
{
    public string FriendName { get; set; } = "Friend";

    public bool Arrived { get; private set; }
    public bool Celebrating { get; set; }

    private Node3D _holder;
    private Label3D _label;
    private Vector3 _target;
    private bool _walking;
    /// <summary>
    /// Running time in seconds for the bob sine waves. It is never reset.
    /// </summary>
    private float _t;

    public override void _Ready()
    {
        base._Ready();
        AddSphereShape(2.4f, new Vector3(0, 0.5f, 0));
        _holder = new Node3D { Name = "Holder" };
        AddChild(_holder);
        _label = new Label3D
        {
            Text = FriendName,
            Position = new Vector3(0, 1.9f, 0),
            Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
            FontSize = 64,
            OutlineSize = 14,
            Modulate = new Color(1, 0.95f, 0.8f),
            OutlineModulate = new Color(0.35f, 0.15f, 0.1f),
            PixelSize = 0.006f,
            NoDepthTest = true,
        };
        AddChild(_label);
        var sh = Placeholders.BlobShadow(0.55f);
        sh.Position = new Vector3(0, 0.03f, 0);
        AddChild(sh);
    }

    public void HideLabel() => _label.Visible = false;

    public void SetModel(Node3D model, bool poof)
    {
        // Old models are queued for freeing rather than removed at once, so for the rest of this
        // frame they sit beside the new model.
        foreach (var child in _holder.GetChildren()) child.QueueFree();
        _holder.AddChild(model);
        if (poof)
        {
            GameRoot.Current?.Fx.Burst(GlobalPosition + Vector3.Up * 0.8f, new Color(1f, 0.9f, 0.5f), 30, 4f, 0.12f);
            // Starting at a tenth of full size and tweening back up over half a second with a Back
            // transition gives a small overshoot "pop".
            model.Scale = Vector3.One * 0.1f;
            model.CreateTween().TweenProperty(model, "scale", Vector3.One, 0.5)
                .SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
        }
    }

    public void WalkTo(Vector3 target)
    {
        _target = target;
        _walking = true;
    }

    public override void _Process(double delta)
    {
        _t += (float)delta;
        float bob = 0;
        if (_walking)
        {
            var dir = _target - GlobalPosition;
            dir.Y = 0;
            float step = 3.2f * (float)delta;
            // Snapping once the horizontal distance is within one step avoids overshooting and
            // jittering. At 60 fps a step is 3.2/60 ≈ 0.053 units. The snap also sets Y, which the
            // distance check ignored.
            if (dir.Length() <= step)
            {
                GlobalPosition = _target;
                _walking = false;
                Arrived = true;
                GameRoot.Current?.OnFriendArrived();
            }
            else
            {
                GlobalPosition += dir.Normalized() * step;
                // Atan2 of the negated direction gives the yaw that points the holder's -Z axis
                // along the travel direction. Lerping 20% per frame smooths the turn.
                _holder.Rotation = new Vector3(0, Mathf.LerpAngle(_holder.Rotation.Y,
                    Mathf.Atan2(-dir.X, -dir.Z), 0.2f), 0);
            }
            bob = Mathf.Abs(Mathf.Sin(_t * 9)) * 0.35f;
        }
        else if (Arrived && GameRoot.Current?.Pig is { } pig)
        {
            var dir = pig.GlobalPosition - GlobalPosition;
            _holder.Rotation = new Vector3(0, Mathf.LerpAngle(_holder.Rotation.Y,
                Mathf.Atan2(-dir.X, -dir.Z), 0.1f), 0);
            // Celebrating hops up to 0.6 units at a fast rhythm. Otherwise it sways gently by at
            // most 0.05 units.
            bob = Celebrating ? Mathf.Abs(Mathf.Sin(_t * 7)) * 0.6f : Mathf.Abs(Mathf.Sin(_t * 2)) * 0.05f;
        }
        _holder.Position = new Vector3(0, bob, 0);
    }

    public override string Prompt(PigController pig)
    {
        var gs = GameState.Instance;
        // These checks run first, so the clock is only read for an arrived, idle friend.
        if (!Arrived || Celebrating || gs.Ending != EndingKind.None) return null;
        if (!GameRoot.Current.Clock.IsGoldenHour) return null;
        // A dish takes priority over a truffle when both are held.
        if (gs.HasDish) return "Give the " + gs.Food.Dish + " to " + FriendName;
        if (gs.HasTruffle) return "Give the truffle to " + FriendName;
        return null;
    }

    public override string Hint(PigController pig)
    {
        if (!Arrived || Celebrating) return null;
        return FriendName + ": \"Oink! Is that... " + GameState.Instance.Food.Dish + "?\"";
    }

    public override void Interact(PigController pig) => Game.GiveGift();
}

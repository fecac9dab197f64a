/*
 * A hidden point that registers itself with SniffSystem while in the tree and stops being an
 * active sniff target once TryFind succeeds.
 */
namespace RaltaFen.Game;
using Godot;

/// <summary>Спрятанный трюфель: находится, если подойти достаточно близко.</summary>
public partial class TruffleSpot : Node3D, ISniffTarget
{
    public bool Found { get; private set; }
    public SniffKind Kind => SniffKind.Truffle;
    public override void _EnterTree() => SniffSystem.Register(this);
    public override void _ExitTree() => SniffSystem.Unregister(this);
    public Vector3 SniffPosition => GlobalPosition + Vector3.Up * 0.2f;
    public bool SniffActive => !Found;
    public bool TryFind(Vector3 at)
    {
        if (Found) return false;
        // Only horizontal distance is compared to the find radius, and height may differ by up to
        // 2.5 units.
        if (new Vector2(at.X - GlobalPosition.X, at.Z - GlobalPosition.Z).Length() > LevelLayout.TruffleFindRadius || Mathf.Abs(at.Y - GlobalPosition.Y) > 2.5f) return false;
        Found = true; return true;
    }
}

/*
 * An ingredient pickup node that registers itself with SniffSystem while in the tree. It stays an
 * active sniff target until TryFind or MarkFound sets Found.
 */
namespace RaltaFen.Game;

using Godot;

/// <summary>
/// 必要食材が落ちているスポット。足元まで来ると拾える。
/// </summary>
public partial class IngredientSpot : Node3D, ISniffTarget {
    public int Index { get; init; }
    public bool Found { get; private set; }

    public override void _EnterTree() => SniffSystem.Register(this);
    public override void _ExitTree() => SniffSystem.Unregister(this);

    /// <summary>足元で拾えるか。戻り値が「拾ったか」。</summary>
    public bool TryFind(Vector3 at) {
        // It succeeds only once: after Found is set, every call returns false.
        if (Found) return false;
        float horiz = new Vector2(at.X - GlobalPosition.X, at.Z - GlobalPosition.Z).Length();
        // Within 2.0 horizontally on the XZ plane and within 2.5 vertically.
        if (horiz > 2.0f || Mathf.Abs(at.Y - GlobalPosition.Y) > 2.5f) return false;
        Found = true;
        return true;
    }

    /// <summary>
    /// Sets Found with no distance check.
    /// </summary>
    public void MarkFound() => Found = true;

    public SniffKind Kind => SniffKind.Ingredient;
    public Vector3 SniffPosition => GlobalPosition + Vector3.Up * 0.2f;
    public bool SniffActive => !Found;
}

/*
 * A fixed-size control that ignores the mouse and draws either a faint ring or a filled green
 * circle with shadow, outline and white tick, redrawing only when Done actually changes.
 */
namespace RaltaFen.Game;
using Godot;

/// <summary>Кружок этапа: пустой → зелёная галочка.</summary>
public partial class CheckBubble : Control
{
    private bool _done;
    public bool Done { get => _done; set { if (_done == value) return; _done = value; QueueRedraw(); } }

    public override void _Ready()
    {
        CustomMinimumSize = new Vector2(34, 34);
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public override void _Draw()
    {
        var c = Size / 2;
        // The radius leaves a 2-pixel margin inside the smaller side, so at the 34 by 34 minimum r
        // is 15.
        float r = Mathf.Min(Size.X, Size.Y) / 2 - 2;
        if (_done)
        {
            DrawCircle(c + new Vector2(0, 2), r, new Color(0, 0, 0, 0.3f));
            DrawCircle(c, r, Ui.Green);
            DrawArc(c, r, 0, Mathf.Tau, 32, Ui.Ink, 3, true);
            DrawPolyline(new[] { c + new Vector2(-r * 0.45f, 0), c + new Vector2(-r * 0.1f, r * 0.38f), c + new Vector2(r * 0.5f, -r * 0.38f) }, Colors.White, 4.5f, true);
        }
        else DrawArc(c, r - 1, 0, Mathf.Tau, 32, new Color(Ui.Ink, 0.45f), 3, true);
    }
}

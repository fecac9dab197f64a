/*
 * Draws a horizontal bar: a plum rounded frame, plus a gold fill inset 4px whose width is (Size.X
 * - 8) times Value, which is clamped to 0..1 and redraws when set.
 */
using Godot;

namespace RaltaFen.Game;

public partial class ProgressMeter : Control
{
    public float Value { get => _value; set { _value = Mathf.Clamp(value, 0, 1); QueueRedraw(); } }
    private float _value;

    public override void _Ready() => MouseFilter = MouseFilterEnum.Ignore;

    public override void _Draw()
    {
        var box = Ui.Box(Ui.Plum, 12, 3, Ui.Ink, 3);
        DrawStyleBox(box, new Rect2(Vector2.Zero, Size));
        // Values up to 0.01 draw the empty frame only.
        if (_value > 0.01f)
        {
            var fill = Ui.Box(Ui.Gold, 9, 0, null, 0, 0);
            DrawStyleBox(fill, new Rect2(new Vector2(4, 4), new Vector2((Size.X - 8) * _value, Size.Y - 8)));
        }
    }
}

/*
 * Draws a round day clock whose hand sweeps a 270-degree arc from Tuning.StartHour to
 * Tuning.DragonHour. The dial also shows coloured day-phase bands, a darkened elapsed part, hour
 * ticks and an end marker. In the centre it prints the time, the phase name and, when the clock
 * scale is above 1.5, a speed badge. Set stores the hour and scale and requests a redraw only when
 * the whole minute or that speed state changes. _Draw reads the stored fields and places every
 * element through Angle.
 */
using Godot;

namespace RaltaFen.Game;

/// <summary>週期時鐘表盤。</summary>
public partial class ClockDial : Control
{
    public DayTuning Tuning { get; set; } = DayTuning.Default;

    /// <summary>
    /// Values stored by the last redrawing Set call and read by _Draw.
    /// </summary>
    private float _hour = 6f;
    private float _scale = 1f;
    /// <summary>
    /// -1 differs from the minute of any non-negative hour, so the first such Set call redraws.
    /// </summary>
    private int _lastMinute = -1;

    /// <summary>
    /// Screen y points down, so angles grow clockwise: 135 degrees is lower-left, and the sweep
    /// ends at 405, which is lower-right.
    /// </summary>
    private const float StartAngle = 135f;    // 起點角度（左下）
    private const float Sweep = 270f; // 滿徑

    public override void _Ready() => MouseFilter = MouseFilterEnum.Ignore;

    /// <summary>回報是否真的有重繪。</summary>
    public bool Set(float hour, float clockScale)
    {
        int minute = (int)(hour * 60f);
        bool zooming = clockScale > 1.5f;
        // A scale change that stays on one side of 1.5, such as 2 to 3, does not redraw, so the
        // badge number refreshes on the next minute.
        if (minute == _lastMinute && zooming == (_scale > 1.5f)) return false;
        _lastMinute = minute; _hour = hour; _scale = clockScale;
        QueueRedraw();
        return true;
    }

    /// <summary>
    /// Maps an hour to its fraction of the day, clamped to 0..1, times the sweep. With StartHour 6
    /// and DragonHour 18, hour 12 gives 0.5, then 135 + 135 = 270 degrees, which points straight
    /// up.
    /// </summary>
    private float Angle(float hour) => Mathf.DegToRad(StartAngle + Mathf.Clamp((hour - Tuning.StartHour) / (Tuning.DragonHour - Tuning.StartHour), 0f, 1f) * Sweep);

    public override void _Draw()
    {
        Vector2 c = Size / 2f;
        // Fits the dial in the smaller side and leaves an 8px margin.
        float r = Mathf.Min(Size.X, Size.Y) / 2f - 8f;

        // A shadow shifted 5px down, then an ink rim and the face.
        DrawCircle(c + new Vector2(0, 5), r + 6, new Color(0, 0, 0, 0.30f));
        DrawCircle(c, r + 6, Ui.Ink);
        DrawCircle(c, r + 2, new Color(0.26f, 0.17f, 0.36f));

        // 日段內帶
        var t = Tuning;
        // Draws a 15px-thick arc at radius r - 10 between the angles of two hours, using 48
        // points.
        void band(float h0, float h1, Color col) => DrawArc(c, r - 10, Angle(h0), Angle(h1), 48, col, 15, true);
        band(t.StartHour, 12f, new Color(0.45f, 0.78f, 1f));
        band(12f, t.GoldenHourStart, new Color(0.62f, 0.86f, 1f));
        band(t.GoldenHourStart, t.SunsetHour, Ui.Orange);
        band(t.SunsetHour, t.DragonHour, Ui.Red);

        // 已消耗區
        if (_hour > t.StartHour)
            DrawArc(c, r - 10, Angle(t.StartHour), Angle(_hour), 48, new Color(0.10f, 0.05f, 0.15f, 0.45f), 15, true);

        // 小時刻度
        for (int h = Mathf.CeilToInt(t.StartHour); h <= t.DragonHour; h++)
        {
            float a = Angle(h);
            Vector2 d = new(Mathf.Cos(a), Mathf.Sin(a));
            // Each tick is a short radial line between r - 22 and r - 17, one per whole hour from
            // the ceiling of StartHour up to DragonHour.
            DrawLine(c + d * (r - 22), c + d * (r - 17), new Color(1, 1, 1, 0.7f), 2, true);
        }
        // 龍潮出現的終點牌
        float ae = Angle(t.DragonHour);
        Vector2 de = c + new Vector2(Mathf.Cos(ae), Mathf.Sin(ae)) * (r - 10);
        DrawCircle(de, 9, Ui.Ink);
        // Red triangle on an ink disc marks where DragonHour falls.
        DrawColoredPolygon(new Vector2[] { de + new Vector2(0, -7), de + new Vector2(6, 5), de + new Vector2(-6, 5) }, Ui.Red);

        // 指針
        float ap = Angle(_hour);
        Vector2 dp = new(Mathf.Cos(ap), Mathf.Sin(ap));
        // A wide ink stroke under a narrow cream one gives the hand an outline.
        DrawLine(c, c + dp * (r - 24), Ui.Ink, 7, true);
        DrawLine(c, c + dp * (r - 24), Ui.Cream, 3.5f, true);
        Vector2 head = c + dp * (r - 10);
        bool dusk = _hour >= t.SunsetHour;
        if (dusk)
        {
            // From SunsetHour on, the head is a crescent: a disc in the face colour, offset
            // up-right, covers part of a pale disc.
            DrawCircle(head, 11, Ui.Ink);
            DrawCircle(head, 8.5f, new Color(0.95f, 0.95f, 0.8f));
            DrawCircle(head + new Vector2(4, -3), 7, new Color(0.26f, 0.17f, 0.36f));
        }
        else
        {
            for (int k = 0; k < 8; k++)
            {
                // Adding _hour, read as radians, turns the eight sun rays as time advances.
                float a = k * Mathf.Tau / 8f + _hour;
                Vector2 d = new(Mathf.Cos(a), Mathf.Sin(a));
                DrawLine(head + d * 9, head + d * 14, Ui.Gold, 3, true);
            }
            DrawCircle(head, 10, Ui.Ink);
            DrawCircle(head, 7.5f, Ui.Gold);
        }

        // 中央時刻
        DrawCircle(c, r * 0.5f + 3, Ui.Ink);
        DrawCircle(c, r * 0.5f, Ui.Cream);
        string time = DayClock.Format(_hour);
        Font tf = Ui.Title;
        // Font size is 38% of the radius; the -tw/2 offset centres the text and its baseline sits
        // 0.30 * ts below centre.
        int ts = (int)(r * 0.38f);
        float tw = tf.GetStringSize(time, fontSize: ts).X;
        DrawString(tf, c + new Vector2(-tw / 2f, ts * 0.30f), time, fontSize: ts, modulate: Ui.Ink);
        // Same threshold order as the bands: Night, then Sunset, GoldenHour and Afternoon, with
        // 12 as the fixed noon boundary.
        DayPhase phase = _hour >= t.DragonHour ? DayPhase.Night
            : _hour >= t.SunsetHour ? DayPhase.Sunset
            : _hour >= t.GoldenHourStart ? DayPhase.GoldenHour
            : _hour >= 12f ? DayPhase.Afternoon
            : DayPhase.Morning;
        string ph = DayClock.PhaseName(phase).ToUpperInvariant();
        int ps = (int)(r * 0.13f);
        float pw = Ui.Bold.GetStringSize(ph, fontSize: ps).X;
        // The phase label sits one phase font size plus 3px under the time baseline.
        DrawString(Ui.Bold, c + new Vector2(-pw / 2f, ts * 0.30f + ps + 3), ph, fontSize: ps, modulate: Ui.Orange);

        // 追時標記
        if (_scale > 1.5f)
        {
            // The "0" format drops decimals, so a scale of 4 shows "x4".
            string zoom = $"x{_scale:0}";
            float zw = Ui.Title.GetStringSize(zoom, fontSize: 18).X;
            Vector2 cb = c + new Vector2(r * 0.55f, -r * 0.62f);
            DrawCircle(cb, 17, Ui.Ink);
            DrawCircle(cb, 14, Ui.Sky);
            DrawString(Ui.Title, cb + new Vector2(-zw / 2f, 6), zoom, fontSize: 18, modulate: Colors.White);
        }
    }
}

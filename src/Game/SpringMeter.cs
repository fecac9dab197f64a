/*
 * Draws four spring-shaped gauges, lit up to the level given to Set, with a crawl mode that
 * reddens and shakes all four. Set starts a pop animation on each newly lit slot. _Process decays
 * the pops and requests a redraw every frame. _Draw uses the engine clock for wiggle and shake.
 */
using Godot;

namespace RaltaFen.Game;

public partial class SpringMeter : Control
{
    private int _level;
    private int _shown;
    private bool _crawl;
    private readonly float[] _pop = new float[4];

    public override void _Ready() => MouseFilter = MouseFilterEnum.Ignore;

    public void Set(int level, bool crawl)
    {
        if (level > _shown)
            for (int i = _shown; i < level && i < 4; i++) _pop[i] = 1f;
        _shown = level;
        _level = level;
        _crawl = crawl;
    }

    public override void _Process(double delta)
    {
        // Pops fall by 2.2 per second, so a full pop fades in about 0.45 s.
        for (int i = 0; i < 4; i++) _pop[i] = Mathf.Max(0, _pop[i] - (float)delta * 2.2f);
        QueueRedraw();
    }

    public override void _Draw()
    {
        float t = Time.GetTicksMsec() / 1000f;
        float slot = Size.X / 4f;

        for (int i = 0; i < 4; i++)
        {
            bool on = i < _level;
            float cx = slot * (i + 0.5f);
            float wiggle = on ? Mathf.Abs(Mathf.Sin(t * 5f + i * 0.9f)) * 3f : 0f;
            float pop = _pop[i];
            // As pop falls from 1 to 0, sin(pop·3π) swings through one and a half waves with
            // shrinking amplitude, so the spring overshoots up to 35% and settles at 1.
            float popScale = 1f + Mathf.Sin(pop * Mathf.Pi * 3f) * 0.35f * pop;

            float shake = _crawl ? Mathf.Sin(t * 40f + i) * 2.5f : 0f;
            float baseY = Size.Y - 6;
            float targetH = (Size.Y - 14) * popScale;
            float topY = baseY - targetH - wiggle;
            float sag = slot * 0.3f;
            Vector2[] pts = new Vector2[11];
            for (int k = 0; k <= 10; k++)
            {
                float v = Mathf.Lerp(baseY - 4 - wiggle * 0.3f, topY + 4, k / 10f);
                // Eleven points alternate left and right by sag, 30% of a slot, from bottom to top
                // to draw a zigzag coil.
                pts[k] = new Vector2(cx + shake + (k % 2 == 0 ? -sag : sag), v);
            }

            Color jelly = _crawl ? Ui.Red : (on ? new Color(1f, 0.42f, 0.32f) : new Color(1, 1, 1, 0.18f));
            if (on) DrawPolyline(pts, Ui.Ink, 8, true);
            DrawPolyline(pts, jelly, on ? 4.5f : 3f, true);

            Color cap = on ? Ui.Gold : new Color(1, 1, 1, 0.22f);
            DrawRect(new Rect2(cx + shake - sag - 3, topY, sag * 2 + 6, 5), cap);
            // The bottom cap ignores shake, so only the top and coil jitter.
            DrawRect(new Rect2(cx - sag - 3, baseY - 4, sag * 2 + 6, 5), cap);
        }
    }
}

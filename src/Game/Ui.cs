/*
 * Static builders for the interface that share one palette and a lazily loaded font set. Box makes
 * styleboxes, which Card, IconTile and Key wrap in panels that ignore the mouse, and Label applies
 * font, size, colour, outline and shadow overrides. Other helpers set anchors, pop controls in
 * with an elastic tween, look up icon textures and build a scrolling sky background.
 */
namespace RaltaFen.Game;
using Godot;

/// <summary>Единый визуальный язык: палитра, шрифты, плашки и рамки.</summary>
public static class Ui
{
    public static readonly Color Cream = new(1f, 0.96f, 0.86f);
    public static readonly Color Paper = new(1f, 0.98f, 0.93f);
    public static readonly Color Ink = new(0.22f, 0.1f, 0.2f);
    public static readonly Color Plum = new(0.2f, 0.12f, 0.28f, 0.82f);
    public static readonly Color Orange = new(1f, 0.55f, 0.16f);
    public static readonly Color Red = new(0.95f, 0.24f, 0.3f);
    public static readonly Color Green = new(0.33f, 0.8f, 0.3f);
    public static readonly Color Sky = new(0.36f, 0.72f, 1f);
    public static readonly Color Gold = new(1f, 0.83f, 0.26f);
    public static readonly Color Brown = new(0.5f, 0.27f, 0.17f);

    /// <summary>
    /// Each font getter loads its file on first access through ??= and reuses it afterwards. A
    /// missing file caches the engine fallback font the same way.
    /// </summary>
    static Font _title, _body, _bold;
    public static Font Title => _title ??= LoadFont("res://assets/fonts/LilitaOne-Solid.ttf");
    public static Font Body => _body ??= LoadFont("res://assets/fonts/Fredoka-SemiBold.ttf");
    public static Font Bold => _bold ??= LoadFont("res://assets/fonts/Fredoka-Bold.ttf");

    // MSDF — чтобы буквы оставались чёткими при любом масштабе.
    static Font LoadFont(string path)
    {
        if (!ResourceLoader.Exists(path)) return ThemeDB.FallbackFont;
        var f = GD.Load<FontFile>(path);
        f.MultichannelSignedDistanceField = true; f.MsdfPixelRange = 56; f.MsdfSize = 72;
        return f;
    }

    public static Label Label(string text, int size, Color color, Font font = null, int outline = 8, Color? outlineColor = null, bool shadow = true)
    {
        var l = new Label { Text = text, MouseFilter = Control.MouseFilterEnum.Ignore };
        l.AddThemeFontOverride("font", font ?? Body);
        l.AddThemeFontSizeOverride("font_size", size);
        l.AddThemeColorOverride("font_color", color);
        // An outline of 0 skips both outline overrides, so the label has no outline at all. A null
        // outlineColor means Ink.
        if (outline > 0) { l.AddThemeConstantOverride("outline_size", outline); l.AddThemeColorOverride("font_outline_color", outlineColor ?? Ink); }
        if (shadow) { l.AddThemeColorOverride("font_shadow_color", new Color(0, 0, 0, 0.35f)); l.AddThemeConstantOverride("shadow_offset_x", 0); l.AddThemeConstantOverride("shadow_offset_y", 3); }
        return l;
    }

    public static StyleBoxFlat Box(Color bg, int radius = 22, int border = 4, Color? borderColor = null, int shadow = 6, int margin = 12)
    {
        // Any positive shadow gives a 2-pixel shadow shifted down by that many pixels. Vertical
        // content margins are three quarters of the horizontal ones, so margin 12 gives 12 left
        // and right and 9 top and bottom.
        var s = new StyleBoxFlat { BgColor = bg, BorderColor = borderColor ?? Ink, ShadowColor = new Color(0, 0, 0, 0.32f),
            ShadowSize = shadow > 0 ? 2 : 0, ShadowOffset = new Vector2(0, shadow), AntiAliasing = true,
            ContentMarginLeft = margin, ContentMarginRight = margin, ContentMarginTop = margin * 0.75f, ContentMarginBottom = margin * 0.75f };
        s.SetCornerRadiusAll(radius); s.SetBorderWidthAll(border);
        return s;
    }

    public static PanelContainer Card(StyleBox style)
    {
        var p = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        p.AddThemeStyleboxOverride("panel", style);
        return p;
    }

    /// <summary>
    /// Anchors are fractions of the parent rect, and offsets are pixels from those anchors, both in
    /// left, top, right, bottom order.
    /// </summary>
    public static void Place(Control c, float aL, float aT, float aR, float aB, float oL, float oT, float oR, float oB)
    { c.AnchorLeft = aL; c.AnchorTop = aT; c.AnchorRight = aR; c.AnchorBottom = aB; c.OffsetLeft = oL; c.OffsetTop = oT; c.OffsetRight = oR; c.OffsetBottom = oB; }

    /// <summary>Выскакивающий попап с упругим масштабированием.</summary>
    public static void Pop(Control c, float from = 0.4f, float time = 0.5f)
    { c.PivotOffset = c.Size / 2; c.Scale = Vector2.One * from; c.CreateTween().TweenProperty(c, "scale", Vector2.One, time).SetTrans(Tween.TransitionType.Elastic).SetEase(Tween.EaseType.Out); }

    /// <summary>Плитка с иконкой, размер в пикселях; внутренний отступ — пропорциональный.</summary>
    public static PanelContainer IconTile(Texture2D icon, float size, Color bg)
    {
        // The corner radius is 30 percent of the tile and the padding 8 percent, but at least 3
        // pixels. For size 64 the radius is 19, the pad is 5 and the icon is 54 pixels.
        int radius = (int)(size * 0.3f), pad = Mathf.Max(3, (int)(size * 0.08f));
        var panel = Card(Box(bg, radius, 3, null, 3, pad));
        panel.CustomMinimumSize = new Vector2(size, size);
        panel.AddChild(IconRect(icon, size - pad * 2));
        return panel;
    }

    public static TextureRect IconRect(Texture2D icon, float size)
    {
        var r = new TextureRect { Texture = icon, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, CustomMinimumSize = new Vector2(size, size) };
        r.TextureFilter = CanvasItem.TextureFilterEnum.LinearWithMipmaps; r.MouseFilter = Control.MouseFilterEnum.Ignore;
        return r;
    }

    public static Texture2D Icon(string name)
    {
        // The icons subfolder is tried before the baseline folder, so a same-named file there
        // wins. Null comes back when neither exists.
        foreach (var path in new[] { "res://assets/baseline/icons/" + name + ".png", "res://assets/baseline/" + name + ".png" })
            if (ResourceLoader.Exists(path)) return GD.Load<Texture2D>(path);
        return null;
    }

    /// <summary>Медленно прокручивающееся небо с виньеткой.</summary>
    public static ColorRect SkyBackground(Control owner)
    {
        var sky = new ColorRect { MouseFilter = Control.MouseFilterEnum.Ignore };
        sky.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        // The first panorama found in the order sky_golden, sky_day is used. Without either, a
        // flat warm colour is returned and no shader is attached.
        Texture2D pano = null;
        foreach (var name in new[] { "sky_golden", "sky_day" })
            if (ResourceLoader.Exists($"res://assets/generated/{name}.png")) { pano = GD.Load<Texture2D>($"res://assets/generated/{name}.png"); break; }
        if (pano == null) { sky.Color = new Color(1f, 0.7f, 0.45f); return sky; }
        // The shader scrolls the panorama sideways over time and samples a vertical band from 0.2
        // to 0.56 of the image. At aspect 1.78 it covers about 0.32 of the width, with a darker
        // purplish vignette centred slightly above the middle.
        var mat = new ShaderMaterial { Shader = new Shader { Code =
            "shader_type canvas_item;\n" +
            "uniform sampler2D pano : source_color, filter_linear, repeat_enable;\n" +
            "uniform float aspect = 1.78;\n" +
            "void fragment() {\n" +
            "    float span = 0.36;\n" +
            "    vec2 uv = vec2(TIME * 0.0028 + UV.x * span * aspect * 0.5, mix(0.2, 0.2 + span, UV.y));\n" +
            "    vec3 col = texture(pano, uv).rgb;\n" +
            "    float v = smoothstep(1.15, 0.25, length((UV - vec2(0.5, 0.42)) * vec2(1.1, 1.25)));\n" +
            "    col = mix(col * vec3(0.5, 0.36, 0.46), col * 1.05, v);\n" +
            "    COLOR = vec4(col, 1.0);\n" +
            "}" } };
        mat.SetShaderParameter("pano", pano);
        sky.Material = mat;
        // Aspect is recomputed from the owner's viewport on each resize, and the Max keeps the
        // division away from zero.
        sky.Resized += () => mat.SetShaderParameter("aspect", owner.GetViewportRect().Size.X / Mathf.Max(1f, owner.GetViewportRect().Size.Y));
        return sky;
    }

    public static PanelContainer Key(string key, int size = 24)
    {
        // A keycap-style badge with centred Title text, no outline or shadow, in a small cream
        // box.
        var p = Card(Box(Cream, 9, 3, Ink, 4, 8));
        var l = Label(key, size, Ink, Title, 0, null, false);
        l.HorizontalAlignment = HorizontalAlignment.Center;
        p.AddChild(l);
        return p;
    }
}

// Stand-in for Godot's engine API (stubs/GodotSharp): Control (anchors, offsets, sizes, theme overrides, focus).
using System;
using System.Collections.Generic;

namespace Godot;

/// <summary>Base of UI nodes. Position and Size are derived from the anchors and offsets against
/// the parent Control's size (or the viewport's), never below the combined minimum size.</summary>
public partial class Control : CanvasItem
{
    public enum FocusModeEnum : long { None, Click, All }
    public enum GrowDirection : long { Begin, End, Both }
    public enum LayoutPreset : long { FullRect = 15 }
    public enum MouseFilterEnum : long { Stop, Pass, Ignore }
    [Flags]
    public enum SizeFlags : long { ShrinkBegin = 0, Fill = 1, Expand = 2, ExpandFill = 3, ShrinkCenter = 4, ShrinkEnd = 8 }

    public new class MethodName : Node.MethodName
    {
        public static readonly StringName GrabFocus = "grab_focus";
    }

    /// <summary>The control that last called GrabFocus (the host types into it).</summary>
    internal static Control? Focused;

    // Anchors and offsets in Godot's order: left, top, right, bottom.
    private float _al, _at, _ar, _ab, _ol, _ot, _or, _ob;
    private Vector2 _lastSize;
    private Dictionary<string, object> _theme = new();

    public event Action Resized;
#pragma warning disable CS0067 // There is no mouse: hover events are never raised.
    public event Action MouseEntered;
    public event Action MouseExited;
#pragma warning restore CS0067

    public float AnchorLeft { get => _al; set => SetEdge(ref _al, value); }
    public float AnchorTop { get => _at; set => SetEdge(ref _at, value); }
    public float AnchorRight { get => _ar; set => SetEdge(ref _ar, value); }
    public float AnchorBottom { get => _ab; set => SetEdge(ref _ab, value); }
    public float OffsetLeft { get => _ol; set => SetEdge(ref _ol, value); }
    public float OffsetTop { get => _ot; set => SetEdge(ref _ot, value); }
    public float OffsetRight { get => _or; set => SetEdge(ref _or, value); }
    public float OffsetBottom { get => _ob; set => SetEdge(ref _ob, value); }

    private void SetEdge(ref float field, float value)
    {
        if (field == value) return;
        field = value;
        LayoutChanged();
    }

    // Layout results are cached until anything that affects layout changes (or the frame ends).
    private static long _layoutVersion, _layoutFrame = -1;
    private long _minStamp = -1, _rectStamp = -1;
    private Vector2 _minCache;
    private Rect2 _rectCache;

    private static long LayoutStamp
    {
        get
        {
            if (EngineLoop.FrameCount != _layoutFrame) { _layoutFrame = EngineLoop.FrameCount; _layoutVersion++; }
            return _layoutVersion;
        }
    }

    /// <summary>Drops every cached layout result (called by setters that change a size, text or child set).</summary>
    internal static void InvalidateLayoutInternal() => _layoutVersion++;

    /// <summary>A change to this control's own layout: invalidate, then report a new size.</summary>
    private protected void LayoutChanged()
    {
        _layoutVersion++;
        CheckResized();
    }

    public Vector2 Scale { get; set; } = new Vector2(1, 1);
    public float Rotation { get; set; }
    public float RotationDegrees { get => Mathf.RadToDeg(Rotation); set => Rotation = Mathf.DegToRad(value); }
    public Vector2 PivotOffset { get; set; }
    public GrowDirection GrowHorizontal { get; set; } = GrowDirection.End;
    public GrowDirection GrowVertical { get; set; } = GrowDirection.End;
    public FocusModeEnum FocusMode { get; set; } = FocusModeEnum.None;
    public MouseFilterEnum MouseFilter { get; set; } = MouseFilterEnum.Stop;
    public SizeFlags SizeFlagsHorizontal { get; set; } = SizeFlags.Fill;
    public SizeFlags SizeFlagsVertical { get; set; } = SizeFlags.Fill;
    public string TooltipText { get; set; } = "";

    private Vector2 _customMin;
    public Vector2 CustomMinimumSize { get => _customMin; set { if (_customMin == value) return; _customMin = value; LayoutChanged(); } }

    /// <summary>The size of the rect the anchors refer to.</summary>
    private Vector2 ParentSize()
    {
        var p = GetParent();
        if (p is Control c) return c.Size;
        if (p is SubViewport sv) return new Vector2(sv.Size.X, sv.Size.Y);
        return GetViewport()?.GetVisibleRect().Size ?? Vector2.Zero;
    }

    /// <summary>Position and size from anchors and offsets, grown to the minimum size by the grow directions.</summary>
    private Rect2 ComputeRect()
    {
        if (!IsInsideTree()) return ComputeRectUncached();
        var stamp = LayoutStamp;
        if (_rectStamp != stamp) { _rectCache = ComputeRectUncached(); _rectStamp = stamp; }
        return _rectCache;
    }

    private Rect2 ComputeRectUncached()
    {
        var ps = ParentSize();
        float x = ps.X * _al + _ol, y = ps.Y * _at + _ot, w = ps.X * _ar + _or - x, h = ps.Y * _ab + _ob - y;
        var min = GetCombinedMinimumSize();
        Grow(ref x, ref w, min.X, GrowHorizontal);
        Grow(ref y, ref h, min.Y, GrowVertical);
        return new Rect2(new Vector2(x, y), new Vector2(w, h));
    }

    private static void Grow(ref float pos, ref float size, float min, GrowDirection dir)
    {
        if (size >= min) return;
        if (dir == GrowDirection.Begin) pos -= min - size;
        else if (dir == GrowDirection.Both) pos -= (min - size) / 2;
        size = min;
    }

    public Vector2 Position
    {
        get => ComputeRect().Position;
        set
        {
            var d = value - ComputeRect().Position;
            if (d == Vector2.Zero) return;
            _ol += d.X; _or += d.X; _ot += d.Y; _ob += d.Y;
            LayoutChanged();
        }
    }

    public Vector2 Size
    {
        get => ComputeRect().Size;
        set
        {
            var ps = ParentSize();
            var l = ps.X * _al + _ol;
            var t = ps.Y * _at + _ot;
            _or = l + value.X - ps.X * _ar;
            _ob = t + value.Y - ps.Y * _ab;
            LayoutChanged();
        }
    }

    /// <summary>Position on the canvas: the sum of the positions of this control and the 2D nodes above it.</summary>
    public Vector2 GlobalPosition
    {
        get => Position + ParentGlobal();
        set => Position = value - ParentGlobal();
    }

    private Vector2 ParentGlobal()
    {
        var sum = Vector2.Zero;
        for (var q = GetParent(); q is CanvasItem; q = q.GetParent())
        {
            if (q is Control c) return sum + c.GlobalPosition;
            if (q is Node2D n) sum += n.Position;
        }
        return sum;
    }

    public Rect2 GetGlobalRect()
    {
        var scale = Scale;
        for (var p = GetParent() as Control; p != null; p = p.GetParent() as Control) scale *= p.Scale;
        return new Rect2(GlobalPosition, Size * scale);
    }

    /// <summary>The width last reported through Resized, for wrapping text without recomputing the layout.</summary>
    internal float LastWidthInternal => _lastSize.X;

    public Vector2 GetCombinedMinimumSize()
    {
        if (!IsInsideTree()) return _customMin.Max(MinimumSizeInternal());
        var stamp = LayoutStamp;
        if (_minStamp != stamp) { _minCache = _customMin.Max(MinimumSizeInternal()); _minStamp = stamp; }
        return _minCache;
    }

    /// <summary>The control's own minimum size (its content), overridden by the widgets and containers.</summary>
    internal virtual Vector2 MinimumSizeInternal() => Vector2.Zero;

    public void SetAnchorsPreset(LayoutPreset preset, bool keepOffsets = false)
    {
        if (preset == LayoutPreset.FullRect) { _al = 0; _at = 0; _ar = 1; _ab = 1; }
        if (!keepOffsets) { _ol = 0; _ot = 0; _or = 0; _ob = 0; }
        LayoutChanged();
    }

    /// <summary>Shrinks the control to its minimum size.</summary>
    public void ResetSize() => Size = Vector2.Zero;

    /// <summary>Used by containers: places the control at a rect of its parent, anchors at the top-left.</summary>
    internal void SetRectInternal(Rect2 rect)
    {
        float l = rect.Position.X, t = rect.Position.Y, r = l + rect.Size.X, b = t + rect.Size.Y;
        if (_al == 0 && _at == 0 && _ar == 0 && _ab == 0 && _ol == l && _ot == t && _or == r && _ob == b) return;
        _al = _at = _ar = _ab = 0;
        _ol = l; _ot = t; _or = r; _ob = b;
        LayoutChanged();
    }

    /// <summary>Raises Resized when the size differs from the one last reported (also checked every frame).</summary>
    private void CheckResized()
    {
        if (!IsInsideTree()) return;
        var s = Size;
        if (s == _lastSize) return;
        _lastSize = s;
        _layoutVersion++;
        Resized?.Invoke();
    }

    internal override void InternalProcess(double delta)
    {
        CheckResized();
        base.InternalProcess(delta);
    }

    internal override void InternalDuplicated()
    {
        base.InternalDuplicated();
        _theme = new(_theme);
    }

    internal override void InternalEnterTree()
    {
        base.InternalEnterTree();
        _layoutVersion++;
    }

    internal override void InternalExitTree()
    {
        base.InternalExitTree();
        _layoutVersion++;
        if (Focused == this) Focused = null;
    }

    public void GrabFocus()
    {
        if (FocusMode != FocusModeEnum.None) Focused = this;
    }

    public void AddThemeColorOverride(StringName name, Color color) => _theme["color/" + name] = color;
    public void AddThemeConstantOverride(StringName name, int constant) => SetTheme("constant/" + name, constant);
    public void AddThemeFontOverride(StringName name, Font font) => _theme["font/" + name] = font;
    public void AddThemeFontSizeOverride(StringName name, int fontSize) => SetTheme("font_size/" + name, fontSize);
    public void AddThemeStyleboxOverride(StringName name, StyleBox stylebox) => SetTheme("stylebox/" + name, stylebox);

    private void SetTheme(string key, object value)
    {
        _theme[key] = value;
        LayoutChanged();
    }

    internal int ThemeConstantInternal(string name, int fallback) => _theme.TryGetValue("constant/" + name, out var v) ? (int)v : fallback;
    internal int ThemeFontSizeInternal() => _theme.TryGetValue("font_size/font_size", out var v) ? (int)v : 16;
    internal StyleBox? ThemeStyleboxInternal(string name) => _theme.TryGetValue("stylebox/" + name, out var v) ? (StyleBox)v : null;

    /// <summary>Rough text extent for minimum sizes: about 0.55 em per character and 1.3 em per line.</summary>
    internal Vector2 TextSizeInternal(string text, bool wrap, float width)
    {
        float fs = ThemeFontSizeInternal(), cw = fs * 0.55f, lh = fs * 1.3f;
        if (string.IsNullOrEmpty(text)) return new Vector2(0, lh);
        var lines = text.Split('\n');
        float w = 0, n = 0;
        foreach (var line in lines)
        {
            var lw = line.Length * cw;
            w = Math.Max(w, lw);
            n += wrap && width > 1 ? Math.Max(1, (float)Math.Ceiling(lw / width)) : 1;
        }
        return new Vector2(wrap ? 0 : w, n * lh);
    }

    /// <summary>Content margins of a style box override, as (left+right, top+bottom).</summary>
    internal Vector2 StyleMarginsInternal(string name)
    {
        var sb = ThemeStyleboxInternal(name);
        return sb == null ? Vector2.Zero : new Vector2(Math.Max(0, sb.ContentMarginLeft) + Math.Max(0, sb.ContentMarginRight), Math.Max(0, sb.ContentMarginTop) + Math.Max(0, sb.ContentMarginBottom));
    }
}

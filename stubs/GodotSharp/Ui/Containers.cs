// Stand-in for Godot's engine API (stubs/GodotSharp): Container, box/grid/center/panel containers, Panel, SubViewportContainer.
using System;
using System.Collections.Generic;

namespace Godot;

/// <summary>Lays out its visible Control children once a frame (and reports a minimum size from theirs).</summary>
public partial class Container : Control
{
    internal List<Control> SortedChildrenInternal()
    {
        var list = new List<Control>();
        foreach (var n in ChildList)
            if (n is Control c && c.Visible) list.Add(c);
        return list;
    }

    internal virtual void SortInternal() { }

    internal override void InternalProcess(double delta)
    {
        base.InternalProcess(delta);
        // Children are re-placed on every frame here, whereas Godot's Container re-sorts only when
        // a sort is queued, such as after a child's minimum size or visibility changes, and emits
        // sort_children when it does.
        SortInternal();
    }

    /// <summary>Places a child in a cell: filled, or at its minimum size aligned by its size flags.</summary>
    internal static void FitInternal(Control c, Rect2 cell)
    {
        var min = c.GetCombinedMinimumSize();
        float x = cell.Position.X, y = cell.Position.Y, w = cell.Size.X, h = cell.Size.Y;
        Align(c.SizeFlagsHorizontal, ref x, ref w, min.X);
        Align(c.SizeFlagsVertical, ref y, ref h, min.Y);
        c.SetRectInternal(new Rect2(new Vector2(x, y), new Vector2(w, h)));
    }

    internal static void Align(SizeFlags flags, ref float pos, ref float size, float min)
    {
        if ((flags & SizeFlags.Fill) != 0 || size <= min) return;
        if ((flags & SizeFlags.ShrinkCenter) != 0) pos += (size - min) / 2;
        else if ((flags & SizeFlags.ShrinkEnd) != 0) pos += size - min;
        size = min;
    }
}

public partial class BoxContainer : Container
{
    public enum AlignmentMode : long { Begin, Center, End }

    public AlignmentMode Alignment { get; set; } = AlignmentMode.Begin;

    internal virtual bool VerticalInternal => false;

    private static float Main(Vector2 v, bool vertical) => vertical ? v.Y : v.X;
    private static float Cross(Vector2 v, bool vertical) => vertical ? v.X : v.Y;

    internal override Vector2 MinimumSizeInternal()
    {
        var kids = SortedChildrenInternal();
        bool v = VerticalInternal;
        float main = Math.Max(0, kids.Count - 1) * ThemeConstantInternal("separation", 4), cross = 0;
        foreach (var c in kids)
        {
            var m = c.GetCombinedMinimumSize();
            main += Main(m, v);
            cross = Math.Max(cross, Cross(m, v));
        }
        return v ? new Vector2(cross, main) : new Vector2(main, cross);
    }

    internal override void SortInternal()
    {
        var kids = SortedChildrenInternal();
        if (kids.Count == 0) return;
        bool v = VerticalInternal;
        float sep = ThemeConstantInternal("separation", 4), size = Main(Size, v), cross = Cross(Size, v);
        float used = sep * (kids.Count - 1);
        var expanders = 0;
        foreach (var c in kids)
        {
            used += Main(c.GetCombinedMinimumSize(), v);
            if (((v ? c.SizeFlagsVertical : c.SizeFlagsHorizontal) & SizeFlags.Expand) != 0) expanders++;
        }
        float extra = Math.Max(0, size - used), at = 0;
        if (expanders == 0) at = Alignment == AlignmentMode.Center ? extra / 2 : Alignment == AlignmentMode.End ? extra : 0;
        foreach (var c in kids)
        {
            var len = Main(c.GetCombinedMinimumSize(), v);
            // Leftover space is split equally among the expanding children: for example, 90 extra
            // pixels over 3 expanders add 30 to each. Godot instead weights the split by each
            // child's size_flags_stretch_ratio, which this stub lacks.
            if (expanders > 0 && ((v ? c.SizeFlagsVertical : c.SizeFlagsHorizontal) & SizeFlags.Expand) != 0) len += extra / expanders;
            float cp = 0, cs = cross;
            Align(v ? c.SizeFlagsHorizontal : c.SizeFlagsVertical, ref cp, ref cs, Cross(c.GetCombinedMinimumSize(), v));
            c.SetRectInternal(v ? new Rect2(new Vector2(cp, at), new Vector2(cs, len)) : new Rect2(new Vector2(at, cp), new Vector2(len, cs)));
            at += len + sep;
        }
    }
}

public partial class HBoxContainer : BoxContainer { }

public partial class VBoxContainer : BoxContainer
{
    internal override bool VerticalInternal => true;
}

public partial class GridContainer : Container
{
    private int _columns = 1;
    public int Columns { get => _columns; set { _columns = value; InvalidateLayoutInternal(); } }

    private void Measure(List<Control> kids, out float[] widths, out float[] heights)
    {
        var cols = Math.Max(1, Columns);
        widths = new float[Math.Min(cols, kids.Count)];
        heights = new float[(kids.Count + cols - 1) / cols];
        for (var i = 0; i < kids.Count; i++)
        {
            var m = kids[i].GetCombinedMinimumSize();
            widths[i % cols] = Math.Max(widths[i % cols], m.X);
            heights[i / cols] = Math.Max(heights[i / cols], m.Y);
        }
    }

    internal override Vector2 MinimumSizeInternal()
    {
        var kids = SortedChildrenInternal();
        Measure(kids, out var w, out var h);
        float hs = ThemeConstantInternal("h_separation", 4), vs = ThemeConstantInternal("v_separation", 4);
        float x = Math.Max(0, w.Length - 1) * hs, y = Math.Max(0, h.Length - 1) * vs;
        foreach (var f in w) x += f;
        foreach (var f in h) y += f;
        return new Vector2(x, y);
    }

    internal override void SortInternal()
    {
        var kids = SortedChildrenInternal();
        Measure(kids, out var w, out var h);
        float hs = ThemeConstantInternal("h_separation", 4), vs = ThemeConstantInternal("v_separation", 4);
        var cols = Math.Max(1, Columns);
        float y = 0;
        // Each cell gets just its column's widest and its row's tallest minimum size, whereas
        // Godot's GridContainer also hands leftover space to the columns and rows whose children
        // have the Expand flag.
        for (var r = 0; r < h.Length; r++)
        {
            float x = 0;
            for (var c = 0; c < w.Length && r * cols + c < kids.Count; c++)
            {
                FitInternal(kids[r * cols + c], new Rect2(new Vector2(x, y), new Vector2(w[c], h[r])));
                x += w[c] + hs;
            }
            y += h[r] + vs;
        }
    }
}

public partial class CenterContainer : Container
{
    internal override Vector2 MinimumSizeInternal()
    {
        var min = Vector2.Zero;
        foreach (var c in SortedChildrenInternal()) min = min.Max(c.GetCombinedMinimumSize());
        return min;
    }

    internal override void SortInternal()
    {
        foreach (var c in SortedChildrenInternal())
        {
            var m = c.GetCombinedMinimumSize();
            // Children are always centred here, whereas Godot's CenterContainer can place them at
            // its top-left instead through use_top_left, which this stub lacks.
            c.SetRectInternal(new Rect2(((Size - m) / 2).Floor(), m));
        }
    }
}

/// <summary>Fills its children inside the content margins of its "panel" style box.</summary>
public partial class PanelContainer : Container
{
    internal override Vector2 MinimumSizeInternal()
    {
        var min = Vector2.Zero;
        foreach (var c in SortedChildrenInternal()) min = min.Max(c.GetCombinedMinimumSize());
        return min + StyleMarginsInternal("panel");
    }

    internal override void SortInternal()
    {
        var sb = ThemeStyleboxInternal("panel");
        var topLeft = sb == null ? Vector2.Zero : new Vector2(Math.Max(0, sb.ContentMarginLeft), Math.Max(0, sb.ContentMarginTop));
        var cell = new Rect2(topLeft, Size - StyleMarginsInternal("panel"));
        foreach (var c in SortedChildrenInternal()) FitInternal(c, cell);
    }
}

public partial class Panel : Control { }

/// <summary>Shows its SubViewport children; with Stretch their size follows the container's.</summary>
public partial class SubViewportContainer : Container
{
    private bool _stretch;
    public bool Stretch { get => _stretch; set { _stretch = value; InvalidateLayoutInternal(); } }

    internal override Vector2 MinimumSizeInternal()
    {
        var min = Vector2.Zero;
        if (Stretch) return min;
        foreach (var n in ChildList)
            if (n is SubViewport sv) min = min.Max(new Vector2(sv.Size.X, sv.Size.Y));
        return min;
    }

    internal override void SortInternal()
    {
        if (!Stretch) return;
        // Stretched viewports take the container's size directly, clamped to at least 1 by 1,
        // whereas Godot's SubViewportContainer also divides it by stretch_shrink, which this stub
        // doesn't have.
        var size = new Vector2I(Math.Max(1, (int)Size.X), Math.Max(1, (int)Size.Y));
        foreach (var n in ChildList)
            if (n is SubViewport sv && sv.Size != size) { sv.Size = size; InvalidateLayoutInternal(); }
    }
}

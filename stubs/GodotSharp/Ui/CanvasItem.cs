// Stand-in for Godot's engine API (stubs/GodotSharp): CanvasItem, Node2D, CanvasLayer, BackBufferCopy, CpuParticles2D.
namespace Godot;

/// <summary>Base of 2D and UI nodes. Drawing calls are no-ops; QueueRedraw runs _Draw once at the
/// next frame (and once after entering the tree) while the item is visible in the tree.</summary>
public partial class CanvasItem : Node
{
    public enum TextureFilterEnum : long { ParentNode, Nearest, Linear, NearestWithMipmaps, LinearWithMipmaps, NearestWithMipmapsAnisotropic, LinearWithMipmapsAnisotropic }

    private bool _redraw;

    private bool _visible = true;
    /// <summary>
    /// Changing Visible here only drops cached layout and raises no event, whereas Godot's
    /// CanvasItem emits visibility_changed, and also hidden when it is hidden.
    /// </summary>
    public bool Visible { get => _visible; set { if (_visible == value) return; _visible = value; Control.InvalidateLayoutInternal(); } }
    public Color Modulate { get; set; } = new Color(1, 1, 1, 1);
    public Material Material { get; set; }
    public TextureFilterEnum TextureFilter { get; set; } = TextureFilterEnum.ParentNode;

    public virtual void _Draw() { }

    public void QueueRedraw() => _redraw = true;

    public Rect2 GetViewportRect() => GetViewport()?.GetVisibleRect() ?? default;

    /// <summary>True when in the tree and neither this item nor a CanvasItem/CanvasLayer above it is hidden.</summary>
    internal bool IsVisibleInTreeInternal()
    {
        if (!IsInsideTree()) return false;
        for (Node? n = this; n != null; n = n.GetParent())
        {
            if (n is CanvasItem ci && !ci.Visible) return false;
            if (n is CanvasLayer cl && !cl.Visible) return false;
        }
        return true;
    }

    internal override void InternalEnterTree()
    {
        base.InternalEnterTree();
        _redraw = true;
    }

    internal override void InternalProcess(double delta)
    {
        base.InternalProcess(delta);
        if (_redraw && IsVisibleInTreeInternal())
        {
            _redraw = false;
            _Draw();
        }
    }

    public void DrawArc(Vector2 center, float radius, float startAngle, float endAngle, int pointCount, Color color, float width = -1, bool antialiased = false) { }
    public void DrawCircle(Vector2 position, float radius, Color color) { }
    public void DrawColoredPolygon(Vector2[] points, Color color, Vector2[] uvs = null, Texture2D texture = null) { }
    public void DrawLine(Vector2 from, Vector2 to, Color color, float width = -1, bool antialiased = false) { }
    public void DrawPolyline(Vector2[] points, Color color, float width = -1, bool antialiased = false) { }
    public void DrawRect(Rect2 rect, Color color, bool filled = true, float width = -1, bool antialiased = false) { }
    public void DrawString(Font font, Vector2 pos, string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1, int fontSize = 16, Color? modulate = null, TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound, TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal) { }
    public void DrawStyleBox(StyleBox styleBox, Rect2 rect) { }
}

public partial class Node2D : CanvasItem
{
    /// <summary>
    /// Node2D here holds only a Position, with no rotation, scale or global transform, unlike
    /// Godot's Node2D.
    /// </summary>
    public Vector2 Position { get; set; }
}

/// <summary>A layer of 2D/UI content; hiding it hides its CanvasItem children.</summary>
public partial class CanvasLayer : Node
{
    public int Layer { get; set; } = 1;
    private bool _visible = true;
    public bool Visible { get => _visible; set { if (_visible == value) return; _visible = value; Control.InvalidateLayoutInternal(); } }
}

public partial class BackBufferCopy : Node2D
{
    public enum CopyModeEnum : long { Disabled, Rect, Viewport }

    public CopyModeEnum CopyMode { get; set; } = CopyModeEnum.Rect;
}

/// <summary>2D particles: settings stored, nothing is emitted.</summary>
public partial class CpuParticles2D : Node2D
{
    public enum EmissionShapeEnum : long { Point, Sphere, SphereSurface, Rectangle }

    public int Amount { get; set; } = 8;
    public double Lifetime { get; set; } = 1;
    public double Preprocess { get; set; }
    public Texture2D Texture { get; set; }
    public EmissionShapeEnum EmissionShape { get; set; } = EmissionShapeEnum.Point;
    public Vector2 EmissionRectExtents { get; set; }
    public Vector2 Direction { get; set; } = new Vector2(1, 0);
    public float Spread { get; set; } = 45;
    public Vector2 Gravity { get; set; } = new Vector2(0, 980);
    public float InitialVelocityMin { get; set; }
    public float InitialVelocityMax { get; set; }
    public float ScaleAmountMin { get; set; } = 1;
    public float ScaleAmountMax { get; set; } = 1;
    public Color Color { get; set; } = new Color(1, 1, 1, 1);
}

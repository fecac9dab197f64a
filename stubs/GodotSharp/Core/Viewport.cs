// Stand-in for Godot's engine API (stubs/GodotSharp): Viewport, Window, SubViewport and ViewportTexture (sizes and flags; no drawing).
namespace Godot;

public partial class Viewport : Node
{
    public enum Msaa { Disabled, Msaa2X, Msaa4X, Msaa8X }

    private ViewportTexture? _texture;

    public bool Disable3D { get; set; }
    public bool OwnWorld3D { get; set; }
    public bool TransparentBg { get; set; }
    public float Scaling3DScale { get; set; } = 1f;
    public Msaa Msaa3D { get; set; } = Msaa.Disabled;
    public Transform2D CanvasTransform { get; set; } = Transform2D.Identity;

    /// <summary>The viewport's size in pixels (Window.Size / SubViewport.Size).</summary>
    internal Vector2I ViewportSize { get; set; } = new(512, 512);

    public Rect2 GetVisibleRect() => new(0, 0, ViewportSize.X, ViewportSize.Y);

    public ViewportTexture GetTexture() => _texture ??= new ViewportTexture(this);

    internal override void InternalDuplicated() => _texture = null;
}

public partial class Window : Viewport
{
    public Window() => ViewportSize = new(1152, 648);

    internal Vector2I Size { get => ViewportSize; set => ViewportSize = value; }
}

public partial class SubViewport : Viewport
{
    public enum UpdateMode { Disabled, Once, WhenVisible, WhenParentVisible, Always }

    public Vector2I Size { get => ViewportSize; set => ViewportSize = value; }
    public UpdateMode RenderTargetUpdateMode { get; set; } = UpdateMode.WhenVisible;
}

/// <summary>A viewport's render target: a blank RGBA8 image of the viewport's current size.</summary>
public partial class ViewportTexture : Texture2D
{
    private readonly Viewport _viewport;

    internal ViewportTexture(Viewport viewport) => _viewport = viewport;

    public override int GetWidth() => _viewport.ViewportSize.X;
    public override int GetHeight() => _viewport.ViewportSize.Y;
    public override Image GetImage() => Image.CreateEmpty(GetWidth(), GetHeight(), false, Image.Format.Rgba8);
}

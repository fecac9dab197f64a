namespace RaltaFen.Game;
using Godot;

/// <summary>Кэш подложки: контент один раз рендерится в SubViewport с двойным суперсэмплингом и показывается
/// как текстура с premultiplied-alpha смешиванием. Обновляется вручную через Redraw() при смене состояния.</summary>
public partial class UiCache : Control
{
    private const float Supersample = 2f;
    private readonly SubViewport _vp;
    private readonly Control _content;
    private readonly Vector2 _pad;
    public Vector2 BaseSize { get; }

    public UiCache(Control content, Vector2 size, float pad = 0f)
    {
        MouseFilter = MouseFilterEnum.Ignore;
        _content = content;
        _pad = new Vector2(pad, pad);
        BaseSize = size;
        _vp = new SubViewport { TransparentBg = true, RenderTargetUpdateMode = SubViewport.UpdateMode.Once, Disable3D = true };
        AddChild(_vp);
        _vp.AddChild(content);
        content.Position = _pad;
        Fit();
        var rect = new TextureRect { Texture = _vp.GetTexture(), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale, MouseFilter = MouseFilterEnum.Ignore,
            Material = new CanvasItemMaterial { BlendMode = CanvasItemMaterial.BlendModeEnum.PremultAlpha } };
        rect.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(rect);
    }

    public override void _Ready()
    {
        // Content draws at twice the scale into the viewport, and the texture rect shrinks it back
        // to the control size.
        _vp.CanvasTransform = Transform2D.Identity.Scaled(Vector2.One * Supersample);
        // Первый рендер — отложенно, после компоновки контента.
        Callable.From(Redraw).CallDeferred();
    }

    /// <summary>Подогнать размеры контента, контрола и вьюпорта под контент с отступами.</summary>
    void Fit()
    {
        // Content never shrinks below BaseSize and grows to its own minimum size when that is
        // larger.
        var inner = BaseSize.Max(_content.GetCombinedMinimumSize());
        _content.Size = inner;
        var full = inner + _pad * 2;
        CustomMinimumSize = full;
        // Rounded up so odd fractional sizes still fit; for full 101.5 × 40, the viewport is 203 ×
        // 80.
        _vp.Size = (Vector2I)(full * Supersample).Ceil();
    }

    /// <summary>Перерисовать подложку — только после смены состояния/стилей (затем снова молчит).</summary>
    public void Redraw() { Fit(); _vp.RenderTargetUpdateMode = SubViewport.UpdateMode.Once; }
}

// Stand-in for Godot's engine API (stubs/GodotSharp): materials, shaders, Environment and Sky (stored values only).
using System.Collections.Generic;

namespace Godot;

public class Material : Resource
{
    public int RenderPriority { get; set; }
}

public class Shader : Resource
{
    /// <summary>
    /// Code is only stored here. Nothing is compiled and no uniforms are derived from it, whereas
    /// Godot's Shader compiles the code when it is set.
    /// </summary>
    public string Code { get; set; } = "";
}

public class ShaderMaterial : Material
{
    private Dictionary<string, Variant> _params = new();

    public Shader Shader { get; set; }

    public void SetShaderParameter(StringName param, Variant value) => _params[param.ToString()] = value;

    public Variant GetShaderParameter(StringName param) =>
        _params.TryGetValue(param.ToString(), out var v) ? v : default;

    internal override void CopyBuffers() => _params = new Dictionary<string, Variant>(_params);
}

public class BaseMaterial3D : Material
{
    /// <summary>
    /// TextureParam stops at Normal here, so the slot array has five entries. Godot's enum has
    /// further slots after Normal, so its Max is larger.
    /// </summary>
    public enum TextureParam { Albedo, Metallic, Roughness, Emission, Normal, Max }
    public enum TransparencyEnum { Disabled, Alpha, AlphaScissor, AlphaHash, AlphaDepthPrePass }
    public enum ShadingModeEnum { Unshaded, PerPixel, PerVertex }
    public enum BlendModeEnum { Mix, Add, Sub, Mul, PremultAlpha }
    public enum CullModeEnum { Back, Front, Disabled }
    public enum BillboardModeEnum { Disabled, Enabled, FixedY, Particles }

    private Texture2D?[] _textures = new Texture2D?[(int)TextureParam.Max];

    public Color AlbedoColor { get; set; } = new Color(1, 1, 1, 1);
    public TransparencyEnum Transparency { get; set; }
    public ShadingModeEnum ShadingMode { get; set; } = ShadingModeEnum.PerPixel;
    public BlendModeEnum BlendMode { get; set; }
    public CullModeEnum CullMode { get; set; }
    public bool NoDepthTest { get; set; }
    public bool VertexColorUseAsAlbedo { get; set; }
    public bool VertexColorIsSrgb { get; set; }
    public float Metallic { get; set; }
    public float Roughness { get; set; } = 1f;
    public bool EmissionEnabled { get; set; }
    public Color Emission { get; set; } = new Color(0, 0, 0, 1);
    public float EmissionEnergyMultiplier { get; set; } = 1f;
    public bool NormalEnabled { get; set; }
    public bool RimEnabled { get; set; }
    public float Rim { get; set; } = 1f;
    public float RimTint { get; set; } = 0.5f;
    public bool AOEnabled { get; set; }

    /// <summary>
    /// Only these three textures have properties here. Emission and Normal textures are reachable
    /// only through GetTexture and SetTexture, while Godot also exposes them as properties.
    /// </summary>
    public Texture2D AlbedoTexture { get => GetTexture(TextureParam.Albedo); set => SetTexture(TextureParam.Albedo, value); }
    public Texture2D MetallicTexture { get => GetTexture(TextureParam.Metallic); set => SetTexture(TextureParam.Metallic, value); }
    public Texture2D RoughnessTexture { get => GetTexture(TextureParam.Roughness); set => SetTexture(TextureParam.Roughness, value); }

    public Texture2D GetTexture(TextureParam param) => _textures[(int)param]!;

    public void SetTexture(TextureParam param, Texture2D texture) => _textures[(int)param] = texture;

    internal override void CopyBuffers() => _textures = (Texture2D?[])_textures.Clone();
}

public class StandardMaterial3D : BaseMaterial3D
{
    public StandardMaterial3D() { }
}

public class CanvasItemMaterial : Material
{
    public enum BlendModeEnum { Mix, Add, Sub, Mul, PremultAlpha, Disabled }

    public CanvasItemMaterial() { }

    public BlendModeEnum BlendMode { get; set; }
}

public class PanoramaSkyMaterial : Material
{
    public PanoramaSkyMaterial() { }

    public Texture2D Panorama { get; set; }
}

public class Sky : Resource
{
    public enum ProcessModeEnum { Automatic, Quality, Incremental, Realtime }
    public enum RadianceSizeEnum { Size32, Size64, Size128, Size256, Size512, Size1024, Size2048 }

    public Sky() { }

    public Material SkyMaterial { get; set; }
    public ProcessModeEnum ProcessMode { get; set; }
    public RadianceSizeEnum RadianceSize { get; set; } = RadianceSizeEnum.Size256;
}

public class Environment : Resource
{
    public enum BGMode { ClearColor, Color, Sky, Canvas, Keep, CameraFeed }
    public enum AmbientSource { Bg, Disabled, Color, Sky }
    public enum ReflectionSource { Bg, Disabled, Sky }
    public enum ToneMapper { Linear, Reinhardt, Filmic, Aces, Agx }

    public Environment() { }

    public BGMode BackgroundMode { get; set; }
    public Color BackgroundColor { get; set; } = new Color(0, 0, 0, 1);
    public Sky Sky { get; set; }
    public AmbientSource AmbientLightSource { get; set; }
    public Color AmbientLightColor { get; set; } = new Color(0, 0, 0, 1);
    public float AmbientLightEnergy { get; set; } = 1f;
    public ReflectionSource ReflectedLightSource { get; set; }
    public ToneMapper TonemapMode { get; set; }
    public float TonemapExposure { get; set; } = 1f;
    public bool GlowEnabled { get; set; }
    public float GlowIntensity { get; set; } = 0.8f;
    public float GlowBloom { get; set; }
    public float GlowHdrThreshold { get; set; } = 1f;
    public bool FogEnabled { get; set; }
    public Color FogLightColor { get; set; } = new Color(0.518f, 0.553f, 0.608f, 1);
    public float FogDensity { get; set; } = 0.01f;
    public float FogSkyAffect { get; set; } = 1f;
    public bool AdjustmentEnabled { get; set; }
    public float AdjustmentContrast { get; set; } = 1f;
    public float AdjustmentSaturation { get; set; } = 1f;
}

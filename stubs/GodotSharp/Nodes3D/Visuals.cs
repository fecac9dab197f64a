// Stand-in for Godot's engine API (stubs/GodotSharp): visual 3D nodes (meshes, lights, particles, labels, sprites, environment) as stored values.
namespace Godot;

public partial class VisualInstance3D : Node3D
{
}

public partial class GeometryInstance3D : VisualInstance3D
{
    /// <summary>
    /// Godot also defines DoubleSided (2); this stub leaves it out.
    /// </summary>
    public enum ShadowCastingSetting : long { Off = 0, On = 1, ShadowsOnly = 3 }

    public ShadowCastingSetting CastShadow { get; set; } = ShadowCastingSetting.On;
    public Material? MaterialOverride { get; set; }
    public Material? MaterialOverlay { get; set; }
    /// <summary>Not called by name in src/, but tweened through the "transparency" property path.</summary>
    public float Transparency { get; set; }
    public float ExtraCullMargin { get; set; }
    public float LodBias { get; set; } = 1f;
    public float VisibilityRangeBegin { get; set; }
    public float VisibilityRangeBeginMargin { get; set; }
    public float VisibilityRangeEnd { get; set; }
    public float VisibilityRangeEndMargin { get; set; }
}

public partial class MeshInstance3D : GeometryInstance3D
{
    public MeshInstance3D() { }

    public Mesh? Mesh { get; set; }
    public NodePath Skeleton { get; set; } = new NodePath("..");
    public Skin? Skin { get; set; }

    /// <summary>No per-instance surface overrides are ever set here, so the mesh's own materials apply.</summary>
    public Material? GetSurfaceOverrideMaterial(int surface) => null;
}

public partial class MultiMeshInstance3D : GeometryInstance3D
{
    public MultiMeshInstance3D() { }

    public MultiMesh? Multimesh { get; set; }
}

public partial class Light3D : VisualInstance3D
{
    public Color LightColor { get; set; } = new Color(1, 1, 1, 1);
    public float LightEnergy { get; set; } = 1f;
    public bool ShadowEnabled { get; set; }
    public float ShadowBias { get; set; } = 0.1f;
    public float ShadowBlur { get; set; } = 1f;
}

public partial class DirectionalLight3D : Light3D
{
    /// <summary>
    /// Godot also defines Parallel2Splits (1); this stub leaves it out.
    /// </summary>
    public enum ShadowMode : long { Orthogonal = 0, Parallel4Splits = 2 }

    public DirectionalLight3D() { }

    public ShadowMode DirectionalShadowMode { get; set; } = ShadowMode.Parallel4Splits;
    public float DirectionalShadowMaxDistance { get; set; } = 100f;
}

public partial class OmniLight3D : Light3D
{
    public OmniLight3D() { ShadowBias = 0.2f; }

    public float OmniRange { get; set; } = 5f;
}

public partial class CpuParticles3D : GeometryInstance3D
{
    /// <summary>
    /// Godot also defines SphereSurface (2), Points (4) and DirectedPoints (5); this stub has only
    /// these four.
    /// </summary>
    public enum EmissionShapeEnum : long { Point = 0, Sphere = 1, Box = 3, Ring = 6 }

    public CpuParticles3D() { }

    public bool Emitting { get; set; } = true;
    public int Amount { get; set; } = 8;
    public double Lifetime { get; set; } = 1.0;
    public bool OneShot { get; set; }
    public float Explosiveness { get; set; }
    public bool LocalCoords { get; set; }
    public Mesh? Mesh { get; set; }
    public EmissionShapeEnum EmissionShape { get; set; } = EmissionShapeEnum.Point;
    public float EmissionSphereRadius { get; set; } = 1f;
    public Vector3 EmissionBoxExtents { get; set; } = new Vector3(1, 1, 1);
    public Vector3 EmissionRingAxis { get; set; } = new Vector3(0, 0, 1);
    public float EmissionRingHeight { get; set; } = 1f;
    public float EmissionRingRadius { get; set; } = 1f;
    public float EmissionRingInnerRadius { get; set; }
    public Vector3 Direction { get; set; } = new Vector3(1, 0, 0);
    public float Spread { get; set; } = 45f;
    public Vector3 Gravity { get; set; } = new Vector3(0, -9.8f, 0);
    public float InitialVelocityMin { get; set; }
    public float InitialVelocityMax { get; set; }
    public float AngularVelocityMin { get; set; }
    public float AngularVelocityMax { get; set; }
    public float RadialAccelMin { get; set; }
    public float RadialAccelMax { get; set; }
    public float DampingMin { get; set; }
    public float DampingMax { get; set; }
    public float AngleMin { get; set; }
    public float AngleMax { get; set; }
    public float ScaleAmountMin { get; set; } = 1f;
    public float ScaleAmountMax { get; set; } = 1f;
    public Curve? ScaleAmountCurve { get; set; }
    public Gradient? ColorRamp { get; set; }
    public Gradient? ColorInitialRamp { get; set; }

    /// <summary>Starts the emission over (no particles are simulated here).</summary>
    public void Restart() => Emitting = true;
}

public partial class Label3D : GeometryInstance3D
{
    public Label3D() { }

    public string Text { get; set; } = "";
    public float PixelSize { get; set; } = 0.005f;
    public int FontSize { get; set; } = 32;
    public int OutlineSize { get; set; } = 12;
    public Color Modulate { get; set; } = new Color(1, 1, 1, 1);
    public Color OutlineModulate { get; set; } = new Color(0, 0, 0, 1);
    public BaseMaterial3D.BillboardModeEnum Billboard { get; set; }
    public bool NoDepthTest { get; set; }
    public int RenderPriority { get; set; }
    public float Width { get; set; } = 500f;
    public TextServer.AutowrapMode AutowrapMode { get; set; }
}

public partial class SpriteBase3D : GeometryInstance3D
{
    /// <summary>
    /// Godot also defines Discard, OpaquePrepass and Hash; here Disabled is the only mode.
    /// </summary>
    public enum AlphaCutMode : long { Disabled = 0 }

    public float PixelSize { get; set; } = 0.01f;
    public BaseMaterial3D.BillboardModeEnum Billboard { get; set; }
    public bool Shaded { get; set; }
    public AlphaCutMode AlphaCut { get; set; } = AlphaCutMode.Disabled;
}

public partial class Sprite3D : SpriteBase3D
{
    public Sprite3D() { }

    public Texture2D? Texture { get; set; }
}

public partial class WorldEnvironment : Node
{
    public WorldEnvironment() { }

    public Environment? Environment { get; set; }
}

/* Stand-in for the Godot engine: the visible 3D nodes (mesh instances, cameras, lights, labels,
   particles, environment) and sub-viewports. They hold what the game sets; nothing is drawn. */
using System.Collections.Generic;

namespace Godot;

public partial class VisualInstance3D : Node3D
{
}

public partial class GeometryInstance3D : VisualInstance3D
{
    public enum ShadowCastingSetting : long { Off = 0, On = 1, ShadowsOnly = 3 }
    public enum VisibilityRangeFadeModeEnum : long { Disabled = 0 }

    public ShadowCastingSetting CastShadow { get; set; } = ShadowCastingSetting.On;
    public Aabb CustomAabb { get; set; }
    public float ExtraCullMargin { get; set; }
    public Material MaterialOverride { get; set; }
    public float VisibilityRangeEnd { get; set; }
    public float VisibilityRangeEndMargin { get; set; }
    public VisibilityRangeFadeModeEnum VisibilityRangeFadeMode { get; set; }
}

public partial class MeshInstance3D : GeometryInstance3D
{
    private readonly Dictionary<int, Material> _over = new();

    public Mesh Mesh { get; set; }
    public NodePath Skeleton { get; set; } = new("..");
    public Skin Skin { get; set; }

    public Material GetSurfaceOverrideMaterial(int surface) => _over.TryGetValue(surface, out var m) ? m : null;

    /// <summary>
    /// Any surface index is stored here, even one the mesh does not have. Godot reports an error
    /// and ignores an index outside the mesh's surface count.
    /// </summary>
    public void SetSurfaceOverrideMaterial(int surface, Material material) => _over[surface] = material;

    public Material GetActiveMaterial(int surface) =>
        MaterialOverride ?? GetSurfaceOverrideMaterial(surface) ?? Mesh?.SurfaceGetMaterial(surface);
}

public partial class MultiMesh : Resource
{
    public enum TransformFormatEnum : long { Transform3D = 1 }

    private Transform3D[] _xf = System.Array.Empty<Transform3D>();
    private Color[] _col = System.Array.Empty<Color>();

    /// <summary>
    /// Buffer here is a separate array. Setting it does not change the instance transforms or
    /// colors, and SetInstanceTransform and SetInstanceColor do not update it. In Godot, both views
    /// read and write the same instance data.
    /// </summary>
    public float[] Buffer { get; set; }
    public Mesh Mesh { get; set; }
    public TransformFormatEnum TransformFormat { get; set; }
    public bool UseColors { get; set; }

    public int InstanceCount
    {
        get => _xf.Length;
        set
        {
            System.Array.Resize(ref _xf, value);
            System.Array.Resize(ref _col, value);
        }
    }

    public void SetInstanceColor(int instance, Color color) => _col[instance] = color;

    public void SetInstanceTransform(int instance, Transform3D transform) => _xf[instance] = transform;
}

public partial class MultiMeshInstance3D : GeometryInstance3D
{
    public MultiMesh Multimesh { get; set; }
}

public partial class Camera3D : Node3D
{
    public enum KeepAspectEnum : long { Height = 1 }
    public enum ProjectionType : long { Orthogonal = 1 }

    bool _current;
    // Made current, a camera takes over from the one that was current in its viewport.
    public bool Current
    {
        get => _current;
        set
        {
            if (value && GetViewport() is { } vp)
                for (var c = vp.GetCamera3D(); c != null && c != this && c._current; c = vp.GetCamera3D()) c._current = false;
            _current = value;
        }
    }
    public Environment Environment { get; set; }
    public float Far { get; set; } = 4000;
    public float Fov { get; set; } = 75;
    public KeepAspectEnum KeepAspect { get; set; } = KeepAspectEnum.Height;
    public float Near { get; set; } = 0.05f;
    public ProjectionType Projection { get; set; }
    public float Size { get; set; } = 1;
}

public partial class Light3D : VisualInstance3D
{
    internal Light3D()
    {
    }

    public float DistanceFadeBegin { get; set; } = 40;
    public bool DistanceFadeEnabled { get; set; }
    public float DistanceFadeLength { get; set; } = 10;
    public Color LightColor { get; set; } = new(1, 1, 1, 1);
    public float LightEnergy { get; set; } = 1;
    public float LightSpecular { get; set; } = 0.5f;
    public bool ShadowEnabled { get; set; }
}

public partial class DirectionalLight3D : Light3D
{
    public float DirectionalShadowMaxDistance { get; set; } = 100;
}

public partial class OmniLight3D : Light3D
{
    public float OmniAttenuation { get; set; } = 1;
    public float OmniRange { get; set; } = 5;
}

public partial class WorldEnvironment : Node
{
    public Environment Environment { get; set; }
}

public partial class Environment : Resource
{
    public enum AmbientSource : long { Color = 2, Sky = 3 }
    public enum BGMode : long { ClearColor = 0, Color = 1, Sky = 2 }
    public enum ToneMapper : long { Filmic = 2, Aces = 3 }

    public Color AmbientLightColor { get; set; } = new(0, 0, 0, 1);
    public float AmbientLightEnergy { get; set; } = 1;
    public AmbientSource AmbientLightSource { get; set; }
    public Color BackgroundColor { get; set; } = new(0, 0, 0, 1);
    public BGMode BackgroundMode { get; set; }
    public bool GlowEnabled { get; set; }
    public Sky Sky { get; set; }
    public bool SsaoEnabled { get; set; }
    public float TonemapExposure { get; set; } = 1;
    public ToneMapper TonemapMode { get; set; }
    public float TonemapWhite { get; set; } = 1;
}

public partial class Sky : Resource
{
    public Material SkyMaterial { get; set; }
}

public partial class Label3D : GeometryInstance3D
{
    public BaseMaterial3D.BillboardModeEnum Billboard { get; set; }
    public bool DoubleSided { get; set; } = true;
    public Font Font { get; set; }
    public int FontSize { get; set; } = 32;
    public float LineSpacing { get; set; }
    public Color Modulate { get; set; } = new(1, 1, 1, 1);
    public bool NoDepthTest { get; set; }
    public Color OutlineModulate { get; set; } = new(0, 0, 0, 1);
    public int OutlineSize { get; set; } = 12;
    public float PixelSize { get; set; } = 0.005f;
    public bool Shaded { get; set; }
    public string Text { get; set; } = "";
    public BaseMaterial3D.TextureFilterEnum TextureFilter { get; set; } = BaseMaterial3D.TextureFilterEnum.LinearWithMipmaps;
}

public partial class CpuParticles3D : GeometryInstance3D
{
    public enum EmissionShapeEnum : long { Sphere = 1, Box = 3 }

    public int Amount { get; set; } = 8;
    public Gradient ColorRamp { get; set; }
    public Vector3 Direction { get; set; } = new(1, 0, 0);
    public Vector3 EmissionBoxExtents { get; set; } = new(1, 1, 1);
    public EmissionShapeEnum EmissionShape { get; set; }
    public float EmissionSphereRadius { get; set; } = 1;
    public bool Emitting { get; set; } = true;
    public Vector3 Gravity { get; set; } = new(0, -9.8f, 0);
    public float InitialVelocityMax { get; set; }
    public float InitialVelocityMin { get; set; }
    public double Lifetime { get; set; } = 1;
    public bool LocalCoords { get; set; }
    public Mesh Mesh { get; set; }
    public float OrbitVelocityMax { get; set; }
    public float OrbitVelocityMin { get; set; }
    public double Preprocess { get; set; }
    public Curve ScaleAmountCurve { get; set; }
    public float ScaleAmountMax { get; set; } = 1;
    public float ScaleAmountMin { get; set; } = 1;
    public float Spread { get; set; } = 45;
}

public partial class GpuParticles3D : GeometryInstance3D
{
    public int Amount { get; set; } = 8;
    public Mesh DrawPass1 { get; set; }
    public double Lifetime { get; set; } = 1;
    public double Preprocess { get; set; }
    public Material ProcessMaterial { get; set; }
    public Aabb VisibilityAabb { get; set; } = new(new Vector3(-4, -4, -4), new Vector3(8, 8, 8));
}

public partial class ParticleProcessMaterial : Material
{
    public enum EmissionShapeEnum : long { Sphere = 1, Box = 3 }

    public float AngleMax { get; set; }
    public float AngleMin { get; set; }
    public Texture2D ColorRamp { get; set; }
    public Vector3 Direction { get; set; } = new(1, 0, 0);
    public Vector3 EmissionBoxExtents { get; set; } = new(1, 1, 1);
    public EmissionShapeEnum EmissionShape { get; set; }
    public float EmissionSphereRadius { get; set; } = 1;
    public Vector3 Gravity { get; set; } = new(0, -9.8f, 0);
    public float InitialVelocityMax { get; set; }
    public float InitialVelocityMin { get; set; }
    public Texture2D ScaleCurve { get; set; }
    public float ScaleMax { get; set; } = 1;
    public float ScaleMin { get; set; } = 1;
    public float Spread { get; set; } = 45;
    public bool TurbulenceEnabled { get; set; }
    public float TurbulenceInfluenceMax { get; set; } = 0.1f;
    public float TurbulenceInfluenceMin { get; set; } = 0.1f;
    public float TurbulenceNoiseScale { get; set; } = 9;
    public float TurbulenceNoiseStrength { get; set; } = 1;
}

public partial class SubViewport : Viewport
{
    public enum UpdateMode : long { Always = 4 }

    public UpdateMode RenderTargetUpdateMode { get; set; } = (UpdateMode)2;
    public Vector2I Size { get; set; } = new(512, 512);
}

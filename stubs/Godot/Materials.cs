/* Stand-in for the Godot engine: materials, shaders and the rendering server's global shader
   parameters. They hold what the game sets; nothing is drawn. */
using System.Collections.Generic;

namespace Godot;

public partial class Material : Resource
{
}

public partial class BaseMaterial3D : Material
{
    internal BaseMaterial3D()
    {
    }

    public enum AlphaAntiAliasing : long { AlphaToCoverage = 1 }
    public enum BillboardModeEnum : long { Enabled = 1, Particles = 3 }
    public enum BlendModeEnum : long { Add = 1 }
    public enum CullModeEnum : long { Back = 0, Disabled = 2 }
    public enum ShadingModeEnum : long { Unshaded = 0, PerPixel = 1 }
    public enum SpecularModeEnum : long { SchlickGgx = 0, Disabled = 2 }
    public enum TextureChannel : long { Red = 0 }
    public enum TextureFilterEnum : long { Nearest = 0, LinearWithMipmaps = 3, LinearWithMipmapsAnisotropic = 5 }
    public enum TransparencyEnum : long { Disabled = 0, Alpha = 1, AlphaScissor = 2 }

    public bool AOEnabled { get; set; }
    public float AOLightAffect { get; set; }
    public Texture2D AOTexture { get; set; }
    public TextureChannel AOTextureChannel { get; set; }
    public Color AlbedoColor { get; set; } = new(1, 1, 1, 1);
    public Texture2D AlbedoTexture { get; set; }
    public AlphaAntiAliasing AlphaAntialiasingMode { get; set; }
    public float AlphaScissorThreshold { get; set; } = 0.5f;
    public Color Backlight { get; set; } = new(0, 0, 0, 1);
    public bool BacklightEnabled { get; set; }
    public bool BillboardKeepScale { get; set; }
    public BillboardModeEnum BillboardMode { get; set; }
    public BlendModeEnum BlendMode { get; set; }
    public CullModeEnum CullMode { get; set; }
    public bool DisableReceiveShadows { get; set; }
    public Color Emission { get; set; } = new(0, 0, 0, 1);
    public bool EmissionEnabled { get; set; }
    public float EmissionEnergyMultiplier { get; set; } = 1;
    public float Metallic { get; set; }
    public float MetallicSpecular { get; set; } = 0.5f;
    public Texture2D MetallicTexture { get; set; }
    public TextureChannel MetallicTextureChannel { get; set; }
    public bool NoDepthTest { get; set; }
    public bool NormalEnabled { get; set; }
    public float NormalScale { get; set; } = 1;
    public Texture2D NormalTexture { get; set; }
    public float ProximityFadeDistance { get; set; } = 1;
    public bool ProximityFadeEnabled { get; set; }
    public float Roughness { get; set; } = 1;
    public Texture2D RoughnessTexture { get; set; }
    public TextureChannel RoughnessTextureChannel { get; set; }
    public ShadingModeEnum ShadingMode { get; set; } = ShadingModeEnum.PerPixel;
    public SpecularModeEnum SpecularMode { get; set; }
    public TextureFilterEnum TextureFilter { get; set; } = TextureFilterEnum.LinearWithMipmaps;
    public bool TextureRepeat { get; set; } = true;
    public TransparencyEnum Transparency { get; set; }
    public Vector3 Uv1Scale { get; set; } = new(1, 1, 1);
    public bool VertexColorIsSrgb { get; set; }
    public bool VertexColorUseAsAlbedo { get; set; }
}

public partial class StandardMaterial3D : BaseMaterial3D
{
}

public partial class Shader : Resource
{
    /// <summary>
    /// Code is only held as text in this stub; Godot parses the shader when Code is set, so its
    /// uniforms and any compile errors become known.
    /// </summary>
    public string Code { get; set; } = "";
}

public partial class ShaderMaterial : Material
{
    private readonly Dictionary<string, Variant> _params = new();

    public Shader Shader { get; set; }

    public void SetShaderParameter(StringName param, Variant value) => _params[param.ToString()] = value;

    public Variant GetShaderParameter(StringName param) => _params.TryGetValue(param.ToString(), out var v) ? v : default;
}

public partial class CanvasItemMaterial : Material
{
    public enum BlendModeEnum : long { PremultAlpha = 4 }

    public BlendModeEnum BlendMode { get; set; }
}

public static partial class RenderingServer
{
    public enum GlobalShaderParameterType : long { Float = 13 }

    private static readonly Dictionary<string, Variant> _globals = new();

    /// <summary>
    /// The type argument is dropped and a name already added is just overwritten; Godot stores the
    /// type and reports an error when the name is already defined.
    /// </summary>
    public static void GlobalShaderParameterAdd(StringName name, GlobalShaderParameterType type, Variant defaultValue) => _globals[name.ToString()] = defaultValue;

    /// <summary>
    /// A name that was never added is stored as if it were defined; Godot reports an error when a
    /// global shader parameter does not exist.
    /// </summary>
    public static void GlobalShaderParameterSet(StringName name, Variant value) => _globals[name.ToString()] = value;
}

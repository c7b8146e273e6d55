/*
 * Holds the wizard's appearance tables and its shared materials. Saved Appearance fields become
 * indices by wrapping, and the chin, robe and trim tables follow the name arrays. All materials
 * come from one fabric shader with one generated weave texture, each differing only in parameters,
 * and each is built the first time it is read. The factories build a RealBody from a fixed base
 * appearance and pass the player's look only to WizardBody or WizardOutfit.
 */
using Godot;

namespace ZaltaNia;

/// <summary>The wizard's face, body and robe options. Every index wraps so the saved byte never indexes out of range.
/// The colour arrays parallel the name arrays.</summary>
public static class Wizard
{
  /// <summary>
  /// Entry n here names Chins[n]; ChinOf wraps by Chins.Length, so both arrays need the same length
  /// and order.
  /// </summary>
  public static readonly string[] ChinNames = ["Soft", "Pointed", "Heart", "Square", "Stubble", "Goatee", "Moustache", "Short beard", "Long beard", "Braided beard"];
  public static readonly string[] RobeNames = ["Yellow", "Red", "Blue", "Green", "Orange", "Purple"];
  public static readonly Color[] Robe = [new(0.86f, 0.63f, 0.10f), new(0.66f, 0.10f, 0.09f), new(0.11f, 0.26f, 0.68f), new(0.13f, 0.45f, 0.16f), new(0.86f, 0.38f, 0.07f), new(0.40f, 0.15f, 0.60f)];
  public static readonly Color[] Trim = [new(0.40f, 0.21f, 0.05f), new(0.27f, 0.03f, 0.05f), new(0.04f, 0.09f, 0.30f), new(0.04f, 0.18f, 0.07f), new(0.40f, 0.13f, 0.04f), new(0.16f, 0.05f, 0.28f)];
  public static readonly Color Gold = new(0.90f, 0.66f, 0.20f), Leather = new(0.33f, 0.19f, 0.10f), LeatherDark = new(0.16f, 0.09f, 0.055f), Cloth = new(0.10f, 0.09f, 0.095f), Lining = new(0.03f, 0.026f, 0.035f);
  static readonly Color Rose = new(0.66f, 0.30f, 0.30f), Plain = new(0.56f, 0.34f, 0.29f);

  /// <summary>
  /// Example: Body 13 gives 13 % 10 = 3, Square; Shirt 7 gives 7 % 6 = 1, which picks Robe[1] and
  /// Trim[1].
  /// </summary>
  public static int ChinOf(Appearance a) => a.Body % Chins.Length;
  public static int RobeOf(Appearance a) => a.Shirt % Robe.Length;

  // Materials: shared and built once, on first use.
  static Material _cloth, _metal, _skin, _void, _glove;

  /// <summary>
  /// Built by the first Make call that is not headless, then shared by every material.
  /// </summary>
  static Shader _shader;
  static Texture2D _weave;
  /// <summary>
  /// The fabric shader picks the texture plane from the dominant axis of the local normal and tiles
  /// the weave 34 times per unit. Painted takes vertex colour times tint; otherwise it uses tint
  /// alone. The weave scales brightness between 1 - weave_amt/2 and 1 + weave_amt/2, and a
  /// view-angle term adds sheen at grazing angles. Back faces flip their normal because culling is
  /// off. Flat_dark turns off lighting and emits the colour.
  /// </summary>
  const string ShaderCode = """

    shader_type spatial;
    render_mode cull_disabled, diffuse_burley, specular_schlick_ggx;
    uniform sampler2D weave : filter_linear_mipmap, repeat_enable;
    uniform float scale = 34.0;
    uniform float weave_amt = 0.4;
    uniform float sheen = 0.55;
    uniform float rough = 0.93;
    uniform float metal = 0.0;
    uniform float spec = 0.12;
    uniform vec4 tint : source_color = vec4(1.0);
    uniform bool painted = true;
    uniform bool flat_dark = false;
    varying vec3 lp;
    varying vec3 ln;
    void vertex() {
    	lp = VERTEX;
    	ln = NORMAL;
    }
    void fragment() {
    	vec3 a = abs(ln);
    	vec2 uv = (a.y > a.x && a.y > a.z) ? lp.xz : ((a.x > a.z) ? lp.zy : lp.xy);
    	float w = texture(weave, uv * scale).r;
    	vec3 base = painted ? COLOR.rgb * tint.rgb : tint.rgb;
    	float top = max(base.r, max(base.g, base.b));
    	base = mix(vec3(top * 0.30), base, 0.72);           // the film curve the game uses pushes pure colours to neon: keep a little grey in them
    	vec3 n = normalize(NORMAL);
    	if (!FRONT_FACING) {
    		n = -n;
    		NORMAL = n;
    	}
    	float f = pow(1.0 - clamp(dot(n, normalize(VIEW)), 0.0, 1.0), 2.6);
    	vec3 c = base * (1.0 - weave_amt * 0.5 + weave_amt * w) * (1.0 + f * sheen) + vec3(f * 0.025 * sheen);
    	if (flat_dark) {
    		ALBEDO = vec3(0.0);
    		EMISSION = base;
    		ROUGHNESS = 1.0;
    		SPECULAR = 0.0;
    	} else {
    		ALBEDO = c;
    		ROUGHNESS = rough;
    		METALLIC = metal;
    		SPECULAR = spec;
    	}
    }
    """;

  /// <summary>
  /// The arguments go in this order: weave amount, sheen, roughness, metallic, specular.
  /// </summary>
  public static Material ClothMat { get => _cloth ??= Make(0.26f, 0.40f, 0.93f, 0f, 0.12f); }
  public static Material MetalMat { get => _metal ??= Make(0f, 0.15f, 0.34f, 0.85f, 0.6f); }
  public static Material SkinMat { get => _skin ??= Make(0.04f, 0.30f, 0.58f, 0f, 0.30f); }
  public static Material VoidMat { get => _void ??= Make(0f, 0f, 1f, 0f, 0f, flat: true); }
  // The gauntlets/boots: a tan leather tint on the same fabric shader.
  public static Material GloveMat { get => _glove ??= Make(0.25f, 0.35f, 0.62f, 0f, 0.30f, paint: Leather * 1.45f); }

  // A vertex-coloured fabric unless a paint is given: the colour rides the mesh, the texture only gives it weave and sheen.
  static Material Make(float weaveAmt, float sheen, float rough, float metal, float spec, bool flat = false, Color? paint = null)
  {
    // When headless, it needs no shader or texture: it uses vertex colour only when no paint is
    // given, keeps the roughness and drops the other parameters.
    if (Game.IsHeadless) return PropMeshes.Lit(paint ?? new Color(1, 1, 1), vertexColor: paint == null, roughness: rough);
    _shader ??= new Shader { Code = ShaderCode };
    _weave ??= Weave();
    var m = new ShaderMaterial { Shader = _shader };
    m.SetShaderParameter("weave", _weave); m.SetShaderParameter("weave_amt", weaveAmt); m.SetShaderParameter("sheen", sheen); m.SetShaderParameter("rough", rough);
    m.SetShaderParameter("metal", metal); m.SetShaderParameter("spec", spec); m.SetShaderParameter("flat_dark", flat);
    m.SetShaderParameter("painted", paint == null); m.SetShaderParameter("tint", paint ?? new Color(1, 1, 1));
    return m;
  }

  /// <summary>A baked grey twill texture with mipmaps; the shader reads its red channel.</summary>
  static Texture2D Weave()
  {
    // A fixed seed gives the same texture on every run.
    var img = Image.CreateEmpty(128, 128, true, Image.Format.Rgb8); uint s = 2463534242u;
    for (int y = 0; y < 128; y++)
      for (int x = 0; x < 128; x++)
      {
        s ^= s << 13; s ^= s >> 17; s ^= s << 5;                      // xorshift32
        float noise = (s & 0xffff) / 65535f;
        // A twill, not a grid: alternating blocks carry threads running along Y or along X.
        int rowParity = ((int)(x * 16f / 128) + (int)(y * 16f / 128)) % 2;
        // |sin(y·π/8)| repeats every 8 pixels, so one thread fills each block: it is 0 at y = 0
        // and peaks at y = 4.
        float thread = rowParity == 0 ? Mathf.Abs(Mathf.Sin(y * 16f / 128f * Mathf.Pi))    // thread running along Y
                                      : Mathf.Abs(Mathf.Sin(x * 16f / 128f * Mathf.Pi));   // thread running along X
        // t spans 0.30 to 1.00, so the texture never goes black.
        float t = Mathf.Clamp(0.30f + 0.50f * thread + 0.20f * noise, 0f, 1f);
        img.SetPixel(x, y, new Color(t, t, t));
      }
    img.GenerateMipmaps(false);
    return ImageTexture.CreateFromImage(img);
  }

  /// <summary>
  /// Both factories build the body from this fixed appearance and never from the player's look.
  /// </summary>
  static Appearance Under()
  {
    var a = Appearance.Default;
    a.Body = 0;
    a.Cape = 1;
    return a;
  }

  public static WizardBody TryCreate(Appearance look)
  {
    var body = RealBody.TryCreate(Under(), false);
    return body != null ? new WizardBody(body, look) : null;
  }

  public static RealBody FirstPerson(Appearance look)
  {
    var body = RealBody.TryCreate(Under(), true);
    // The body is returned either way, and null means RealBody.TryCreate failed.
    if (body != null) new WizardOutfit(body, look, true);
    return body;
  }

  /// <summary>What each Chin entry looks like: skin and lip colours, facial hair and the shape of the chin.</summary>
  public sealed class ChinDef
  {
    public Color Skin, Lip, Hair;
    public bool Cleft, Stubble, Goatee, Moustache, Beard, LongBeard, Braids;
    /// <summary>
    /// These default to 1, so an entry that leaves out Point, like the last three, keeps the
    /// unscaled shape.
    /// </summary>
    public float Wide = 1, Long = 1, Point = 1, LipFull = 1;
  }

  // A softly-rounded face, a pointed one, a heart, a square, plus hirsute ones — stubble, a goatee, a moustache and three
  // grades of beard (short, long, braided). Wide/Long/Point scale the chin; LipFull fattens the lips; Cleft puts a divot down the centre.
  public static readonly ChinDef[] Chins =
  [
    new() { Skin = new(0.93f, 0.72f, 0.60f), Lip = Rose, Wide = 0.90f, Long = 0.94f, Point = 0.90f, LipFull = 1.25f },                                 // Soft
    new() { Skin = new(0.80f, 0.58f, 0.44f), Lip = new(0.60f, 0.26f, 0.27f), Wide = 0.84f, Long = 1.04f, Point = 1.50f, LipFull = 1.15f },                                 // Pointed
    new() { Skin = new(0.52f, 0.34f, 0.24f), Lip = new(0.50f, 0.19f, 0.22f), Wide = 0.96f, Long = 0.92f, Point = 1.20f, LipFull = 1.40f },                                 // Heart
    new() { Skin = new(0.88f, 0.67f, 0.54f), Lip = Plain, Wide = 1.12f, Long = 1.04f, Point = 0.75f, LipFull = 0.85f, Cleft = true },                    // Square
    new() { Skin = new(0.72f, 0.52f, 0.39f), Lip = Plain * 0.90f, Hair = new(0.13f, 0.10f, 0.09f), Wide = 1.10f, Long = 1.02f, Point = 0.80f, LipFull = 0.85f, Stubble = true },
    new() { Skin = new(0.90f, 0.70f, 0.57f), Lip = Plain, Hair = new(0.16f, 0.10f, 0.06f), Wide = 1.00f, Long = 1.00f, Point = 1.00f, LipFull = 0.90f, Goatee = true },
    new() { Skin = new(0.60f, 0.41f, 0.29f), Lip = Plain * 0.85f, Hair = new(0.07f, 0.06f, 0.06f), Wide = 1.06f, Long = 1.00f, Point = 0.90f, LipFull = 0.90f, Moustache = true },
    new() { Skin = new(0.86f, 0.65f, 0.52f), Lip = Plain, Hair = new(0.36f, 0.20f, 0.09f), Wide = 1.06f, Long = 1.00f, LipFull = 0.90f, Beard = true, Moustache = true },
    new() { Skin = new(0.84f, 0.66f, 0.56f), Lip = Plain, Hair = new(0.90f, 0.89f, 0.85f), Wide = 1.00f, Long = 1.00f, LipFull = 0.80f, Beard = true, Moustache = true, LongBeard = true },
    new() { Skin = new(0.91f, 0.71f, 0.60f), Lip = Plain, Hair = new(0.52f, 0.24f, 0.09f), Wide = 1.10f, Long = 1.00f, LipFull = 0.85f, Beard = true, Moustache = true, Braids = true },
  ];
}

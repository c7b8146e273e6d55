/*
 * Turns a weapon id into a cached procedural mesh, a render node, a first-person arms mesh and a
 * set of anchor measurements. MeshOf picks a per-weapon build routine that feeds a fresh Builder,
 * and the finished ArrayMesh is stored in a static cache, so every later request for that id gets
 * the same instance. The three materials are lazily created statics shared by every mesh, and the
 * wood one carries a generated grain texture. The anchor lookups are plain switches whose numbers
 * are read off the same model-space geometry the build routines lay down, so moving a part means
 * moving its anchor too.
 */
using Godot;
using System.Collections.Generic;

namespace ZaltaNia;

/// Procedural weapon bodies. Vertices are generated here: one ArrayMesh per gun,
/// one surface per material, every face explicitly wound against its own normal.
public static partial class GunModels
{
    /// <summary>
    /// Keyed by weapon id and filled only by MeshOf. Entries are never removed, so each mesh lives
    /// for the whole process and is shared by every copy of that weapon.
    /// </summary>
    private static readonly Dictionary<ItemId, ArrayMesh> _cache = new();

    /// <summary>
    /// Vertex colours for the parts. The materials read vertex colour as sRGB albedo, so these
    /// values are in sRGB rather than linear space.
    /// </summary>
    private static readonly Color Blued  = new(0.205f, 0.220f, 0.250f);
    private static readonly Color Dark   = new(0.125f, 0.135f, 0.155f);
    private static readonly Color Steel  = new(0.460f, 0.480f, 0.510f);
    private static readonly Color Bright = new(0.700f, 0.720f, 0.740f);
    private static readonly Color Poly   = new(0.135f, 0.140f, 0.150f);
    private static readonly Color Rubber = new(0.080f, 0.080f, 0.088f);
    private static readonly Color Walnut = new(0.500f, 0.290f, 0.140f);
    private static readonly Color WalnutDark = new(0.330f, 0.180f, 0.090f);
    private static readonly Color Lens   = new(0.100f, 0.200f, 0.340f);
    private static readonly Color Black  = new(0.020f, 0.020f, 0.025f);

    // Render materials are shared: the look lives in these three definitions.
    private static StandardMaterial3D _metal, _matte, _wood;

    private enum Mat { Metal, Matte, Wood }

    /// <summary>
    /// Each material is made on its first request through ??= and reused after that, so every mesh
    /// shares the same three instances, and a property changed on one changes every gun that uses
    /// it. All three take their colour from vertex colours and cull back faces, which relies on
    /// Builder.Tri winding each triangle to its normal.
    /// </summary>
    private static StandardMaterial3D Material(Mat m)
    {
        switch (m)
        {
            case Mat.Metal: return _metal ??= new StandardMaterial3D {
                VertexColorUseAsAlbedo = true, VertexColorIsSrgb = true,
                Metallic = 0.35f, Roughness = 0.4f, MetallicSpecular = 0.6f,
                CullMode = BaseMaterial3D.CullModeEnum.Back };
            case Mat.Matte: return _matte ??= new StandardMaterial3D {
                VertexColorUseAsAlbedo = true, VertexColorIsSrgb = true,
                Metallic = 0f, Roughness = 0.82f,
                CullMode = BaseMaterial3D.CullModeEnum.Back };
            // Mat.Wood falls to the default case. Its albedo texture is multiplied with the vertex
            // colour, so the near-white grain only shades Walnut or WalnutDark. TextureRepeat lets
            // the planar UVs from Builder.Tri run past 0..1.
            default: return _wood ??= new StandardMaterial3D {
                VertexColorUseAsAlbedo = true, VertexColorIsSrgb = true,
                Metallic = 0f, Roughness = 0.55f,
                AlbedoTexture = Grain(),
                TextureFilter = BaseMaterial3D.TextureFilterEnum.LinearWithMipmapsAnisotropic,
                TextureRepeat = true,
                CullMode = BaseMaterial3D.CullModeEnum.Back };
        }
    }

    // Grain: long warps running the stock's length with fine pores across them.
    // The noise is seeded so every run produces the same texture.
    private static ImageTexture Grain()
    {
        // The fixed seed makes the jitter come out the same on every run.
        const int S = 128; var f = new RandomNumberGenerator { Seed = 4411 };
        var img = Image.CreateEmpty(S, S, true, Image.Format.Rgba8);
        for (int y = 0; y < S; y++)
        for (int x = 0; x < S; x++)
        {
            // u and v each cover one full period across the 128 pixels, and every term below is
            // periodic in both. The pattern therefore tiles without a seam, apart from the random
            // jitter.
            float u = x / (float)S * Mathf.Tau, v = y / (float)S * Mathf.Tau;
            float warp = 1.4f * Mathf.Sin(u) + 0.6f * Mathf.Sin(u * 3f + v * 2f);
            // layer gives nine bands across the texture's height, bent by warp. pore adds 31 finer
            // bands with a stronger bend. Both are mapped to 0..1.
            float layer = 0.5f + 0.5f * Mathf.Sin(v * 9f + warp);
            float pore = 0.5f + 0.5f * Mathf.Sin(v * 31f + warp * 2.3f + Mathf.Sin(u * 2f) * 1.5f);
            // Brightness stays near white: 0.74, plus up to 0.20 and 0.08, plus jitter of ±0.025,
            // gives 0.715 to 1.045. Scaling green by 0.97 and blue by 0.93 tints it warm.
            float g = 0.740f + 0.20f * layer + 0.08f * pore + (float)f.RandfRange(-0.025f, 0.025f);
            img.SetPixel(x, y, new Color(g, g * 0.97f, g * 0.93f));
        }
        // The image was created with mipmap storage. Filling the mipmaps here gives the wood
        // material's anisotropic mipmap filter levels to sample.
        img.GenerateMipmaps();
        return ImageTexture.CreateFromImage(img);
    }

    // ---- Anchor points, derived in one place ---------------------------------------

    /// Distance of the muzzle along the barrel, in model metres.
    public static float Muzzle(ItemId id) => id switch
    {
        ItemId.Wren => 0.18f, ItemId.Deadwood => 0.292f,
        ItemId.Wolfram => 0.782f, ItemId.Hornet => 0.482f,
        _ => 0.862f,
    };

    /// Barrel centreline height, in model metres.
    public static float Bore(ItemId id) => id switch
    {
        ItemId.Wren => 0.047f, ItemId.Deadwood => 0.058f, ItemId.Wolfram => 0.044f,
        ItemId.Hornet => 0.056f, _ => 0.064f,
    };

    /// Sight line height, in model metres.
    public static float Sight(ItemId id) => id switch
    {
        ItemId.Wren => 0.0705f,
        ItemId.Deadwood => 0.0905f,
        ItemId.Wolfram => 0.1065f, ItemId.Hornet => 0.1095f, _ => 0.128f,
    };

    /// Support hand grip, model space (u forward along the barrel, y up).
    public static Vector2 Support(ItemId id) => id switch
    {
        ItemId.Wren => new(0.006f, -0.06f),
        ItemId.Deadwood => new(-0.01f, -0.07f),
        ItemId.Wolfram => new(0.35f, 0.016f),
        ItemId.Hornet => new(0.233f, -0.03f),
        _ => new(0.33f, 0.012f),
    };

    // ---- Hold geometry: where the fingers wrap the gun -----------------------------
    // Each grip lies at its own rake; the wrist cant is derived from that rake.

    private static Vector3 At(float u, float y) => new(0, y, -u);
    /// <summary>
    /// Unit vector in the firing plane, tilted from straight up by deg toward the muzzle: Raked(10)
    /// is (0, 0.985, -0.174), and a negative angle leans it back toward the stock. At maps (u, y)
    /// the same way as Builder's P with x = 0.
    /// </summary>
    private static Vector3 Raked(float deg) =>
        new(0, Mathf.Cos(Mathf.DegToRad(deg)), -Mathf.Sin(Mathf.DegToRad(deg)));

    /// The firing hand's hold on the grip.
    public static HoldDef GripOf(ItemId id)
    {
        // Defaults for every grip. The per-weapon case then sets C and Axis; only Deadwood and the
        // default case change R, to 0.020 and 0.026.
        var h = new HoldDef {
            Palm = new(-1, 0, -0.12f), R = 0.019f, ThumbAcross = 1f, ThumbFold = 1f,
        };
        // Any id outside the four named cases, the Longwatch among them, takes the default grip,
        // whose -14 degree rake leans the axis back.
        switch (id)
        {
            case ItemId.Wren:
                h.C = At(-0.014f, -0.047f); h.Axis = Raked(10f); break;
            case ItemId.Deadwood:
                h.C = At(-0.037f, -0.066f); h.Axis = Raked(17f); h.R = 0.020f; break;
            case ItemId.Wolfram:
                h.C = At(0.004f, -0.050f); h.Axis = Raked(19f); break;
            case ItemId.Hornet:
                h.C = At(0.004f, -0.052f); h.Axis = Raked(19f); break;
            default:
                h.C = At(-0.040f, -0.050f); h.Axis = Raked(-14f); h.R = 0.026f; break;
        }
        // The wrist cants with the grip's rake.
        h.Slant = Mathf.Atan2(-h.Axis.Z, h.Axis.Y) + 0.12f;
        // Slant is the rake in radians plus 0.12. Raked(10) gives atan2(0.174, 0.985) = 0.175, so
        // Slant is about 0.295; the default -14 degrees gives about -0.124.
        return h;
    }

    /// The support hand. On the long guns it holds the fore-end; on the Hornet the
    /// fore-grip; on the handguns it cups the firing hand's grip.
    public static HoldDef SupportOf(ItemId id)
    {
        // The firing grip is fetched first because the handgun case builds the support hand as an
        // offset from it.
        var p = GripOf(id);
        var s = new HoldDef { ThumbAcross = 1, ThumbFold = 1 };
        switch (id)
        {
            // Vector3.Forward points along +u in model space, so the support hand's held section
            // runs with the barrel. Wolfram and Longwatch differ only in C and Slide (0.04 against
            // 0.13).
            case ItemId.Wolfram: s.C = At(0.30f, 0.040f); s.Axis = Vector3.Forward;
                                 s.Palm = new(-0.15f, 1, 0); s.R = 0.023f;
                                 s.Slant = 0.8f; s.Slide = 0.04f; break;
            case ItemId.Longwatch: s.C = At(0.29f, 0.032f); s.Axis = Vector3.Forward;
                                 s.Palm = new(-0.15f, 1, 0); s.R = 0.023f;
                                 s.Slant = 0.8f; s.Slide = 0.13f; break;
            // The axis is straight up, and the centre at u 0.2325 is the middle of the Hornet's
            // fore-grip prism, which runs from 0.212 to 0.252.
            case ItemId.Hornet: s.C = At(0.2325f, -0.016f); s.Axis = Vector3.Up;
                                 s.Palm = new(1, 0, -0.35f); s.R = 0.017f; break;
            // Handguns: the support hand shares the firing grip's axis, sits 0.004 forward and
            // 0.010 below it, and has an R 0.017 larger. For the Wren that gives C = At(-0.010,
            // -0.057) and R = 0.036.
            default:       s.C = p.C + At(0.004f, -0.010f); s.Axis = p.Axis;
                           s.Palm = new(1, 0, -0.45f); s.R = p.R + 0.017f; break;
        }
        // Slant and Slide stay zero except on the two rifles.
        return s;
    }

    /// Eye distance behind the sight, per platform.
    public static float EyeRelief(ItemId id) => id switch
    {
        ItemId.Wren => 0.455f,
        ItemId.Deadwood => 0.455f,
        ItemId.Wolfram => 0.130f,
        ItemId.Hornet => 0.225f,
        _ => 0.200f,
    };

    /// Long guns are everything but the two handguns.
    public static bool Long(ItemId id) => id is not (ItemId.Wren or ItemId.Deadwood);

    /// Mesh for a platform, built once.
    public static ArrayMesh MeshOf(ItemId id)
    {
        // Only the first call for an id builds a mesh; later calls return the cached instance. A
        // change made to the returned mesh therefore reaches every copy of that weapon.
        if (_cache.TryGetValue(id, out var m)) return m;
        var b = new Builder();
        switch (id)
        {
            case ItemId.Wren: Wren(b); break;
            case ItemId.Deadwood: Deadwood(b); break;
            case ItemId.Wolfram: Wolfram(b); break;
            case ItemId.Hornet: Hornet(b); break;
            // Any id other than the four named ones is built as the Longwatch, matching the
            // default arms of the anchor lookups.
            default: Longwatch(b); break;
        }
        // Each call uses a fresh Builder, so surfaces from one weapon never leak into another.
        return _cache[id] = b.Build();
    }

    /// The render node stamped onto the one shared rig pivot at equip time.
    public static Node3D Build(GunDef g)
    {
        // Each call makes a new node pair, while the mesh inside is the cached, shared one.
        var root = new Node3D { Name = g.Name };
        var mi = new MeshInstance3D { Mesh = MeshOf(g.Id) };
        // Shadow casting is off for the weapon, as it is for the arms mesh.
        mi.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        root.AddChild(mi);
        return root;
    }

    /// <summary>
    /// Value type returned by GripOf and SupportOf. Being a struct, each call hands back its own
    /// copy, which callers can edit without affecting the lookups.
    /// </summary>
    public struct HoldDef
    {
        public Vector3 C;                  // centre of the held section
        public Vector3 Axis;               // unit, along the held section
        public Vector3 Palm;
        /// <summary>
        /// SupportOf makes the handgun support R the firing R plus 0.017.
        /// </summary>
        public float R;
        public float Slant;                // wrist cant about the grip axis
        public float ThumbAcross;
        public float ThumbFold;
        /// <summary>
        /// Set only by SupportOf, and only for the two rifles.
        /// </summary>
        public float Slide;
    }

    /// First-person arms: the firing hand round the grip with its forearm, and the
    /// support hand either on the fore-end of a long gun or cupped under the grip.
    public static MeshInstance3D Arms(ItemId id)
    {
        // Local helper taking (u, y, x), that is forward, up, then sideways, and mapping it to (x,
        // y, -u) like the rest of model space.
        static Vector3 V(float u, float y, float x) => new(x, y, -u);
        // A new Builder and mesh are made on every call; unlike MeshOf, nothing here is cached.
        var b = new Builder();
        var sleeve = new Color(0.09f, 0.09f, 0.10f);
        var glove  = new Color(0.20f, 0.23f, 0.19f);
        var cuff   = new Color(0.13f, 0.15f, 0.12f);
        // Long chooses which support-hand pose is built below.
        bool lw = Long(id);

        // Firing hand: palm, fingers and thumb round the grip, then the forearm.
        b.Ball(Mat.Matte, sleeve, V(-0.03f, -0.048f, 0.004f),
            new Vector3(0.052f, 0.1f, 0.062f), new Vector3(0.25f, 0, 0), 10);
        // Three finger segments stacked 0.021 apart at the base and 0.022 at the tip. Each tip
        // sits 0.004 further back than the one above, so the lower fingers curl in tighter.
        for (int i = 0; i < 3; i++)
        {
            b.Limb(Mat.Matte, sleeve,
                V(-0.012f, -0.05f - i * 0.021f, 0.022f),
                V(0.02f - i * 0.004f, -0.046f - i * 0.022f, -0.004f), 0.0105f, 0.0098f, 8);
        }
        b.Limb(Mat.Matte, sleeve, V(-0.01f, -0.024f, 0.022f), V(0.046f, -0.012f, 0.012f), 0.01f, 0.009f, 8);
        b.Limb(Mat.Matte, sleeve, V(-0.03f, -0.01f, -0.02f), V(0.022f, 0.008f, -0.023f), 0.0115f, 0.01f, 8);
        // Wrist and elbow set the forearm line; in engine axes the wrist is (0.014, -0.085, 0.06).
        Vector3 wrist = V(-0.06f, -0.085f, 0.014f);
        Vector3 elbow = V(-0.3f, -0.29f, 0.15f);
        // The cuff covers the first 16 percent of the forearm and the next limb starts at 12
        // percent. The two overlap by 4 percent, so no seam opens between them.
        b.Limb(Mat.Matte, cuff, wrist, wrist.Lerp(elbow, 0.16f), 0.031f, 0.034f, 12);
        b.Limb(Mat.Matte, glove, wrist.Lerp(elbow, 0.12f), elbow, 0.035f, 0.046f, 12);

        // Support returns (u, y) in model space; only the long-gun branch reads it.
        Vector2 sup = Support(id);
        if (lw)
        {
            // Support hand under the fore-end, fingers curled up round it.
            Vector3 hand = V(sup.X, sup.Y, 0);
            // Offsets from hand are added in engine axes, not through V. +z is toward the stock,
            // the fingers sit on +x and the thumb on -x. For the Wolfram, hand is (0, 0.016,
            // -0.35).
            b.Ball(Mat.Matte, sleeve, hand + new Vector3(0, -0.018f, 0),
                new Vector3(0.078f, 0.046f, 0.11f), null, 10);
            // Four fingers spread along the barrel, with bases from z -0.036 to 0.033 in steps of
            // 0.023. Each rises 0.046 from base to tip, so it curls up round the fore-end.
            for (int i = 0; i < 4; i++)
            {
                b.Limb(Mat.Matte, sleeve,
                    hand + new Vector3(0.03f, -0.012f, -0.036f + i * 0.023f),
                    hand + new Vector3(0.034f, 0.034f, -0.034f + i * 0.022f), 0.0105f, 0.0095f, 8);
            }
            b.Limb(Mat.Matte, sleeve, hand + new Vector3(-0.03f, -0.01f, 0.02f),
                hand + new Vector3(-0.034f, 0.03f, -0.016f), 0.0115f, 0.01f, 8);
            // The support forearm runs from just behind and below the hand to a point 0.3 out to
            // -x and 0.33 down. It uses the same 16 and 12 percent cuff overlap as the firing arm.
            Vector3 sw = hand + new Vector3(-0.022f, -0.04f, 0.06f);
            Vector3 se = hand + new Vector3(-0.3f, -0.33f, 0.23f);
            b.Limb(Mat.Matte, cuff, sw, sw.Lerp(se, 0.16f), 0.031f, 0.034f, 12);
            b.Limb(Mat.Matte, glove, sw.Lerp(se, 0.12f), se, 0.035f, 0.046f, 12);
        }
        else
        {
            // Support hand cupped round the firing hand on the grip.
            b.Ball(Mat.Matte, sleeve, V(-0.006f, -0.074f, -0.022f),
                new Vector3(0.056f, 0.086f, 0.074f), new Vector3(0.25f, 0, 0.2f), 10);
            // The cupping fingers start on the -x side and wrap across to +x, ahead of the firing
            // hand's fingertips.
            for (int i = 0; i < 3; i++)
            {
                b.Limb(Mat.Matte, sleeve,
                    V(0.02f, -0.052f - i * 0.021f, -0.024f),
                    V(0.03f - i * 0.004f, -0.05f - i * 0.021f, 0.016f), 0.0105f, 0.0098f, 8);
            }
            b.Limb(Mat.Matte, sleeve, V(-0.024f, -0.018f, -0.03f), V(0.034f, -0.002f, -0.027f), 0.011f, 0.0098f, 8);
            // This forearm leans back and out to -x, mirroring the firing elbow at +0.15 on x.
            Vector3 sw = V(-0.04f, -0.11f, -0.04f);
            Vector3 se = V(-0.25f, -0.3f, -0.26f);
            b.Limb(Mat.Matte, cuff, sw, sw.Lerp(se, 0.16f), 0.031f, 0.034f, 12);
            b.Limb(Mat.Matte, glove, sw.Lerp(se, 0.12f), se, 0.035f, 0.046f, 12);
        }
        // Every arms part uses Mat.Matte, so this mesh has a single surface.
        return new MeshInstance3D { Name = "Arms", Mesh = b.Build(), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
    }

}

/*
 * Builds prop meshes once per kind and hands out the cached result. Art-backed builders are
 * preferred when Art reports assets, with procedural shapes made from Godot primitive meshes as
 * the fallback. Every procedural piece goes through Append, which flattens a primitive into a new
 * surface with per-face normals, one vertex colour and box-projected UVs; the UV scale comes from
 * a per-material table. The shared materials are built in static initialisers and get noise
 * textures depending on the headless flag and an environment variable. Tree and bush builders also
 * emit hand-made card geometry into one final surface whose material is set last, and Collider
 * gives a fixed cylinder per kind whichever mesh path was taken.
 */
using System.Collections.Generic;
using Godot;

namespace ZaltaNia
{
    public static class PropMeshes
    {
        /// <summary>
        /// One mesh per kind, built on the first Get and returned to every later caller, so all
        /// props of a kind share the same mesh instance.
        /// </summary>
        static readonly Dictionary<PropKind, Mesh> _cache = new Dictionary<PropKind, Mesh>();
        /// <summary>
        /// UV units per world metre for each material, written by Textured and SetUv and read by
        /// Append; a material with no entry gets GroundUv on both axes. Static initialisers run in
        /// textual order, so this table must stay declared above the material properties whose
        /// Textured calls write into it.
        /// </summary>
        static
        readonly Dictionary<Material, Vector2> _uv = new Dictionary<Material, Vector2>();

        // Default UV scale for materials that have none of their own
        public const float GroundUv = 0.25f;

        // One shared texture per material family; albedo carries all the colour variation
        public static StandardMaterial3D TerrainMaterial { get; } = Textured(
            Lit(Colors.White, true), FastNoiseLite.NoiseTypeEnum.SimplexSmooth, 0.045f, 5,
            0.66f, 0.35f, 0.55f, new Vector3(0.25f, 0.25f, 0.25f), 11);
        /// <summary>
        /// Only the X and Y of the uv vector are stored. Append uses X for both axes on upward
        /// faces, and X across with Y up on side faces, so bark repeats 1.6 times per metre around
        /// a trunk but only 0.2 times per metre along it, stretching the grain vertically.
        /// </summary>
        public static StandardMaterial3D BarkMaterial { get; } = Textured(
            Lit(Colors.White, true), FastNoiseLite.NoiseTypeEnum.SimplexSmooth, 0.05f, 4,
            0.5f, 1.0f, 1.1f, new Vector3(1.6f, 0.2f, 1.6f), 23);
        public static StandardMaterial3D LeafMaterial { get; } = Textured(
            Lit(Colors.White, true), FastNoiseLite.NoiseTypeEnum.Cellular, 0.060f, 3,
            0.55f, 0.6f, 0.8f, new Vector3(0.55f, 0.55f, 0.55f), 37);
        public static StandardMaterial3D RockMaterial { get; } = Textured(
            Lit(Colors.White, true), FastNoiseLite.NoiseTypeEnum.Perlin, 0.035f, 5,
            0.6f, 1.2f, 0.9f, new Vector3(0.5f, 0.5f, 0.5f), 53);

        /// <summary>
        /// Built once at type initialisation as either a ShaderMaterial or the fallback
        /// StandardMaterial3D, so callers see it only as Material.
        /// </summary>
        public static Material WaterMaterial { get; } = MakeWater();

        /// <summary>
        /// Base for every procedural material: non-metallic, per-pixel lit, with specular turned
        /// off. With vertexColor set, the colour Append writes for each piece becomes the albedo,
        /// which is how one shared material shows many tints.
        /// </summary>
        public static StandardMaterial3D Lit(Color albedo, bool vertexColor = false,
            float roughness = 0.95f)
        {
            var m = new StandardMaterial3D
            {
                AlbedoColor = albedo,
                Roughness = roughness,
                Metallic = 0,
                VertexColorUseAsAlbedo = vertexColor,
                VertexColorIsSrgb = vertexColor,
                ShadingMode = StandardMaterial3D.ShadingModeEnum.PerPixel,
                SpecularMode = StandardMaterial3D.SpecularModeEnum.Disabled,
            };
            return m;
        }

        /// <summary>
        /// Adds a seamless noise texture to m unless running headless or ZALTANIA_TEX is "none";
        /// in those cases m comes back plain with no UV entry recorded, so Append falls back to
        /// GroundUv. An unset variable counts as "full", which adds both a brightness map and a
        /// normal map, while any other value adds only the brightness map.
        /// </summary>
        static StandardMaterial3D Textured(StandardMaterial3D m, FastNoiseLite.NoiseTypeEnum type,
            float freq, int octaves, float dark, float bump, float bumpScale, Vector3 uv, int seed)
        {
            if (Game.IsHeadless) return m;
            string mode = System.Environment.GetEnvironmentVariable("ZALTANIA_TEX") ?? "full";
            if (mode == "none") return m;
            var noise = new FastNoiseLite { NoiseType = type, Frequency = freq, Seed = seed,
                FractalType = FastNoiseLite.FractalTypeEnum.Fbm, FractalOctaves = octaves,
                FractalGain = 0.55f };
            var tex = noise.GetSeamlessImage(256, 256, false, false, 0.1f, true);
            tex.Convert(Image.Format.Rgb8);

            // Tint texture becomes the contact-darkening map (albedo carries the hue)
            var tint = (Image)tex.Duplicate(false);
            for (int y = 0; y < 256; y++)
                for (int x = 0; x < 256; x++)
                {
                    // Remaps the red channel from 0..1 to dark..1, so dark is the floor
                    // brightness. For TerrainMaterial, dark is 0.66: a black texel becomes 0.66, a
                    // white one 1.0 and a mid-grey 0.5 becomes 0.83.
                    float v = dark + (1f - dark) * tint.GetPixel(x, y).R;
                    tint.SetPixel(x, y, new Color(v, v, v, 1f));
                }
            tint.GenerateMipmaps();
            m.AlbedoTexture = ImageTexture.CreateFromImage(tint);

            if (mode == "full")
            {
                // Converts tex in place, which is why the brightness copy was duplicated from it
                // first; both maps come from the same noise, so bumps line up with dark patches.
                // Strength scales with bump, so RockMaterial (1.2) gets more relief than
                // TerrainMaterial (0.35).
                tex.BumpMapToNormalMap(6f * bump);
                tex.GenerateMipmaps();
                m.NormalEnabled = true;
                m.NormalTexture = ImageTexture.CreateFromImage(tex);
                m.NormalScale = bumpScale;
            }
            m.TextureFilter = BaseMaterial3D.TextureFilterEnum.LinearWithMipmaps;
            // Recorded only when a texture was attached, so untextured materials keep the GroundUv
            // default in Append.
            _uv[m] = new Vector2(uv.X, uv.Y);
            // The darkening map centres below full brightness; push it back up to full albedo brightness
            float boost = 2f / (1f + dark);
            // With dark 0.66, boost is 2 / 1.66 ≈ 1.205, so the mid value 0.83 comes back to about
            // 1.0; the albedo colour is set above 1 to do this.
            m.AlbedoColor = new Color(boost, boost, boost, 1f);
            return m;
        }

        /// <summary>
        /// Three copies of the wave normal texture scroll at different scales and directions over
        /// world XZ and are averaged into the normal map. Scene depth behind the fragment gives the
        /// thickness of water looked through, which drives shallow-to-deep colour, opacity and a
        /// foam band. For 2 m of water murk is 1 - e^-0.64 ≈ 0.47; at 0 m foam is 0.55 to 1 and
        /// alpha comes out about 0.42 to 0.55.
        /// </summary>
        const string WaterShader = @"
shader_type spatial;
render_mode cull_disabled, depth_draw_always, specular_schlick_ggx;
uniform sampler2D depth_tex : hint_depth_texture, filter_nearest;
uniform sampler2D wave_tex : hint_normal, filter_linear_mipmap_anisotropic, repeat_enable;
varying vec3 wpos;
void vertex() {
	wpos = (MODEL_MATRIX * vec4(VERTEX, 1.0)).xyz;
}
void fragment() {
	vec2 uv = wpos.xz;
	vec3 na = texture(wave_tex, uv * 0.035 + TIME * vec2(0.011, 0.007)).rgb;
	vec3 nb = texture(wave_tex, uv * 0.11 - TIME * vec2(0.013, 0.017)).rgb;
	vec3 nc = texture(wave_tex, uv * 0.31 + TIME * vec2(-0.02, 0.024)).rgb;
	NORMAL_MAP = normalize((na + nb + nc) / 3.0 * 2.0 - 1.0) * 0.5 + 0.5;
	NORMAL_MAP_DEPTH = 0.85;
	float depth = texture(depth_tex, SCREEN_UV).r;
	vec4 behind = INV_PROJECTION_MATRIX * vec4(SCREEN_UV * 2.0 - 1.0, depth, 1.0);
	behind.xyz /= behind.w;
	float through = max(0.0, VERTEX.z - behind.z);          // how much water the eye looks through here
	float murk = 1.0 - exp(-through * 0.32);
	vec3 shallow = vec3(0.09, 0.33, 0.34);
	vec3 deep = vec3(0.012, 0.07, 0.12);
	vec3 col = mix(shallow, deep, murk);
	float foam = smoothstep(0.45, 0.0, through) * (0.55 + 0.45 * texture(wave_tex, uv * 0.6 + TIME * 0.03).r);
	ALBEDO = mix(col, vec3(0.86, 0.9, 0.9), foam * 0.7);
	ALPHA = clamp(mix(0.25, 0.97, 1.0 - exp(-through * 0.9)) + foam * 0.3, 0.0, 1.0);
	ROUGHNESS = mix(0.05, 0.4, foam);
	METALLIC = 0.0;
	SPECULAR = 0.7;
}
";

        /// <summary>
        /// Uses the shader only with textures enabled, by the same headless and ZALTANIA_TEX
        /// checks as Textured, where only "none" disables it. Any exception while building the
        /// shader material is logged and the transparent StandardMaterial3D below is returned
        /// instead, so WaterMaterial always has a value.
        /// </summary>
        static Material MakeWater()
        {
            if (!Game.IsHeadless && System.Environment.GetEnvironmentVariable("ZALTANIA_TEX") != "none")
            {
                try
                {
                    var n = new FastNoiseLite { NoiseType = FastNoiseLite.NoiseTypeEnum.SimplexSmooth,
                        Frequency = 0.02f, FractalOctaves = 4, Seed = 5 };
                    // A 512 pixel seamless noise image turned into a normal map becomes wave_tex;
                    // depth_tex is bound by its hint_depth_texture hint and needs no parameter
                    // here.
                    var img = n.GetSeamlessImage(512, 512, false, false, 0.1f, true);
                    img.Convert(Image.Format.Rgb8);
                    img.BumpMapToNormalMap(5f);
                    img.GenerateMipmaps();
                    var mat = new ShaderMaterial { Shader = new Shader { Code = Art.Plain(WaterShader) } };
                    mat.SetShaderParameter("wave_tex", ImageTexture.CreateFromImage(img));
                    return mat;
                }
                catch (System.Exception e)
                {
                    Game.Log($"Water shader not used: {e.Message}");
                }
            }
            // Fallback: blue at 0.72 alpha, double-sided so the surface still shows from below.
            var water = Lit(new Color(0.16f, 0.38f, 0.52f, 0.72f), roughness: 0.15f);
            water.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
            water.Metallic = 0.30f;
            water.SpecularMode = BaseMaterial3D.SpecularModeEnum.SchlickGgx;
            water.CullMode = BaseMaterial3D.CullModeEnum.Disabled;
            return water;
        }

        public const int KindCount = 11;

        /// <summary>
        /// Builds on first request and caches the result. Every arm ends in a procedural builder
        /// that always returns a mesh, so the cache never holds null: BroadTree falls back to Tree
        /// when Broadleaf returns null, and the rock kinds fall back to Rock when Art.Baked returns
        /// null.
        /// </summary>
        public static Mesh Get(PropKind kind)
        {
            if (_cache.TryGetValue(kind, out var mesh)) return mesh;
            // The default arm covers Ore and any kind not listed, using the ore asset with a warm
            // tint and Rock(true) as fallback. DryRock falls back to the same grey Rock(false) as
            // Rock.
            mesh = kind switch
            {
                PropKind.Tree => Tree(),
                // Art assets first; procedural tree only if they are missing
                PropKind.BroadTree => (Art.Available ? Broadleaf() : null) ?? Tree(),
                PropKind.GiantTree => Art.Available ? Conifer(false, giant: true) : Tree(),
                PropKind.DryRock => Art.Baked("prop_dryrock", "namaqualand_boulder_04", "boulder",
                    footprint: Art.Grounded(2.6f, 0.34f)) ?? Rock(false),
                PropKind.SnowTree => Tree(snow: true),
                PropKind.Cactus => Cactus(),
                PropKind.Monolith => Monolith(),
                PropKind.DryBush => Bush(dry: true),
                PropKind.Bush => Bush(),
                PropKind.Rock => Art.Baked("prop_rock", "rock_moss_set_01", "rock03",
                    footprint: Art.Grounded(2.5f, 0.32f)) ?? Rock(false),
                _ => Art.Baked("prop_ore", "rock_moss_set_01", "rock04",
                    footprint: Art.Grounded(2.3f, 0.50f),
                    tint: new Color(1.5f, 0.92f, 0.55f, 1f)) ?? Rock(true),
            };
            _cache[kind] = mesh;
            return mesh;
        }

        // World radius x height used for collision
        public static (float radius, float height) Collider(PropKind kind)
        {
            // Depends only on kind, not on whether the asset or procedural mesh was built. Bush
            // and DryBush fall through to the default 0.5 by 1.0.
            return kind switch
            {
                PropKind.Tree => (0.80f, 9.0f),
                PropKind.SnowTree => (0.80f, 9.0f),
                PropKind.BroadTree => (0.75f, 11.0f),
                PropKind.GiantTree => (1.7f, 16.0f),
                PropKind.DryRock => (1.0f, 1.3f),
                PropKind.Cactus => (0.45f, 3.4f),
                PropKind.Monolith => (0.75f, 3.6f),
                PropKind.Rock => (1.0f, 1.3f),
                PropKind.Ore => (1.0f, 1.3f),
                _ => (0.5f, 1.0f),
            };
        }

        // Tall stem with two bent arms; every piece is capped by a sphere
        static Mesh Cactus()
        {
            // Every cactus part becomes its own LeafMaterial surface through Append, tinted by its
            // own vertex colour.
            var mesh = new ArrayMesh();

            // Adds one cylinder centred at `at`, then a sphere centred at the cylinder's far end
            // along the basis Y axis. The main stem, centred at 1.9 with height 4, spans -0.1 to
            // 3.9 and is capped at 3.9.
            void Limb(Vector3 at, float r, float h, Basis basis, Color c)
            {
                Append(mesh, new CylinderMesh { BottomRadius = r, TopRadius = r * 0.85f, Height = h,
                    RadialSegments = 8, Rings = 1 }, new Transform3D(basis, at), c, LeafMaterial);
                Append(mesh, new SphereMesh { Radius = r * 0.85f, Height = r * 1.7f,
                    RadialSegments = 8, Rings = 3 },
                    new Transform3D(basis, at + basis * new Vector3(0, h * 0.5f, 0)), c, LeafMaterial);
            }

            var green = new Color(0.3f, 0.5f, 0.26f);
            Limb(new Vector3(0, 1.9f, 0), 0.4f, 4f, Basis.Identity, green);
            // A quarter turn about the forward axis lays a limb along X, so the elbows run
            // sideways and the upright pieces stand on end. The right elbow, centred at x 0.65
            // with length 0.9, spans x 0.2 to 1.1, reaching the upright arm centred at x 1.05.
            var sideways = new Basis(Vector3.Forward, Mathf.Pi / 2f);
            Limb(new Vector3(0.65f, 1.7f, 0), 0.2f, 0.9f, sideways, green * 0.95f);
            Limb(new Vector3(1.05f, 2.35f, 0), 0.22f, 1.5f, Basis.Identity, green * 1.05f);
            Limb(new Vector3(-0.6f, 2.3f, 0), 0.19f, 0.8f, sideways, green * 0.95f);
            Limb(new Vector3(-0.95f, 2.85f, 0), 0.2f, 1.2f, Basis.Identity, green);
            return mesh;
        }

        // Leaning flattened standing stone with a pale inset plaque
        static Mesh Monolith()
        {
            // The shaft, centred at 1.8 with height 4.2, reaches 3.9, and the cap centred at 4.2
            // starts at 3.85, so the two overlap slightly before the lean. Both share the lean and
            // the 0.55 Z scale, which flattens their five-sided sections into slabs.
            var mesh = new ArrayMesh();
            var stone = new Color(0.3f, 0.31f, 0.34f);
            var lean = Basis.FromEuler(new Vector3(0.04f, 0.3f, -0.05f), EulerOrder.Yxz);
            Append(mesh, new CylinderMesh { BottomRadius = 0.95f, TopRadius = 0.6f, Height = 4.2f,
                RadialSegments = 5, Rings = 1 },
                new Transform3D(lean.Scaled(new Vector3(1f, 1f, 0.55f)), new Vector3(0, 1.8f, 0)), stone, RockMaterial);
            Append(mesh, new CylinderMesh { BottomRadius = 0.6f, TopRadius = 0.2f, Height = 0.7f,
                RadialSegments = 5, Rings = 1 },
                new Transform3D(lean.Scaled(new Vector3(1f, 1f, 0.55f)), new Vector3(0.02f, 4.2f, 0.09f)), stone * 0.9f, RockMaterial);
            // The plaque uses the lean without the squash, so it keeps its size, and sits 0.5
            // toward -Z at height 2.5 on the face of the flattened shaft.
            Append(mesh, new BoxMesh { Size = new Vector3(0.5f, 0.9f, 0.04f) },
                new Transform3D(lean, new Vector3(0.1f, 2.5f, -0.5f)), new Color(0.5f, 0.75f, 0.8f), RockMaterial);
            return mesh;
        }

        /// <summary>
        /// Needle materials, one per snow flag, built once by NeedleMaterial.
        /// </summary>
        static readonly Dictionary<bool, StandardMaterial3D> _needles = new Dictionary<bool, StandardMaterial3D>();

        // Painted needle twig as an alpha cutout; with snow, white is mixed into the needles
        static StandardMaterial3D NeedleMaterial(bool snow)
        {
            // Painted once per flag into a 512 by 256 RGBA image; the fixed seed makes the
            // painting the same on every run.
            if (_needles.TryGetValue(snow, out var mat)) return mat;
            var img = Image.CreateEmpty(512, 256, false, Image.Format.Rgba8);
            // A transparent background that still carries a dark green colour, so texels blended
            // across the cut edge by filtering and mipmaps take on green rather than black.
            img.Fill(new Color(0.1f, 0.22f, 0.1f, 0f));
            var rng = new Pcg(977);
            void Stroke(Vector2 a, Vector2 b, Color col, int thick)
            {
                // Walks the segment in roughly one-pixel steps (at least one) and stamps a
                // thick-by-thick square at each, skipping pixels outside the image.
                int steps = Mathf.Max(1, Mathf.CeilToInt(a.DistanceTo(b)));
                for (int s = 0; s <= steps; s++)
                {
                    var p = a.Lerp(b, s / (float)steps);
                    for (int ty = 0; ty < thick; ty++) for (int tx = 0; tx < thick; tx++)
                    {
                        int x = (int)p.X + tx, y = (int)p.Y + ty;
                        if (x >= 0 && x < 512 && y >= 0 && y < 256) img.SetPixel(x, y, col);
                    }
                }
            }
            // Each needle stroke gets a fresh random green; with snow, about 55% of strokes are
            // pulled 60 to 100% of the way toward white. Every call advances the shared generator,
            // so changing the number of strokes shifts all later colours and shapes.
            Color Green()
            {
                float g = rng.Range(0.16f, 0.36f);
                var c = new Color(g * rng.Range(0.30f, 0.50f), g, g * rng.Range(GroundUv, 0.45f));
                if (snow && rng.NextF() < 0.55f) c = c.Lerp(new Color(0.92f, 0.94f, 0.97f), rng.Range(0.6f, 1f));
                return c;
            }
            // Fractal spine onto the image plane: tip forward, spray out both sides
            void Twig(Vector2 from, Vector2 dir, float len, int depth)
            {
                // Draws needles first, then the twig's stem over them, then recurses. Depth 0 is
                // the main spine, depth 1 its side twigs; depth 2 twigs draw needles and stem but
                // spawn nothing further.
                var to = from + dir * len;
                var side = new Vector2(-dir.Y, dir.X);
                // Needle pairs start 3 pixels from the base and repeat every 1.6 pixels, one on
                // each side; they shorten from 13 to 6 pixels toward the tip and are 15% longer on
                // the spine.
                for (float s = 3; s < len; s += 1.6f)
                {
                    var spot = from + dir * s;
                    float width = Mathf.Lerp(13f, 6f, s / len) * (depth == 0 ? 1.15f : 1f);
                    foreach (float sgn in new[] { -1f, 1f })
                    {
                        var leaf = (dir * rng.Range(0.45f, 0.8f) + side * sgn).Normalized();
                        Stroke(spot, spot + leaf * width * rng.Range(0.7f, 1.1f), Green(), 2);
                    }
                }
                Stroke(from, to, new Color(0.24f, 0.17f, 0.10f), depth == 0 ? 3 : 2);
                if (depth >= 2) return;
                float spacing = depth == 0 ? 20f : 15f;
                int k = 0;
                // Side twigs alternate sides with k. On the spine (spacing 20, length 492) the
                // first sits at 12 pixels with a base length of about 0.335 × 512 ≈ 171 pixels
                // times 0.8 to 1.1. It is then clamped by the room left toward the image edge:
                // from y 128 toward +y that is 118, allowing 165 pixels. Twigs of 8 pixels or less
                // are dropped.
                for (float s = spacing * 0.6f; s < len - 8f; s += spacing, k++)
                {
                    float dirSgn = (k & 1) == 0 ? 1f : -1f;
                    var childDir = (dir * 0.72f + side * dirSgn * 0.7f).Normalized();
                    float child = (depth == 0 ? Mathf.Lerp(0.34f, 0.12f, s / len) * 512f : len * 0.3f) * rng.Range(0.8f, 1.1f);
                    float span = dirSgn > 0f ? 246f - (from + dir * s).Y : (from + dir * s).Y - 10f;
                    child = Mathf.Min(child, span * 1.4f);
                    if (child > 8f)
                        Twig(from + dir * s, childDir, child, depth + 1);
                }
            }
            // Root at the left edge of the strip mid height; needles splay to the right
            Twig(new Vector2(4f, 128f), new Vector2(1f, 0f), 492f, 0);
            img.GenerateMipmaps();
            // Cut out at alpha 0.28 with alpha-to-coverage smoothing, drawn double-sided, and
            // backlit so light from behind shows through the needles.
            mat = new StandardMaterial3D
            {
                AlbedoTexture = ImageTexture.CreateFromImage(img),
                Transparency = BaseMaterial3D.TransparencyEnum.AlphaScissor,
                AlphaScissorThreshold = 0.28f,
                AlphaAntialiasingMode = BaseMaterial3D.AlphaAntiAliasing.AlphaToCoverage,
                CullMode = BaseMaterial3D.CullModeEnum.Disabled,
                Roughness = 0.75f,
                SpecularMode = BaseMaterial3D.SpecularModeEnum.SchlickGgx,
                MetallicSpecular = 0.2f,
                BacklightEnabled = true,
                Backlight = new Color(0.2f, 0.3f, 0.08f),
                TextureFilter = Art.Filter,
            };
            _needles[snow] = mat;
            return mat;
        }

        /// <summary>
        /// Only the plain-size conifer; GiantTree calls Conifer directly.
        /// </summary>
        static Mesh RealTree(bool snow)
        {
            return Conifer(snow, false);
        }

        // Conifer: tapered trunk sections with whorls of drooping needle strips
        static Mesh Conifer(bool snow, bool giant)
        {
            // Trunk sections are appended first, each as its own bark surface; all needle strips
            // collect in the v, nrm and uv lists and become one final surface, which is why its
            // material is set on GetSurfaceCount() - 1.
            var mesh = new ArrayMesh();
            // SetUv then records one UV unit per metre for this bark, which Append uses instead of
            // GroundUv when projecting the trunk's UVs; the giant's bark is also tinted reddish
            // through barkTint.
            var bark = Art.Pbr("Bark014", giant ? 3.2f : 1.5f, giant);
            SetUv(bark, Vector2.One);
            var barkTint = giant ? new Color(0.8f, 0.56f, 0.44f) : Colors.White;

            // bottom and top are radii and y0 is the base height; the cylinder is centred half its
            // height above y0.
            void Tapered(float bottom, float top, float y0, float hgt)
            {
                Append(mesh, new CylinderMesh { BottomRadius = bottom, TopRadius = top, Height = hgt,
                    RadialSegments = 12, Rings = 1 },
                    Transform3D.Identity.Translated(new Vector3(0, y0 + hgt * 0.5f, 0)), barkTint, bark);
            }

            if (giant)
            {
                // Each section starts where the previous ends: -0.6 to 2.2, 2.2 to 18, 18 to 32
                // and 32 to 44, matching the crown tuft at 44.
                Tapered(2.7f, 1.75f, -0.6f, 2.8f);
                Tapered(1.75f, 1.3f, 2.2f, 15.8f);
                Tapered(1.3f, 0.75f, 18f, 14f);
                Tapered(0.75f, 0.1f, 32f, 12f);
            }
            else
            {
                // Sections run -0.4 to 1.2, 1.2 to 7.6 and 7.6 to 15.2, matching the crown tuft at
                // 15.2.
                Tapered(1.25f, 0.8f, -0.4f, 1.6f);
                Tapered(0.8f, 0.5f, 1.2f, 6.4f);
                Tapered(0.5f, 0.1f, 7.6f, 7.6f);
            }
            // Needle strips: three clip regions of the leaf atlas
            var photo = new[] { new Rect2(0.28515625f, 0.064453125f, 0.42578125f, 0.20605469f),
                new Rect2(0.07714844f, 0.3125f, 0.8203125f, 0.296875f),
                new Rect2(0.041015625f, 0.64160156f, 0.88964844f, 0.3330078f) };
            // Filled in step by every Strip call below, six entries per segment in each list, so
            // the three arrays always have equal length.
            var v = new List<Vector3>();
            var nrm = new List<Vector3>();
            var uv = new List<Vector2>();

            // A strip of three segments bending downward along its length
            void Strip(Vector3 root, Vector3 dir, float len, float droop, float roll, int pic)
            {
                // Width follows the clip's height-to-width ratio so the texture is not stretched:
                // halfW is half of len times height over width.
                var rect = photo[pic];
                float halfW = len * (rect.Size.Y / rect.Size.X) * 0.5f;
                // side is horizontal and perpendicular to dir; the strip leaves its root tilted
                // down by 35% of droop.
                var side = new Vector3(-dir.Z, 0, dir.X).Normalized();
                var at = root;
                var along = (dir * Mathf.Cos(droop * 0.35f) - Vector3.Up * Mathf.Sin(droop * 0.35f)).Normalized();
                Vector3 prevA = Vector3.Zero, prevB = Vector3.Zero, prevN = Vector3.Up;
                for (int step = 0; step <= 3; step++)
                {
                    float frac = step / 3f;
                    // face is the strip's plane normal, flipped to point upward. roll turns the
                    // cross-section from the horizontal side toward it, so roll 0 lies flat and a
                    // roll near 1 stands the strip partly on edge.
                    var face = side.Cross(along).Normalized();
                    if (face.Y < 0f) face = -face;
                    var fan = (side * Mathf.Cos(roll) + face * Mathf.Sin(roll)).Normalized();
                    var edgeA = at - fan * halfW;
                    var edgeB = at + fan * halfW;
                    // A shading normal rather than the geometric one: it leans mostly up and
                    // slightly outward, so both faces of the thin strip light like a canopy.
                    var n = (fan.Cross(along).Normalized() * 0.5f + Vector3.Up * 0.7f + dir * 0.25f).Normalized();
                    // Four cross-sections make three segments; each step after the first joins the
                    // previous pair of edges to the current pair with two triangles.
                    if (step > 0)
                    {
                        // U runs backward along the strip: the first segment samples from the
                        // right edge of the clip to two thirds across, and the tip reaches the
                        // left edge.
                        float u0 = rect.Position.X + rect.Size.X * (1f - (frac - 1f / 3f));
                        float u1 = rect.Position.X + rect.Size.X * (1f - frac);
                        float top = rect.Position.Y, bottom = rect.Position.Y + rect.Size.Y;
                        v.Add(prevA); v.Add(edgeA); v.Add(prevB);
                        v.Add(prevB); v.Add(edgeA); v.Add(edgeB);
                        uv.Add(new Vector2(u0, top)); uv.Add(new Vector2(u1, top)); uv.Add(new Vector2(u0, bottom));
                        uv.Add(new Vector2(u0, bottom)); uv.Add(new Vector2(u1, top)); uv.Add(new Vector2(u1, bottom));
                        nrm.Add(prevN); nrm.Add(n); nrm.Add(prevN);
                        nrm.Add(prevN); nrm.Add(n); nrm.Add(n);
                    }
                    prevA = edgeA; prevB = edgeB; prevN = n;
                    at += along * (len / 3f);
                    // The bend grows each step to 0.567, 0.783 and 1.0 times droop. With droop
                    // 0.62 the three segments angle down 0.22, 0.35 and 0.49 rad; a negative droop
                    // bends the strip upward instead.
                    float bend = droop * (0.35f + 0.65f * (step + 1f) / 3f);
                    along = (dir * Mathf.Cos(bend) - Vector3.Up * Mathf.Sin(bend)).Normalized();
                }
            }

            // The seed depends on the variant, so plain, snow and giant conifers are each laid out
            // the same every time while differing from one another.
            var rng = new Pcg((ulong)(giant ? 32 : snow ? 31 : 30));
            int whorls = giant ? 31 : 17;
            // Whorls of needle strips up the trunk, shorter and less drooping toward the top
            for (int whorl = 0; whorl < whorls; whorl++)
            {
                float t01 = whorl / (float)(whorls - 1);
                // Whorl heights step evenly up the trunk: plain trees from 3.6 to 15.12, just
                // under the tip at 15.2, giant trees from 16.5 to 43.5, each with small jitter.
                float y = (giant ? 16.5f + whorl * 0.9f : 3.6f + whorl * 0.72f) + rng.Range(-0.12f, 0.12f);
                // Radius shrinks from bottom to top along a power curve; the giant's lowest three
                // whorls are further cut to 55%, 70% and 85%.
                float radius = giant
                    ? Mathf.Lerp(6.6f, 1.1f, Mathf.Pow(t01, 0.7f)) * (whorl < 3 ? 0.55f + 0.15f * whorl : 1f)
                    : Mathf.Lerp(5.4f, 0.9f, Mathf.Pow(t01, 0.85f));
                int twigs = whorl < 6 ? 7 : whorl < 12 ? 6 : 5;
                float droop = Mathf.Lerp(0.62f, 0.20f, t01);
                for (int k = 0; k < twigs; k++)
                {
                    // Twigs are spread evenly around the trunk with jitter, and each whorl turns a
                    // further 0.83 rad so twigs do not line up vertically.
                    float ang = (k + rng.Range(-0.3f, 0.3f)) * Mathf.Tau / twigs + whorl * 0.83f;
                    var dir = new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang));
                    float len = radius * rng.Range(0.8f, 1.12f);
                    var root = new Vector3(0, y + rng.Range(-0.15f, 0.15f), 0) + dir * 0.12f;
                    // Short strips use the small clip, longer ones alternate the two large clips
                    int pic = len < 1.6f ? 0 : 1 + ((whorl + k) & 1);
                    // Each twig is two crossed strips: a nearly flat one and a slightly shorter,
                    // droopier one rolled 0.75 to 1.05 rad to alternating sides, so the twig has
                    // volume rather than being one flat card.
                    Strip(root, dir, len, droop, rng.Range(-0.25f, 0.25f), pic);
                    Strip(root + Vector3.Up * 0.05f, dir, len * 0.92f, droop * 1.1f,
                        (k % 2 == 0 ? 1f : -1f) * rng.Range(0.75f, 1.05f), pic);
                    // On even whorls, longer twigs add a short strip halfway to the next twig; its
                    // negative droop turns it upward.
                    if (whorl % 2 == 0 && len > 1.5f)
                    {
                        float between = ang + Mathf.Pi / twigs;
                        Strip(root + Vector3.Up * 0.3f, new Vector3(Mathf.Cos(between), 0, Mathf.Sin(between)),
                            len * 0.55f, -0.25f, rng.Range(-0.4f, 0.4f), 0);
                    }
                }
            }
            // A small upturned tuft at the crown tip
            for (int t = 0; t < 4; t++)
            {
                // Four short strips at right angles with droop -1.15 curl upward at the trunk's
                // top.
                float ang = t * Mathf.Pi / 2f + 0.4f;
                Strip(new Vector3(0f, giant ? 44f : 15.2f, 0), new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang)),
                    1.5f, -1.15f, 0f, 0);
            }
            var arrays = new Godot.Collections.Array();
            arrays.Resize((int)Mesh.ArrayType.Max);
            arrays[(int)Mesh.ArrayType.Vertex] = v.ToArray();
            arrays[(int)Mesh.ArrayType.Normal] = nrm.ToArray();
            arrays[(int)Mesh.ArrayType.TexUV] = uv.ToArray();
            mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
            // Art.Cutout can return null, in which case the painted NeedleMaterial for the same
            // snow flag is used.
            mesh.SurfaceSetMaterial(mesh.GetSurfaceCount() - 1,
                Art.Windy(Art.Cutout("LeafSet019", snow) ?? NeedleMaterial(snow), giant ? 0.3f : 0.22f, 0.035f, 1f, giant ? 6f : 5f));
            return mesh;
        }

        // Pale-limbed spreading crown with real LeafSet024 clip leaves
        static Mesh Broadleaf()
        {
            // Returns null without building anything when the leaf spray material is missing; Get
            // then uses Tree instead.
            var mat = Art.LeafSpray("LeafSet024");
            if (mat == null) return null;
            var mesh = new ArrayMesh();
            // The pale vertex colour tints this bark, and SetUv gives it one UV unit per metre.
            var bark = Art.Pbr("Bark014", 2.4f, true);
            SetUv(bark, Vector2.One);
            var pale = new Color(0.82f, 0.8f, 0.74f);
            var rng = new Pcg(71);

            // Limb builder: tapered cylinders from a point to a point
            void Limb(Vector3 a, Vector3 b, float r0, float r1, int sides = 8)
            {
                // Builds a basis whose Y axis runs from a to b, so the cylinder's height lies
                // along the segment, centred at the midpoint. The cross product switches to Right
                // when the segment is nearly vertical, where crossing with Up would give almost
                // nothing.
                var d = b - a;
                float len = d.Length();
                var up = d / len;
                var side = up.Cross(Mathf.Abs(up.Y) > 0.95f ? Vector3.Right : Vector3.Up).Normalized();
                var basis = new Basis(side, up, side.Cross(up));
                Append(mesh, new CylinderMesh { BottomRadius = r0, TopRadius = r1, Height = len,
                    RadialSegments = sides, Rings = 1 }, new Transform3D(basis, (a + b) * 0.5f), pale, bark);
            }

            // Trunk in three slightly leaning sections
            var foot = new Vector3(0, -0.5f, 0);
            var lower = new Vector3(0.25f, 5.5f, 0.1f);
            var upper = new Vector3(0.1f, 10.5f, -0.2f);
            var trunkTop = new Vector3(-0.15f, 14.2f, 0);
            // Each section begins where the last ended, so the trunk bends at lower and upper
            // without gaps.
            Limb(foot, lower, 0.95f, 0.66f, 12);
            Limb(lower, upper, 0.66f, 0.55f, 10);
            Limb(upper, trunkTop, 0.55f, 0.46f, 10);

            // Flattened buttress roots around the foot
            for (int k = 0; k < 5; k++)
            {
                float ang = k * Mathf.Tau / 5f + rng.Range(-0.3f, 0.3f);
                var outward = new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang));
                // Each root is a cylinder leaning out from the trunk foot, squashed to 24% along
                // its across axis into a flat fin; Orthonormalized runs before the scale so the
                // squash acts on clean axes.
                var centre = outward * 0.9f + Vector3.Up * 0.75f;
                var across = outward.Cross(Vector3.Up) * 0.22f;
                var basis = new Basis(across, (Vector3.Up * 2.6f - outward * 1.5f).Normalized(), outward)
                    .Orthonormalized().Scaled(new Vector3(0.24f, 1f, 1f));
                Append(mesh, new CylinderMesh { BottomRadius = 1.05f, TopRadius = 0.2f, Height = 3.2f,
                    RadialSegments = 6, Rings = 1 }, new Transform3D(basis, centre), pale * 0.92f, bark);
            }

            // Leaf geometry from every Card call collects here and becomes one surface after all
            // limb surfaces.
            var mesh_v = new List<Vector3>();
            var mesh_n = new List<Vector3>();
            var mesh_uv = new List<Vector2>();

            // A leaf card of two quads, the outer one bending downward
            void Card(Vector3 root, Vector3 dir, float len, float roll, Vector3 lightNormal)
            {
                // Falls back to Right as the side axis when dir is nearly vertical, since dir × Up
                // then has almost no length.
                var side = dir.Cross(Vector3.Up);
                side = side.LengthSquared() < 1e-3f ? Vector3.Right : side.Normalized();
                var normal = side.Cross(dir).Normalized();
                var fan = (side * Mathf.Cos(roll) + normal * Mathf.Sin(roll)).Normalized();
                var droop = (dir - Vector3.Up * 0.35f).Normalized();
                var mid = root + dir * (len * 0.5f);
                var end = mid + droop * (len * 0.5f);
                float halfW = len * 0.5f;
                // Two segments: root to mid along dir, then mid to end along dir dipped by 0.35
                // Up. V runs from 1 at the root through 0.5 at mid to 0 at the end, and U spans 0
                // to 1 across, so the whole texture covers one card.
                var pts = new[] { root, mid, end };
                for (int seg = 0; seg < 2; seg++)
                {
                    var a0 = pts[seg] - fan * halfW;
                    var a1 = pts[seg] + fan * halfW;
                    var c0 = pts[seg + 1] - fan * halfW;
                    var c1 = pts[seg + 1] + fan * halfW;
                    float vB = 1f - seg * 0.5f, vC = 0.5f - seg * 0.5f;
                    mesh_v.Add(a0); mesh_v.Add(c0); mesh_v.Add(a1);
                    mesh_v.Add(a1); mesh_v.Add(c0); mesh_v.Add(c1);
                    mesh_uv.Add(new Vector2(0, vB)); mesh_uv.Add(new Vector2(0, vC)); mesh_uv.Add(new Vector2(1, vB));
                    mesh_uv.Add(new Vector2(1, vB)); mesh_uv.Add(new Vector2(0, vC)); mesh_uv.Add(new Vector2(1, vC));
                    // All six vertices share the supplied lighting normal, not the card's
                    // geometric normal.
                    for (int i = 0; i < 6; i++) mesh_n.Add(lightNormal);
                }
            }

            // Main limbs fan out from the trunk top, each with a forked side branch
            var crown = trunkTop + Vector3.Up * 0.2f;
            // Each of the eight limbs reaches 8.2 × 0.62..0.86, about 5.1 to 7.1, out from the
            // crown point, bending at an elbow at 45% of that reach, and a shorter fork leaves the
            // elbow to one side.
            int limbs = 8;
            for (int r = 0; r < limbs; r++)
            {
                float ang = r * Mathf.Tau / limbs + rng.Range(-0.25f, 0.25f);
                var outward = new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang));
                float reach = 8.2f * rng.Range(0.62f, 0.86f);
                var elbow = crown + outward * (reach * 0.45f) + Vector3.Up * rng.Range(1.6f, 2.4f);
                var tip = crown + outward * reach + Vector3.Up * rng.Range(2.6f, 3.5f);
                // The inner limb starts 0.6 below the crown point so it sinks into the trunk top.
                Limb(crown - Vector3.Up * 0.6f, elbow, 0.3f, 0.2f, 6);
                Limb(elbow, tip, 0.2f, 0.07f, 5);
                var forkDir = new Vector3(-outward.Z, 0, outward.X) * rng.Range(-1f, 1f) + outward * 0.6f;
                var fork = elbow + forkDir.Normalized() * (reach * 0.4f) + Vector3.Up * 1.1f;
                Limb(elbow, fork, 0.14f, 0.05f, 5);
            }

            // Leaf cards on a sunflower spiral over a domed canopy; the rim gets hanging sprays
            int leaves = 150;
            for (int i = 0; i < leaves; i++)
            {
                // Radius grows with the square root of the index, which spreads the 150 cards
                // evenly by area over a disc of radius 8.2: card 0 sits at about 0.47 and card 149
                // near 8.19. Each card is also turned by the same fixed angle from the previous
                // one.
                float rad = Mathf.Sqrt((i + 0.5f) / leaves) * 8.2f;
                float ang = i * 2.39996f + rng.Range(-0.2f, 0.2f);
                var outward = new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang));
                float edge = rad / 8.2f;
                // A dome: cards at the centre (edge 0) sit 4.2 above the crown and at the rim 2.3;
                // with the crown point at 14.4 that runs from about 18.6 down to 16.7, plus
                // jitter.
                float height = crown.Y + 2.3f + 1.9f * (1f - edge * edge) + rng.Range(-0.5f, 0.45f);
                var at = new Vector3(crown.X, 0, crown.Z) + outward * rad * rng.Range(0.82f, 1f) + Vector3.Up * height;
                // Cards point outward and sideways, tilting up near the centre and down toward the
                // rim (from +0.35 to -0.3 Up).
                var dir = (outward * rng.Range(0.6f, 1f) + new Vector3(-outward.Z, 0, outward.X) * rng.Range(-0.7f, 0.7f)
                    + Vector3.Up * Mathf.Lerp(0.35f, -0.3f, edge)).Normalized();
                var light = (Vector3.Up * 0.75f + outward * (0.3f + 0.5f * edge)).Normalized();
                // The root is pulled back 0.9 along dir so the card extends across its chosen
                // point.
                Card(at - dir * 0.9f, dir, rng.Range(3.1f, 4.2f), rng.Range(-0.5f, 0.5f), light);
                // Every other card on the outer 28% of the radius gets an extra card hanging
                // steeply down and rolled by about 1.2 rad.
                if (edge > 0.72f && (i & 1) == 0)
                {
                    var hang = (outward * 0.45f - Vector3.Up * 0.9f).Normalized();
                    Card(at + outward * 0.6f, hang, rng.Range(1.8f, 2.9f), rng.Range(-0.4f, 0.4f) + 1.2f,
                        (outward * 0.8f + Vector3.Up * 0.45f).Normalized());
                }
            }
            var arrays = new Godot.Collections.Array();
            arrays.Resize((int)Mesh.ArrayType.Max);
            arrays[(int)Mesh.ArrayType.Vertex] = mesh_v.ToArray();
            arrays[(int)Mesh.ArrayType.Normal] = mesh_n.ToArray();
            arrays[(int)Mesh.ArrayType.TexUV] = mesh_uv.ToArray();
            mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
            mesh.SurfaceSetMaterial(mesh.GetSurfaceCount() - 1,
                Art.Windy(mat, 0.30f, 0.05f, 1.0f, 8.2f));
            return mesh;
        }


        /// <summary>
        /// Returns null when the LeafSet024 cutout is missing, and Bush then builds its sphere
        /// fallback; the dry variant asks for the same texture with a tan tint.
        /// </summary>
        static Mesh RealBush(bool dry)
        {
            var mat = dry ? Art.Cutout("LeafSet024", false, new Color(1.05f, 0.82f, 0.50f))
                          : Art.Cutout("LeafSet024", false);
            if (mat == null) return null;
            var v = new System.Collections.Generic.List<Vector3>();
            var n = new System.Collections.Generic.List<Vector3>(); var uv = new System.Collections.Generic.List<Vector2>();
            // Fixed seeds make both variants repeat exactly; the dry bush gets 46 leaves against
            // 110.
            var rng = new Pcg((ulong)(dry ? 61 : 60));
            int count = dry ? 46 : 110;
            for (int i = 0; i < count; i++)
            {
                // Each leaf centre lies on a shell: any yaw, lifted 0.1 to 1.45 rad above
                // horizontal, 30 to 100% of the way out, squashed to 0.75 across and 0.62 high,
                // and raised by 0.12.
                float yaw = rng.Range(0f, Mathf.Tau), lift = rng.Range(0.1f, 1.45f);
                float edge = rng.Range(0.30f, 1f);
                var outward = new Vector3(Mathf.Cos(yaw) * Mathf.Cos(lift), Mathf.Sin(lift), Mathf.Sin(yaw) * Mathf.Cos(lift));
                var c = new Vector3(outward.X * 0.75f, outward.Y * 0.62f, outward.Z * 0.75f) * edge + new Vector3(0, 0.12f, 0);
                var along = (outward + new Vector3(rng.Range(-0.5f, 0.5f), rng.Range(-0.2f, 0.5f), rng.Range(-0.5f, 0.5f))).Normalized();
                var across = along.Cross(new Vector3(rng.Range(-1f, 1f), 1f, rng.Range(-1f, 1f))).Normalized();
                float w = rng.Range(0.20f, 0.34f);
                // Picks one cell of a 3 by 3 atlas: column is cell mod 3 and row is cell div 3,
                // inset by 0.02 in U and 0.01 in V, the same margins us and vs leave on the far
                // side.
                int cell = rng.Range(0, 9);
                float u0 = (cell % 3) / 3f + 0.02f, v0 = (cell / 3) / 3f + 0.01f;
                // A third of the 3x3 atlas, less a margin
                float us = 0.29333335f, vs = 0.31333333f;
                // A quad w wide across and 1.15 w long along, starting at c and extending along
                // the leaf direction.
                var a = c - across * w * 0.5f; var b2 = c + across * w * 0.5f;
                var d2 = a + along * w * 1.15f; var e2 = b2 + along * w * 1.15f;
                // Leaf face aims outward-up so it carries sky light, not the ground band
                var leafN = along.Cross(across); leafN = (leafN.Normalized() * 0.35f + outward * 0.5f + Vector3.Up * 0.5f).Normalized();
                v.Add(a); v.Add(d2); v.Add(b2);
                v.Add(b2); v.Add(d2); v.Add(e2);
                uv.Add(new Vector2(u0, v0 + vs)); uv.Add(new Vector2(u0, v0)); uv.Add(new Vector2(u0 + us, v0 + vs));
                uv.Add(new Vector2(u0 + us, v0 + vs)); uv.Add(new Vector2(u0, v0)); uv.Add(new Vector2(u0 + us, v0));
                for (int k = 0; k < 6; k++) n.Add(leafN);
            }
            // Stems are appended before the leaf surface is added, so the leaves are the last
            // surface and receive the windy material below.
            var mesh = new ArrayMesh();
            // Bare stems go in their own bark surface
            var bark = new Color(0.3f, 0.22f, 0.14f);
            // Five stems turned 1.3 rad apart, each tilted 0.55 rad and set 0.2 out from the
            // centre.
            for (int s = 0; s < 5; s++)
            {
                float yaw = s * 1.3f;
                Append(mesh, new CylinderMesh { BottomRadius = 0.025f, TopRadius = 0.01f, Height = 0.8f,
                    RadialSegments = 5, Rings = 1 },
                    new Transform3D(Basis.FromEuler(new Vector3(0.55f, yaw, 0), EulerOrder.Yxz),
                        new Vector3(Mathf.Sin(yaw) * 0.2f, 0.3f, Mathf.Cos(yaw) * 0.2f)),
                    bark, BarkMaterial);
            }
            var arrays = new Godot.Collections.Array();
            arrays.Resize((int)Mesh.ArrayType.Max);
            arrays[(int)Mesh.ArrayType.Vertex] = v.ToArray();
            arrays[(int)Mesh.ArrayType.Normal] = n.ToArray();
            arrays[(int)Mesh.ArrayType.TexUV] = uv.ToArray();
            mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
            mesh.SurfaceSetMaterial(mesh.GetSurfaceCount() - 1, Art.Windy(mat, 0.05f, 0.012f, 1.2f, 0f));
            return mesh;
        }

        /// <summary>
        /// The procedural conifer is used only when Art.Available is false; otherwise RealTree
        /// builds the asset-based one. Every piece here becomes its own BarkMaterial or
        /// LeafMaterial surface.
        /// </summary>
        static Mesh Tree(bool snow = false)
        {
            if (Art.Available) return RealTree(snow);
            var mesh = new ArrayMesh();

            // Trunk: tapering pieces bottom-to-top
            void Trunk(float bottom, float top, float y0, float h, Color c)
            {
                Append(mesh, new CylinderMesh { BottomRadius = bottom, TopRadius = top, Height = h,
                    RadialSegments = 9, Rings = 1 },
                    Transform3D.Identity.Translated(new Vector3(0, y0 + h * 0.5f, 0)), c, BarkMaterial);
            }

            // A crown tier: a tilted, offset cone section
            void Tier(float y, float radius, float topRadius, float h, float yaw,
                float tiltX, float tiltZ, Vector3 off, Color c)
            {
                // Each tier is a cone section centred at y, turned by yaw and tilted slightly,
                // then shifted sideways by off, so the stack looks irregular.
                var basis = Basis.FromEuler(new Vector3(tiltX, yaw, tiltZ), EulerOrder.Yxz);
                Append(mesh, new CylinderMesh { BottomRadius = radius, TopRadius = topRadius, Height = h,
                    RadialSegments = 9, Rings = 1 },
                    new Transform3D(basis, new Vector3(off.X, y, off.Z)), c, LeafMaterial);
            }

            // With snow, each tier's green is blended toward white by its own factor, from 0.55 on
            // the bottom tier to 0.9 on the top.
            Color Leaf(float r, float g, float b, float white)
            {
                if (!snow) return new Color(r, g, b);
                return new Color(r, g, b).Lerp(new Color(0.9f, 0.92f, 0.95f), white);
            }

            var bark = new Color(0.36f, 0.24f, 0.14f);
            // Base flare then two tapering trunk sections
            Trunk(1.35f, 0.82f, -0.3f, 1.5f, bark * 0.9f);
            Trunk(0.82f, 0.55f, 1.2f, 6.3f, bark);
            Trunk(0.55f, 0.16f, 7.5f, 6.5f, bark * 1.05f);

            // Crown stack: five tiers, widest at the bottom
            Tier(5.7f, 5.2f, 1.3f, 2.5f, 0, 0.05f, -0.04f, new Vector3(0.25f, 0, -0.15f), Leaf(0.13f, 0.36f, 0.15f, 0.55f));
            Tier(7.9f, 4.3f, 1.0f, 2.5f, 0.6f, -0.05f, 0.05f, new Vector3(-0.2f, 0, 0.2f), Leaf(0.15f, 0.40f, 0.16f, 0.65f));
            Tier(10.0f, 3.4f, 0.7f, 2.5f, 1.3f, 0.04f, 0.05f, new Vector3(0.15f, 0, 0.10f), Leaf(0.17f, 0.44f, 0.17f, 0.72f));
            Tier(12.0f, 2.4f, 0.4f, 2.4f, 2.0f, -0.04f, -0.03f, new Vector3(-0.1f, 0, -0.1f), Leaf(0.20f, 0.48f, 0.19f, 0.80f));
            // The top tier narrows to radius 0, a point 1.3 above its centre at 15.3.
            Tier(14.0f, 1.4f, 0.0f, 2.6f, 2.7f, 0, 0, Vector3.Zero, Leaf(0.24f, 0.53f, 0.21f, 0.90f));
            return mesh;
        }

        static Mesh Bush(bool dry = false)
        {
            // The dry tone ignores r and b: green 0.45 scales the tan by 0.945, 0.50 by 1.05 and
            // 0.42 by 0.882, keeping the three lobes' brightness order.
            Color Tone(float r, float g, float b)
            {
                if (!dry) return new Color(r, g, b);
                // Dry scrub: a tan tone scaled by the green channel's brightness
                return new Color(0.62f, 0.52f, 0.33f) * (g * 2.1f);
            }
            // The asset bush is tried first; when RealBush returns null, three squashed spheres on
            // TerrainMaterial are built instead.
            if (Art.Available)
            {
                var real = RealBush(dry);
                if (real != null) return real;
            }
            var mesh = new ArrayMesh();
            // One sphere primitive serves all three lobes; Append reads its arrays again on each
            // call and bakes a different transform into each copy.
            var sphere = new SphereMesh { Radius = 0.7f, Height = 1.4f, RadialSegments = 7, Rings = 4 };
            Append(mesh, sphere, new Transform3D(Basis.Identity.Scaled(new Vector3(1.1f, 0.7f, 1.0f)), new Vector3(0, 0.45f, 0)),
                Tone(0.22f, 0.45f, 0.18f));
            Append(mesh, sphere, new Transform3D(Basis.Identity.Scaled(new Vector3(0.8f, 0.6f, 0.9f)), new Vector3(0.5f, 0.35f, 0.3f)),
                Tone(0.26f, 0.50f, 0.20f));
            Append(mesh, sphere, new Transform3D(Basis.Identity.Scaled(new Vector3(0.7f, 0.55f, 0.8f)), new Vector3(-0.45f, 0.3f, -0.2f)),
                Tone(0.20f, 0.42f, 0.17f));
            return mesh;
        }

        /// <summary>
        /// Two rotated, squashed spheres on RockMaterial; ore is darker and adds three tilted
        /// crystal cubes.
        /// </summary>
        static Mesh Rock(bool ore)
        {
            var mesh = new ArrayMesh();
            var sphere = new SphereMesh { Radius = 1f, Height = 2f, RadialSegments = 6, Rings = 3 };
            var rock = ore ? new Color(0.36f, 0.34f, 0.33f) : new Color(0.47f, 0.46f, 0.44f);
            Append(mesh, sphere, new Transform3D(Basis.FromEuler(new Vector3(0.2f, 0.5f, 0.1f),EulerOrder.Yxz)
                .Scaled(new Vector3(1.25f, 0.85f, 1.0f)), new Vector3(0, 0.5f, 0)), rock, RockMaterial);
            Append(mesh, sphere, new Transform3D(Basis.FromEuler(new Vector3(0.0f, 1.2f, 0.3f),EulerOrder.Yxz)
                .Scaled(new Vector3(0.7f, 0.6f, 0.75f)), new Vector3(0.7f, 0.35f, -0.4f)), rock * 0.92f, RockMaterial);
            if (ore)
            {
                var crystal = new Color(0.8f, 0.52f, 0.28f);
                var shard = new BoxMesh { Size = new Vector3(0.42f, 0.42f, 0.42f) };
                Append(mesh, shard, new Transform3D(Basis.FromEuler(new Vector3(0.6f, 0.4f, 0.3f),EulerOrder.Yxz), new Vector3(0.6f, 1.05f, 0.4f)), crystal, RockMaterial);
                Append(mesh, shard, new Transform3D(Basis.FromEuler(new Vector3(0.1f, 1.1f, 0.7f),EulerOrder.Yxz), new Vector3(-0.7f, 0.8f, 0.3f)), crystal, RockMaterial);
                Append(mesh, shard, new Transform3D(Basis.FromEuler(new Vector3(0.9f, 0.2f, 0.2f),EulerOrder.Yxz), new Vector3(0.1f, 1.2f, -0.6f)), crystal, RockMaterial);
            }
            return mesh;
        }

        /// <summary>
        /// Shortcut that puts the piece on TerrainMaterial.
        /// </summary>
        public static void Append(ArrayMesh target, PrimitiveMesh src, Transform3D xf, Color color)
        {
            Append(target, src, xf, color, TerrainMaterial);
        }

        /// <summary>
        /// Flattens an indexed primitive into an unindexed triangle list transformed into mesh
        /// space and adds it as a new surface with the given material. Each call adds one surface,
        /// so a mesh built from many pieces carries one surface per piece.
        /// </summary>
        public static void Append(ArrayMesh target, PrimitiveMesh src, Transform3D xf, Color color, Material material)
        {
            var arrays = src.GetMeshArrays();
            var rawVerts = (Vector3[])arrays[(int)Mesh.ArrayType.Vertex];
            var indices = (int[])arrays[(int)Mesh.ArrayType.Index];
            int count = indices.Length;
            var verts = new Vector3[count];
            var normals = new Vector3[count];
            var colors = new Color[count];
            var uvs = new Vector2[count];
            Vector2 scale = _uv.TryGetValue(material, out var specified) ? specified : new Vector2(GroundUv, GroundUv);
            for (int i = 0; i < count; i += 3)
            {
                // Positions are transformed before the cross product, so normals stay correct
                // under non-uniform scale such as the squashed spheres.
                var v0 = xf * rawVerts[indices[i]];
                var v1 = xf * rawVerts[indices[i + 1]];
                var v2 = xf * rawVerts[indices[i + 2]];
                // The face normal is (v2 - v0) × (v1 - v0), matching the primitives' winding;
                // triangles too small to give a direction get Up.
                var n = (v2 - v0).Cross(v1 - v0);
                n = n.LengthSquared() < 1e-9f ? Vector3.Up : n.Normalized();
                verts[i] = v0; verts[i + 1] = v1; verts[i + 2] = v2;
                normals[i] = normals[i + 1] = normals[i + 2] = n;
                colors[i] = colors[i + 1] = colors[i + 2] = color;
                var an = new Vector3(Mathf.Abs(n.X), Mathf.Abs(n.Y), Mathf.Abs(n.Z));
                for (int t = 0; t < 3; t++)
                {
                    var p = verts[i + t];
                    // Box projection by the normal's largest axis, with Y winning ties: up or down
                    // faces use XZ with scale.X on both, X-facing faces use ZY, and Z-facing faces
                    // use XY. With the 0.25 default, a point at (4, 2, 8) maps to (1, 2) on a top
                    // face and (2, 0.5) on an X-facing one.
                    uvs[i + t] = an.Y >= an.X && an.Y >= an.Z ? new Vector2(p.X * scale.X, p.Z * scale.X)
                        : an.X >= an.Z ? new Vector2(p.Z * scale.X, p.Y * scale.Y)
                        : new Vector2(p.X * scale.X, p.Y * scale.Y);
                }
            }
            var media = new Godot.Collections.Array();
            media.Resize((int)Mesh.ArrayType.Max);
            media[(int)Mesh.ArrayType.Vertex] = verts;
            media[(int)Mesh.ArrayType.Normal] = normals;
            media[(int)Mesh.ArrayType.Color] = colors;
            media[(int)Mesh.ArrayType.TexUV] = uvs;
            // Tangents follow the same axis choice as the projected UVs
            media[(int)Mesh.ArrayType.Tangent] = BoxTangents(normals);
            target.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, media);
            target.SurfaceSetMaterial(target.GetSurfaceCount() - 1, material);
        }

        /// <summary>
        /// Returns four floats per normal (x, y, z, sign). Faces that Append's test treats as
        /// X-facing get tangent (0, 0, 1), where U follows Z; all others get (1, 0, 0), where U
        /// follows X. The Y component stays 0 and the sign is always 1.
        /// </summary>
        public static float[] BoxTangents(Vector3[] normals)
        {
            var tan = new float[normals.Length * 4];
            for (int i = 0; i < normals.Length; i++)
            {
                var a = normals[i];
                float ax = Mathf.Abs(a.X), ay = Mathf.Abs(a.Y), az = Mathf.Abs(a.Z);
                bool sideFace = !(ay >= ax && ay >= az) && ax >= az;
                tan[i * 4] = sideFace ? 0f : 1f;
                tan[i * 4 + 2] = sideFace ? 1f : 0f;
                tan[i * 4 + 3] = 1f;
            }
            return tan;
        }

        // UV units per world metre for a material's projected UVs
        public static void SetUv(Material m, Vector2 perMetre) => _uv[m] = perMetre;

        // A single box mesh with the terrain material
        public static ArrayMesh Box(Vector3 size, Color color, Vector3? offset = null)
        {
            // offset moves the box centre; null leaves it at the origin.
            var mesh = new ArrayMesh();
            Append(mesh, new BoxMesh { Size = size }, Transform3D.Identity.Translated(offset ?? Vector3.Zero), color);
            return mesh;
        }
    }
}

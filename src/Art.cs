/*
 * Loads textures and glTF models from the assets folder beside the executable and turns them into
 * Godot materials and meshes. Every result is cached in static dictionaries keyed by its inputs,
 * so each file is read and each material built only once. Img reads and optionally resizes
 * pictures, and Tex wraps them in mipmapped textures. Pbr, Cutout, LeafSpray and the Terrain
 * property build materials from those, and Windy puts a cutout's texture and settings under one
 * shared bending shader driven by a global wind value that SetWind updates. Model walks a glTF
 * scene into flat Part records that Find, Baked, Grounded and Spawn then place or bake, and
 * missing files give null or an empty list.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace ZaltaNia;

/// <summary>
/// The art kit: downloaded texture sets and 3D models in the assets folder beside the
/// executable. Without the kit everything falls back to the drawn look, so the game
/// always runs.
/// </summary>
public static class Art
{
	/// <summary>The folder next to the executable, so the exported game finds it anywhere.</summary>
	public static string Folder => System.IO.Path.Combine(
		System.IO.Path.GetDirectoryName(Godot.OS.GetExecutablePath()) ?? "", "assets");

	/// <summary>True when the game draws and the kit's texture folder is there.</summary>
	public static bool Available => !Game.IsHeadless && System.IO.Directory.Exists(System.IO.Path.Combine(Folder, "tex"));

	/// <summary>
	/// The filtering every texture uses. Anisotropic, so ground at a glancing angle stays
	/// sharp; ZALTANIA_NOANISO=1 falls back to plain mipmapped filtering for drivers that
	/// crash on anisotropic filtering.
	/// </summary>
	public static BaseMaterial3D.TextureFilterEnum Filter =>
		_noAniso ? BaseMaterial3D.TextureFilterEnum.LinearWithMipmaps : BaseMaterial3D.TextureFilterEnum.LinearWithMipmapsAnisotropic;

	/// <summary>
	/// Read once when the class is first used, so changing the variable later in the run has no
	/// effect; only the exact value "1" turns anisotropy off.
	/// </summary>
	private static readonly bool _noAniso = System.Environment.GetEnvironmentVariable("ZALTANIA_NOANISO") == "1";

	/// <summary>
	/// Caches for pictures, textures and Pbr materials; nothing in the class removes entries, so
	/// everything built here lives for the whole run.
	/// </summary>
	private static readonly Dictionary<string, Image> _images = new();
	private static readonly Dictionary<string, Texture2D> _textures = new();
	private static readonly Dictionary<string, StandardMaterial3D> _materials = new();

	public static Image Img(string relative, int size = 0)
	{
		// Size is part of the key, so the same file asked for at 0 and at 1024 makes two entries,
		// one raw and one resized.
		string key = relative + "@" + size;
		if (_images.TryGetValue(key, out var cached)) return cached;
		string path = System.IO.Path.Combine(Folder, relative);
		Image img = null;
		// A missing file or a failed Load leaves img null, and that null is cached below, so later
		// calls return null without touching the disk again.
		if (System.IO.File.Exists(path))
		{
			img = new Image();
			// Resize only runs when size is positive and the width differs, and it always makes a
			// square: a 2048 by 1024 picture asked at 1024 keeps its shape because its width
			// already matches, while 512 by 512 becomes 1024 by 1024.
			if (img.Load(path) != Error.Ok)
				img = null;
			else if (size > 0 && img.GetWidth() != size)
				img.Resize(size, size, Image.Interpolation.Lanczos);
		}

		_images[key] = img;
		return img;
	}

	public static Texture2D Tex(string relative)
	{
		if (_textures.TryGetValue(relative, out var cached)) return cached;
		Texture2D t = null;
		if (Img(relative) is { } img)
		{
			// GenerateMipmaps changes the image in place, so the cached Image from Img is copied
			// first and stays without mipmaps for Cutout and LeafSpray, which read its raw bytes.
			var mipped = (Image)img.Duplicate();
			mipped.GenerateMipmaps();
			t = ImageTexture.CreateFromImage(mipped);
		}

		// A null result is cached too, so an optional map such as ao.jpg or metal.jpg that is
		// absent costs only a lookup on later calls.
		_textures[relative] = t;
		return t;
	}

	/// <summary>
	/// The full physically-based material for one of the downloaded sets. Scaled so one
	/// repeat covers <paramref name="metres"/> of world rather than the full texture.
	/// </summary>
	public static StandardMaterial3D Pbr(string set, float metres = 2f, bool tinted = false, float brightness = 1f)
	{
		// Every argument is in the key, so Pbr("X", 2) and Pbr("X", 4) are separate materials with
		// different tiling.
		string key = $"{set}:{metres}:{tinted}:{brightness}";
		if (_materials.TryGetValue(key, out var cached)) return cached;
		string dir = "tex/" + set + "/";
		// Uv1Scale is the reciprocal of metres: metres = 2 gives 0.5, so the picture repeats once
		// per two UV units. Normal mapping is switched on only when normal.jpg loaded, and the
		// repeated Tex call is served from the cache. With tinted, vertex colours multiply the
		// albedo and are read as sRGB.
		var m = new StandardMaterial3D
		{
			AlbedoTexture = Tex(dir + "color.jpg"),
			AlbedoColor = new Color(brightness, brightness, brightness),
			Roughness = 1f,
			RoughnessTexture = Tex(dir + "rough.jpg"),
			RoughnessTextureChannel = BaseMaterial3D.TextureChannel.Red,
			NormalEnabled = Tex(dir + "normal.jpg") != null,
			NormalTexture = Tex(dir + "normal.jpg"),
			NormalScale = 1.0f,
			Uv1Scale = new Vector3(1f / metres, 1f / metres, 1f / metres),
			VertexColorUseAsAlbedo = tinted,
			VertexColorIsSrgb = tinted,
			TextureFilter = Filter,
			SpecularMode = BaseMaterial3D.SpecularModeEnum.SchlickGgx,
			MetallicSpecular = 0.35f
		};
		// Ambient occlusion and metallic maps are optional: a set without ao.jpg or metal.jpg
		// leaves those channels at the material defaults.
		if (Tex(dir + "ao.jpg") is { } ao)
		{
			m.AOEnabled = true;
			m.AOTexture = ao;
			m.AOTextureChannel = BaseMaterial3D.TextureChannel.Red;
			m.AOLightAffect = 0.35f;
		}

		if (Tex(dir + "metal.jpg") is { } metal)
		{
			// Metallic is set to full so that the map's red channel alone decides how metallic
			// each texel is.
			m.Metallic = 1f;
			m.MetallicTexture = metal;
			m.MetallicTextureChannel = BaseMaterial3D.TextureChannel.Red;
		}

		_materials[key] = m;
		return m;
	}

	/// <summary>
	/// The chunk's surface. One ground layer is drawn wherever another is not, each layer
	/// weighted per vertex from its own set of pictures, so ground changes underfoot
	/// instead of the whole country wearing one floor. 0.5.1: a bare rock layer, bigger
	/// than a vertex, drawn near the cliffs from their own lie.
	/// </summary>
	public const string TerrainShaderCode = @"
shader_type spatial;
render_mode cull_back, diffuse_burley, specular_schlick_ggx;
uniform sampler2DArray albedo_tex : source_color, filter_linear_mipmap_anisotropic, repeat_enable;
uniform sampler2DArray normal_tex : filter_linear_mipmap_anisotropic, repeat_enable;
uniform sampler2DArray rough_tex : filter_linear_mipmap, repeat_enable;
uniform sampler2D macro_tex : filter_linear_mipmap, repeat_enable;
uniform float tile = 0.22;
uniform float bump = 1.0;
varying vec3 wpos;
varying vec3 wnrm;
varying vec4 w4;
varying float wdirt;
varying float wroad;

void vertex() {
	wpos = (MODEL_MATRIX * vec4(VERTEX, 1.0)).xyz;
	wnrm = (MODEL_MATRIX * vec4(NORMAL, 0.0)).xyz;
	w4 = COLOR;
	wdirt = UV2.x;
	wroad = UV2.y;
	TANGENT = normalize(cross(NORMAL, vec3(0.0, 0.0, 1.0)));
	BINORMAL = normalize(cross(NORMAL, TANGENT));
}

void layer(float w, float idx, vec2 uv, vec2 uvfar, float farmix, inout vec3 alb, inout vec3 nrm, inout float rgh) {
	if (w > 0.004) {
		vec3 a = texture(albedo_tex, vec3(uv, idx)).rgb;
		if (farmix > 0.01) {
			a = mix(a, texture(albedo_tex, vec3(uvfar, idx)).rgb, farmix);
		}
		alb += a * w;
		nrm += texture(normal_tex, vec3(uv, idx)).rgb * w;
		rgh += texture(rough_tex, vec3(uv, idx)).r * w;
	}
}

// 0.5.1: rock on a cliff is drawn from the side, so the picture is not smeared down the face
void rock(float w, vec2 uv, vec2 uvfar, float farmix, vec3 p, vec3 an, inout vec3 alb, inout vec3 nrm, inout float rgh) {
	if (w > 0.004) {
		vec3 a = texture(albedo_tex, vec3(uv, 3.0)).rgb;
		if (farmix > 0.01) {
			a = mix(a, texture(albedo_tex, vec3(uvfar, 3.0)).rgb, farmix);
		}
		vec3 n = texture(normal_tex, vec3(uv, 3.0)).rgb;
		float steep = smoothstep(0.5, 0.74, max(an.x, an.z));
		if (steep > 0.01) {
			float kx = an.x / (an.x + an.z + 0.0001);
			vec2 ux = p.zy * tile * 0.45, uz = p.xy * tile * 0.45;
			vec3 sa = mix(texture(albedo_tex, vec3(uz, 3.0)).rgb, texture(albedo_tex, vec3(ux, 3.0)).rgb, kx);
			if (farmix > 0.01) {
				sa = mix(sa, mix(texture(albedo_tex, vec3(uz * 0.13, 3.0)).rgb, texture(albedo_tex, vec3(ux * 0.13, 3.0)).rgb, kx), farmix);
			}
			// rock strata: darker and lighter beds across a face
			sa *= 0.82 + 0.3 * texture(macro_tex, vec2(p.y * 0.045, (p.x + p.z) * 0.004)).r;
			a = mix(a, sa, steep);
			n = mix(n, texture(normal_tex, vec3(kx > 0.5 ? ux : uz, 3.0)).rgb, steep);
		}
		alb += a * w;
		nrm += n * w;
		rgh += texture(rough_tex, vec3(uv, 3.0)).r * w;
	}
}

void fragment() {
	vec2 uv = wpos.xz * tile;
	vec2 uvfar = wpos.xz * tile * 0.13;
	float dist = length(wpos - CAMERA_POSITION_WORLD);
	float farmix = clamp((dist - 18.0) / 70.0, 0.0, 0.85);
	float wf = w4.r, ws = w4.g, wr = w4.b, wn = w4.a, wd = wdirt;
	float wg = max(0.0, 1.0 - wf - ws - wr - wn - wd);
	float sum = wg + wf + ws + wr + wn + wd;
	wg /= sum; wf /= sum; ws /= sum; wr /= sum; wn /= sum; wd /= sum;
	vec3 alb = vec3(0.0); vec3 nrm = vec3(0.0); float rgh = 0.0;
	layer(wg, 0.0, uv, uvfar, farmix, alb, nrm, rgh);
	layer(wf, 1.0, uv, uvfar, farmix, alb, nrm, rgh);
	layer(ws, 2.0, uv, uvfar, farmix, alb, nrm, rgh);
	rock(wr, uv * 0.6, uvfar, farmix, wpos, abs(normalize(wnrm)), alb, nrm, rgh);
	layer(wn, 4.0, uv, uvfar, farmix, alb, nrm, rgh);
	layer(wd, 5.0, uv, uvfar, farmix, alb, nrm, rgh);
	// a slow change of tone across the country, so a field is never one flat green
	float macro = texture(macro_tex, wpos.xz * 0.0031).r;
	float macro2 = texture(macro_tex, wpos.xz * 0.021 + vec2(0.37, 0.11)).r;
	alb *= mix(0.78, 1.16, macro) * mix(0.9, 1.08, macro2);
	// 0.6.3: country roads are red earth: the dirt's own grain, dyed
	float lum = dot(alb, vec3(0.299, 0.587, 0.114));
	alb = mix(alb, vec3(1.95, 0.70, 0.40) * lum, clamp(wroad, 0.0, 1.0) * 0.92);
	ALBEDO = alb;
	ROUGHNESS = clamp(rgh, 0.35, 1.0);
	SPECULAR = 0.3;
	NORMAL_MAP = nrm;
	NORMAL_MAP_DEPTH = bump * (1.0 - farmix * 0.6);
}
";

	private static ShaderMaterial _terrain;

	/// <summary>The ground shader over the downloaded sets, or null to keep the drawn one.</summary>
	public static ShaderMaterial Terrain
	{
		get
		{
			// The texture arrays must hold the sets in GroundSets order, because the shader
			// addresses layers by fixed index. Index 0 takes the remainder weight, indices 1 to 4
			// take the vertex colour's r, g, b and a, and index 5 takes UV2.x. Index 3 goes
			// through the side-projected cliff path.
			string[] sets = GroundSets;
			// Each layer is forced to 1024 square and Rgb8 because a Texture2DArray needs every
			// image to share size, format and mip count. A set whose file is missing gets a blank
			// 1024 placeholder, so the layers after it keep their indices.
			Texture2DArray Stack(string file, bool srgbTint)
			{
				var layers = new Godot.Collections.Array<Image>();
				foreach (var set in sets)
				{
					// Duplicated because Convert and GenerateMipmaps alter the image, and the
					// cached picture from Img must stay unchanged for other callers.
					var img = (Image)(Img("tex/" + set + "/" + file, 1024) ?? Image.CreateEmpty(1024, 1024, false, Image.Format.Rgb8)).Duplicate();
					img.Convert(Image.Format.Rgb8);
					img.GenerateMipmaps();
					layers.Add(img);
				}
				var arr = new Texture2DArray();
				arr.CreateFromImages(layers);
				return arr;
			}
			// Once built, the material is returned as is. Without the kit, or when headless, the
			// property returns null and callers keep their drawn ground. A build that throws
			// leaves the field null, so the next read tries again.
			if (_terrain != null || !Available) return _terrain;
			try
			{
				// a continent-scale variation map: the same ground for a whole region reads as
				// industrial matting, so the shader leans its tone by place across a few settlements
				var macroNoise = new FastNoiseLite
				{
					NoiseType = FastNoiseLite.NoiseTypeEnum.SimplexSmooth, Frequency = 0.012f,
					FractalOctaves = 4, Seed = 77
				};
				// The seamless image tiles, which the shader needs because it samples macro_tex
				// with repeat at world-scale UVs far outside 0 to 1.
				var macro = macroNoise.GetSeamlessImage(512, 512, false, false, 0.1f, true);
				macro.GenerateMipmaps();
				// Each fragment mixes six layers by weight: vertex colour r, g, b, a and UV2.x
				// give five, grass takes whatever is left below 1, and all six are then divided by
				// their sum. With r = 0.6, g = 0.6 and the rest 0, grass gets 0, the sum is 1.2
				// and the two layers get 0.5 each; the sum never falls below 1. Beyond 18 units
				// from the camera, a sample at 0.13 times the tiling is blended in. Its share
				// reaches 0.5 at 53 units and stops at 0.85 from 77.5, which also flattens the
				// normal map by up to 51 percent.
				var terrain = new ShaderMaterial
				{
					Shader = new Shader { Code = Plain(TerrainShaderCode) }
				};
				// On layer 3, a face whose normal's x or z passes roughly 0.5 to 0.74 blends in
				// pictures projected along x and z, weighted by which axis the face looks down.
				// Steep faces are therefore textured from the side rather than stretched from
				// above, and a stretched noise band darkens or lightens them.
				terrain.SetShaderParameter("albedo_tex", Stack("color.jpg", true));
				// UV2.y drives the road dye: the mixed colour is reduced to its luminance and
				// multiplied by a red-brown tint, replacing up to 92 percent of the albedo where
				// the weight is 1.
				terrain.SetShaderParameter("normal_tex", Stack("normal.jpg", false));
				terrain.SetShaderParameter("rough_tex", Stack("rough.jpg", false));
				terrain.SetShaderParameter("macro_tex", ImageTexture.CreateFromImage(macro));
				_terrain = terrain;
			}
			catch (Exception e)
			{
				Game.Log("Art: terrain material failed: " + e.Message);
			}

			return _terrain;
		}
	}

	/// <summary>
	/// The cutout material for leaves, grass and reeds. The picture's own alpha becomes the
	/// scissor shape (what was missing made a hard-edged rectangle), leaves are two-sided,
	/// get their average colour where transparent so filtering has nothing black to mix in,
	/// and, since 0.5.5, carry a backlight: foliage lit from behind (a low sun through a
	/// canopy) seeing-throughs, which is what makes grass and trees read as living material.
	/// `snow` pulls the picture toward blue-white, so a patch can settle and thaw while
	/// the plants under it stay where they are.
	/// </summary>
	public static StandardMaterial3D Cutout(string set, bool snow = false, Color? tint = null)
	{
		// The tint enters the key as its HTML hex string, so equal colours share one material,
		// while snow and plain versions of a set are kept apart.
		string key = set + (snow ? ":snow" : "") + (tint is { } t ? ":" + t.ToHtml() : "");
		if (_cutouts.TryGetValue(key, out var cached)) return cached;
		var col = Img("tex/" + set + "/color.jpg");
		var alpha = Img("tex/" + set + "/opacity.jpg");
		// Nothing is cached when either picture is missing, so a later call checks again, though
		// the nulls cached by Img make that cheap.
		if (col == null || alpha == null)
			return null;

		var c = (Image)col.Duplicate();
		var a = (Image)alpha.Duplicate();
		// The conversions give exactly three bytes and one byte per texel, which the index
		// arithmetic below (i * 3 for colour, i for alpha) relies on.
		c.Convert(Image.Format.Rgb8);
		a.Convert(Image.Format.L8);
		byte[] rgb = c.GetData();
		byte[] alph = a.GetData();
		int n = alph.Length;
		// Transparent texels take the average colour of the solid ones, so filtering
		// never mixes a dark fringe into the edge of a blade.
		long sumR = 0, sumG = 0, sumB = 0, solid = 0;
		for (int i = 0; i < n; i++)
		{
			// Only clearly solid texels, with alpha above 160, feed the average, so half-faded
			// edge texels do not pull it toward whatever colour the picture stores behind them.
			if (alph[i] > 160)
			{
				sumR += rgb[i * 3];
				sumG += rgb[i * 3 + 1];
				sumB += rgb[i * 3 + 2];
				solid++;
			}
		}

		// Guards the division when no texel passes; the average then comes out black.
		solid = Math.Max(solid, 1);
		byte avgR = (byte)(sumR / solid);
		byte avgG = (byte)(sumG / solid);
		byte avgB = (byte)(sumB / solid);
		var mixed = new byte[n * 4];
		var snowRng = new Pcg(99);
		for (int i = 0; i < n; i++)
		{
			// texels above 90 keep their own colour, the rest take the average
			bool opaque = alph[i] > 90;
			float r = opaque ? rgb[i * 3] : avgR;
			float g = opaque ? rgb[i * 3 + 1] : avgG;
			float b = opaque ? rgb[i * 3 + 2] : avgB;
			if (snow)
			{
				// the mark is dappled, not solid: each texel takes a different share of it
				float h = 0.35f + 0.45f * snowRng.NextF();
				r += (238f - r) * h;
				g += (242f - g) * h;
				b += (248f - b) * h;
			}
			mixed[i * 4] = (byte)r;
			mixed[i * 4 + 1] = (byte)g;
			mixed[i * 4 + 2] = (byte)b;
			// Alpha comes straight from the opacity picture; texels at 90 or below carry the
			// average colour, which is what the scissor edge and filtering blend with.
			mixed[i * 4 + 3] = alph[i];
		}

		// Mipmaps are made after the fill, so downsampled edge texels blend with the average
		// colour rather than a dark one.
		var img = Image.CreateFromData(c.GetWidth(), c.GetHeight(), false, Image.Format.Rgba8, mixed);
		img.GenerateMipmaps();
		var m = new StandardMaterial3D
		{
			AlbedoTexture = ImageTexture.CreateFromImage(img),
			AlbedoColor = tint ?? Colors.White,
			// Threshold 0.33 (not the template's 0.5) keeps a feathered cluster alive
			// where its own cut pictures were authored around 0.3
			Transparency = BaseMaterial3D.TransparencyEnum.AlphaScissor,
			AlphaScissorThreshold = 0.33f,
			AlphaAntialiasingMode = BaseMaterial3D.AlphaAntiAliasing.AlphaToCoverage,
			CullMode = BaseMaterial3D.CullModeEnum.Disabled,
			// 0.6.1: matte under the sun, no plastic glare
			Roughness = 0.7f,
			SpecularMode = BaseMaterial3D.SpecularModeEnum.SchlickGgx,
			MetallicSpecular = 0.25f,
			BacklightEnabled = true,
			Backlight = new Color(0.16f, 0.22f, 0.06f),
			TextureFilter = Filter
		};
		_cutouts[key] = m;
		return m;
	}

	private static readonly Dictionary<string, StandardMaterial3D> _cutouts = new();

	/// <summary>
	/// Conifer foliage drawn from scratch into one 1024 cutout texture: a branching twig
	/// in bark brown, with needle tufts cut from the set's 3x3 atlas along every shoot.
	/// </summary>
	public static StandardMaterial3D LeafSpray(string set)
	{
		// A null placeholder is stored before any work, so a set whose pictures are missing stays
		// mapped to null and every later call returns null at once.
		if (_sprays.TryGetValue(set, out var cached)) return cached;
		_sprays[set] = null;
		var col = Img("tex/" + set + "/color.jpg");
		var alpha = Img("tex/" + set + "/opacity.jpg");
		if (col == null || alpha == null) return null;
		var srcImg = (Image)col.Duplicate();
		var alphaImg = (Image)alpha.Duplicate();
		srcImg.Convert(Image.Format.Rgb8);
		alphaImg.Convert(Image.Format.L8);
		// The atlas is read at its own size; only the output canvas is fixed at 1024.
		int sw = srcImg.GetWidth(), sh = srcImg.GetHeight();
		byte[] rgb = srcImg.GetData(), al = alphaImg.GetData();

		const int tw = 1024;
		// dst starts zeroed, so every texel not painted by Line or Leaf has alpha 0 and is cut
		// away; the fill below only sets the colour those hidden texels lend to filtering.
		var dst = new byte[tw * tw * 4];
		// Dark pine green where a leaf misses (was black, which bled in texel-wide slivers)
		for (int i = 0; i < tw * tw; i++)
		{
			dst[i * 4] = 62; dst[i * 4 + 1] = 96; dst[i * 4 + 2] = 40;
		}

		// One generator drives every random choice in the twig and leaf passes, so the order of
		// the calls below decides which number each choice gets.
		var rng = new Pcg(2024);
		// Twigs are drawn as thick lines in bark brown; each forks into side shoots, and
		// needle tufts sit along all of them.
		void Line(Vector2 a, Vector2 v, float width)
		{
			// Samples the segment at one and a half steps per pixel of length so consecutive
			// stamps overlap; a 100-pixel twig gets 151 steps. Each sample stamps a disc of radius
			// width in opaque bark brown and skips pixels off the canvas.
			int steps = (int)(a.DistanceTo(v) * 1.5f) + 1;
			for (int s = 0; s <= steps; s++)
			{
				var q = a.Lerp(v, s / (float)steps);
				int rad = Mathf.CeilToInt(width);
				for (int dy = -rad; dy <= rad; dy++)
				{
					for (int dx = -rad; dx <= rad; dx++)
					{
						int ax = (int)q.X + dx, ay = (int)q.Y + dy;
						if (ax < 0 || ay < 0 || ax >= tw || ay >= tw || dx * dx + dy * dy > width * width) continue;
						int i = (ay * tw + ax) * 4;
						dst[i] = 70; dst[i + 1] = 52; dst[i + 2] = 36; dst[i + 3] = 255;
					}
				}
			}
		}

		void Leaf(Vector2 at, float angle, float size, float shade)
		{
			// each needle tuft is its own cut picture (the atlas is laid out in a 3x3 grid
			// of them), so every tuft points a different way
			int cell = rng.Range(0, 9);
			// The atlas is split into three by three cells; cell 7, for example, is column 1 and
			// row 2, so its top-left corner sits at one third of the width and two thirds of the
			// height.
			float cw = sw / 3f, ch = sh / 3f;
			float cx = (cell % 3) * cw, cy = (cell / 3) * ch;
			float cs = Mathf.Cos(angle), cn = Mathf.Sin(angle);
			int rr = Mathf.CeilToInt(size * 0.75f);
			// The tuft's centre lies half its size along the bud's direction, with angle 0
			// pointing up the texture, so the tuft grows out from its bud instead of covering it.
			var centre = at + new Vector2(cn, -cs) * (size * 0.5f);
			for (int dy = -rr; dy <= rr; dy++)
			{
				for (int dx = -rr; dx <= rr; dx++)
				{
					int ax = (int)centre.X + dx, ay = (int)centre.Y + dy;
					if (ax < 0 || ay < 0 || ax >= tw || ay >= tw) continue;
					// rotate into the leaf's cell and map 0..1 back into the square
					float u = (dx * cs + dy * cn) / size + 0.5f;
					float v = (-dx * cn + dy * cs) / size + 0.5f;
					if (u is < 0 or >= 1 || v is < 0 or >= 1) continue;
					// Atlas texels with opacity below 110 are skipped and leave what is already
					// drawn. Kept ones are multiplied by shade and capped at 255, so a shade above
					// 1 brightens without wrapping.
					int sx = (int)(cx + u * cw), sy = (int)(cy + v * ch);
					int spix = sy * sw + sx;
					if (al[spix] < 110) continue;
					int i = (ay * tw + ax) * 4;
					dst[i] = (byte)Mathf.Min(255f, rgb[spix * 3] * shade);
					dst[i + 1] = (byte)Mathf.Min(255f, rgb[spix * 3 + 1] * shade);
					dst[i + 2] = (byte)Mathf.Min(255f, rgb[spix * 3 + 2] * shade);
					dst[i + 3] = 255;
				}
			}
		}

		// Buds with a direction, collected while the twigs are drawn and only turned into tufts
		// after the whole branching is done, so needles always lie over the bark.
		var buds = new List<(Vector2 p, float angle)>();
		void Twig(Vector2 from, float angle, float len, float width, int depth)
		{
			// The direction (sin, -cos) makes angle 0 point to the top of the image, and positive
			// angles turn right.
			var to = from + new Vector2(Mathf.Sin(angle), -Mathf.Cos(angle)) * len;
			Line(from, to, width);
			// needles tuft along the whole twig, alternating sides, and one at the tip
			int steps = Mathf.Max(2, (int)(len / 26f));
			for (int s = 1; s <= steps; s++)
			{
				var p = from.Lerp(to, s / (float)steps);
				buds.Add((p, angle + ((s & 1) == 0 ? 1f : -1f) * rng.Range(0.5f, 1.25f)));
			}

			buds.Add((to, angle + rng.Range(-0.3f, 0.3f)));
			// Recursion stops at depth 3: the trunk forks five times and every deeper twig three
			// times, giving 5 + 15 + 45 side twigs.
			if (depth >= 3) return;
			int forks = depth == 0 ? 5 : 3;
			for (int f = 0; f < forks; f++)
			{
				// The trunk's forks are spread evenly from 0.18 to 0.98 of its length and
				// alternate sides; deeper forks sit anywhere past 0.3 and turn either way. Each
				// child is 0.42 to 0.6 as long and 0.6 as thick, never thinner than 1.2, so widths
				// go 5, 3, 1.8, 1.2.
				float where = depth == 0 ? 0.18f + 0.8f * f / (forks - 1) : rng.Range(0.3f, 1f);
				float turn = depth == 0 ? ((f & 1) == 0 ? 1f : -1f) * rng.Range(0.55f, 1f) : rng.Range(-0.95f, 0.95f);
				Twig(from.Lerp(to, where), angle + turn, len * rng.Range(0.42f, 0.6f), Mathf.Max(1.2f, width * 0.6f), depth + 1);
			}
		}

		// A straight trunk up from the bottom edge of the texture
		Twig(new Vector2(tw * 0.5f, tw - 6f), 0f, tw * 0.56f, 5f, 0);
		// Leaves on randomly picked buds, the later ones lighter, then a second pass over
		// about half of the buds
		for (int i = 0; i < buds.Count; i++)
		{
			// t grows with the loop index, so tufts painted later are lighter (shade 0.5 to 1.08)
			// and lie over the earlier ones. The bud is picked at random, so some buds get several
			// tufts and some none.
			float t = i / (float)buds.Count;
			int j = (int)(rng.NextF() * buds.Count);
			var (p, a) = buds[j];
			Leaf(p, a + rng.Range(-0.35f, 0.35f), rng.Range(96f, 150f),
				Mathf.Lerp(0.5f, 1.08f, t) * rng.Range(0.88f, 1.06f));
		}

		// The second pass gives each bud a 55 percent chance of one more tuft at middle to bright
		// shade, reaching buds the random first pass missed.
		foreach (var (p, a) in buds)
			if (rng.NextF() < 0.55f)
				Leaf(p, a + rng.Range(-0.3f, 0.3f), rng.Range(100f, 150f), rng.Range(0.82f, 1.1f));

		var texImg = Image.CreateFromData(tw, tw, false, Image.Format.Rgba8, dst);
		texImg.GenerateMipmaps();
		// Painted texels have alpha 255 and all others 0, so the 0.3 scissor cuts all or nothing
		// except where mipmapping has averaged the edge.
		var m = new StandardMaterial3D
		{
			AlbedoTexture = ImageTexture.CreateFromImage(texImg),
			Transparency = BaseMaterial3D.TransparencyEnum.AlphaScissor,
			AlphaScissorThreshold = 0.3f,
			CullMode = BaseMaterial3D.CullModeEnum.Disabled,
			Roughness = 0.65f,
			MetallicSpecular = 0.25f,
			BacklightEnabled = true,
			Backlight = new Color(0.2f, 0.3f, 0.06f),
		};
		_sprays[set] = m;
		// When ZALTANIA_DUMP_SPRAY names a path, the generated picture is also saved there as a
		// PNG.
		string dump = System.Environment.GetEnvironmentVariable("ZALTANIA_DUMP_SPRAY");
		if (dump != null) texImg.SavePng(dump);
		return m;
	}

	private static readonly Dictionary<string, StandardMaterial3D> _sprays = new();

	// ---- Wind ----------------------------------------------------------------------

	/// <summary>How hard the wind is blowing right now, read by every shader that bends things.</summary>
	public static float WindNow { get; private set; } = 1f;

	/// <summary>
	/// Keyed by the source material's instance id and all four bend settings, so one cutout used
	/// with different sways gets separate materials that share one shader.
	/// </summary>
	private static readonly Dictionary<string, ShaderMaterial> _windy = new();
	private static Shader _windShader;

	/// <summary>
	/// The swaying material for growth. One shared shader bends every vertex by how high it
	/// sits above the object's origin, so a blade's fringe bows while its stem stands and a
	/// branch tip leans more than the trunk. Gusts roll across the land by position, so
	/// orchard rows do not move as one, and one global uniform drives them all.
	/// </summary>
	/// <remarks>
	/// `tall` is where the full lean takes hold: for ground cover (blades, flowers, knots)
	/// that is the blade's own height, so the fringe bows and the stem stands, but a bush
	/// or a tree has to be a metre up before the lean is full, or an ordinary plume took
	/// a branch tip from standing straight to flat on the ground.
	/// `reach` widens that: a hanging bough's lean is measured out from the trunk (which
	/// stands for the object's origin) instead of up from the ground, so the whole bough
	/// sways rather than only its growing tip.
	/// </remarks>
	public static Material Windy(StandardMaterial3D m, float sway = 0.1f, float flutter = 0.02f, float tall = 0.5f, float reach = 0f)
	{
		string key = m.GetInstanceId() + ":" + sway + ":" + flutter + ":" + tall + ":" + reach;
		if (_windy.TryGetValue(key, out var cached)) return cached;
		// EnsureWind must run first: it registers the lw_wind global the shader reads and creates
		// the shared shader this material points to.
		EnsureWind();
		var s = new ShaderMaterial { Shader = _windShader };
		// Texture, tint, scissor, roughness, specular and backlight are read from the
		// StandardMaterial3D here; its other settings, such as TextureFilter, do not carry over,
		// because the shader fixes its own sampler hints.
		s.SetShaderParameter("albedo_tex", m.AlbedoTexture);
		s.SetShaderParameter("tint", m.AlbedoColor);
		s.SetShaderParameter("scissor", m.AlphaScissorThreshold);
		s.SetShaderParameter("rough", m.Roughness);
		// 0.6.1: the roughness path keeps the material's own Schlick specular level
		s.SetShaderParameter("spec", m.MetallicSpecular);
		s.SetShaderParameter("backlight", m.Backlight);
		s.SetShaderParameter("sway", sway);
		s.SetShaderParameter("flutter", flutter);
		s.SetShaderParameter("tall", tall);
		s.SetShaderParameter("reach", reach);
		_windy[key] = s;
		return s;
	}

	public static void EnsureWind()
	{
		// The same guard keeps lw_wind from being added twice, and the global is registered before
		// the shader that declares it is created.
		if (_windShader != null) return;
		RenderingServer.GlobalShaderParameterAdd("lw_wind", RenderingServer.GlobalShaderParameterType.Float, 1f);

		// world_vertex_coords makes VERTEX world space, so rel is the offset from the object's
		// origin. The weight w is height over tall capped at 1.5, or horizontal distance over
		// reach capped at 1, then squared: with tall 0.5 a vertex 0.25 up gets 0.25. Gust runs
		// 0.25 to 1 and swing 0.3 to 1, both phased by the origin's position, so with sway 0.1, w
		// 1 and both at 1, the vertex moves 0.1 along (0.92, 0.38) and drops 0.03.
		_windShader = new Shader
		{
			Code = @"
shader_type spatial;
render_mode cull_disabled, world_vertex_coords, depth_draw_opaque, specular_schlick_ggx;
global uniform float lw_wind;
uniform sampler2D albedo_tex : source_color, filter_linear_mipmap, repeat_disable;
uniform vec4 tint : source_color = vec4(1.0);
uniform float scissor = 0.33;
uniform float rough = 0.7;
uniform float spec = 0.25;
uniform vec3 backlight : source_color = vec3(0.16, 0.22, 0.06);
uniform float sway = 0.1;        // metres the top leans in a gust
uniform float flutter = 0.02;    // metres of fast tremble
uniform float tall = 0.5;        // height at which the lean is full (grass, bushes)
uniform float reach = 0.0;       // more than 0: weight by distance out from the trunk instead (boughs of a tree)

void vertex() {
	vec3 origin = MODEL_MATRIX[3].xyz;
	vec3 rel = VERTEX - origin;
	float w = reach > 0.0 ? clamp(length(rel.xz) / reach, 0.0, 1.0) : clamp(rel.y / tall, 0.0, 1.5);
	w *= w;
	float t = TIME;
	// gusts roll across the land as slow waves; every plant answers when the wave reaches it
	float roll = sin(t * 0.55 + origin.x * 0.045 + origin.z * 0.03) * 0.5 + 0.5;
	float gust = 0.25 + 0.75 * roll * roll;
	float swing = sin(t * 1.7 + origin.x * 0.9 + origin.z * 1.3) * 0.35 + 0.65;
	vec2 dir = vec2(0.92, 0.38);
	float lean = sway * w * gust * swing * lw_wind;
	float shake = flutter * w * lw_wind * (0.4 + gust) * sin(t * 6.3 + VERTEX.x * 2.9 + VERTEX.y * 2.1 + VERTEX.z * 3.3);
	VERTEX.xz += dir * lean + vec2(shake, -shake * 0.6);
	VERTEX.y += reach > 0.0 ? (shake * 1.6 - lean * 0.35) : -lean * 0.3;
}

void fragment() {
	vec4 c = texture(albedo_tex, UV);
	ALBEDO = c.rgb * tint.rgb;
	ALPHA = c.a;
	ALPHA_SCISSOR_THRESHOLD = scissor;
	ROUGHNESS = rough;
	SPECULAR = spec;
	BACKLIGHT = backlight;
}
",
		};
	}

	/// <summary>Sets how hard the wind blows, for every shader that bends things.</summary>
	public static void SetWind(float power)
	{
		// Before EnsureWind has run there is no global to set, so only WindNow changes, and
		// lw_wind starts at 1 when it is first registered.
		WindNow = power;
		if (_windShader != null) RenderingServer.GlobalShaderParameterSet("lw_wind", power);
	}

	/// <summary>
	/// Parsed models by id, empty lists included, and baked meshes by the caller's key, nulls
	/// included; nothing here clears either.
	/// </summary>
	private static readonly Dictionary<string, List<Part>> _models = new();
	private static readonly Dictionary<string, Mesh> _baked = new();

	/// <summary>A mesh with its 3D model's material, and where it sits in the model.</summary>
	public sealed class Part
	{
		public string Name = "";
		public Mesh Mesh;
		/// <summary>
		/// The mesh as read from the file, without generated levels of detail; Baked reads its
		/// surface arrays.
		/// </summary>
		public ArrayMesh Raw;
		/// <summary>
		/// The node's transform composed with every parent up to the scene root.
		/// </summary>
		public Transform3D Xf = Transform3D.Identity;
		/// <summary>
		/// The mesh bounds after Xf, an axis-aligned box in model space that placements scale and
		/// centre from.
		/// </summary>
		public Aabb Box;
	}

	/// <summary>
	/// The meshes inside one of the laid-down 3D models, flattened to the model's own
	/// space, with their own materials. Empty when the model is not laid down, because
	/// then the game writes its own.
	/// </summary>
	public static List<Part> Model(string id)
	{
		if (_models.TryGetValue(id, out var cached)) return cached;
		var parts = new List<Part>();
		// The empty list is cached before loading, so a missing file, a failed parse or an
		// exception all leave the id mapped to an empty list, and loading is not tried again.
		_models[id] = parts;
		string path = System.IO.Path.Combine(Folder, "models", id, "model.gltf");
		if (Game.IsHeadless || !System.IO.File.Exists(path)) return parts;
		try
		{
			var doc = new GltfDocument();
			var state = new GltfState();
			if (doc.AppendFromFile(path, state) != Error.Ok || doc.GenerateScene(state) is not Node3D root)
			{
				Game.Log("Art: could not read " + path);
				return parts;
			}

			Walk(root, Transform3D.Identity, parts);
			// The generated scene is never added to the tree; once walked it is freed, while the
			// parts keep references to the meshes.
			root.QueueFree();
		}
		catch (Exception e)
		{
			Game.Log("Art: " + id + ": " + e.Message);
		}

		return parts;
	}

	private static void Walk(Node n, Transform3D parent, List<Part> parts)
	{
		// Nodes that are not Node3D pass their parent's transform through unchanged, so their
		// children still compose correctly.
		var xf = n is Node3D n3 ? parent * n3.Transform : parent;
		// Only MeshInstance3D nodes holding an ArrayMesh become parts; other mesh types are
		// skipped.
		if (n is MeshInstance3D mi && mi.Mesh is ArrayMesh raw)
		{
			var mesh = WithLods(raw);
			parts.Add(new Part { Name = n.Name, Mesh = mesh, Raw = raw, Xf = xf, Box = xf * mesh.GetAabb() });
		}

		foreach (var child in n.GetChildren())
			Walk(child, xf, parts);
	}

	/// <summary>The mesh with generated levels of detail, or the mesh itself if that fails.</summary>
	private static Mesh WithLods(ArrayMesh src)
	{
		try
		{
			var im = new ImporterMesh();
			for (int s = 0; s < src.GetSurfaceCount(); s++)
			{
				var mat = src.SurfaceGetMaterial(s);
				// Changes the model's own material in place, so every user of that material gets
				// the configured filter.
				if (mat is BaseMaterial3D bm) bm.TextureFilter = Filter;
				im.AddSurface(Mesh.PrimitiveType.Triangles, src.SurfaceGetArrays(s), material: mat, name: src.SurfaceGetName(s));
			}

			// Passes 60 and 25 as ImporterMesh's normal merge and split angles, with no bone
			// transforms.
			im.GenerateLods(60f, 25f, new Godot.Collections.Array());
			return im.GetMesh();
		}
		catch (Exception e)
		{
			Game.Log("Art: no levels of detail (" + e.Message + ")");
			return src;
		}
	}

	/// <summary>
	/// The first part of a model whose name contains <paramref name="partContains"/>
	/// (ignoring case), or is exactly the rest of it when it starts with '='.
	/// </summary>
	public static Part Find(string id, string partContains = "")
	{
		foreach (var p in Model(id))
		{
			// An empty query returns the first part in walk order. "=Trunk" matches only a part
			// named exactly Trunk, case included, while "trunk" matches "OakTrunk_1".
			if (partContains.Length == 0) return p;
			bool hit = partContains[0] == '='
				? p.Name == partContains.Substring(1)
				: p.Name.Contains(partContains, StringComparison.OrdinalIgnoreCase);
			if (hit) return p;
		}

		return null;
	}

	/// <summary>
	/// One part of a model with its placement baked into the vertices, optionally tinted,
	/// so many copies can share one mesh. Null when the part is not there.
	/// </summary>
	public static Mesh Baked(string key, string id, string partContains, Func<Aabb, Transform3D> footprint, Color? tint = null)
	{
		// Caching is by the caller's key alone, so a later call with the same key but a different
		// part, placement or tint gets the first result.
		if (_baked.TryGetValue(key, out var cached)) return cached;
		Mesh baked = null;
		var part = Find(id, partContains);
		if (part != null)
		{
			try
			{
				// The part's model transform is applied first, then the placement, which is
				// computed from the part's box in model space.
				var xf = footprint(part.Box) * part.Xf;
				// Normals and tangents turn with the orthonormalized basis so that scaling in the
				// placement does not stretch them; normals are also renormalized.
				var basis = xf.Basis.Orthonormalized();
				var im = new ImporterMesh();
				for (int s = 0; s < part.Raw.GetSurfaceCount(); s++)
				{
					var arrs = part.Raw.SurfaceGetArrays(s);
					var verts = (Vector3[])arrs[(int)Mesh.ArrayType.Vertex];
					for (int i = 0; i < verts.Length; i++)
						verts[i] = xf * verts[i];
					arrs[(int)Mesh.ArrayType.Vertex] = verts;
					if (arrs[(int)Mesh.ArrayType.Normal].VariantType != Variant.Type.Nil)
					{
						var normals = (Vector3[])arrs[(int)Mesh.ArrayType.Normal];
						for (int i = 0; i < normals.Length; i++)
							normals[i] = (basis * normals[i]).Normalized();
						arrs[(int)Mesh.ArrayType.Normal] = normals;
					}

					if (arrs[(int)Mesh.ArrayType.Tangent].VariantType != Variant.Type.Nil)
					{
						var tangents = (float[])arrs[(int)Mesh.ArrayType.Tangent];
						// Tangents come as four floats each; only xyz are turned, and the fourth,
						// the bitangent sign, is kept.
						for (int i = 0; i + 3 < tangents.Length; i += 4)
						{
							var tv = basis * new Vector3(tangents[i], tangents[i + 1], tangents[i + 2]);
							tangents[i] = tv.X;
							tangents[i + 1] = tv.Y;
							tangents[i + 2] = tv.Z;
						}
						arrs[(int)Mesh.ArrayType.Tangent] = tangents;
					}

					var mat = part.Raw.SurfaceGetMaterial(s);
					if (tint is { } t && mat is BaseMaterial3D bm)
					{
						// The tint goes on a duplicate so the material shared with the model's
						// parts keeps its colour.
						var dyed = (BaseMaterial3D)bm.Duplicate();
						dyed.AlbedoColor = t;
						mat = dyed;
					}

					im.AddSurface(Mesh.PrimitiveType.Triangles, arrs, material: mat, name: "s" + s);
				}

				im.GenerateLods(60f, 25f, new Godot.Collections.Array());
				baked = im.GetMesh();
			}
			catch (Exception e)
			{
				Game.Log("Art: bake " + key + ": " + e.Message);
			}
		}

		// A missing part or a failed bake stores null, and later calls with this key return that
		// null.
		_baked[key] = baked;
		return baked;
	}

	/// <summary>
	/// A placement for <see cref="Baked"/>: scaled so the largest side is
	/// <paramref name="size"/>, centred, standing on the ground (sunk by
	/// <paramref name="sink"/>) and turned by <paramref name="yaw"/>.
	/// </summary>
	public static Func<Aabb, Transform3D> Grounded(float size, float sink = 0f, float yaw = 0f)
	{
		return box =>
		{
			// k fits the largest of the box's three sides to size, and the 0.001 floor keeps the
			// divisor above zero; a box 2 by 4 by 1 with size 8 gives k = 2.
			float k = size / Mathf.Max(Mathf.Max(box.Size.X, box.Size.Z), Mathf.Max(box.Size.Y, 0.001f));
			var centre = box.GetCenter();
			// The box is scaled, then moved so its centre is over the origin in x and z and its
			// lowest point sits at y = -sink; the yaw then turns it about that centred vertical
			// axis.
			var fit = new Transform3D(Basis.Identity.Scaled(new Vector3(k, k, k)),
				new Vector3(-centre.X * k, -box.Position.Y * k - sink, -centre.Z * k));
			return new Transform3D(new Basis(Vector3.Up, yaw), Vector3.Zero) * fit;
		};
	}

	/// <summary>
	/// A node showing one part of a model, scaled so its largest side is
	/// <paramref name="size"/> when that is given. Null when the model is not laid down.
	/// </summary>
	public static Node3D Spawn(string id, int part = 0, float size = 0f)
	{
		var parts = Model(id);
		if (parts.Count == 0) return null;
		// An out-of-range part index is clamped to the first or last part rather than failing.
		var p = parts[Mathf.Clamp(part, 0, parts.Count - 1)];
		var root = new Node3D { Name = id };
		var mi = new MeshInstance3D { Mesh = p.Mesh, Transform = p.Xf };
		root.AddChild(mi);
		if (size > 0f)
		{
			float biggest = Mathf.Max(p.Box.Size.X, Mathf.Max(p.Box.Size.Y, p.Box.Size.Z));
			float k = size / Mathf.Max(biggest, 0.001f);
			// The scale is placed in front of Xf, so it scales about the model's origin and also
			// scales the part's offset within the model.
			mi.Transform = new Transform3D(Basis.Identity.Scaled(new Vector3(k, k, k)), Vector3.Zero) * p.Xf;
		}

		return root;
	}

	/// <summary>
	/// The downloaded sets the ground shader stacks, one layer each, in the order of the
	/// shader's layer indices.
	/// </summary>
	public static readonly string[] GroundSets = new[]
	{
		"Grass004", "Ground037", "Ground080", "Rock030", "Snow006", "Ground106"
	};

	/// <summary>The shader source, with anisotropic filtering turned off when ZALTANIA_NOANISO asks for it.</summary>
	public static string Plain(string shader)
	{
		// Only the anisotropic hint text is swapped; samplers already using filter_linear_mipmap
		// are left as they are.
		return _noAniso ? shader.Replace("filter_linear_mipmap_anisotropic", "filter_linear_mipmap") : shader;
	}
}

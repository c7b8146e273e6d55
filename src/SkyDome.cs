/*
 * Builds one shared sky material: a tileable Perlin fractal noise image is generated, given
 * mipmaps, wrapped in a texture and bound to a sky shader kept here as a string. The first call to
 * Material compiles and caches the material, and later calls hand back that same instance. Any
 * shader parameter a caller sets is therefore seen by every user of the sky, such as colours, sun
 * and moon directions, night, overcast, cover or the time values. The shader does all per-pixel
 * work from those parameters; the C# side only supplies the noise and the debug switch.
 */
using Godot;

namespace ZaltaNia;

/// <summary>
/// The look of a planet's sky: the colour from horizon to zenith, the sun's glow and disc,
/// the moon, the turning star field and the clouds, all drawn in one sky shader over a
/// tileable noise texture.
/// </summary>
public static class SkyDome
{
    /// <summary>
    /// For each view direction the shader blends horizon to top colour by 1-(1-up)^2.6 and adds sun
    /// glow. Only outside the cubemap pass does it add the sun disc, moon and stars. Clouds are
    /// projected onto a plane at t = 1/(d.y+0.11) and drawn only when detail is above 0.5. Cover
    /// sets the cloud threshold: cover 0.4 gives thr = mix(0.60, 0.30, 0.4) = 0.48, so noise above
    /// 0.48 starts to fill in. A star cell is lit when its hash is at most share, so share 0.034
    /// lights about 3.4% of cells, and inside the band the first two shells raise that by up to
    /// four times.
    /// </summary>
    const string Code = @"
shader_type sky;
uniform vec3 top_color;
uniform vec3 horizon_color;
uniform vec3 sun_dir = vec3(0.0, 1.0, 0.0);
uniform vec3 moon_dir = vec3(0.0, 1.0, 0.0);
uniform vec3 sun_color = vec3(1.0);
uniform float sun_amount = 1.0;      // 0 when the sun is down
uniform float dusk = 0.0;            // 1 at sunrise and sunset
uniform float night = 0.0;           // 1 in full night
uniform float overcast = 0.0;        // 1 = weather has closed in
uniform float cover = 0.4;           // how much of the sky the clouds take
uniform float energy = 1.0;
uniform float cloud_time = 0.0;
uniform float star_turn = 0.0;       // the night sky wheels round the pole
uniform vec3 cloud_lit = vec3(1.0);
uniform vec3 cloud_dark = vec3(0.5);
uniform float debug = 0.0;
uniform float detail = 1.0;          // 0 = no clouds or stars (Low)
uniform sampler2D noise_tex : repeat_enable, filter_linear_mipmap;

float hash(vec3 p) {
	p = fract(p * vec3(0.1031, 0.1030, 0.0973));
	p += dot(p, p.yxz + 33.33);
	return fract((p.x + p.y) * p.z);
}

float billow(vec2 p) {
	return texture(noise_tex, p).r * 0.56 + texture(noise_tex, p * 2.63 + vec2(0.31, 0.17)).r * 0.27 + texture(noise_tex, p * 6.9 + vec2(0.7, 0.4)).r * 0.17;
}

// one shell of stars: `cells` across the dome, `share` of the cells lit, `size` in cells
vec3 stars(vec3 d, float cells, float share, float size, float gain) {
	vec3 p = d * cells;
	vec3 cell = floor(p);
	float h = hash(cell);
	if (h > share) {
		return vec3(0.0);
	}
	float k = h / share;                                       // 0..1, this star's own number
	vec3 off = (vec3(hash(cell + 11.3), hash(cell + 27.1), hash(cell + 41.7)) - 0.5) * 0.5;
	float r = length(fract(p) - 0.5 - off) / size;
	float mag = pow(fract(k * 733.1), 4.0);                    // most stars faint, a few bright
	float twinkle = 0.82 + 0.18 * sin(cloud_time * (90.0 + fract(k * 57.0) * 160.0) + k * 100.0);
	float heat = fract(k * 91.7);
	vec3 tint = heat < 0.5 ? mix(vec3(1.0, 0.72, 0.5), vec3(1.0, 0.96, 0.9), heat * 2.0) : mix(vec3(1.0, 0.96, 0.9), vec3(0.66, 0.8, 1.0), heat * 2.0 - 1.0);
	float core = exp(-r * r * 3.0);
	float halo = mag * 0.12 / (1.0 + r * r * 6.0) * smoothstep(1.6, 0.6, r);
	return tint * (core + halo) * (0.16 + mag * 3.4) * twinkle * gain;
}

void sky() {
	vec3 d = normalize(EYEDIR);
	float up = clamp(d.y, 0.0, 1.0);
	vec3 col = mix(horizon_color, top_color, 1.0 - pow(1.0 - up, 2.6));
	if (d.y < 0.0) {
		col = mix(horizon_color, horizon_color * 0.5, clamp(-d.y * 3.0, 0.0, 1.0));
	}
	col *= mix(1.0, mix(0.95, 0.62, pow(up, 0.6)), night);           // a deep night overhead so the stars have something to shine against
	float sd = max(dot(d, sun_dir), 0.0);
	float clear = 1.0 - overcast;
	// the air glows round the sun, wider and warmer when it is low
	float low = 1.0 - clamp(d.y * 2.2, 0.0, 1.0);
	col += sun_color * sun_amount * clear * (pow(sd, 6.0) * 0.10 + pow(sd, 48.0) * 0.22 + pow(sd, 3.0) * dusk * low * 0.30);
	col += vec3(1.0, 0.36, 0.12) * sun_amount * clear * dusk * (pow(sd, 2.0) * low * 0.55 + pow(sd, 12.0) * 0.35);
	vec3 body = vec3(0.0);
	float md = max(dot(d, moon_dir), 0.0);
	if (!AT_CUBEMAP_PASS) {
		// sun disc
		body += sun_color * smoothstep(0.99972, 0.99988, sd) * 22.0 * sun_amount * clear;
		body += sun_color * pow(sd, 900.0) * 1.6 * sun_amount * clear;
		if (night > 0.01) {
			// moon: a pale disc with grey seas, shaded like a ball, and a soft halo
			vec3 mx = normalize(cross(moon_dir, vec3(0.0, 0.0, 1.0)));
			vec3 my = cross(mx, moon_dir);
			vec2 face = vec2(dot(d, mx), dot(d, my)) / 0.03;
			float disc = smoothstep(1.0, 0.94, length(face)) * step(0.5, md);
			float seas = texture(noise_tex, face * 0.085 + vec2(0.37, 0.61)).r * 0.7 + texture(noise_tex, face * 0.31 + vec2(0.11, 0.83)).r * 0.3;
			float limb = sqrt(clamp(1.0 - dot(face, face), 0.0, 1.0));
			body += vec3(0.93, 0.95, 1.0) * disc * (0.5 + 0.8 * smoothstep(0.38, 0.6, seas)) * (0.45 + 0.55 * limb) * 2.6 * night * clear;
			body += vec3(0.45, 0.55, 0.8) * (pow(md, 260.0) * 0.30 + pow(md, 24.0) * 0.06) * night * clear * (1.0 - disc);
			if (detail > 0.5 && d.y > -0.05) {
				// the star field turns slowly about a tilted pole
				vec3 axis = normalize(vec3(0.0, 0.62, -0.78));
				float ca = cos(star_turn), sa = sin(star_turn);
				vec3 s = d * ca + cross(axis, d) * sa + axis * dot(axis, d) * (1.0 - ca);
				// the Milky Way: a hazy band of far light crossed by dark dust, thick with faint stars
				vec3 pole = normalize(vec3(0.52, 0.30, 0.80));
				float lat = dot(s, pole);
				float clump = texture(noise_tex, s.xy * 0.55 + vec2(0.2, 0.7)).r * 0.6 + texture(noise_tex, s.zy * 1.7 + vec2(0.6, 0.1)).r * 0.4;
				float dust = texture(noise_tex, s.zx * 1.3 + vec2(0.4, 0.9)).r * 0.65 + texture(noise_tex, s.xy * 3.1).r * 0.35;
				float band = exp(-lat * lat * 22.0) * (0.35 + 0.65 * smoothstep(0.32, 0.68, clump));
				float core = exp(-lat * lat * 140.0) * smoothstep(0.3, 0.7, clump);
				float lane = 1.0 - smoothstep(0.46, 0.70, dust) * exp(-lat * lat * 110.0) * 0.6;
				vec3 milky = (vec3(0.40, 0.50, 0.80) * band * 0.085 + vec3(0.85, 0.72, 0.64) * core * 0.10) * lane;
				float rich = 1.0 + band * lane * 3.0;
				vec3 st = stars(s, 300.0, 0.034 * rich, 0.24, 2.6);       // the faint dust of stars
				st += stars(s, 150.0, 0.024 * rich, 0.19, 6.0);
				st += stars(s, 62.0, 0.018, 0.12, 14.0);                   // the bright ones
				float air = smoothstep(-0.02, 0.28, d.y);                  // stars drown in the haze near the horizon
				body += (st + milky) * night * night * clear * air * (1.0 - disc);
			}
		}
	}
	col += body;
	// clouds: billows on a dome, with a higher, slower sheet of wisps above them
	if (detail > 0.5 && d.y > -0.01) {
		float t = 1.0 / (d.y + 0.11);
		vec2 plane = d.xz * t;
		vec2 wind = vec2(0.0125, 0.0045) * cloud_time;
		float thr = mix(0.60, 0.30, clamp(cover, 0.0, 1.0));
		float soft = mix(0.075, 0.30, overcast);
		vec2 uv = plane * 0.034 + wind;
		float n = billow(uv) + (texture(noise_tex, uv * 17.0).r - 0.5) * 0.045;      // frayed edges
		float dens = smoothstep(thr, thr + soft, n);
		// lit from the sun's side: compare with the cloud a step toward the sun (the moon by night)
		vec3 lamp = sun_amount > 0.02 ? sun_dir : moon_dir;
		vec2 toward = normalize(lamp.xz + vec2(0.0001));
		float n2 = billow(uv + toward * 0.014);
		float light = clamp(0.70 + (n - n2) * 6.0 - (n - thr) * 1.6, 0.0, 1.0);
		vec3 cc = mix(cloud_dark, cloud_lit, light);
		// thin edges let the light through
		float ld = max(dot(d, lamp), 0.0);
		cc += (sun_amount > 0.02 ? sun_color * sun_amount : vec3(0.3, 0.36, 0.5) * night) * clear * pow(ld, 12.0) * (1.0 - dens) * 0.9;
		float high = billow(plane * 0.011 + wind * 0.35 + vec2(0.5, 0.2));
		float wisps = smoothstep(0.55, 0.88, high) * 0.5 * clear;
		float fade = smoothstep(0.0, 0.16, d.y);
		col = mix(col, mix(cloud_dark, cloud_lit, 0.9), wisps * fade * (1.0 - dens));
		col = mix(col, cc, dens * fade * mix(0.94, 1.0, overcast));
	}
	COLOR = col * energy;
	if (debug > 0.5) {
		COLOR = vec3(texture(noise_tex, d.xz * 2.0).r, cover, detail * 0.5);
	}
}
";

    /// <summary>
    /// Cached material shared by all callers; it stays null until the first Material call.
    /// </summary>
    static ShaderMaterial? _material;

    /// <summary>
    /// A tileable fractal noise field that the shader samples for clouds, stars and the moon.
    /// </summary>
    public static Image NoiseImage()
    {
        // Perlin noise with five fBm octaves; the fixed seed makes every run produce the same
        // clouds, stars and moon seas.
        var noise = new FastNoiseLite
        {
            NoiseType = FastNoiseLite.NoiseTypeEnum.Perlin,
            Frequency = 0.0085f,
            Seed = 2026,
            FractalType = FastNoiseLite.FractalTypeEnum.Fbm,
            FractalOctaves = 5,
            FractalGain = 0.52f,
            FractalLacunarity = 2.1f,
        };
        // The image is 512 by 512, not inverted, sampled in 2D with a 0.1 skirt and normalised.
        // Being seamless is what lets the shader's repeat-enabled sampler tile it across the dome
        // without visible joins.
        return noise.GetSeamlessImage(512, 512, false, false, 0.1f, true);
    }

    /// <summary>
    /// Returns the cached sky material, building it on first use or after the previous instance has
    /// been freed.
    /// </summary>
    public static ShaderMaterial Material()
    {
        // IsInstanceValid catches a material that was freed elsewhere while the static field still
        // holds it, so a fresh one is built instead of handing out a dead object.
        if (_material != null && GodotObject.IsInstanceValid(_material))
        {
            return _material;
        }
        var noise = NoiseImage();
        // Mipmaps are made on the image before the texture is created, because the shader samples
        // noise_tex with filter_linear_mipmap.
        noise.GenerateMipmaps();
        _material = new ShaderMaterial { Shader = new Shader { Code = Code } };
        _material.SetShaderParameter("noise_tex", ImageTexture.CreateFromImage(noise));
        // The debug switch is read only once, when the material is built, and only the exact value
        // 1 turns it on. The shader then shows noise in red, cover in green and half of detail in
        // blue instead of the sky.
        _material.SetShaderParameter("debug", System.Environment.GetEnvironmentVariable("ZALTANIA_SKYDEBUG") == "1" ? 1f : 0f);
        // Logs the noise size, format and whether mipmaps exist, which shows whether the mipmap
        // step took effect.
        Game.Log($"SkyDome: noise {noise.GetWidth()}x{noise.GetHeight()} {noise.GetFormat()} mipmaps {noise.HasMipmaps()}");
        return _material;
    }
}

/*
 * Builds a seeded permutation once, then evaluates smooth gradient noise on a 2D integer lattice.
 * Fbm and Ridged stack several samples at rising frequencies. The same seed and coordinates always
 * give the same value, and the pattern repeats every 256 units on each axis.
 */
using System;

namespace ZaltaNia;

/// <summary>Small deterministic 2D noise.</summary>
public sealed class Noise
{
	/// <summary>
	/// The table is doubled to 512 entries, so lookups such as _perm[_perm[X + 1] + Y + 1], which
	/// reach at most 511, never need wrapping.
	/// </summary>
	private readonly byte[] _perm = new byte[512];

	public Noise(long seed)
	{
		byte[] p = new byte[256];
		for (int i = 0; i < 256; i++) p[i] = (byte)i;

		ulong s = (ulong)seed * 0x9E3779B97F4A7C15UL + 0xD1B54A32D192ED03UL;
		// a Fisher Yates shuffle off a tiny xorshift so seed is the only input
		for (int i = 255; i > 0; i--)
		{
			s ^= s >> 12; s ^= s << 25; s ^= s >> 27;
			int j = (int)((s * 0x2545F4914F6CDD1DUL >> 33) % (uint)(i + 1));
			(p[i], p[j]) = (p[j], p[i]);
		}

		for (int i = 0; i < 512; i++) _perm[i] = p[i & 255];
	}

	/// <summary>
	/// This quintic curve has zero slope and curvature at 0 and 1, so neighbouring cells join
	/// without creases.
	/// </summary>
	private static float Fade(float t) => t * t * t * (t * (t * 6f - 15f) + 10f);
	private static float Lerp(float a, float b, float t) => a + t * (b - a);

	private static float Grad(int hash, float x, float y)
	{
		// The low three hash bits pick one of eight gradients: four diagonal and four along an
		// axis.
		return (hash & 7) switch
		{
			0 => x + y,
			1 => -x + y,
			2 => x - y,
			3 => -x - y,
			4 => x,
			5 => -x,
			6 => y,
			_ => -y,
		};
	}

	public float Sample(float x, float y)
	{
		int xi = (int)MathF.Floor(x);
		int yi = (int)MathF.Floor(y);
		float xf = x - xi;
		float yf = y - yi;
		int X = xi & 255;
		int Y = yi & 255;

		float u = Fade(xf);
		float v = Fade(yf);
		byte aa = _perm[_perm[X] + Y];
		byte ab = _perm[_perm[X] + Y + 1];
		byte ba = _perm[_perm[X + 1] + Y];
		byte bb = _perm[_perm[X + 1] + Y + 1];

		float x0 = Lerp(Grad(aa, xf, yf), Grad(ba, xf - 1, yf), u);
		float x1 = Lerp(Grad(ab, xf, yf - 1), Grad(bb, xf - 1, yf - 1), u);
		return Lerp(x0, x1, v) * 1.41f; // rescale to roughly -1..1
	}

	/// <summary>Fractal Brownian motion.</summary>
	public float Fbm(float x, float y, int octaves, float lacunarity = 2f, float gain = 0.5f)
	{
		float total = 0f, amp = 1f, max = 0f;
		float fx = x, fy = y;
		for (int i = 0; i < octaves; i++)
		{
			total += Sample(fx, fy) * amp;
			max += amp;
			amp *= gain;
			fx *= lacunarity;
			fy *= lacunarity;
		}
		// Dividing by the summed amplitudes keeps the result in Sample's range; for example, 3
		// octaves at gain 0.5 sum to 1.75. With zero octaves both values are 0 and the result is
		// NaN.
		return total / max;
	}

	/// <summary>Ridged multifractal.</summary>
	public float Ridged(float x, float y, int octaves)
	{
		float total = 0f, amp = 0.5f, max = 0f;
		float fx = x, fy = y;
		for (int i = 0; i < octaves; i++)
		{
			// Folding at zero turns zero crossings into ridges of height 1, and squaring sharpens
			// them.
			float v = 1f - MathF.Abs(Sample(fx, fy));
			total += v * v * amp;
			max += amp;
			amp *= 0.5f;
			fx *= 2f;
			fy *= 2f;
		}
		return total / max;
	}
}

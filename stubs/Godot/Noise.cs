/* Stand-in for the Godot engine: noise. FastNoiseLite gives smooth, seeded, deterministic 2D noise
   of the kinds the game picks (Perlin, simplex, cellular), summed as fractal FBm; the noise
   functions are this stand-in's own. Noise.GetSeamlessImage blends four shifted copies so the
   picture tiles without seams. */
using System;

namespace Godot;

public partial class Noise : Resource
{
    internal Noise()
    {
    }

    internal virtual float Sample(float x, float y) => 0;

    /// <summary>
    /// in3DSpace and skirt are never read. The blend weights span the whole image, whereas Godot
    /// uses skirt to size the border that it blends for seamlessness.
    /// </summary>
    public Image GetSeamlessImage(int width, int height, bool invert = false, bool in3DSpace = false, float skirt = 0.1f, bool normalize = true)
    {
        var v = new float[width * height];
        float lo = float.MaxValue, hi = float.MinValue;
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                // Weights fall off linearly so that column width meets column 0 (and row height meets row 0).
                float u = x / (float)width, t = y / (float)height;
                float n = Sample(x, y) * (1 - u) * (1 - t) + Sample(x - width, y) * u * (1 - t)
                    + Sample(x, y - height) * (1 - u) * t + Sample(x - width, y - height) * u * t;
                // The blend lowers the contrast toward the middle; this restores it roughly.
                n /= MathF.Sqrt((1 - u) * (1 - u) + u * u) * MathF.Sqrt((1 - t) * (1 - t) + t * t);
                v[y * width + x] = n;
                lo = Math.Min(lo, n); hi = Math.Max(hi, n);
            }
        var d = new byte[v.Length];
        for (int i = 0; i < v.Length; i++)
        {
            float f = normalize ? (hi > lo ? (v[i] - lo) / (hi - lo) : 0) : (v[i] + 1) / 2;
            if (invert) f = 1 - f;
            d[i] = (byte)Math.Round(Math.Clamp(f, 0, 1) * 255);
        }
        return Image.CreateFromData(width, height, false, Image.Format.L8, d);
    }
}

public partial class FastNoiseLite : Noise
{
    public enum NoiseTypeEnum : long { SimplexSmooth = 1, Cellular = 2, Perlin = 3 }
    public enum FractalTypeEnum : long { Fbm = 1 }

    public NoiseTypeEnum NoiseType { get; set; } = NoiseTypeEnum.SimplexSmooth;
    public int Seed { get; set; }
    public float Frequency { get; set; } = 0.01f;
    public FractalTypeEnum FractalType { get; set; } = FractalTypeEnum.Fbm;
    public int FractalOctaves { get; set; } = 5;
    public float FractalLacunarity { get; set; } = 2;
    public float FractalGain { get; set; } = 0.5f;

    internal override float Sample(float x, float y)
    {
        x *= Frequency; y *= Frequency;
        if (FractalType != FractalTypeEnum.Fbm) return Single(Seed, x, y);
        float sum = 0, amp = 1, total = 0;
        for (int o = 0; o < Math.Max(1, FractalOctaves); o++)
        {
            sum += Single(Seed + o, x, y) * amp;
            total += amp;
            amp *= FractalGain; x *= FractalLacunarity; y *= FractalLacunarity;
        }
        return sum / total;
    }

    private float Single(int seed, float x, float y) => NoiseType switch
    {
        NoiseTypeEnum.Perlin => Perlin(seed, x, y),
        NoiseTypeEnum.Cellular => Cellular(seed, x, y),
        _ => Simplex(seed, x, y),
    };

    private static uint Hash(int seed, int x, int y)
    {
        uint h = (uint)seed * 0x27d4eb2du ^ (uint)x * 0x9E3779B1u ^ (uint)y * 0x85EBCA77u;
        h ^= h >> 15; h *= 0x2C1B3C6Du; h ^= h >> 12; h *= 0x297A2D39u; h ^= h >> 15;
        return h;
    }

    private static float Fade(float t) => t * t * t * (t * (t * 6 - 15) + 10);

    private static readonly float[] Gx = new float[256], Gy = new float[256];

    static FastNoiseLite()
    {
        for (int i = 0; i < 256; i++) (Gy[i], Gx[i]) = MathF.SinCos(i / 256f * MathF.Tau);
    }

    private static float Grad(int seed, int ix, int iy, float dx, float dy)
    {
        uint h = Hash(seed, ix, iy) & 255;
        return Gx[h] * dx + Gy[h] * dy;
    }

    private static float Perlin(int seed, float x, float y)
    {
        int ix = (int)MathF.Floor(x), iy = (int)MathF.Floor(y);
        float fx = x - ix, fy = y - iy, tx = Fade(fx), ty = Fade(fy);
        float a = Grad(seed, ix, iy, fx, fy), b = Grad(seed, ix + 1, iy, fx - 1, fy);
        float c = Grad(seed, ix, iy + 1, fx, fy - 1), d = Grad(seed, ix + 1, iy + 1, fx - 1, fy - 1);
        float top = a + (b - a) * tx, bottom = c + (d - c) * tx;
        return Math.Clamp((top + (bottom - top) * ty) * 1.41f, -1, 1);
    }

    private static float Simplex(int seed, float x, float y)
    {
        const float F = 0.36602540f, G = 0.21132487f;
        float s = (x + y) * F;
        int i = (int)MathF.Floor(x + s), j = (int)MathF.Floor(y + s);
        float t = (i + j) * G, x0 = x - i + t, y0 = y - j + t;
        int i1 = x0 > y0 ? 1 : 0, j1 = 1 - i1;
        float sum = 0;
        void Corner(int ci, int cj, float dx, float dy)
        {
            float f = 0.5f - dx * dx - dy * dy;
            if (f > 0) sum += f * f * f * f * Grad(seed, ci, cj, dx, dy);
        }
        Corner(i, j, x0, y0);
        Corner(i + i1, j + j1, x0 - i1 + G, y0 - j1 + G);
        Corner(i + 1, j + 1, x0 - 1 + 2 * G, y0 - 1 + 2 * G);
        return Math.Clamp(sum * 99, -1, 1);
    }

    private static float Cellular(int seed, float x, float y)
    {
        int ix = (int)MathF.Floor(x), iy = (int)MathF.Floor(y);
        float best = float.MaxValue;
        for (int j = -1; j <= 1; j++)
            for (int i = -1; i <= 1; i++)
            {
                uint h = Hash(seed, ix + i, iy + j);
                float px = ix + i + (h & 0xFFFF) / 65536f, py = iy + j + (h >> 16) / 65536f;
                best = Math.Min(best, (px - x) * (px - x) + (py - y) * (py - y));
            }
        return Math.Min(MathF.Sqrt(best), 1) * 2 - 1;
    }
}

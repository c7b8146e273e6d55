// Stand-in for the Godot engine: Color (float RGBA; HTML codes "#rgb", "#rgba", "#rrggbb",
// "#rrggbbaa" or a Colors name) and the named Colors the game uses.
using System;
using System.Globalization;
using System.Reflection;

namespace Godot;

public partial struct Color : IEquatable<Color>
{
    public float R, G, B, A;

    public Color(float r, float g, float b, float a = 1) { R = r; G = g; B = b; A = a; }

    public Color(string code)
    {
        string h = code.StartsWith('#') ? code[1..] : code;
        if (h.Length is 3 or 4 or 6 or 8 && int.TryParse(h, NumberStyles.HexNumber, null, out _))
        {
            int w = h.Length > 4 ? 2 : 1;
            float Ch(int i, float none) => i * w >= h.Length ? none
                : Convert.ToInt32(h.Substring(i * w, w), 16) / (w == 2 ? 255f : 15f);
            R = Ch(0, 0); G = Ch(1, 0); B = Ch(2, 0); A = Ch(3, 1);
            return;
        }
        var p = typeof(Colors).GetProperty(code.Replace(" ", "").Replace("_", ""),
            BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase);
        this = p != null ? (Color)p.GetValue(null)
            : throw new ArgumentOutOfRangeException(nameof(code), $"Invalid Color code or name: {code}");
    }

    public Color(string code, float alpha) : this(code) { A = alpha; }

    public static Color Color8(byte r8, byte g8, byte b8, byte a8 = 255) => new(r8 / 255f, g8 / 255f, b8 / 255f, a8 / 255f);

    public readonly Color Lerp(Color to, float weight) => this + (to + this * -1) * weight;
    public readonly Color Darkened(float amount) => new(R * (1 - amount), G * (1 - amount), B * (1 - amount), A);
    public readonly Color Lightened(float amount) =>
        new(R + (1 - R) * amount, G + (1 - G) * amount, B + (1 - B) * amount, A);

    public readonly string ToHtml(bool includeAlpha = true)
    {
        static string Hex(float c) => ((int)MathF.Round(Math.Clamp(c, 0f, 1f) * 255)).ToString("x2");
        return Hex(R) + Hex(G) + Hex(B) + (includeAlpha ? Hex(A) : "");
    }

    public static Color operator +(Color left, Color right) => new(left.R + right.R, left.G + right.G, left.B + right.B, left.A + right.A);
    public static Color operator *(Color color, float scale) => new(color.R * scale, color.G * scale, color.B * scale, color.A * scale);
    public static Color operator /(Color color, float scale) => new(color.R / scale, color.G / scale, color.B / scale, color.A / scale);
    public static bool operator ==(Color left, Color right) => left.Equals(right);
    public static bool operator !=(Color left, Color right) => !left.Equals(right);

    public readonly bool Equals(Color other) => R == other.R && G == other.G && B == other.B && A == other.A;
    public override readonly bool Equals(object obj) => obj is Color c && Equals(c);
    public override readonly int GetHashCode() => HashCode.Combine(R, G, B, A);
    public override readonly string ToString() => FormattableString.Invariant($"({R}, {G}, {B}, {A})");
}

public static partial class Colors
{
    public static Color Black => new(0, 0, 0);
    public static Color Transparent => new(1, 1, 1, 0);
    public static Color White => new(1, 1, 1);
}

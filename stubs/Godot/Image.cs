/* Stand-in for the Godot engine: pictures and textures. Image keeps real pixels in the formats the
   game uses (L8, RGB8, RGBA8), reads PNG/JPEG with StbImageSharp and writes PNG with
   StbImageWriteSharp. Textures hold their source; a viewport's texture is a blank picture of the
   viewport's size, as there is no renderer. */
using System;
using System.Collections.Generic;
using System.IO;

namespace Godot;

public partial class Image : Resource
{
    public enum Format : long { L8 = 0, Rgb8 = 4, Rgba8 = 5 }
    public enum Interpolation : long { Lanczos = 4 }

    private int _w, _h;
    private Format _fmt;
    private byte[] _d = System.Array.Empty<byte>();
    private bool _mips;

    private static int Bpp(Format f) => f == Format.L8 ? 1 : f == Format.Rgb8 ? 3 : 4;

    private static Image Make(int w, int h, bool mips, Format f, byte[] d) =>
        new() { _w = w, _h = h, _fmt = f, _mips = mips, _d = d };

    public static Image CreateEmpty(int width, int height, bool useMipmaps, Image.Format format) =>
        Make(width, height, useMipmaps, format, new byte[width * height * Bpp(format)]);

    public static Image CreateFromData(int width, int height, bool useMipmaps, Image.Format format, byte[] data)
    {
        var d = new byte[width * height * Bpp(format)];
        // Godot rejects data whose length differs from the size the format and mipmap flag call
        // for. This stub copies what fits, pads the rest with zeros and keeps no mip levels from
        // the data.
        System.Array.Copy(data, d, Math.Min(d.Length, data.Length));
        return Make(width, height, useMipmaps, format, d);
    }

    internal Image Copy() => Make(_w, _h, _mips, _fmt, (byte[])_d.Clone());

    public override Resource Duplicate(bool subresources = false) => Copy();

    public int GetWidth() => _w;
    public int GetHeight() => _h;
    public Image.Format GetFormat() => _fmt;
    public bool HasMipmaps() => _mips;

    public Error GenerateMipmaps(bool renormalize = false)
    {
        // Godot builds the mip levels here and fails for some formats. This stub only sets the
        // flag, and GetData works out the box-filtered levels again on every call.
        _mips = true;
        return Error.Ok;
    }

    /// <summary>The pixel data; with mipmaps, each halved level (box filtered) follows the last.</summary>
    public byte[] GetData()
    {
        if (!_mips) return (byte[])_d.Clone();
        var all = new List<byte>(_d);
        var lvl = this;
        while (lvl._w > 1 || lvl._h > 1)
        {
            int w = Math.Max(1, lvl._w / 2), h = Math.Max(1, lvl._h / 2);
            var next = CreateEmpty(w, h, false, _fmt);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int x1 = Math.Min(2 * x + 1, lvl._w - 1), y1 = Math.Min(2 * y + 1, lvl._h - 1);
                    next.SetPixel(x, y, (lvl.GetPixel(2 * x, 2 * y) + lvl.GetPixel(x1, 2 * y) + lvl.GetPixel(2 * x, y1) + lvl.GetPixel(x1, y1)) / 4);
                }
            all.AddRange(next._d);
            lvl = next;
        }
        return all.ToArray();
    }

    public Color GetPixel(int x, int y)
    {
        // Godot checks the coordinates and reports an error. Here, as in SetPixel, the bytes are
        // indexed directly, so an x past the row end reaches into the next row and other bad
        // coordinates throw.
        int i = (y * _w + x) * Bpp(_fmt);
        float B(int k) => _d[i + k] / 255f;
        return _fmt switch
        {
            Format.L8 => new Color(B(0), B(0), B(0), 1),
            Format.Rgb8 => new Color(B(0), B(1), B(2), 1),
            _ => new Color(B(0), B(1), B(2), B(3)),
        };
    }

    private static byte Byte(float v) => (byte)Math.Round(Math.Clamp(v, 0, 1) * 255);

    public void SetPixel(int x, int y, Color color)
    {
        int i = (y * _w + x) * Bpp(_fmt);
        if (_fmt == Format.L8)
        {
            _d[i] = Byte(color.R * 0.299f + color.G * 0.587f + color.B * 0.114f);
            return;
        }
        _d[i] = Byte(color.R); _d[i + 1] = Byte(color.G); _d[i + 2] = Byte(color.B);
        if (_fmt == Format.Rgba8) _d[i + 3] = Byte(color.A);
    }

    public void Fill(Color color)
    {
        for (int y = 0; y < _h; y++)
            for (int x = 0; x < _w; x++) SetPixel(x, y, color);
    }

    public void Convert(Image.Format format)
    {
        if (format == _fmt) return;
        var n = CreateEmpty(_w, _h, _mips, format);
        for (int y = 0; y < _h; y++)
            for (int x = 0; x < _w; x++) n.SetPixel(x, y, GetPixel(x, y));
        _fmt = format; _d = n._d;
    }

    /// <summary>Bilinear resampling, whatever interpolation is asked for.</summary>
    public void Resize(int width, int height, Image.Interpolation interpolation = (Image.Interpolation)1)
    {
        var n = CreateEmpty(width, height, _mips, _fmt);
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                float fx = Math.Max(0, (x + 0.5f) * _w / width - 0.5f), fy = Math.Max(0, (y + 0.5f) * _h / height - 0.5f);
                int x0 = Math.Min((int)fx, _w - 1), y0 = Math.Min((int)fy, _h - 1);
                int x1 = Math.Min(x0 + 1, _w - 1), y1 = Math.Min(y0 + 1, _h - 1);
                float tx = fx - x0, ty = fy - y0;
                var top = GetPixel(x0, y0).Lerp(GetPixel(x1, y0), tx);
                var bottom = GetPixel(x0, y1).Lerp(GetPixel(x1, y1), tx);
                n.SetPixel(x, y, top.Lerp(bottom, ty));
            }
        _w = width; _h = height; _d = n._d;
    }

    /// <summary>Reads the red channel as height and writes the slope's normal as RGBA8 (tiling at the edges).</summary>
    public void BumpMapToNormalMap(float bumpScale = 1)
    {
        var n = CreateEmpty(_w, _h, _mips, Format.Rgba8);
        float H(int x, int y) => GetPixel((x + _w) % _w, (y + _h) % _h).R;
        for (int y = 0; y < _h; y++)
            for (int x = 0; x < _w; x++)
            {
                var v = new Vector3((H(x - 1, y) - H(x + 1, y)) * bumpScale, (H(x, y - 1) - H(x, y + 1)) * bumpScale, 1).Normalized();
                n.SetPixel(x, y, new Color(v.X * 0.5f + 0.5f, v.Y * 0.5f + 0.5f, v.Z * 0.5f + 0.5f, 1));
            }
        _fmt = Format.Rgba8; _d = n._d;
    }

    private Error From(byte[] bytes)
    {
        StbImageSharp.ImageResult r;
        try
        {
            r = StbImageSharp.ImageResult.FromMemory(bytes, StbImageSharp.ColorComponents.Default);
        }
        catch (Exception)
        {
            return Error.FileCorrupt;
        }
        var c = r.Comp;
        // Godot keeps grey with alpha as LA8. This stub has no such format and widens it to RGBA8.
        if (c == StbImageSharp.ColorComponents.GreyAlpha)
        {
            r = StbImageSharp.ImageResult.FromMemory(bytes, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            c = r.Comp;
        }
        _w = r.Width; _h = r.Height; _d = r.Data; _mips = false;
        _fmt = c == StbImageSharp.ColorComponents.Grey ? Format.L8 : c == StbImageSharp.ColorComponents.RedGreenBlue ? Format.Rgb8 : Format.Rgba8;
        return Error.Ok;
    }

    public Error Load(string path)
    {
        var file = ProjectSettings.GlobalizePath(path);
        return File.Exists(file) ? From(File.ReadAllBytes(file)) : Error.FileNotFound;
    }

    /// <summary>
    /// Godot's version accepts only PNG data. This stub takes whatever StbImageSharp can read, JPEG
    /// included.
    /// </summary>
    public Error LoadPngFromBuffer(byte[] buffer) => From(buffer);

    public Error SavePng(string path)
    {
        try
        {
            using var s = File.Create(ProjectSettings.GlobalizePath(path));
            var c = _fmt == Format.L8 ? StbImageWriteSharp.ColorComponents.Grey
                : _fmt == Format.Rgb8 ? StbImageWriteSharp.ColorComponents.RedGreenBlue : StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha;
            new StbImageWriteSharp.ImageWriter().WritePng(_d, _w, _h, c, s);
            return Error.Ok;
        }
        catch (IOException)
        {
            return Error.FileCantOpen;
        }
        catch (UnauthorizedAccessException)
        {
            return Error.FileNoPermission;
        }
    }
}

public partial class Texture : Resource
{
}

public partial class Texture2D : Texture
{
    internal virtual Image Picture() => null;

    public Image GetImage() => Picture();
}

public partial class ImageTexture : Texture2D
{
    private Image _img;

    public static ImageTexture CreateFromImage(Image image) => new() { _img = image.Copy() };

    internal override Image Picture() => _img?.Copy();
}

/// <summary>No renderer: the picture is blank, of the viewport's size (Godot's default window size
/// when the viewport is not known).</summary>
public partial class ViewportTexture : Texture2D
{
    internal Viewport Source;

    internal override Image Picture()
    {
        var s = Source switch { SubViewport v => v.Size, Window w => w.Size, _ => new Vector2I(1152, 648) };
        return Image.CreateEmpty(s.X, s.Y, false, Image.Format.Rgba8);
    }
}

public partial class TextureLayered : Texture
{
}

public partial class ImageTextureLayered : TextureLayered
{
    internal ImageTextureLayered()
    {
    }

    internal List<Image> Layers = new();

    public Error CreateFromImages(Godot.Collections.Array<Image> images)
    {
        // Godot refuses images that differ in size or format and returns an error. This stub
        // copies any list and always reports Ok.
        Layers.Clear();
        foreach (var i in images) Layers.Add(i.Copy());
        return Error.Ok;
    }
}

public partial class Texture2DArray : ImageTextureLayered
{
}

public partial class Gradient : Resource
{
    public float[] Offsets { get; set; } = { 0, 1 };
    public Color[] Colors { get; set; } = { new(0, 0, 0, 1), new(1, 1, 1, 1) };

    public void AddPoint(float offset, Color color)
    {
        int i = 0;
        while (i < Offsets.Length && Offsets[i] <= offset) i++;
        var o = new List<float>(Offsets); var c = new List<Color>(Colors);
        o.Insert(i, offset); c.Insert(i, color);
        Offsets = o.ToArray(); Colors = c.ToArray();
    }

    public void SetColor(int point, Color color) => Colors[point] = color;
}

public partial class GradientTexture1D : Texture2D
{
    public Gradient Gradient { get; set; }
}

public partial class GradientTexture2D : Texture2D
{
    public enum FillEnum : long { Radial = 1 }

    public FillEnum Fill { get; set; }
    public Vector2 FillFrom { get; set; }
    public Vector2 FillTo { get; set; } = new(1, 0);
    public Gradient Gradient { get; set; }
    public int Height { get; set; } = 64;
    public int Width { get; set; } = 64;
}

public partial class Curve : Resource
{
    public enum TangentMode : long { Free = 0 }

    internal readonly List<Vector2> Points = new();

    public float MaxValue { get; set; } = 1;

    public int AddPoint(Vector2 position, float leftTangent = 0, float rightTangent = 0, Curve.TangentMode leftMode = Curve.TangentMode.Free, Curve.TangentMode rightMode = Curve.TangentMode.Free)
    {
        // The tangents and tangent modes are ignored and only positions are kept, where Godot
        // stores them with each point.
        int i = 0;
        while (i < Points.Count && Points[i].X < position.X) i++;
        Points.Insert(i, position);
        return i;
    }
}

public partial class CurveTexture : Texture2D
{
    public Curve Curve { get; set; }
}

/*
 * Stand-in for the Godot engine: styleboxes, themes, fonts and the text alignment and wrapping
 * enums. They hold what the code sets; a theme answers the controls' theme lookups.
 */
using System.Collections.Generic;

namespace Godot;

public enum HorizontalAlignment : long { Left, Center, Right, Fill }
public enum VerticalAlignment : long { Top, Center, Bottom, Fill }

public partial class TextServer : RefCounted
{
    public enum AutowrapMode : long { Off, Arbitrary, Word, WordSmart }
    internal TextServer() { }
}

public partial class Font : Resource
{
    internal Font() { }
}

public partial class SystemFont : Font
{
    public string[] FontNames { get; set; } = System.Array.Empty<string>();
    public int FontWeight { get; set; } = 400;
    public bool GenerateMipmaps { get; set; }
    public bool AllowSystemFallback { get; set; } = true;
    public bool MultichannelSignedDistanceField { get; set; }
    public int MsdfPixelRange { get; set; } = 16;
    public int MsdfSize { get; set; } = 48;
}

public partial class StyleBox : Resource
{
    public float ContentMarginLeft { get; set; } = -1;
    public float ContentMarginTop { get; set; } = -1;
    public float ContentMarginRight { get; set; } = -1;
    public float ContentMarginBottom { get; set; } = -1;

    public void SetContentMarginAll(float offset) =>
        ContentMarginLeft = ContentMarginTop = ContentMarginRight = ContentMarginBottom = offset;
}

public partial class StyleBoxFlat : StyleBox
{
    public Color BgColor { get; set; } = new(0.6f, 0.6f, 0.6f);
    public Color BorderColor { get; set; } = new(0.8f, 0.8f, 0.8f);
    public int BorderWidthLeft { get; set; }
    public int BorderWidthTop { get; set; }
    public int BorderWidthRight { get; set; }
    public int BorderWidthBottom { get; set; }
    public int CornerRadiusTopLeft { get; set; }
    public int CornerRadiusTopRight { get; set; }
    public int CornerRadiusBottomRight { get; set; }
    public int CornerRadiusBottomLeft { get; set; }
    public Color ShadowColor { get; set; } = new(0, 0, 0, 0.6f);
    public int ShadowSize { get; set; }
    public Vector2 ShadowOffset { get; set; }

    public void SetBorderWidthAll(int width) => BorderWidthLeft = BorderWidthTop = BorderWidthRight = BorderWidthBottom = width;

    public void SetCornerRadiusAll(int radius) =>
        CornerRadiusTopLeft = CornerRadiusTopRight = CornerRadiusBottomRight = CornerRadiusBottomLeft = radius;
}

public partial class Theme : Resource
{
    // Items by "kind/type/name", as Control looks them up.
    internal readonly Dictionary<string, object> Items = new();
    public Font DefaultFont { get; set; }
    public int DefaultFontSize { get; set; } = -1;

    /// <summary>
    /// These setters only store the item; Godot's Theme also emits its changed signal so that
    /// controls using the theme update.
    /// </summary>
    public void SetColor(StringName name, StringName themeType, Color color) => Items[$"color/{themeType}/{name}"] = color;
    public void SetConstant(StringName name, StringName themeType, int constant) => Items[$"constant/{themeType}/{name}"] = constant;
    public void SetFontSize(StringName name, StringName themeType, int fontSize) => Items[$"font_size/{themeType}/{name}"] = fontSize;
    public void SetFont(StringName name, StringName themeType, Font font) => Items[$"font/{themeType}/{name}"] = font;
    public void SetStylebox(StringName name, StringName themeType, StyleBox texture) => Items[$"stylebox/{themeType}/{name}"] = texture;
}

/*
 * The game's small UI kit: the shared colours, one lazily built Theme for menus and HUD roots, and
 * factories for the plain controls every screen builds in code (labels, buttons, line edits,
 * checkboxes, sliders, separators, spacers and flat style boxes). Callers tweak the returned
 * controls further as they need.
 */
using System;
using Godot;

namespace ZaltaNia;

public static class Ui
{
    public static readonly Color Text = new(0.90f, 0.92f, 0.86f);
    public static readonly Color Muted = new(0.58f, 0.64f, 0.57f);
    public static readonly Color Accent = new(0.95f, 0.80f, 0.38f);
    public static readonly Color Danger = new(0.93f, 0.34f, 0.28f);
    public static readonly Color Good = new(0.46f, 0.88f, 0.46f);
    public static readonly Color Border = new(0.30f, 0.38f, 0.29f);

    /// <summary>
    /// Stays null until Theme is first read. After that, every caller gets the same instance, so a
    /// change made to it shows on every screen that uses it.
    /// </summary>
    static Theme _theme;

    /// <summary>Built on first use and shared by every screen that sets it.</summary>
    public static Theme Theme => _theme ??= MakeTheme();

    /// <summary>
    /// Sets the default font colour on six control types. Only Button gets a hover colour and four
    /// state boxes. LineEdit gets only a normal box, and PanelContainer gets a panel box with
    /// rounder corners and wider padding.
    /// </summary>
    static Theme MakeTheme()
    {
        var t = new Theme { DefaultFontSize = 16 };
        foreach (var type in new[] { "Label", "Button", "CheckBox", "LineEdit", "ItemList", "OptionButton" })
            t.SetColor("font_color", type, Text);
        t.SetColor("font_hover_color", "Button", Accent);
        t.SetStylebox("normal", "Button", Pad(Flat(new Color(0.09f, 0.13f, 0.10f, 0.92f), Border), 10));
        t.SetStylebox("hover", "Button", Pad(Flat(new Color(0.13f, 0.19f, 0.14f, 0.95f), Accent), 10));
        // The pressed box is the only one with a 2-pixel border, so a pressed button reads as
        // outlined.
        t.SetStylebox("pressed", "Button", Pad(Flat(new Color(0.17f, 0.24f, 0.17f, 0.95f), Accent, 4, 2), 10));
        t.SetStylebox("disabled", "Button", Pad(Flat(new Color(0.07f, 0.09f, 0.08f, 0.8f), Border), 10));
        t.SetStylebox("normal", "LineEdit", Pad(Flat(new Color(0.04f, 0.07f, 0.05f, 0.92f), Border), 8));
        t.SetStylebox("panel", "PanelContainer", Pad(Flat(new Color(0.05f, 0.08f, 0.06f, 0.92f), Border, 8), 22));
        return t;
    }

    /// <summary>
    /// Returns the same box it was given, so it can wrap Flat inline. It sets one margin on all
    /// four sides.
    /// </summary>
    static StyleBoxFlat Pad(StyleBoxFlat s, float m)
    {
        s.SetContentMarginAll(m);
        return s;
    }

    /// <summary>
    /// Radius and border width apply to every corner and edge. With the defaults, a box has 4-pixel
    /// corners and a 1-pixel border.
    /// </summary>
    public static StyleBoxFlat Flat(Color bg, Color border, int radius = 4, int borderWidth = 1)
    {
        var s = new StyleBoxFlat { BgColor = bg, BorderColor = border };
        s.SetCornerRadiusAll(radius);
        s.SetBorderWidthAll(borderWidth);
        return s;
    }

    /// <summary>
    /// A null colour falls back to Text. The size override takes priority over the theme's default
    /// size of 16.
    /// </summary>
    public static Label Lbl(string text, int size, Color? color = null, HorizontalAlignment align = HorizontalAlignment.Left)
    {
        var l = new Label { Text = text, HorizontalAlignment = align };
        l.AddThemeFontSizeOverride("font_size", size);
        l.AddThemeColorOverride("font_color", color ?? Text);
        return l;
    }

    /// <summary>
    /// The handler is attached here, so callers must not add it again, or it runs twice per press.
    /// </summary>
    public static Button Btn(string text, Action onPressed, int fontSize, float minW, float minH)
    {
        var b = new Button { Text = text, CustomMinimumSize = new Vector2(minW, minH) };
        b.AddThemeFontSizeOverride("font_size", fontSize);
        b.Pressed += onPressed;
        return b;
    }

    public static LineEdit Edit(string placeholder, string text, float minWidth)
    {
        var e = new LineEdit { PlaceholderText = placeholder, Text = text, CustomMinimumSize = new Vector2(minWidth, 36) };
        e.AddThemeFontSizeOverride("font_size", 16);
        return e;
    }

    public static CheckBox Check(string text, bool pressed)
    {
        var c = new CheckBox { Text = text, ButtonPressed = pressed };
        c.AddThemeFontSizeOverride("font_size", 16);
        return c;
    }

    /// <summary>
    /// ExpandFill lets the slider take the rest of its row in a box container, but never less than
    /// 200 pixels.
    /// </summary>
    public static HSlider Slider(double min, double max, double step, double value) => new()
    {
        MinValue = min, MaxValue = max, Step = step, Value = value,
        CustomMinimumSize = new Vector2(200, 24), SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
    };

    public static HSeparator Sep() => new();

    /// <summary>
    /// Ignoring the mouse lets clicks on the empty gap pass through to whatever lies behind it.
    /// </summary>
    public static Control Spacer(float h) => new()
    {
        CustomMinimumSize = new Vector2(0, h), MouseFilter = Control.MouseFilterEnum.Ignore,
    };

    /// <summary>Stretches c over its whole parent.</summary>
    public static void FullRect(Control c)
    {
        c.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        // With full-rect anchors and zero offsets, each edge sits exactly on the parent's edge, so
        // the control tracks the parent's size.
        c.OffsetLeft = c.OffsetTop = c.OffsetRight = c.OffsetBottom = 0;
    }
}

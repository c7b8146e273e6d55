/*
 * Draws the aiming mark by sampling a shape test over a 128-pixel grid into a greyscale texture,
 * one cached per style, which each overlay shows tinted, faded and scaled from ClientSettings.
 * Build registers every overlay root in _live, and Changed redraws all of them, so a setting
 * change or an OnTarget flip reaches every copy at once. BuildEditor builds one more overlay as a
 * live preview, then adds rows that store a setting, call Changed and save. Texture and _tex are
 * shared by all overlays, so each style is rasterised only on first use.
 */
using Godot;
using System;
using System.Collections.Generic;

namespace ZaltaNia;

/// <summary>
/// The in-game aiming mark, rasterised from shape tests rather than loaded from image files.
/// </summary>
public static class Crosshair
{
    /// <summary>
    /// Side of every rasterised texture in pixels; Texture maps it at two pixels per shape unit, so
    /// the grid spans -32 to 32 units around the middle.
    /// </summary>
    private const int Px = 128;

    /// <summary>
    /// Indexed by ClientSettings.CrossColour after clamping; Draw also matches the name "Red" to
    /// choose the on-target colour, so renaming that entry changes that choice.
    /// </summary>
    public static readonly (string, Color)[] Colours =
    {
        ("White", new Color(1, 1, 1)),
        ("Green", new Color(0.20f, 1f, 0.30f)),
        ("Yellow", new Color(1f, 0.92f, 0.20f)),
        ("Cyan", new Color(0.20f, 0.95f, 1f)),
        ("Pink", new Color(1f, 0.35f, 0.80f)),
        ("Red", new Color(1f, 0.25f, 0.25f)),
        ("Orange", new Color(1f, 0.60f, 0.15f)),
        ("Blue", new Color(0.35f, 0.55f, 1f)),
    };

    /// <summary>
    /// Indexed by ClientSettings.CrossStyle; the order must match the cases in Shape, and _tex has
    /// the same length.
    /// </summary>
    public static readonly string[] Styles = { "Dot", "Cross", "Circle", "Butterfly", "Skull" };

    /// <summary>
    /// One texture per style, filled lazily by Texture and kept for the rest of the run.
    /// </summary>
    private static readonly ImageTexture[] _tex = new ImageTexture[5];

    /// <summary>The crosshair roots currently built, redrawn whenever the settings change.</summary>
    private static readonly List<Control> _live = new();

    /// <summary>
    /// Last value passed to OnTarget; Draw reads it for the colour and the 8% size increase.
    /// </summary>
    private static bool _onTarget;

    private static bool Disc(float x, float y, float cx, float cy, float r)
        => (x - cx) * (x - cx) + (y - cy) * (y - cy) <= r * r;

    /// <summary>An oval turned by <paramref name="turn"/>, in pixel-units.</summary>
    private static bool Oval(float x, float y, float cx, float cy, float rx, float ry, float turn = 0)
    {
        // Rotates the offset into the oval's own axes by turn radians, then applies the ellipse
        // test; with rx 2, ry 1 and no turn, (2, 0) passes but (0, 2) fails.
        float dx = x - cx, dy = y - cy;
        float c = Mathf.Cos(turn), s = Mathf.Sin(turn);
        float u = dx * c + dy * s, v = -dx * s + dy * c;
        return u * u / (rx * rx) + v * v / (ry * ry) <= 1f;
    }

    private static bool Line(float x, float y, float ax, float ay, float bx, float by, float half)
    {
        float vx = bx - ax, vy = by - ay;
        // Projects the point onto segment a to b and clamps t to 0..1, so points past either end
        // measure to the nearest endpoint.
        float t = Mathf.Clamp(((x - ax) * vx + (y - ay) * vy) / (vx * vx + vy * vy), 0, 1);
        float ex = ax + vx * t - x, ey = ay + vy * t - y;
        return ex * ex + ey * ey <= half * half;
    }

    /// <summary>
    /// 1 where the point (<paramref name="x"/>, <paramref name="y"/>), in units from the middle,
    /// falls on the style's mark, else 0.
    /// </summary>
    private static int Shape(int style, float x, float y)
    {
        // y grows downward like image rows, so negative y is above the middle; ax and ay make
        // tests symmetric across the axes.
        float ax = Mathf.Abs(x), ay = Mathf.Abs(y);
        float dist = Mathf.Sqrt(x * x + y * y);
        switch (style)
        {
            case 0: return dist <= 3 ? 1 : 0;
            // Four arms within 1.1 units of each axis, running 5 to 14 units out, which leaves an
            // open gap around the middle.
            case 1: return Mathf.Min(ax, ay) <= 1.1f && Mathf.Max(ax, ay) >= 5 && Mathf.Max(ax, ay) <= 14 ? 1 : 0;
            // A centre dot of radius 1.5 plus a ring between radius 10 and 12.
            case 2: return dist <= 1.5f || (dist >= 10 && dist <= 12) ? 1 : 0;
            case 3:
            {
                // Two wings turned from each other, and a body standing on the middle.
                x *= 1.35f; y *= 1.35f; ax *= 1.35f;
                // Multiplying coordinates by 1.35 shrinks the drawn shape by that factor; this
                // cut, radius about 2.12, is tested first so it overrides body and wings.
                if (x * x + y * y <= 4.5f) return 0; // the gap the two wings leave, level with the body
                if (Oval(x, y, 0, 1, 1.5f, 10.5f)) return 1; // body
                // Testing with ax mirrors each wing to both sides; the pair at negative y sits
                // above the middle.
                bool wings = Oval(ax, y, 9.6f, -6.2f, 9.2f, 7.2f, -0.42f)
                             || Oval(ax, y, 7.2f, 7.4f, 6.2f, 7.4f, 0.35f);
                return wings ? 1 : 0;
            }
            default:
            {
                // Cranium, staring eye sockets, and a jaw that narrows towards the bottom.
                x *= 1.35f; y *= 1.35f; ax *= 1.35f;
                bool cranium = Oval(x, y, 0, -6, 11.2f, 10.2f);
                // The jaw's half-width is 6.4 down to y 9, then narrows by 0.45 per unit, reaching
                // 5.05 at y 12.
                bool jaw = ax <= 6.4f - Mathf.Max(0, y - 9) * 0.45f && y >= 2 && y <= 12;
                if (!cranium && !jaw) return 0;
                if (Oval(ax, y, 4.9f, -4.8f, 3.3f, 3.6f)) return 0; // the sockets
                // The slot widens downward from a point at y -1.5 to a half-width of 2.15 at y
                // 2.8; cut-outs come after the outline check, so they only remove coverage.
                if (y >= -1.5f && y <= 2.8f && ax <= (y + 1.5f) * 0.5f) return 0; // nose slot
                return 1;
            }
        }
    }

    /// <summary>
    /// Rasterises a style as antialiased coverage with a soft halo around it.
    /// </summary>
    private static ImageTexture Texture(int style)
    {
        // Out-of-range styles are clamped, so Shape's default branch only receives the last style
        // from here.
        style = Mathf.Clamp(style, 0, Styles.Length - 1);
        if (_tex[style] != null) return _tex[style];
        // Each pixel is sampled on an S by S grid of 9 points, and the covered share becomes its
        // coverage from 0 to 1.
        const int S = 3;
        var cov = new float[Px * Px];
        var any = new float[Px * Px];
        for (int row = 0; row < Px; row++)
        {
            for (int col = 0; col < Px; col++)
            {
                int hit = 0, on = 0;
                for (int j = 0; j < S; j++)
                {
                    for (int i = 0; i < S; i++)
                    {
                        // The (i + 0.5) / S offsets spread samples evenly inside the pixel;
                        // halving and subtracting 32 maps pixel 0 to -32 units and pixel 128 to
                        // 32.
                        float x = (col + (i + 0.5f) / S) * 0.5f - 32f;
                        float y = (row + (j + 0.5f) / S) * 0.5f - 32f;
                        int k = Shape(style, x, y);
                        if (k == 1) hit++;
                        if (k != 0) on++;
                    }
                }
                cov[row * Px + col] = hit / (float)(S * S);
                any[row * Px + col] = on / (float)(S * S);
            }
        }

        var image = Image.CreateEmpty(Px, Px, false, Image.Format.Rgba8);
        for (int row = 0; row < Px; row++)
        {
            for (int col = 0; col < Px; col++)
            {
                float c = any[row * Px + col];
                float halo = 0;
                // Only pixels not fully covered get a halo, taken as the strongest falloff from
                // any covered pixel within 3 pixels.
                if (c < 1)
                {
                    int r = 3;
                    for (int j = -r; j <= r; j++)
                    {
                        for (int i = -r; i <= r; i++)
                        {
                            int nc = col + i, nr = row + j;
                            if (nc < 0 || nr < 0 || nc >= Px || nr >= Px) continue;
                            if (any[nr * Px + nc] <= 0) continue;
                            float d = Mathf.Sqrt(i * i + j * j);
                            // Falloff is 1.15 minus distance over 3.5: a fully covered neighbour
                            // at distance 1 gives 0.86, at 3 gives 0.29, and beyond about 4.0
                            // nothing.
                            halo = Mathf.Max(halo, any[nr * Px + nc] * Mathf.Clamp(1.15f - d / (r + 0.5f), 0, 1));
                        }
                    }
                }
                // Alpha is the larger of coverage and 85% of the halo, so a pixel just beside a
                // solid stroke gets about 0.73.
                float a = Mathf.Max(c, halo * 0.85f);
                if (a <= 0) continue;
                float cen = c > 0 ? cov[row * Px + col] / c : 0;
                // Shade one way overall: light above, dark below.
                float shade = Mathf.Lerp(1.0f, 0.82f, row / (float)Px);
                // shade falls from 1.0 on the top row towards 0.82 at the bottom; row 64 gives
                // 0.91.
                float l = cen * shade + (1 - cen) * 0.10f; // a stroke's dark side
                l *= c / a; // darker where the halo outweighs the stroke
                // The texture is grey only: a pure halo pixel has c 0 and so luminance 0, and
                // Draw's Modulate tints the light stroke while the halo stays dark.
                image.SetPixel(col, row, new Color(l, l, l, a));
            }
        }
        // Stored before returning, so later calls for this style reuse it.
        return _tex[style] = ImageTexture.CreateFromImage(image);
    }

    /// <summary>The aiming-mark overlay, from the client's own settings.</summary>
    public static Control Build()
    {
        // Ignore keeps the overlay out of mouse handling; the centre preset puts the root at its
        // parent's middle.
        var root = new Control { MouseFilter = Control.MouseFilterEnum.Ignore };
        root.SetAnchorsPreset(Control.LayoutPreset.Center);
        // Draw finds this node by the name Pic; IgnoreSize lets Draw set a size smaller than the
        // 128-pixel texture.
        var pic = new TextureRect
        {
            Name = "Pic",
            MouseFilter = Control.MouseFilterEnum.Ignore,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
        };
        root.AddChild(pic);
        // Registration lets Changed redraw this root; leaving the tree removes it again.
        _live.Add(root);
        root.TreeExited += () => _live.Remove(root);
        Draw(root);
        return root;
    }

    public static void Changed()
    {
        // Iterates a copy so the list may change during the loop, and skips roots that have been
        // freed.
        foreach (var root in _live.ToArray())
            if (GodotObject.IsInstanceValid(root)) Draw(root);
    }

    /// <summary>Whether the crosshair is aimed at another player, for Draw to colour it red.</summary>
    public static void OnTarget(bool on)
    {
        // Only a change of state redraws every overlay.
        if (on == _onTarget) return;
        _onTarget = on;
        Changed();
    }

    private static void Draw(Control root)
    {
        if (root.GetNodeOrNull<TextureRect>("Pic") is not { } pic) return;
        int colour = Mathf.Clamp(ClientSettings.CrossColour, 0, Colours.Length - 1);
        var c = Colours[colour].Item2;
        // On target the mark turns red, except when the chosen colour is Red itself, which turns
        // white so the change still shows.
        if (_onTarget) c = Colours[colour].Item1 == "Red" ? new Color(1, 1, 1) : new Color(1f, 0.16f, 0.14f);
        c.A = Mathf.Clamp(ClientSettings.CrossOpacity, 0.2f, 1f);
        // Base width 36 pixels times the clamped size, 8% larger on target: size 1.5 gives 54
        // pixels, or 58.32 on target.
        float size = 36f * Mathf.Clamp(ClientSettings.CrossSize, 0.3f, 3f) * (_onTarget ? 1.08f : 1f);
        pic.Texture = Texture(ClientSettings.CrossStyle);
        pic.Size = new Vector2(size, size);
        // Placing the picture at minus half its size centres it on the root.
        pic.Position = new Vector2(-size / 2, -size / 2);
        pic.Modulate = c;
    }

    /// <summary>The crosshair editor, for the settings screen.</summary>
    public static Control BuildEditor()
    {
        var stage = new Control { CustomMinimumSize = new Vector2(480, 150), ClipContents = true };
        // The preview is an ordinary registered overlay, so it follows every setting and the
        // on-target state.
        var preview = Build();
        stage.AddChild(preview);
        var root = new VBoxContainer();
        root.AddThemeConstantOverride("separation", 8);
        var frame = new PanelContainer { CustomMinimumSize = new Vector2(480, 150) };
        frame.AddThemeStyleboxOverride("panel", Ui.Flat(new Color(0.33f, 0.42f, 0.30f), Ui.Border, 6, 0));
        frame.AddChild(stage);
        root.AddChild(frame);
        OptionRow(root, "Style", Styles.Length, i => $"{i + 1}. {Styles[i]}",
            ClientSettings.CrossStyle, i => ClientSettings.CrossStyle = i);
        OptionRow(root, "Colour", Colours.Length, i => Colours[i].Item1,
            ClientSettings.CrossColour, i => ClientSettings.CrossColour = i);
        var size = SliderRow(root, "Size", 0.3, 3.0, 0.05, ClientSettings.CrossSize, x => ClientSettings.CrossSize = x,
            x => $"{x * 100:0}%");
        // Drag anywhere on the preview to set the size.
        stage.MouseFilter = Control.MouseFilterEnum.Stop;
        stage.MouseDefaultCursorShape = Control.CursorShape.Fdiagsize;
        stage.GuiInput += ev =>
        {
            bool click = ev is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Left && mb.Pressed;
            bool drag = ev is InputEventMouseMotion mm && (mm.ButtonMask & MouseButtonMask.Left) != 0;
            if (!(click || drag)) return;
            // Both accepted events are mouse events, so the cast holds; since 36 times d/18 is 2d,
            // the mark's half-width follows the pointer: 27 pixels out gives size 1.5, a 54-pixel
            // mark.
            float d = (((InputEventMouse)ev).Position - stage.Size / 2).Length();
            // Setting the value runs the slider's ValueChanged handler from SliderRow, which
            // updates the label, stores, redraws and saves.
            size.Value = Mathf.Clamp(d / 18f, 0.3f, 3.0f);
        };
        root.AddChild(Ui.Lbl("Drag on the preview to resize it.", 14, Ui.Muted));
        SliderRow(root, "Opacity", 0.2, 1.0, 0.05, ClientSettings.CrossOpacity, x => ClientSettings.CrossOpacity = x,
            x => $"{x * 100:0}%");
        root.AddChild(Ui.Lbl("It turns red while you are pointing at another player.", 14, Ui.Muted));
        return root;
    }

    private static void OptionRow(VBoxContainer root, string label, int count, Func<int, string> name, int value, Action<int> set)
    {
        var line = new HBoxContainer();
        line.AddThemeConstantOverride("separation", 10);
        var l = Ui.Lbl(label, 16, Ui.Muted);
        l.CustomMinimumSize = new Vector2(190, 0);
        line.AddChild(l);
        var o = new OptionButton { CustomMinimumSize = new Vector2(200, 34) };
        // Item ids equal their indices, so the selected index goes straight to set.
        for (int i = 0; i < count; i++) o.AddItem(name(i), i);
        // A stored value out of range shows as the nearest valid entry.
        o.Selected = Mathf.Clamp(value, 0, count - 1);
        o.ItemSelected += i =>
        {
            set((int)i);
            // The setting is stored before Changed so Draw reads the new value.
            Changed();
            ClientSettings.Save();
        };
        line.AddChild(o);
        root.AddChild(line);
    }

    private static HSlider SliderRow(VBoxContainer root, string label, double min, double max, double step, double value,
        Action<float> set, Func<double, string> fmt)
    {
        var line = new HBoxContainer();
        line.AddThemeConstantOverride("separation", 10);
        var l = Ui.Lbl(label, 16, Ui.Muted);
        l.CustomMinimumSize = new Vector2(190, 0);
        line.AddChild(l);
        var s = Ui.Slider(min, max, step, value);
        line.AddChild(s);
        var v = Ui.Lbl(fmt(value), 16, null, HorizontalAlignment.Right);
        v.CustomMinimumSize = new Vector2(56, 0);
        line.AddChild(v);
        s.ValueChanged += x =>
        {
            v.Text = fmt(x);
            set((float)x);
            Changed();
            ClientSettings.Save();
        };
        root.AddChild(line);
        // Returned so callers can drive the slider, as the preview drag does for size.
        return s;
    }

    private static void CheckRow(VBoxContainer root, string label, bool value, Action<bool> set)
    {
        var c = Ui.Check(label, value);
        // Same order as the other rows: store the value, redraw every overlay, then save.
        c.Toggled += on =>
        {
            set(on);
            Changed();
            ClientSettings.Save();
        };
        root.AddChild(c);
    }
}

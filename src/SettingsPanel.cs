/*
 * Builds the settings panel. Each slider and checkbox starts from the current ClientSettings
 * value, and nothing is written back until Apply. Apply copies every control into ClientSettings,
 * saves, and fires Closed. Brightness is the one exception: it is written on every slider move,
 * and both Back buttons restore the value captured when the panel opened. _Ready must add the
 * title and the Sep control first, because BuildTabs keeps those two children and moves everything
 * after them into the General page. It then adds the keybind and crosshair pages behind a tab
 * switcher.
 */
using System;
using Godot;

namespace ZaltaNia;

/// <summary>In-game settings: mouse, display and FPS in a panel.</summary>
public partial class SettingsPanel : VBoxContainer
{
    /// <summary>
    /// Raised after Apply and by either Back button. It is null-checked, so the panel works without
    /// a subscriber.
    /// </summary>
    public Action Closed;

    private LineEdit _name;
    private HSlider _sens, _fov, _view, _scale, _fps, _bright;
    private Label _sensV, _fovV, _viewV, _scaleV, _fpsV;
    private CheckBox _full, _vsync, _bob, _compass;
    private HSlider _gfx; // 0 Low, 1 Medium, 2 High, 3 Ultra
    /// <summary>
    /// The brightness before the panel opened, or after the last Apply. Back writes it back so the
    /// live preview is undone.
    /// </summary>
    private float _brightBefore = 1f;

    public override void _Ready()
    {
        AddThemeConstantOverride("separation", 10);
        AddChild(Ui.Lbl("Settings", 30, null));
        AddChild(Ui.Sep());

        AddChild(Ui.Lbl("Player name", 15, Ui.Muted));
        _name = Ui.Edit("Name", ClientSettings.PlayerName, 260);
        // LineEdit.MaxLength stops input beyond 20 characters.
        _name.MaxLength = 20;
        AddChild(_name);

        (_sens, _sensV) = Row("Mouse sensitivity", 0.02, 0.6, 0.01, ClientSettings.Sensitivity,
            v => v.ToString("0.00"));
        (_fov, _fovV) = Row("Field of view", 60, 110, 1, ClientSettings.Fov,
            v => v.ToString("0") + "°");
        (_view, _viewV) = Row("View distance (chunks)", 6, 16, 1, ClientSettings.ViewDistance,
            v => v.ToString("0"));
        string[] gfxNames = { "Low", "Medium", "High", "Ultra" };
        // Only the slider is kept. The discarded label still updates through the handler Row
        // attached. The clamp keeps the array index within 0..3, so a value of 2 shows "High".
        _gfx = Row("Graphics quality", 0, 3, 1, ClientSettings.Graphics,
            v => gfxNames[Mathf.Clamp((int)v, 0, 3)]).Item1;
        (_scale, _scaleV) = Row("Render scale", 0.5, 1.0, 0.05, ClientSettings.RenderScale,
            v => (v * 100).ToString("0") + "%");
        (_fps, _fpsV) = Row("Max FPS", 30, 360, 10, ClientSettings.MaxFps,
            v => v.ToString("0"));
        // This is read before the slider's handler is attached, so it holds the value from before
        // any preview.
        _brightBefore = ClientSettings.Brightness;
        (_bright, _) = Row("Brightness", 0.5, 2.0, 0.05, ClientSettings.Brightness,
            v => (v * 100).ToString("0") + "%");
        // Live preview: brightness changes apply on the fly.
        _bright.ValueChanged += v => { ClientSettings.Brightness = (float)v; };

        _full = Ui.Check("Fullscreen", ClientSettings.Fullscreen);
        _vsync = Ui.Check("V-Sync", ClientSettings.VSync);
        _bob = Ui.Check("Head bob", ClientSettings.HeadBob);
        _compass = Ui.Check("Compass (top of the screen)", ClientSettings.Compass);
        AddChild(_full);
        AddChild(_vsync);
        AddChild(_bob);
        AddChild(_compass);

        AddChild(Ui.Spacer(6));
        var btns = new HBoxContainer();
        btns.AddThemeConstantOverride("separation", 10);
        btns.AddChild(Ui.Btn("Apply & Save", Apply, 18, 160, 44));
        // Restores the pre-preview brightness and closes. The other edited fields were never
        // written, so they are simply dropped.
        btns.AddChild(Ui.Btn("Back", () => { ClientSettings.Brightness = _brightBefore; Closed?.Invoke(); }, 18, 120, 44));
        AddChild(btns);

        AddChild(UpdateUi.Build(false));
        BuildTabs();
    }

    // Settings becomes tabbed: General / Keybinds / Crosshair, with one Back.
    private void BuildTabs()
    {
        // Re-parent the built General content into its own tab column.
        var general = new VBoxContainer();
        general.AddThemeConstantOverride("separation", 10);
        // Removing index 2 shifts the next child into index 2, so the loop drains everything after
        // the title and the Sep control. The node must leave this parent before it can be added to
        // general.
        while (GetChildCount() > 2)
        {
            var child = GetChild(2);
            RemoveChild(child);
            general.AddChild(child);
        }
        Control keys = KeybindUi.Build();
        keys.Visible = false;
        Control cross = Crosshair.BuildEditor();
        cross.Visible = false;

        var switcher = new HBoxContainer();
        switcher.AddThemeConstantOverride("separation", 8);
        // tab and page share indices 0..2, and Show uses one index for both, so their orders must
        // match.
        Button[] tab = new Button[3];
        Control[] page = { general, keys, cross };
        tab[0] = Ui.Btn("General", () => Show(0), 16, 110, 34);
        tab[1] = Ui.Btn("Keybinds", () => Show(1), 16, 110, 34);
        tab[2] = Ui.Btn("Crosshair", () => Show(2), 16, 110, 34);
        switcher.AddChild(tab[0]);
        switcher.AddChild(tab[1]);
        switcher.AddChild(tab[2]);
        // Does the same as the General page's Back button, so leaving from any tab reverts the
        // preview.
        var backBtn = Ui.Btn("Back", () => { ClientSettings.Brightness = _brightBefore; Closed?.Invoke(); }, 16, 90, 34);
        switcher.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill });
        switcher.AddChild(backBtn);
        AddChild(switcher);

        AddChild(general);
        AddChild(keys);
        AddChild(cross);

        void Show(int which)
        {
            for (int i = 0; i < 3; i++)
            {
                page[i].Visible = i == which;
                tab[i].AddThemeColorOverride("font_color", i == which ? Ui.Accent : Ui.Muted);
            }
        }
        // Optionally boot straight into a tab.
        string startTab = System.Environment.GetEnvironmentVariable("ZALTANIA_OPEN_TAB");
        // "keys" opens tab 1 and "crosshair" opens tab 2. Any other value, or an unset variable
        // (null), opens General.
        Show(startTab == "keys" ? 1 : startTab == "crosshair" ? 2 : 0);
    }

    /// <summary>
    /// Adds a row to this panel: a label 190 wide, the slider, and a right-aligned value label 56
    /// wide. The value label starts as fmt(value) and is re-formatted on every ValueChanged. The
    /// row goes under the panel itself, which is why BuildTabs later moves it.
    /// </summary>
    private (HSlider slider, Label value) Row(string label, double min, double max, double step,
        double value, Func<double, string> fmt)
    {
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 10);
        var lab = Ui.Lbl(label, 16, Ui.Muted);
        lab.CustomMinimumSize = new Vector2(190, 0);
        row.AddChild(lab);
        var slider = Ui.Slider(min, max, step, value);
        row.AddChild(slider);
        var val = Ui.Lbl(fmt(value), 16);
        val.CustomMinimumSize = new Vector2(56, 0);
        val.HorizontalAlignment = HorizontalAlignment.Right;
        row.AddChild(val);
        slider.ValueChanged += nv => val.Text = fmt(nv);
        AddChild(row);
        return (slider, val);
    }

    private void Apply()
    {
        // A blank or whitespace-only name becomes "Survivor". Otherwise the trimmed text is
        // stored, so "  Wolf " becomes "Wolf".
        ClientSettings.PlayerName = _name.Text.Trim().Length == 0 ? "Survivor" : _name.Text.Trim();
        ClientSettings.Sensitivity = (float)_sens.Value;
        ClientSettings.Fov = (float)_fov.Value;
        // The slider step is 1, so the int cast does not drop any fraction that was set.
        ClientSettings.ViewDistance = (int)_view.Value;
        ClientSettings.RenderScale = (float)_scale.Value;
        ClientSettings.MaxFps = (float)_fps.Value;
        ClientSettings.Brightness = (float)_bright.Value;
        // Updating the baseline keeps a later Back from undoing the brightness just saved.
        _brightBefore = ClientSettings.Brightness;
        ClientSettings.Fullscreen = _full.ButtonPressed;
        ClientSettings.VSync = _vsync.ButtonPressed;
        ClientSettings.HeadBob = _bob.ButtonPressed;
        ClientSettings.Compass = _compass.ButtonPressed;
        ClientSettings.Graphics = (int)_gfx.Value;
        // Every field is assigned before Save, so one save covers the whole panel. Closed fires
        // only after saving.
        ClientSettings.Save();
        Closed?.Invoke();
    }
}

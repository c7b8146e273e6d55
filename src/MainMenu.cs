/*
 * Builds the whole title screen in code: a painted backdrop, a fixed menu column on the left, and
 * one swappable side panel on the right that SetSide and HideSide fill and empty. Each menu button
 * rebuilds its panel from scratch, so fields such as _worldList or _mpAddr always point at the
 * controls of the panel opened most recently. Single player reads and changes worlds through
 * LocalWorlds, with _worlds kept in the same order as the list rows. Multiplayer saves the name
 * and address to ClientSettings, then hands the host and port to Net.I, while _connecting blocks a
 * second attempt until the callback or the ConnectionFailed event clears it.
 */
using Godot;
using System;
using System.Collections.Generic;

namespace ZaltaNia;

/// <summary>The title screen: menu down the left, the chosen panel on the right.</summary>
public partial class MainMenu : Control
{
    private PanelContainer _side;
    private Control _sideContent;
    private Label _status;
    private ItemList _worldList;
    private List<LocalWorldInfo> _worlds = new();
    private LineEdit _newName, _newSeed;
    private OptionButton _newSize;
    private LineEdit _mpName, _mpAddr;
    private Button _connectBtn;
    /// <summary>
    /// Static, so it survives the scene being reloaded: the character creator opens by itself at
    /// most once per run of the program.
    /// </summary>
    private static bool _offeredCreator;
    private bool _connecting;

    public override void _Ready()
    {
        Theme = Ui.Theme;
        Ui.FullRect(this);
        Input.MouseMode = Input.MouseModeEnum.Visible;
        // Entering the menu always shuts down networking and sets the session mode to none, so
        // coming back from a game starts from a clean state.
        Net.I.Shutdown();
        Game.Mode = SessionMode.None;

        BuildBackdrop();

        var margin = new MarginContainer();
        margin.SetAnchorsPreset(LayoutPreset.LeftWide);
        margin.AddThemeConstantOverride("margin_left", 80);
        margin.AddThemeConstantOverride("margin_top", 70);
        margin.AddThemeConstantOverride("margin_bottom", 50);
        AddChild(margin);
        var menu = new VBoxContainer();
        menu.AddThemeConstantOverride("separation", 8);
        margin.AddChild(menu);

        menu.AddChild(Ui.Lbl("NORTHWIND STUDIOS", 16, Ui.Muted));
        var title = Ui.Lbl("ZALTANIA", 64);
        title.CustomMinimumSize = new Vector2(420, 84);
        menu.AddChild(title);
        menu.AddChild(Ui.Spacer(24));
        menu.AddChild(MenuButton("SINGLE PLAYER", ShowSinglePlayer));
        menu.AddChild(MenuButton("MULTIPLAYER", ShowMultiplayer));
        menu.AddChild(MenuButton("CHARACTER", ShowCharacter));
        menu.AddChild(MenuButton("SETTINGS", ShowSettings));
        menu.AddChild(MenuButton("QUIT", () => { GetTree().Quit(); }));
        menu.AddChild(Ui.Spacer(10));
        menu.AddChild(UpdateUi.Build(true));
        var spring = new Control { SizeFlagsVertical = SizeFlags.ExpandFill };
        menu.AddChild(spring);
        // The reason the last session ended is shown once and then cleared, so a later visit to
        // the menu starts with an empty status line.
        _status = Ui.Lbl(Game.LeaveReason, 15, Ui.Danger);
        Game.LeaveReason = "";
        menu.AddChild(_status);
        menu.AddChild(Ui.Lbl(
            $"ZaltaNia 0.10.0-prealpha  ·  Godot {Engine.GetVersionInfo()["string"]}",
            13, Ui.Muted));

        _side = new PanelContainer();
        _side.Visible = false;
        _side.SetAnchorsPreset(LayoutPreset.CenterRight);
        _side.GrowHorizontal = GrowDirection.Begin;
        _side.GrowVertical = GrowDirection.Both;
        _side.OffsetRight = -80;
        _side.CustomMinimumSize = new Vector2(520, 0);
        AddChild(_side);

        // Subscribed here and removed in _ExitTree, so a reloaded menu never leaves a handler
        // behind on the long-lived Net.I.
        Net.I.ConnectionFailed += OnConnectFailed;
        // The variable picks a panel to open at start: "settings" or "character" opens that panel,
        // and when it is unset the creator opens only if no character has been made and it was not
        // offered yet this run. Both calls are deferred until after _Ready returns.
        var open = Environment.GetEnvironmentVariable("ZALTANIA_OPEN");
        if (open == "settings")
            Callable.From(ShowSettings).CallDeferred();
        else if (open == "character" || (open == null && !ClientSettings.CharacterMade && _status.Text.Length == 0 && !_offeredCreator))
        {
            _offeredCreator = true;
            Callable.From(ShowCharacter).CallDeferred(); //invited, once, at the first start
        }
    }

    public override void _ExitTree() => Net.I.ConnectionFailed -= OnConnectFailed;

    // ---------- backdrop ----------

    private void BuildBackdrop()
    {
        var sky = new Gradient();
        sky.SetColor(0, new Color("0d1a22"));
        sky.SetColor(1, new Color("0b120e"));
        // A 4 by 256 texture filled from top to bottom, then stretched over the whole screen by
        // the TextureRect.
        var tex = new GradientTexture2D { Gradient = sky, FillFrom = new Vector2(0, 0), FillTo = new Vector2(0, 1), Width = 4, Height = 256 };
        var bg = new TextureRect { Texture = tex, StretchMode = TextureRect.StretchModeEnum.Scale, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize };
        Ui.FullRect(bg);
        // Ignoring the mouse keeps the full-screen backdrop from taking clicks meant for the menu.
        bg.MouseFilter = MouseFilterEnum.Ignore;
        AddChild(bg);
        AddChild(Ridge(new Color("142319"), 0.62f, 0.16f, 7, 1));
        AddChild(Ridge(new Color("0e1811"), 0.74f, 0.11f, 11, 2));
        var sun = new ColorRect { Color = new Color("f2d98a", 0.9f), Size = new Vector2(70, 70), MouseFilter = MouseFilterEnum.Ignore };
        sun.SetAnchorsPreset(LayoutPreset.TopRight);
        sun.OffsetLeft = -300; sun.OffsetTop = 120; sun.OffsetRight = -230; sun.OffsetBottom = 190;
        sun.Material = null;
        AddChild(sun);
    }

    /// <summary>
    /// Builds a closed hill outline: an off-screen bottom-left corner, peaks + 1 points spaced
    /// evenly across the width, then an off-screen bottom-right corner. Each height is view.Y *
    /// (baseY - amp * r) with r in [0, 1]. With baseY 0.62, amp 0.16 and a height of 900, each peak
    /// lands between y 414 and 558. The fixed seed draws the same skyline every time.
    /// </summary>
    private Polygon2D Ridge(Color c, float baseY, float amp, int peaks, int seed)
    {
        var rng = new RandomNumberGenerator { Seed = (ulong)seed };
        var pts = new List<Vector2>();
        var view = GetViewportRect().Size;
        // Uses 1600 by 900 when the viewport reports a width under 100.
        if (view.X < 100) view = new Vector2(1600, 900);
        pts.Add(new Vector2(-50, view.Y + 50));
        for (int i = 0; i <= peaks; i++)
        {
            float x = view.X * i / peaks;
            float y = view.Y * (baseY - amp * rng.Randf());
            pts.Add(new Vector2(x, y));
        }
        pts.Add(new Vector2(view.X + 50, view.Y + 50));
        return new Polygon2D { Color = c, Polygon = pts.ToArray() };
    }

    private Button MenuButton(string text, Action onPressed)
    {
        var b = Ui.Btn(text, onPressed, 22, 320, 52);
        b.Alignment = HorizontalAlignment.Left;
        return b;
    }

    private void SetSide(Control content)
    {
        // QueueFree removes the old panel at the end of the frame, so the side container holds one
        // content child at a time.
        _sideContent?.QueueFree();
        _sideContent = content;
        _side.AddChild(content);
        _side.Visible = true;
    }

    private void HideSide()
    {
        _sideContent?.QueueFree();
        _sideContent = null;
        _side.Visible = false;
    }

    // ---------- single player ----------

    private void ShowSinglePlayer()
    {
        var root = new VBoxContainer();
        root.AddThemeConstantOverride("separation", 10);
        root.AddChild(Ui.Lbl("Single Player", 30));
        root.AddChild(Ui.Lbl("Your worlds are saved locally and can be loaded back in at any time.", 14, Ui.Muted));
        root.AddChild(Ui.Sep());

        _worldList = new ItemList { CustomMinimumSize = new Vector2(0, 180), SelectMode = ItemList.SelectModeEnum.Single };
        // Double-clicking or pressing Enter on a row loads that world, the same as the Load In
        // button.
        _worldList.ItemActivated += _ => PlaySelected();
        root.AddChild(_worldList);
        RefreshWorlds();
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 10);
        row.AddChild(Ui.Btn("Load In", PlaySelected, 18, 160, 44));
        row.AddChild(Ui.Btn("Delete", DeleteSelected, 18, 120, 44));
        root.AddChild(row);

        root.AddChild(Ui.Spacer(8));
        root.AddChild(Ui.Lbl("New world", 20));
        _newName = Ui.Edit("World name", "My World", 260);
        _newName.MaxLength = 32;
        root.AddChild(_newName);
        var seedRow = new HBoxContainer();
        seedRow.AddThemeConstantOverride("separation", 10);
        _newSeed = Ui.Edit("Seed (number, blank = random)", "", 220);
        seedRow.AddChild(_newSeed);
        _newSize = new OptionButton { CustomMinimumSize = new Vector2(180, 40), FocusMode = FocusModeEnum.None };
        _newSize.AddItem("The island (17 km, five towns)", 17600);
        _newSize.AddItem("Classic small (1 km)", 1024);
        _newSize.AddItem("Classic medium (2 km)", 2048);
        _newSize.AddItem("Classic large (4 km)", 4096);
        _newSize.Selected = 0;
        seedRow.AddChild(_newSize);
        root.AddChild(seedRow);
        root.AddChild(Ui.Btn("Create & Load In", CreateAndPlay, 18, 200, 44));

        root.AddChild(Ui.Spacer(4));
        root.AddChild(Ui.Btn("Back", HideSide, 16, 100, 36));
        SetSide(root);
    }

    private void RefreshWorlds()
    {
        _worlds = LocalWorlds.List();
        _worldList.Clear();
        foreach (var w in _worlds)
        {
            // LastPlayed is read as Unix seconds, and 0 or less shows "never". The T in the date
            // string is swapped for a space.
            string last = w.LastPlayed > 0 ? Time.GetDatetimeStringFromUnixTime(w.LastPlayed).Replace("T", " ") : "never";
            // Sizes are stored in metres and shown in km with at most one decimal, so 17600 shows
            // as 17.6 and 2048 as 2.
            _worldList.AddItem($"{w.Name}    seed {w.Seed}  ·  {w.MapSize / 1000f:0.#} km  ·  last played {last}");
        }
        // The first world is preselected, so Load In works right away.
        if (_worlds.Count > 0) _worldList.Select(0);
    }

    private LocalWorldInfo Selected()
    {
        var sel = _worldList.GetSelectedItems();
        // Returns null when nothing is selected or the row index is past the end of _worlds. Row i
        // always matches _worlds[i], because both are filled in one pass.
        if (sel.Length == 0 || sel[0] >= _worlds.Count) return null;
        return _worlds[sel[0]];
    }

    private void PlaySelected()
    {
        var w = Selected();
        if (w == null) { _status.Text = "Select a world first, or create one."; return; }
        LocalWorlds.Start(w, GetTree());
    }

    private void DeleteSelected()
    {
        var w = Selected();
        if (w == null) return;
        var dlg = new ConfirmationDialog { DialogText = "Delete world \"" + w.Name + "\" and everything built in it?", Title = "Delete world" };
        // The lambda holds on to the world chosen when the dialog opened, not whatever is selected
        // when Delete is confirmed. The list is then read again from LocalWorlds.
        dlg.Confirmed += () => { LocalWorlds.Delete(w); RefreshWorlds(); };
        AddChild(dlg);
        dlg.PopupCentered();
    }

    private void CreateAndPlay()
    {
        long seed;
        // A number is used as it is. Any other text is turned into a seed by hashing it. Blank
        // text gives a random seed from 0 to 999999.
        if (!long.TryParse(_newSeed.Text.Trim(), out seed))
            seed = _newSeed.Text.Trim().Length > 0 ? _newSeed.Text.Trim().Hash() : GD.Randi() % 1000000;
        // The item ids given in ShowSinglePlayer are map sizes in metres, so the selected id goes
        // straight to Create.
        int size = _newSize.GetSelectedId();
        var w = LocalWorlds.Create(_newName.Text, seed, size);
        LocalWorlds.Start(w, GetTree());
    }

    // ---------- multiplayer ----------

    private void ShowMultiplayer()
    {
        var root = new VBoxContainer();
        root.AddThemeConstantOverride("separation", 10);
        root.AddChild(Ui.Lbl("Multiplayer", 30));
        root.AddChild(Ui.Lbl("Join the official server, or any server by its address.", 14, Ui.Muted));
        root.AddChild(Ui.Sep());

        // Puts the official address into the field first, so DoConnect parses it and saves it as
        // the last server.
        root.AddChild(Ui.Btn("JOIN OFFICIAL SERVER", () => { _mpAddr.Text = UpdateCore.OfficialServer; DoConnect(); }, 20, 320, 50));
        root.AddChild(Ui.Lbl("Voice chat: hold V to talk to players near you.", 13, Ui.Muted));
        root.AddChild(Ui.Sep());

        root.AddChild(Ui.Lbl("Player name", 15, Ui.Muted));
        _mpName = Ui.Edit("Name", ClientSettings.PlayerName, 260);
        _mpName.MaxLength = 20;
        root.AddChild(_mpName);
        root.AddChild(Ui.Lbl("Server address (ip or ip:port)", 15, Ui.Muted));
        _mpAddr = Ui.Edit(UpdateCore.OfficialServer, ClientSettings.LastServer == "127.0.0.1:7777" ? UpdateCore.OfficialServer : ClientSettings.LastServer, 260);
        _mpAddr.TextSubmitted += _ => DoConnect();
        root.AddChild(_mpAddr);

        _connectBtn = Ui.Btn("Connect", DoConnect, 18, 160, 44);
        root.AddChild(_connectBtn);
        root.AddChild(Ui.Spacer(4));
        // Back cancels a connection in progress before it frees the panel, and clears _connecting
        // so a later Connect is not ignored.
        root.AddChild(Ui.Btn("Back", () => { if (_connecting) { Net.I.CancelConnect(); _connecting = false; } HideSide(); }, 16, 100, 36));
        SetSide(root);
    }

    private void DoConnect()
    {
        if (_connecting) return;
        // Port 7777 is used when the address gives no port.
        if (!Net.TryParseAddress(_mpAddr.Text, out string host, out int port, 7777))
        {
            _status.Text = "Enter an address like 203.0.113.5:7777";
            return;
        }
        // A blank name is saved as "Survivor". The name and address are saved before the attempt,
        // so they are remembered even if it fails.
        ClientSettings.PlayerName = _mpName.Text.Trim().Length == 0 ? "Survivor" : _mpName.Text.Trim();
        ClientSettings.LastServer = _mpAddr.Text.Trim();
        ClientSettings.Save();
        _connecting = true;
        _connectBtn.Disabled = true;
        _connectBtn.Text = "Connecting...";
        _status.Text = "";
        // The callback clears _connecting and shows the reason it was given. The button and label
        // are touched only if they still exist, because Back or another panel may have freed them
        // by then.
        Net.I.ConnectAndEnterWorld(host, port, reason =>
        {
            _connecting = false;
            if (GodotObject.IsInstanceValid(_connectBtn)) { _connectBtn.Disabled = false; _connectBtn.Text = "Connect"; }
            if (GodotObject.IsInstanceValid(_status)) _status.Text = reason;
        });
    }

    /// <summary>
    /// Only clears the flag. The button label is reset by the ConnectAndEnterWorld callback.
    /// </summary>
    private void OnConnectFailed() => _connecting = false;

    private void ShowCharacter() => SetSide(CharacterUi.Build(HideSide));

    private void ShowSettings()
    {
        var s = new SettingsPanel();
        // Closing the settings panel empties the side area, the same as Back on the other panels.
        s.Closed += HideSide;
        SetSide(s);
    }
}

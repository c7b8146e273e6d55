/*
 * Builds the whole overlay in code once in _Ready, then keeps it current each frame from the local
 * player, the player's mount and the world in _Process. _UnhandledInput switches between panels by
 * priority. The flags _invOpen, _paused and _buildOpen decide the mouse mode and whether player
 * input is blocked. Every inventory change, placement, gather or interaction is sent as a request
 * to World, and slot views redraw only when the inventory or chest raises Changed. At startup,
 * environment variables can schedule a teleport, a fixed camera, an open panel or item moves.
 */
using System;
using Godot;
using System.Collections.Generic;

namespace ZaltaNia;

/// <summary>Bars, hotbar, open inventory and the build menu, built in code.</summary>
public partial class Hud : CanvasLayer
{
	/// <summary>
	/// Parent of every HUD control; it ignores the mouse so clicks reach the game except where a
	/// child stops them, and hiding it hides the whole overlay.
	/// </summary>
	private Control _root;
    /// <summary>
    /// P is read through W.Local every time it is used, so code touching P needs a local player;
    /// _Process and _UnhandledInput return early while there is none.
    /// </summary>
    private World W => World.I;
    private Player P => W.Local;


    private ProgressBar _health, _stamina;
    private readonly List<SlotView> _hotbar = new();
    private Label _prompt, _info, _buildHint;
    private VBoxContainer _messages, _gains;

    private Label _healthText, _dragonText;
    private ProgressBar _dragonBar;
    /// <summary>
    /// Both cached values start at -1, so the first frame always writes the bar text; after that
    /// the text is rebuilt only when the whole number changes, or for the mount bar the mount.
    /// </summary>
    private int _shownHp = -1;
    private int _shownDragonHp = -1;
    private Mounts.Dragon _shownMount;
    private Compass.View _compass;
    private MapUi.View _map;
    private bool _mapOpen;

    private PanelContainer _invPanel, _chestPanel, _buildPanel, _pausePanel;
    private Control _dropZone;
    private VBoxContainer _pauseBox;
    private SettingsPanel _settings;
    private readonly List<SlotView> _invSlots = new();
    private readonly List<SlotView> _chestSlots = new();
    private readonly List<Button> _buildButtons = new();

    /// <summary>
    /// These three flags feed AnyPanelOpen and UpdateMouseMode; _mapOpen is tracked apart and frees
    /// neither the mouse nor input.
    /// </summary>
    private bool _invOpen, _buildOpen, _paused;
    private float _fpsTimer;

    /// <summary>
    /// BuildType is changed by the build menu buttons, number keys 1-7 and the scroll wheel;
    /// BuildRot counts quarter turns and wraps 3 to 0.
    /// </summary>
    public PieceType BuildType;
    public int BuildRot;
    /// <summary>
    /// Preview node parented under World, not the HUD; it is rebuilt whenever BuildType differs
    /// from _ghostType, and a null _ghost forces the first build.
    /// </summary>
    private Node3D _ghost;
    private PieceType _ghostType = (PieceType)255;
    /// <summary>
    /// Seconds left before another swing, gather or placement may fire.
    /// </summary>
    private float _swingCooldown;
    /// <summary>
    /// Swing strength set to 1 or 0.6, decayed to 0 in UpdateInteraction and turned into a camera
    /// offset there.
    /// </summary>
    private float _swingAnim;
    private const float InteractRange = 3.6f;
    private HBoxContainer _hotbarBox;

    public bool AnyPanelOpen => _invOpen || _paused || _buildOpen;

    /// <summary>
    /// False while mounted; otherwise reads the inventory slot at the selected hotbar index.
    /// </summary>
    private bool HammerOut => !P.Mounted && Items.ToolOf(W.LocalInventory.Slots[P.Hotbar].Id) == ToolKind.Hammer;

    /// <summary>
    /// Mounted players count as holding nothing, which blocks empty swings in UpdateInteraction.
    /// </summary>
    private ToolKind HeldTool => P.Mounted ? ToolKind.None : Items.ToolOf(W.LocalInventory.Slots[P.Hotbar].Id);

	public override void _Ready()
    {
		// Layer 10 draws this canvas above any canvas layer with a lower number.
		Layer = 10;
		_root = new Control { Name = "HudRoot", MouseFilter = Control.MouseFilterEnum.Ignore, Theme = Ui.Theme
        };
        Ui.FullRect(_root);
        AddChild(_root);

		_root.AddChild(Crosshair.Build());
		_root.AddChild(Chat.BuildHud());
        _root.AddChild(Voice.BuildHud());
		
        // bars, bottom left
        var bars = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        // Anchored bottom-left and grown upward, so the box spans from 84 to 24 pixels above the
        // bottom edge and extra bars push upward.
        bars.SetAnchorsPreset(Control.LayoutPreset.BottomLeft);
        bars.OffsetLeft = 24;
        bars.OffsetTop = -84;
        bars.OffsetBottom = -24;
        bars.OffsetRight = 260;
        bars.GrowVertical = Control.GrowDirection.Begin;
        _health = Bar(new Color(0.80f, 0.30f, 0.28f));
        _stamina = Bar(new Color(0.85f, 0.75f, 0.30f));
        _health.CustomMinimumSize = new Vector2(230, 20);
        _healthText = BarText(_health);
        // Mount health bar, shown only while riding.
        _dragonBar = Bar(new Color(0.24f, 0.50f, 0.86f));
        // Matches the 1000 divisor used for the mount percentage in _Process.
        _dragonBar.MaxValue = 1000;
        _dragonBar.CustomMinimumSize = new Vector2(230, 20);
        _dragonBar.Visible = false;
        _dragonText = BarText(_dragonBar);
        // End alignment packs the bars at the bottom; the mount bar is added first so it sits
        // above health.
        bars.Alignment = BoxContainer.AlignmentMode.End;
        bars.AddChild(_dragonBar);
        bars.AddChild(_health);
        bars.AddChild(_stamina);
        // Hidden, though _Process still writes its value every frame.
        _stamina.Visible = false;
        _root.AddChild(bars);

        // message log, just above the bars
        _messages = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        _messages.Alignment = BoxContainer.AlignmentMode.End;
        _messages.SetAnchorsPreset(Control.LayoutPreset.BottomLeft);
        _messages.OffsetLeft = 24;
        // A 230-pixel-tall strip ending 100 pixels above the bottom, which clears the bars.
        _messages.OffsetTop = -330;
        _messages.OffsetBottom = -100;
        _messages.OffsetRight = 520;
        _messages.GrowVertical = Control.GrowDirection.Begin;
        _root.AddChild(_messages);

        // pickup gains, just right of the crosshair
        _gains = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        // Center anchoring plus a 40-pixel left offset puts the gains column just right of the
        // crosshair.
        _gains.SetAnchorsPreset(Control.LayoutPreset.Center);
        _gains.OffsetLeft = 40;
        _gains.OffsetTop = -10;
        _gains.OffsetRight = 300;
        _gains.OffsetBottom = 120;
        _root.AddChild(_gains);

        // interaction prompt, center bottom
        _prompt = Ui.Lbl("", 18, Ui.Text, HorizontalAlignment.Center);
        _prompt.SetAnchorsPreset(Control.LayoutPreset.Center);
        _prompt.OffsetLeft = -300;
        _prompt.OffsetRight = 300;
        _prompt.OffsetTop = 40;
        _prompt.OffsetBottom = 70;
        _prompt.MouseFilter = Control.MouseFilterEnum.Ignore;
        _root.AddChild(_prompt);
        _buildHint = Ui.Lbl("", 14, Ui.Muted, HorizontalAlignment.Center);
        _buildHint.SetAnchorsPreset(Control.LayoutPreset.Center);
        _buildHint.OffsetLeft = -300;
        _buildHint.OffsetRight = 300;
        _buildHint.OffsetTop = 70;
        _buildHint.OffsetBottom = 92;
        _buildHint.MouseFilter = Control.MouseFilterEnum.Ignore;
        _root.AddChild(_buildHint);

        // coordinate and fps readout, top right
        _info = Ui.Lbl("", 14, Ui.Muted, HorizontalAlignment.Right);
        _info.SetAnchorsPreset(Control.LayoutPreset.TopRight);
        _info.OffsetLeft = -420;
        _info.OffsetRight = -16;
        _info.OffsetTop = 12;
        _info.OffsetBottom = 90;
        _info.GrowHorizontal = Control.GrowDirection.Begin;
        _info.MouseFilter = Control.MouseFilterEnum.Ignore;
        _root.AddChild(_info);

        // hotbar, bottom center
        var hotbarBox = new HBoxContainer();
        // The hotbar is always six slots; that six recurs in QuickMove's ranges, the number keys
        // and the scroll wrap.
        hotbarBox.AddThemeConstantOverride("separation", 6);
        hotbarBox.SetAnchorsPreset(Control.LayoutPreset.CenterBottom);
        hotbarBox.GrowHorizontal = Control.GrowDirection.Both;
        hotbarBox.GrowVertical = Control.GrowDirection.Begin;
        hotbarBox.OffsetTop = -84;
        hotbarBox.OffsetBottom = -20;
        for (int i = 0; i < 6; i++)
        {
            // Container 0 is the local inventory, so hotbar slot i shows inventory slot i.
            var sv = new SlotView(0, i, this) { Hot = true };
            _hotbar.Add(sv);
            hotbarBox.AddChild(sv);
        }
        _root.AddChild(hotbarBox);
        _hotbarBox = hotbarBox;

        // drop zone under the open panels
        _dropZone = new DropZone(this) { Visible = false };
        // Added before the panels, so it lies beneath them in draw order; SetInventoryOpen shows
        // it only while the inventory is open.
        Ui.FullRect(_dropZone);
        _root.AddChild(_dropZone);

        // inventory panel, center
        _invPanel = new PanelContainer { Visible = false };
        _invPanel.SetAnchorsPreset(Control.LayoutPreset.Center);
        _invPanel.GrowHorizontal = Control.GrowDirection.Both;
        _invPanel.GrowVertical = Control.GrowDirection.Both;
        _invPanel.OffsetLeft = -230;
        _invPanel.OffsetRight = 230;
        _invPanel.OffsetTop = -40;
        _invPanel.OffsetBottom = 40;
        var invBox = new VBoxContainer();
        invBox.AddChild(Ui.Lbl("Inventory", 20));
        var backpackGrid = new GridContainer { Columns = 6 };
        backpackGrid.AddThemeConstantOverride("h_separation", 6);
        backpackGrid.AddThemeConstantOverride("v_separation", 6);
        var hotbarGrid = new GridContainer { Columns = 6 };
        hotbarGrid.AddThemeConstantOverride("h_separation", 6);
        hotbarGrid.AddThemeConstantOverride("v_separation", 6);
        // Slot index equals inventory index: slots 0-5 go to the hotbar grid shown below, and the
        // rest go to the backpack grid.
        for (int i = 0; i < W.LocalInventory.Size; i++)
        {
            var sv = new SlotView(0, i, this) { Hot = i < 6 };
            _invSlots.Add(sv);
            (i < 6 ? hotbarGrid : backpackGrid).AddChild(sv);
        }
        invBox.AddChild(backpackGrid);
        invBox.AddChild(Ui.Lbl("Hotbar", 13, Ui.Muted));
        invBox.AddChild(hotbarGrid);
        invBox.AddChild(Ui.Lbl("Drag to move or swap. Shift-click or Ctrl-click sends an item to the hotbar, or from the hotbar back to the backpack.", 13, Ui.Muted));
        invBox.AddChild(Ui.Lbl("With a chest open, Shift-click moves between the chest and you. Drag outside (or press Q) to drop. Tab closes.", 13, Ui.Muted));
        _invPanel.AddChild(invBox);
        _root.AddChild(_invPanel);

        // chest panel, above the inventory
        _chestPanel = new PanelContainer { Visible = false };
        _chestPanel.SetAnchorsPreset(Control.LayoutPreset.Center);
        _chestPanel.GrowHorizontal = Control.GrowDirection.Both;
        _chestPanel.GrowVertical = Control.GrowDirection.Both;
        _chestPanel.OffsetLeft = -230;
        _chestPanel.OffsetRight = 230;
        _chestPanel.OffsetTop = -250;
        _chestPanel.OffsetBottom = -60;
        var chestBox = new VBoxContainer();
        chestBox.AddChild(Ui.Lbl("Chest", 20));
        var chestGrid = new GridContainer { Columns = 6 };
        chestGrid.AddThemeConstantOverride("h_separation", 6);
        chestGrid.AddThemeConstantOverride("v_separation", 6);
        // Chest slots use container 1, and their count is fixed here from ChestInventory.Size.
        for (int i = 0; i < W.ChestInventory.Size; i++)
        {
            var sv = new SlotView(1, i, this);
            _chestSlots.Add(sv);
            chestGrid.AddChild(sv);
        }
        chestBox.AddChild(chestGrid);
        _chestPanel.AddChild(chestBox);
        _root.AddChild(_chestPanel);

        // build menu, center right
        _buildPanel = new PanelContainer { Visible = false };
        _buildPanel.SetAnchorsPreset(Control.LayoutPreset.CenterRight);
        _buildPanel.GrowHorizontal = Control.GrowDirection.Begin;
        _buildPanel.GrowVertical = Control.GrowDirection.Both;
        _buildPanel.OffsetRight = -24;
        var buildBox = new VBoxContainer();
        buildBox.AddChild(Ui.Lbl("Build", 20));
        buildBox.AddChild(Ui.Lbl("Hammer out: scroll or keys 1-7 pick a piece, R rotates,\nleft click places, right click demolishes your own piece.", 13, Ui.Muted));
        // idx copies i because every lambda would otherwise capture the same loop variable and see
        // its final value.
        for (int i = 0; i < BuildDefs.All.Length; i++)
        {
            var def = BuildDefs.All[i];
            int idx = i;
            // Stone is left out of the label when the piece needs none.
            string cost = def.Stone > 0 ? $"{def.Wood} wood, {def.Stone} stone" : $"{def.Wood} wood";
            var btn = Ui.Btn($"{i + 1}. {def.Name}   ({cost})", () => { BuildType = (PieceType)idx; RefreshBuildButtons(); }, 16, 300, 36);
            btn.Alignment = HorizontalAlignment.Left;
            _buildButtons.Add(btn);
            buildBox.AddChild(btn);
        }
        _buildPanel.AddChild(buildBox);
        _root.AddChild(_buildPanel);

        // pause menu, center
        _pausePanel = new PanelContainer { Visible = false };
        _pausePanel.SetAnchorsPreset(Control.LayoutPreset.Center);
        _pausePanel.GrowHorizontal = Control.GrowDirection.Both;
        _pausePanel.GrowVertical = Control.GrowDirection.Both;
        _pausePanel.CustomMinimumSize = new Vector2(360, 0);
        _pauseBox = new VBoxContainer();
        _pauseBox.AddThemeConstantOverride("separation", 10);
        _pausePanel.AddChild(_pauseBox);
        _root.AddChild(_pausePanel);
		// The pause box is filled here and rebuilt each time the game pauses.
		BuildPauseMenu();

        _map = MapUi.Build(_root);
        _compass = Compass.Build(_root);

        // Inventory changes redraw the slots through these handlers, which _ExitTree removes
        // again.
        W.LocalInventory.Changed += RefreshSlots;
        W.ChestInventory.Changed += RefreshSlots;
        RefreshSlots();
        RefreshBuildButtons();
        GetViewport().SizeChanged += () =>
		{ 
		};
		
		// ZALTANIA_TP holds comma-separated x,z with optional yaw,pitch in degrees; the player
		// lands 1.2 above the terrain height at (x, z).
		var tp = System.Environment.GetEnvironmentVariable("ZALTANIA_TP");
		if (tp != null)
		{
            // Teleport once the scene is up; retry until our player exists.
            int tries = 0;
            // Declared null first so the lambda can schedule itself again through the timer.
            Action go = null;
            go = () =>
			{
                var p = tp.Split(',');
                float[] v = new float[p.Length];
                for (int i = 0; i < p.Length; i++)
                {
					v[i] = float.Parse(p[i], System.Globalization.CultureInfo.InvariantCulture);
				}

                // With no local player yet, it retries every 0.4 seconds up to 60 times after the
                // first 1.2-second delay, and the text is parsed again on each try.
                if (W.Local == null && tries++ < 60)
                {
                    GetTree().CreateTimer(0.4).Timeout += go;
   
                    return;
                }
                // The teleport applies only where Game.RunsServerLogic holds; rotation needs all
                // four values.
                if (W.Local != null && Game.RunsServerLogic)
                {
                    W.Local.Teleport(new Vector3(v[0], W.Gen.Height(v[0], v[1]) + 1.2f, v[1]));
                    if (v.Length > 3)
                    {
					W.Local.Yaw = Mathf.DegToRad(v[2]);
					W.Local.Pitch = Mathf.DegToRad(v[3]);
					}
                }
            };
            GetTree().CreateTimer(1.2).Timeout += go;
        }
        // ZALTANIA_CAM holds six values: x, height, z of the eye and x, height, z of the target,
        // with each height added to the terrain there; "0,10,0,50,2,50" looks from 10 above ground
        // at (0,0) toward 2 above ground at (50,50).
        var cam = System.Environment.GetEnvironmentVariable("ZALTANIA_CAM");
        if (cam != null)
		{
            // Look at a point from a spot, no player involved.
            GetTree().CreateTimer(1.4).Timeout += () =>
            {
                // The new camera goes under World and becomes current, and the HUD root is hidden
                // for a bare view.
                var p = cam.Split(',');
                float[] v = new float[p.Length];
                for (int i = 0; i < p.Length; i++)
				{
                    v[i] = float.Parse(p[i], System.Globalization.CultureInfo.InvariantCulture);
                }
                var pos = new Vector3(v[0], W.Gen.Height(v[0], v[2]) + v[1], v[2]);
                var look = new Vector3(v[3], W.Gen.Height(v[3], v[5]) + v[4], v[5]);
                var cam2 = new Camera3D { TopLevel = true, Far = 4000, Fov = 70 };
                W.AddChild(cam2);
                cam2.LookAtFromPosition(pos, look, Vector3.Up);
                cam2.Current = true;
                _root.Visible = false;
            };
        }
        // ZALTANIA_OPEN set to "map" or "inventory" opens that view 1.5 seconds after startup.
        if (System.Environment.GetEnvironmentVariable("ZALTANIA_OPEN") == "map")
        {
            GetTree().CreateTimer(1.5).Timeout += () => SetMapOpen(true);
        }
        if (System.Environment.GetEnvironmentVariable("ZALTANIA_OPEN") == "inventory")
        {
            GetTree().CreateTimer(1.5).Timeout += () => SetInventoryOpen(true);
        }
        // ZALTANIA_QUICK lists container:index pairs such as "0:7,1:0", each run through
        // QuickMove with shift false.
        var quick = System.Environment.GetEnvironmentVariable("ZALTANIA_QUICK");
        if (quick != null)
        {
            GetTree().CreateTimer(2.2).Timeout += () =>
            {
                foreach (var p in quick.Split(','))
                {
                    var pp = p.Split(':');
                    QuickMove(int.Parse(pp[0]), int.Parse(pp[1]), false);
                }
            };
        }
    }

    public override void _ExitTree()
    {
        // World.I may already be gone during teardown, so unsubscribing is guarded.
        if (World.I != null)
        {
            World.I.LocalInventory.Changed -= RefreshSlots;
            World.I.ChestInventory.Changed -= RefreshSlots;
        }
        // The ghost lives under World, not this layer, so it is freed here explicitly.
        _ghost?.QueueFree();
    }

    /// <summary>A number over a bar, so the eye reads exact values without hunting the tip.</summary>
    private static Label BarText(ProgressBar bar)
    {
        var l = Ui.Lbl("", 13, Colors.White, HorizontalAlignment.Center);
        l.VerticalAlignment = VerticalAlignment.Center;
        // The dark outline keeps the white number readable over both fill and background.
        l.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0, 0.85f));
        l.AddThemeConstantOverride("outline_size", 4);
        l.MouseFilter = Control.MouseFilterEnum.Ignore;
        Ui.FullRect(l);
        bar.AddChild(l);
        return l;
    }

    private static ProgressBar Bar(Color fill)
    {
        // Every bar starts full on a 0 to 100 range; the mount bar raises its maximum afterward.
        var b = new ProgressBar
        {
            MinValue = 0,
            MaxValue = 100,
            Value = 100,
            ShowPercentage = false,
            CustomMinimumSize = new Vector2(230, 12),
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        b.AddThemeStyleboxOverride("fill", Ui.Flat(fill, fill, 3, 0));
        b.AddThemeStyleboxOverride("background", Ui.Flat(new Color(0, 0, 0, 0.45f), new Color(0, 0, 0, 0.6f), 3, 0));
        return b;
    }

    private void BuildPauseMenu()
    {
		// QueueFree defers deletion, so the old children disappear at the end of the frame while
		// the new ones are added now.
		foreach (var child in _pauseBox.GetChildren())
		{
            child.QueueFree();
        }
        // Any settings panel was among the freed children, so the reference is dropped.
        _settings = null;

        _pauseBox.AddChild(Ui.Lbl("Paused", 28));
        _pauseBox.AddChild(Ui.Lbl(W.IsHost ? "Single player" : "Connected to " + W.ServerName, 14, Ui.Muted));
        _pauseBox.AddChild(Ui.Sep());
        _pauseBox.AddChild(Ui.Btn("Resume", () => SetPaused(false), 20, 300, 44));
        _pauseBox.AddChild(Ui.Btn("Settings", ShowSettings, 20, 300, 44));
        string quitLabel = W.IsHost ? "Save & Quit to Menu" : "Disconnect";
        // Both the host and the client leave through W.LeaveToMenu; only the label differs.
        _pauseBox.AddChild(Ui.Btn(quitLabel, () => W.LeaveToMenu(""), 20, 300, 44));
		
    }

    /// <summary>Replaces the menu with the settings panel until it closes.</summary>
    private void ShowSettings()
    {
        // The settings panel takes the whole pause box until its Closed event rebuilds the menu.
        foreach (var child in _pauseBox.GetChildren())
		{
            child.QueueFree();
        }
        _settings = new SettingsPanel();
        _settings.Closed += () =>
        {
            // The chosen view distance reaches the terrain only when settings close.
            W.Terrain.ViewDistance = ClientSettings.ViewDistance;
            BuildPauseMenu();
        };
        _pauseBox.AddChild(_settings);
        
    }

    private void SetMapOpen(bool open)
    {
        _mapOpen = open;
        MapUi.SetOpen(_map, W, open);
    }

    public void SetInventoryOpen(bool open) 
	{
		// Opening the inventory closes the map, so the two are never open together through this
		// method.
		if (open && _mapOpen)
		{
			SetMapOpen(false);
		}
		_invOpen = open; _invPanel.Visible = open;
        if (_dropZone != null)
		{
			_dropZone.Visible = open;
		}
       
        // The chest panel follows the inventory only while World has an open chest id of 0 or
        // more.
        _chestPanel.Visible = open && W.OpenChestId >= 0;
        // Closing the inventory also closes any open chest: a request goes out with the chest id,
        // and OpenChestId is reset to -1 locally.
        if (!open && W.OpenChestId >= 0) { W.RequestInteract(3, W.OpenChestId); W.OpenChestId = -1; }
        UpdateMouseMode();
    }

	/// <summary>Something was opened, from inside here or elsewhere.</summary>
	public void OpenChest()
    {
		// Opens the inventory first if needed, then shows the chest panel directly, because
		// SetInventoryOpen shows it only when OpenChestId is already set.
		if (!_invOpen)
        {
            SetInventoryOpen(true);
        }
        _chestPanel.Visible = true;
        RefreshSlots();
    }
    
    public void CloseChest()
    {
        // Only the panel is hidden; the inventory stays open and OpenChestId is left unchanged.
        _chestPanel.Visible = false;
    }

	private void SetPaused(bool paused)
	{
        if (paused && _mapOpen)
        {
            SetMapOpen(false);
        }
		// Pausing rebuilds the menu, so a settings panel left from an earlier pause is replaced
		// and the host or server line is current.
		_paused = paused; _pausePanel.Visible = paused; if (paused)
        { 
             BuildPauseMenu();
    
        }
        UpdateMouseMode();
    }

    private void SetBuildOpen(bool open)
	{
        _buildOpen = open; _buildPanel.Visible = open; UpdateMouseMode();
    }

    private void UpdateMouseMode()
    {
        // The build menu frees the mouse but is left out of InputBlocked, so the player can still
        // move with it open; an open chat blocks input without freeing the mouse.
        Input.MouseMode = (_invOpen || _paused || _buildOpen) ? Input.MouseModeEnum.Visible : Input.MouseModeEnum.Captured;
        if (W.Local != null)
        {
			W.Local.InputBlocked = _invOpen || _paused || Chat.Open;
		}

    }
    
    /// <summary>Something opened or closed a modal panel from outside.</summary>
    public void RefreshInput() => UpdateMouseMode();
    

    private void RefreshSlots()
	{
        var inv = W.LocalInventory;
        for (int i = 0; i < _hotbar.Count; i++)
		{
            // The selected slot is highlighted in both the hotbar and the inventory panel; since
            // P.Hotbar stays from 0 to 5, backpack slots are never highlighted.
            _hotbar[i].Set(inv.Slots[i], i == P.Hotbar);
        }

        for (int i = 0; i < _invSlots.Count; i++)
		{ 
            _invSlots[i].Set(inv.Slots[i], i == P.Hotbar); 
 
        }
        for (int i = 0; i < _chestSlots.Count; i++)
        {
			// Chest slots are never highlighted.
			_chestSlots[i].Set(W.ChestInventory.Slots[i], false); 
        }
    }

    private void RefreshBuildButtons()
	{
		for (int i = 0; i < _buildButtons.Count; i++)
        {
			// Only the button at the current BuildType index gets the accent tint.
			_buildButtons[i].Modulate = (int)BuildType == i ? Ui.Accent : Colors.White;
        }
    }

    /// <summary>Shift-click: moves a stack between backpack and open chest, or within the backpack.</summary>
    public void QuickMove(int container, int index, bool shift)
    {
        // Routes a stack by source: chest to backpack, then hotbar; inventory with the chest open
        // and shift held to chest; hotbar to backpack; backpack to hotbar.
        var inv = W.LocalInventory;
        var chest = W.ChestInventory;
        var from = container == 0 ? inv : chest;
        // Out-of-range indexes and empty slots do nothing.
        if (index < 0 || index >= from.Size || from.Slots[index].IsEmpty) return;
        var id = from.Slots[index].Id;
        bool chestOpen = _chestPanel.Visible;
        int toC; int toS;
        // Chest items prefer the backpack, slots 6 up to Size, and fall back to the hotbar, slots
        // 0 to 5.
        if (container == 1) 
		{
			toC = 0; toS = QuickTarget(inv, id, 6, inv.Size);
            if (toS < 0) toS = QuickTarget(inv, id, 0, 6);
        }
        else if (chestOpen && shift) { toC = 1; toS = QuickTarget(chest, id, 0, chest.Size); }
        else if (index < 6) { toC = 0; toS = QuickTarget(inv, id, 6, inv.Size); }
        else { toC = 0; toS = QuickTarget(inv, id, 0, 6); }
        // The message follows the target: chest full; hotbar full when the source was a backpack
        // slot; otherwise "No room."
        if (toS < 0) { Message(toC == 1 ? "The chest is full." : (container == 0 && index >= 6) ? "The hotbar is full." : "No room."); return; }
        // Only a target slot is chosen here; the move itself is a request to World, and the view
        // redraws on Changed.
        OnSlotDrop(container, index, toC, toS);
    }

    private static int QuickTarget(Inventory inv, ItemId id, int a, int b)
    {
        // Scans the range from a up to b in two passes: first a slot with the same item below
        // MaxStack, then the first empty slot; it returns -1 when neither exists. If Items.Get
        // returns null, only empty slots qualify. With a MaxStack of 50 and slots [Wood 50, empty,
        // Wood 10], it returns 2, not 1.
        var def = Items.Get(id);
        for (int i = a; i < b; i++)
		{
			if (inv.Slots[i].Id == id && def != null && inv.Slots[i].Count < def.MaxStack)
			{
				return i;
			}
        }
        for (int i = a; i < b; i++)
		{
			if (inv.Slots[i].IsEmpty)
			{
				return i;
			}
        }
        return -1;
    }

    public void OnSlotDrop(int fromC, int fromS, int toC, int toS)
	{
		// Dropping on the same slot does nothing; any other pair goes to World as a move request.
		if (fromC == toC && fromS == toS) return;
        W.RequestMoveItem(fromC, fromS, toC, toS);
    }
    
    public void OnDropToWorld(int container, int slot)
	{
		// Only inventory slots can be dropped into the world; chest slots are ignored.
		if (container == 0)
        {
            W.RequestDrop(slot, 0);
        }
    }

    // Messages ---------------------------------------------------------


    public void Message(string text)
    {
        // Word-wrapped so long messages stay inside the 496-pixel-wide log.
        var l = Ui.Lbl(text, 15);
        l.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        l.MouseFilter = Control.MouseFilterEnum.Ignore;
        _messages.AddChild(l);
        // RemoveChild runs before QueueFree so the child count drops at once; a child that was
        // only queued would still be counted and the loop would not end.
        while (_messages.GetChildCount() > 6) { var c = _messages.GetChild(0); _messages.RemoveChild(c); c.QueueFree(); }
        // Each line stays 6 seconds, fades over 1 second, then frees itself unless trimming
        // already freed it.
        var tw = l.CreateTween();
        tw.TweenInterval(6);
        tw.TweenProperty(l, "modulate:a", 0.0f, 1.0f);
        tw.TweenCallback(Callable.From(() => { if (GodotObject.IsInstanceValid(l)) l.QueueFree(); }));
    }

    public void Gain(ItemId item, int count)
    {
        var l = Ui.Lbl($"+{count} {Items.NameOf(item)}", 17, Ui.Good);
        l.MouseFilter = Control.MouseFilterEnum.Ignore;
        _gains.AddChild(l);
        // At most five gain lines; each shows for 1.2 seconds and fades over 0.5.
        while (_gains.GetChildCount() > 5) { var c = _gains.GetChild(0); _gains.RemoveChild(c); c.QueueFree(); }
        var tw = l.CreateTween();
        tw.TweenInterval(1.2);
        tw.TweenProperty(l, "modulate:a", 0.0f, 0.5f);
        tw.TweenCallback(Callable.From(() => { if (GodotObject.IsInstanceValid(l)) l.QueueFree(); }));
    }

    public override void _Process(double delta)
    {
        if (W.Local == null) return;
        _health.Value = P.State.Health;
        // The text rounds health up and clamps it at 0: 37.2 shows "38 / 100", and -3 shows "0 /
        // 100".
        int hp = Mathf.Max(0, Mathf.CeilToInt(P.State.Health));
        if (hp != _shownHp) { _shownHp = hp; _healthText.Text = $"{hp} / 100"; }
        var mount = Mounts.MountOf(P);
        _dragonBar.Visible = mount != null;
        if (mount != null)
		{
            // Shown for whichever mount you are on.
            int dhp = Mathf.Max(0, Mathf.CeilToInt(mount.Health));
            // The percentage rounds up too: health 432.5 shows 433 and 44 percent, since 432.5 /
            // 1000 × 100 = 43.25.
            _dragonBar.Value = mount.Health;
            if (dhp != _shownDragonHp || mount != _shownMount) { _shownDragonHp = dhp; _shownMount = mount; _dragonText.Text = $"{(mount.IsPig ? "Pig" : "Dragon")}  {dhp} / {1000f:0}  ·  {Mathf.CeilToInt(mount.Health / 1000f * 100f)}%"; }
        }
        _stamina.Value = P.State.Stamina;

        // The readout refreshes every half second; the timer starts at 0, so the first frame
        // writes it.
        _fpsTimer -= (float)delta;
        if (_fpsTimer <= 0)
        {
            _fpsTimer = 0.5f;
            var p = P.State.Pos;
            // The reconciliation count is appended only once it is above zero.
            _info.Text = $"{W.Sky.Clock()}  {(Sky.Snowing ? "Snow" : W.Sky.Weather.ToString())}\n{Engine.GetFramesPerSecond()} fps  ·  {W.Terrain.LoadedChunks} chunks  ·  {W.PlayerCount} online\n{p.X:0},{p.Y:0},{p.Z:0}  {W.Gen.BiomeAt(p.X, p.Z)}"
                      + (P.Reconciliations > 0 ? $"  ·  recon {P.Reconciliations}" : "");
        }

        UpdateInteraction((float)delta);

        // Crosshair becomes a link ring over interactive things.
        var rc = P.Raycast(300f, 75u);
        // The crosshair shows its target state when a 300-unit ray hits a collision object whose
        // collision layer has the 64 bit set.
        Crosshair.OnTarget(rc.Count > 0 && rc["collider"].AsGodotObject() is CollisionObject3D co
            && (co.CollisionLayer & 64u) != 0);

        // Hotbar is hidden while riding, controls apply to the dragon then.
        if (_hotbarBox != null && _hotbarBox.Visible == P.Mounted)
        {
            // Runs only when hotbar visibility disagrees with the mount state, so it acts once per
            // mount or dismount; mounting also closes the build menu.
            _hotbarBox.Visible = !P.Mounted;
            if (P.Mounted && _buildOpen) SetBuildOpen(false);
        }
        // These world visuals are driven from the HUD every frame: town lighting, a night factor
        // of 1 minus daylight, and grass around the camera, or the player position when there is
        // no camera.
        Towns.SetDaylight(W.Sky.Daylight);
        ScorpionModel.SetNight(1f - W.Sky.Daylight);
        Towns.Animate(W.Sky.Daylight);
        Grass.Frame(W, P.Camera != null ? P.Camera.GlobalPosition : P.State.Pos, (float)delta);
        // The compass is told whether the inventory, pause menu or map covers the screen; the map
        // redraws only while open.
        Compass.Update(_compass, W, P, _invOpen || _paused || _mapOpen);
        if (_mapOpen) MapUi.Update(_map, W, P);
    }

    public override void _UnhandledInput(InputEvent e)
	{
        if (W.Local == null) return;

        // Pause closes the topmost view in order: map, inventory, build menu; with none of them
        // open it toggles the pause menu.
        if (e.IsActionPressed("pause"))
		{
            if (_mapOpen) SetMapOpen(false);
            else if (_invOpen) SetInventoryOpen(false);
            else if (_buildOpen) SetBuildOpen(false);
            else SetPaused(!_paused);
            GetViewport().SetInputAsHandled();
            return;
        }
        // While paused, nothing but the pause action is handled.
        if (_paused)
		{
			return;
		}

        // Chat gets keys first unless the inventory or map is open.
        if (!_invOpen && !_mapOpen && Chat.HandleKey(e)) { GetViewport().SetInputAsHandled(); return; }
        // The inventory toggles before the open-inventory check below, so the same key also closes
        // it.
        if (e.IsActionPressed("inventory"))
		{
			SetInventoryOpen(!_invOpen); return;
		}
        // An open inventory swallows all later actions without marking them handled.
        if (_invOpen)
		{
			return;
		}
        if (e.IsActionPressed("map"))
		{
            SetMapOpen(!_mapOpen);
            return;
        }
        for (int i = 0; i < 6; i++)
		{ 
            // With the build menu open and the hammer out, keys 1-6 choose a piece, clamped to the
            // last definition; otherwise they pick a hotbar slot unless mounted.
            if (e.IsActionPressed("hotbar_" + (i + 1)))
			{
                if (_buildOpen && HammerOut)
                { BuildType = (PieceType)Mathf.Min(i, BuildDefs.All.Length - 1); RefreshBuildButtons(); }
                else if (!P.Mounted) { P.Hotbar = i; RefreshSlots(); }
                return;
            } 
        }
		// The seventh key is matched by physical keycode and always selects the chest piece.
		if (_buildOpen && HammerOut && e is InputEventKey ck && ck.Pressed && ck.PhysicalKeycode == Key.Key7)
        {
            BuildType = PieceType.Chest; RefreshBuildButtons();
            return;
        }
        if (e.IsActionPressed("build_menu"))
		{
            // The build menu opens only with the hammer selected; otherwise the player gets a hint
            // message.
            if (HammerOut)
			{
				SetBuildOpen(!_buildOpen);
			}
			else Message("Select the building hammer first.");
            return;
        }
        if (e.IsActionPressed("rotate"))
		{ 
			// Masking with 3 wraps the quarter turns 0, 1, 2, 3, 0.
			BuildRot = (BuildRot + 1) & 3; return;
		}
        if (e.IsActionPressed("drop"))
		{
			// Drops from the selected hotbar slot; when mounted or holding nothing, the action
			// falls through to the checks below.
			if (!P.Mounted && !W.LocalInventory.Slots[P.Hotbar].IsEmpty)
			{
                W.RequestDrop(P.Hotbar, 0); return; 
            }
		}
        else if (e is InputEventMouseButton mb && mb.Pressed)
		{
            // Wheel up steps back and wheel down steps forward; other buttons give 0 and change
            // nothing.
            int delta = mb.ButtonIndex == MouseButton.WheelUp ? -1 : mb.ButtonIndex == MouseButton.WheelDown ? 1 : 0;
            if (delta != 0)
			{
                if (HammerOut)
				{
					// With the hammer out, the wheel cycles pieces even while the build menu is
					// closed; PosMod wraps, so stepping back from type 0 gives the last
					// definition.
					BuildType = (PieceType)Mathf.PosMod((int)BuildType + delta, BuildDefs.All.Length);
				}
                else if (!P.Mounted)
				{
					// Otherwise it cycles hotbar slots 0 to 5, wrapping at both ends.
					P.Hotbar = Mathf.PosMod(P.Hotbar + delta, 6);
				}
                RefreshSlots(); RefreshBuildButtons(); 
			}
		}
	}

	// Interaction -----------------------------------------------------


    private void UpdateInteraction(float dt)
    {
        // Swing strength falls 6 per second, so a full swing of 1 returns to 0 in about 0.17
        // seconds and moves the camera down by up to 0.04 and along -Z by up to 0.05.
        _swingCooldown -= dt;
        _swingAnim = Mathf.MoveToward(_swingAnim, 0, dt * 6);
        P.CamOffset = new Vector3(0, -_swingAnim * 0.04f, -_swingAnim * 0.05f);

        // With the inventory or pause menu open, prompts clear, the ghost hides and nothing is
        // gathered or used; the build menu does not stop interaction.
        if (_invOpen || _paused) { _prompt.Text = ""; _buildHint.Text = ""; HideGhost(); return; }

        // With the hammer out, build placement replaces gathering and all interaction prompts.
        if (HammerOut)
		{
            UpdateBuildGhost();
            return;
        }
        HideGhost();
        _buildHint.Text = "";
		// The short interaction ray decides which prompt shows and what E or a click acts on.
		var hit = P.Raycast(InteractRange, Layers.Interact);
        string promptText = "";
		var collider = hit.Count > 0 ? hit["collider"].AsGodotObject() : null;
        if (collider != null)
        {
            if (W.Terrain.TryGetNode(collider, out var key, out var pi))
            {
                // Tree kinds suggest the hatchet and everything else the pickaxe; unlisted kinds
                // are named Bush.
                string tool = pi.IsTree ? "hatchet" : "pickaxe";
                string what = pi.Kind switch { PropKind.Tree => "Tree", PropKind.SnowTree => "Snowy pine", PropKind.BroadTree => "Rainforest tree", PropKind.GiantTree => "Redwood", PropKind.DryRock => "Rock", PropKind.Rock => "Rock", PropKind.Ore => "Metal ore", _ => "Bush" };
				promptText = $"{what}  ·  left click to gather ({tool} is best)";
                // Holding primary, not just pressing it, keeps gathering with one hit request
                // every 0.45 seconds while aimed at the node; riding blocks it.
                if (Input.IsActionPressed("primary") && _swingCooldown <= 0 && !P.Mounted)
                {
					_swingCooldown = 0.45f;
                    _swingAnim = 1f;
                    W.RequestHit(key);
                }
            }
            else if (collider is Node town && town.HasMeta("town_door"))
            {
                // The door id comes from node metadata; an id missing from Towns.Doors shows "Open
                // door".
                int doorId = town.GetMeta("town_door").AsInt32();
                promptText = Towns.Doors.TryGetValue(doorId, out var drec) && drec.Open ? "E  Close door" : "E  Open door";
                if (Input.IsActionJustPressed("interact")) W.RequestInteract(9, doorId);
            }
            else if (collider is BuildPieceNode b)
            {
                if (b.Piece.Type == PieceType.Door)
                {
                    // Piece state 1 is treated as open for the prompt text.
                    promptText = b.Piece.State == 1 ? "E  Close door" : "E  Open door";
                    if (Input.IsActionJustPressed("interact")) W.RequestInteract(0, b.Piece.Id);
                }
                else if (b.Piece.Type == PieceType.Chest)
                {
                    promptText = "E  Open chest";
                    if (Input.IsActionJustPressed("interact")) W.RequestInteract(1, b.Piece.Id);
                }
                else promptText = BuildDefs.Get(b.Piece.Type).Name;
            }
            else if (collider is DroppedItemNode drop)
            {
                // Pickups act on the dropped item's id, and the prompt shows its count and name.
                promptText = $"E  Pick up {drop.Item.Count} {Items.NameOf(drop.Item.Item)}";
                if (Input.IsActionJustPressed("interact")) W.RequestInteract(2, drop.Item.Id);
            }
        }
        else if (Input.IsActionPressed("primary") && _swingCooldown <= 0 && (HeldTool != ToolKind.None) && HeldTool != ToolKind.Gun)
        {
            // A swing at nothing only plays the animation and sets the cooldown; no request is
            // sent, and guns are excluded.
            _swingCooldown = 0.45f;
            _swingAnim = 0.6f;
        }
        // The prompt is rewritten every frame and stays empty when nothing is targeted.
        _prompt.Text = promptText;
    }

    private void HideGhost() { if (_ghost != null) _ghost.Visible = false; }

    private void UpdateBuildGhost()
	{ 
        if (_ghost == null || _ghostType != BuildType)
        {
            // Changing the piece type frees the old preview and builds a new one under World.
            _ghost?.QueueFree();
            _ghost = BuildPieceNode.CreateGhost(BuildType);
            _ghostType = BuildType;
			W.AddChild(_ghost);
		}
        _ghost.Visible = true;
        Vector3 at;
        // The aim point is a surface hit within 7 units; otherwise it is 5.6 units along the aim
        // ray, lifted to terrain height if below it, which then also counts as a surface.
        var hit = P.Raycast(7f, 9u);
        bool onSurface = hit.Count > 0;
        
        if (onSurface)
        {
            at = (Vector3)hit["position"];
        }
		else
        {
			float dist = 5.6f;
            at = P.AimRay(dist).Item2;
            float ground = W.Gen.Height(at.X, at.Z);
            if (at.Y < ground)
            {
                at.Y = ground;
                onSurface = true;
            }
        }

        // Compute returns the placed position, rotation and whether the spot is valid, with a
        // reason when it is not.
        var result = W.Pieces.Compute(BuildType, at, onSurface, P.Yaw, BuildRot, W.Gen);

        var def = BuildDefs.Get(BuildType);
        bool haveRes = W.LocalInventory.Has(ItemId.Wood, def.Wood) && W.LocalInventory.Has(ItemId.Stone, def.Stone);

        // result.Rot counts quarter turns about the up axis; a value of 1 turns the ghost 90
        // degrees.
        _ghost.Transform = new Transform3D(new Basis(Vector3.Up, result.Rot * Mathf.Pi * 0.5f), result.Pos);
        // The ghost shows valid only when both the spot and the resources are fine.
        BuildPieceNode.SetGhostValid(_ghost, result.Ok && haveRes);
        string cost = def.Stone > 0 ? $"{def.Wood} wood + {def.Stone} stone" : $"{def.Wood} wood";
        // The prompt shows the placement reason first, then missing resources, then the place
        // hint.
        _prompt.Text = !result.Ok ? $"{def.Name}  ·  {result.Reason}"
            : !haveRes ? $"{def.Name}  ·  not enough resources ({cost})"
            : $"{def.Name}  ·  left click to place ({cost})";
        _buildHint.Text = $"{def.Hint}   [B] build menu   [R] rotate   [scroll] change piece";

        // A click places once every 0.25 seconds at most; the request carries the raw aim point,
        // the surface flag and BuildRot rather than result.Pos.
        if (Input.IsActionJustPressed("primary") && result.Ok && haveRes && _swingCooldown <= 0)
        {
            _swingCooldown = 0.25f; _swingAnim = 0.6f;
            W.RequestPlace(BuildType, at, onSurface, BuildRot);
        }
        if (Input.IsActionJustPressed("secondary"))
        {
            // Demolish uses its own 7-unit ray and sends a request for whatever build piece it
            // hits.
            var h2 = P.Raycast(7f, Layers.Buildings);
			if (h2.Count > 0)
            {
                if (h2["collider"].AsGodotObject() is BuildPieceNode b)
                    W.RequestDemolish(b.Piece.Id);
            }
        }
    }
}

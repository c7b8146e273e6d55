/*
 * In-world play as a player drives it: key and mouse events through the engine's input reach the
 * HUD and the player in a host world with a display (not headless), and what the player sees on the
 * HUD or in the world is checked: moving and looking, the hotbar, gathering, the inventory, dropping
 * and picking up, building and doors, the range's guns and bow, held tools, riding, the map, the
 * compass, the chat box and its commands, the pause menu, the readouts and Save & Quit; then a
 * client joins a dedicated server run by the stand-in engine's host, and walks, drops, picks up and chats.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Godot;
using Xunit;

namespace ZaltaNia.Tests;

/// <summary>One host world with its HUD (not headless), shared by the tests of a class.</summary>
public sealed class PlayWorld : IDisposable
{
    /// <summary>
    /// The log written while the world was built, which the readout test searches.
    /// </summary>
    public readonly string Built;

    public PlayWorld()
    {
        // The tree that Harness.Tree returns is not kept. The world is built on the main loop,
        // which is read back through Engine.GetMainLoop.
        Harness.Tree();
        // Set before the world is built, so the world is made with a display and its HUD.
        OS.Headless = false;
        InputSetup.Ensure();
        using var log = new Harness.Log();
        Harness.World((SceneTree)Engine.GetMainLoop(), SessionMode.Host, 7, 512);
        Built = log.ToString();
    }

    /// <summary>
    /// Finalizes the shared tree once the class's tests are done and puts headless back.
    /// </summary>
    public void Dispose()
    {
        ((SceneTree)Engine.GetMainLoop())._Finalize();
        OS.Headless = true;
    }
}

/// <summary>A player's hands on the keyboard and mouse, and eyes on the HUD, in the running world.</summary>
public abstract class Play
{
    /// <summary>
    /// These are read anew on every use. W and P follow World.I, so after Save &amp; Quit reloads
    /// the world they point at the new one.
    /// </summary>
    protected static SceneTree Tree => (SceneTree)Engine.GetMainLoop();
    protected static World W => World.I;
    protected static Player P => World.I.Local;

    protected static void Frames(int n) => Harness.Frames(Tree, n);

    /// <summary>
    /// Unicode is filled only for keys below Key.Special, lowercased, so Key.W carries 'w' and
    /// special keys carry 0.
    /// </summary>
    protected static void Key(Key k, bool down) =>
        Input.ParseInputEvent(new InputEventKey { Keycode = k, PhysicalKeycode = k, Pressed = down,
            Unicode = k < Godot.Key.Special ? char.ToLowerInvariant((char)k) : 0 });

    /// <summary>Presses a key for some frames, then lets it go.</summary>
    protected void Tap(Key k, int frames = 1)
    {
        // One frame after the release lets it be handled before the next step.
        Key(k, true);
        Frames(frames);
        Key(k, false);
        Frames(1);
    }

    protected static Vector2 Mid => new(640, 360);

    /// <summary>
    /// Every click is placed at Mid, (640, 360).
    /// </summary>
    protected static void Mouse(MouseButton b, bool down) =>
        Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = b, Pressed = down, Position = Mid });

    protected void Click(MouseButton b, int frames = 1)
    {
        Mouse(b, true);
        Frames(frames);
        Mouse(b, false);
        Frames(1);
    }

    protected void Type(string text)
    {
        foreach (char c in text)
        {
            // '/' and ' ' map to their keys, and any other character maps to its uppercase code as
            // a Key, so 'h' becomes Key.H. No frames run between characters; the Enter tap sends
            // the line.
            var k = c == '/' ? Godot.Key.Slash : c == ' ' ? Godot.Key.Space : (Key)char.ToUpperInvariant(c);
            Input.ParseInputEvent(new InputEventKey { Keycode = k, PhysicalKeycode = k, Pressed = true, Unicode = c });
            Input.ParseInputEvent(new InputEventKey { Keycode = k, PhysicalKeycode = k, Pressed = false });
        }
        Tap(Godot.Key.Enter);
    }

    /// <summary>
    /// Visits every node under n depth-first, each before its children, leaving out n itself.
    /// </summary>
    protected static IEnumerable<T> All<T>(Node n)
    {
        foreach (var c in n.GetChildren())
        {
            if (c is T t) yield return t;
            foreach (var d in All<T>(c)) yield return d;
        }
    }

    /// <summary>Whether a visible label under the node shows the text.</summary>
    protected static bool Shows(Node n, string text) => All<Label>(n).Any(l => l.IsVisibleInTree() && l.Text.Contains(text));

    /// <summary>
    /// On failure, lists the text of every visible, non-empty label, joined by " | ".
    /// </summary>
    protected static void See(Node n, string text) =>
        Assert.True(Shows(n, text), $"no '{text}' in: " + string.Join(" | ", All<Label>(n).Where(l => l.IsVisibleInTree() && l.Text != "").Select(l => l.Text)));

    /// <summary>Closes whatever a test left open.</summary>
    protected void Reset()
    {
        // Chat is closed first. Then Escape is tapped at most four times while a pause, inventory,
        // map or hammer screen still shows, so a screen that will not close cannot loop forever.
        if (Chat.Open) Tap(Godot.Key.Escape);
        for (int i = 0; i < 4 && (Shows(W.Hud, "Paused") || Shows(W.Hud, "Inventory") || Shows(W.Hud, "to close") || Shows(W.Hud, "Hammer out")); i++)
            Tap(Godot.Key.Escape);
        if (P.Mounted) Mounts.Unseat(P);
        Frames(1);
    }

    /// <summary>Turns the view onto a point.</summary>
    protected void Face(Vector3 at)
    {
        var d = at - P.Camera.GlobalPosition;
        // Uses the same Atan2(-x, -z) form as MoveSim's yaw. A point straight along -Z gives yaw
        // 0, and one along +X gives Atan2(-1, 0) = -π/2.
        P.Yaw = Mathf.Atan2(-d.X, -d.Z);
        // The pitch is the height difference over the horizontal distance, so a point 1 m up and 1
        // m away gives π/4.
        P.Pitch = Mathf.Atan2(d.Y, new Vector2(d.X, d.Z).Length());
        Frames(2);
    }

    /// <summary>Stands the player a distance from a point, on the side toward from, facing it.</summary>
    protected void StandBy(Vector3 at, float dist, float lookUp = 1f, Vector3? from = null)
    {
        // The default side is (1, 0, 0.3) normalized. A distance of 0 puts the player on the point
        // itself.
        var spot = at + (from ?? new Vector3(1, 0, 0.3f)).Normalized() * dist;
        // The player is placed 0.2 m above the ground there and given four frames to settle before
        // turning.
        P.Teleport(new Vector3(spot.X, W.Gen.Height(spot.X, spot.Z) + 0.2f, spot.Z));
        Frames(4);
        Face(at + Vector3.Up * lookUp);
    }

    protected void Select(int slot)
    {
        // Slot 0 is Key1. The assert checks that the hotbar followed the key.
        Tap(Godot.Key.Key1 + slot);
        Assert.Equal(slot, P.Hotbar);
    }

    /// <summary>
    /// Finds the range-table node whose gun_pickup meta equals the item's id. First throws if there
    /// is none.
    /// </summary>
    protected Node3D Pickup(ItemId id) => All<Node3D>(W).First(n => n.HasMeta("gun_pickup") && (int)n.GetMeta("gun_pickup") == (int)id);

    /// <summary>Takes the item from the range's table unless carried, and holds it up, aimed away.</summary>
    protected void Hold(ItemId id)
    {
        var at = Pickup(id).GlobalPosition;
        // lookUp 0 faces the pickup itself, where the take prompt is read.
        StandBy(at, 1.6f, 0);
        if (W.LocalInventory.Count(id) == 0)
        {
            See(W, "[E]  Take the " + Items.NameOf(id));
            Tap(Godot.Key.E);
            Assert.True(Harness.Until(() => W.LocalInventory.Count(id) == 1, 5, Tree));
        }
        // Selects the hotbar key whose number matches the item's index in the inventory slots.
        Select(Array.FindIndex(W.LocalInventory.Slots, s => s.Id == id));
        Frames(20);
        // Turns 30 m away along -Z and 1 m up, so shots do not hit the table.
        Face(at + new Vector3(0, 1, -30));
    }

    /// <summary>The nearest gatherable tree to the player.</summary>
    protected PropInstance NearestTree()
    {
        // Searches the 7 × 7 chunks around the player's chunk. First throws if none of them holds
        // a tree.
        var (cx, cz) = TerrainGen.ChunkOf(P.State.Pos);
        var props = new List<PropInstance>();
        for (int x = cx - 3; x <= cx + 3; x++)
            for (int z = cz - 3; z <= cz + 3; z++)
                props.AddRange(W.Gen.GetProps(x, z));
        return props.Where(p => p.IsTree).OrderBy(p => p.Pos.DistanceTo(P.State.Pos)).First();
    }
}

/// <summary>
/// One PlayWorld is shared by every test here, and the constructor runs before each test. Reset
/// closes whatever the previous test left open, while inventory and world state carry over.
/// </summary>
public class PlayTests : Play, IClassFixture<PlayWorld>
{
    readonly PlayWorld _f;

    public PlayTests(PlayWorld f)
    {
        _f = f;
        Reset();
    }

    [Fact]
    public void KeysMoveJumpSprintCrouchRollAndTheMouseTurnsTheView()
    {
        StandBy(W.Gen.RangeSpawn(0), 0);
        P.Yaw = P.Pitch = 0;
        Assert.True(Harness.Until(() => P.State.Has(MoveFlags.OnFloor) && !P.MountAnimating, 5, Tree));
        var start = P.State.Pos;
        Tap(Godot.Key.W, 20);
        // Yaw 0 faces -Z, so walking forward lowers Z.
        float walked = start.Z - P.State.Pos.Z;
        Assert.True(walked > 0.5f, $"walked {walked}");
        start = P.State.Pos;
        Key(Godot.Key.Shift, true);
        Tap(Godot.Key.W, 20);
        Key(Godot.Key.Shift, false);
        // Sprinting for the same 20 frames must cover more than 1.2 times the walked distance.
        Assert.True(start.Z - P.State.Pos.Z > walked * 1.2f, $"sprinted {start.Z - P.State.Pos.Z} walked {walked}");

        Assert.True(Harness.Until(() => P.State.Has(MoveFlags.OnFloor), 5, Tree));
        float y = P.State.Pos.Y;
        Tap(Godot.Key.Space, 2);
        Frames(8);
        // Three frames of key and eight after it must lift the player more than 0.3 m.
        Assert.True(P.State.Pos.Y > y + 0.3f);
        Assert.True(Harness.Until(() => P.State.Has(MoveFlags.OnFloor), 5, Tree));
        Key(Godot.Key.Ctrl, true);
        Frames(3);
        Assert.True(P.State.Has(MoveFlags.Crouched));
        Key(Godot.Key.Ctrl, false);
        Frames(5);
        start = P.State.Pos;
        Tap(Godot.Key.X, 2);
        Assert.True(MoveSim.Rolling(P.State));
        Frames(10);
        Assert.True(P.State.Pos.DistanceTo(start) > 1f);

        P.Yaw = P.Pitch = 0;
        Input.ParseInputEvent(new InputEventMouseMotion { Relative = new Vector2(100, 50), Position = Mid });
        // This is checked with no frame in between, so the motion event is applied as it is
        // parsed: moving right and down makes both yaw and pitch negative.
        Assert.True(P.Yaw < 0 && P.Pitch < 0, $"yaw {P.Yaw} pitch {P.Pitch}");
    }

    [Fact]
    public void HotbarKeysAndWheelPickTheToolInHandAndHoldingLeftMouseOnATreeGathersWood()
    {
        Select(1);
        Frames(1);
        Assert.Equal(ItemId.Pickaxe, P.HeldShown);
        Click(MouseButton.WheelUp);
        // The wheel steps through six slots and wraps: up from 1 gives 0, up again gives 5, and
        // down from 5 gives 0, the hatchet.
        Assert.Equal(0, P.Hotbar);
        Click(MouseButton.WheelUp);
        Assert.Equal(5, P.Hotbar);
        Click(MouseButton.WheelDown);
        Frames(1);
        Assert.Equal(ItemId.Hatchet, P.HeldShown);

        var tree = NearestTree();
        // The player stands 1.2 m beyond the trunk's collider radius, scaled by the tree's size.
        StandBy(tree.Pos, 1.2f + PropMeshes.Collider(tree.Kind).radius * tree.Scale, 1.2f);
        See(W.Hud, "left click to gather (hatchet is best)");
        int wood = W.LocalInventory.Count(ItemId.Wood);
        Mouse(MouseButton.Left, true);
        Frames(30);
        Mouse(MouseButton.Left, false);
        See(W.Hud, "+10 Wood");
        // Thirty frames of holding land two gathering hits of +10, so the wood rises by 20.
        Assert.Equal(wood + 20, W.LocalInventory.Count(ItemId.Wood));
    }

    /// <summary>
    /// Only visible slots in a GridContainer count, so a slot view elsewhere with the same
    /// container and index is skipped.
    /// </summary>
    protected SlotView InvSlot(int container, int index) =>
        All<SlotView>(W.Hud).First(s => s.Container == container && s.Index == index && s.IsVisibleInTree() && s.GetParent() is GridContainer);

    [Fact]
    public void TabOpensTheInventoryWhereClicksAndDragsMoveItemsAndQDropsWhatEPicksUp()
    {
        Select(0);
        Tap(Godot.Key.Tab);
        Assert.True(Shows(W.Hud, "Inventory") && P.InputBlocked && Input.MouseMode == Input.MouseModeEnum.Visible);
        // A shift-click on slot 0 sends the hatchet to index 6 or above, beyond the hotbar's slots
        // 0 to 5.
        InvSlot(0, 0).EmitSignal("gui_input", new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true, ShiftPressed = true });
        int moved = Array.FindIndex(W.LocalInventory.Slots, s => s.Id == ItemId.Hatchet);
        Assert.True(moved >= 6);
        // The engine's drag and drop: the slot under the press gives the data, the one under the release takes it.
        var data = InvSlot(0, moved)._GetDragData(Vector2.Zero);
        var to = InvSlot(0, 0);
        Assert.True(to._CanDropData(Vector2.Zero, data));
        to._DropData(Vector2.Zero, data);
        Assert.Equal(ItemId.Hatchet, W.LocalInventory.Slots[0].Id);
        Tap(Godot.Key.Tab);
        Assert.False(Shows(W.Hud, "Inventory") || P.InputBlocked);

        // Q drops what is in slot 0, which the drag above returned the hatchet to.
        Tap(Godot.Key.Q);
        Assert.True(W.LocalInventory.Slots[0].IsEmpty);
        var drop = All<DroppedItemNode>(W).Single(d => d.Item.Item == ItemId.Hatchet);
        Face(drop.GlobalPosition);
        See(W.Hud, "E  Pick up 1 Hatchet");
        Tap(Godot.Key.E);
        Frames(1);
        Assert.Equal(1, W.LocalInventory.Count(ItemId.Hatchet));
        See(W.Hud, "+1 Hatchet");
    }

    [Fact]
    public void WithTheHammerBOpensTheBuildMenuClicksPlaceAndDemolishAndEOpensTheDoor()
    {
        Select(0);
        Tap(Godot.Key.B);
        // B is refused until slot 2, the hammer, is selected.
        See(W.Hud, "Select the building hammer first.");
        Select(2);
        Tap(Godot.Key.B);
        See(W.Hud, "Hammer out: scroll or keys 1-7 pick a piece");
        // The 100 wood pays for the three pieces.
        W.LocalInventory.Add(ItemId.Wood, 100);
        int before = W.Pieces.ById.Count;
        // Single needs exactly one piece of each type, so the world must hold no earlier piece of
        // that type.
        BuildPiece Place(Key key, Vector3 aim, PieceType type)
        {
            Tap(key);
            Face(aim);
            See(W.Hud, BuildDefs.Get(type).Name + "  ·  left click to place");
            Click(MouseButton.Left);
            Frames(16);
            return W.Pieces.ById.Values.Single(p => p.Type == type);
        }
        StandBy(W.Gen.RangeSpawn(1), 0);
        P.Yaw = 0;
        Frames(2);
        // 4.5 m ahead of the player along -Z, on the ground.
        var ahead = P.State.Pos + new Vector3(0, 0, -4.5f);
        var found = Place(Godot.Key.Key1, new Vector3(ahead.X, W.Gen.Height(ahead.X, ahead.Z), ahead.Z), PieceType.Foundation);
        // Aims 1.3 m toward the player's side of the foundation and 0.2 m up.
        var way = Place(Godot.Key.Key3, found.Pos + new Vector3(0, 0.2f, 1.3f), PieceType.Doorway);
        var door = Place(Godot.Key.Key4, way.Pos + Vector3.Up * 1.2f, PieceType.Door);
        Assert.Equal(before + 3, W.Pieces.ById.Count);
        Tap(Godot.Key.B);

        Select(0);
        // Stands 2 m from the door on its +Z side, looking 1.2 m up.
        StandBy(door.Pos, 2f, 1.2f, Vector3.Back);
        See(W.Hud, "E  Open door");
        Tap(Godot.Key.E);
        Frames(1);
        Assert.Equal(1, door.State);
        See(W.Hud, "E  Close door");

        Select(2);
        Face(way.Pos + Vector3.Up * 2.6f);
        // A right click with the hammer demolishes the piece in view.
        Click(MouseButton.Right);
        Assert.DoesNotContain(way.Id, W.Pieces.ById.Keys);
    }

    [Fact]
    public void AtTheRangeETakesAGunThatFiresAndReloadsAndABowThatLoosesAndChargesFromChat()
    {
        Hold(ItemId.Wren);
        var mag = GunDef.Of(ItemId.Wren).Mag;
        See(W, $"{mag} / {mag}");
        Click(MouseButton.Left);
        Frames(10);
        // One shot takes the magazine readout from full to one less.
        See(W, $"{mag - 1} / {mag}");
        Tap(Godot.Key.R);
        See(W, "reloading");

        Hold(ItemId.Bow);
        int arrows = All<Node>(W).Count(n => n.Name.ToString().StartsWith("Arrow"));
        Mouse(MouseButton.Left, true);
        // Holding the button for 40 frames draws the bow; releasing it looses an arrow, counted by
        // node name.
        Frames(40);
        Assert.True(Bows.Drawing);
        Mouse(MouseButton.Left, false);
        Frames(2);
        Assert.False(Bows.Drawing);
        Assert.True(All<Node>(W).Count(n => n.Name.ToString().StartsWith("Arrow")) > arrows);

        Tap(Godot.Key.T);
        Type("/fire");
        See(W.Hud, "Your Longbow is charged with");
    }

    [Fact]
    public void ENearAFreeDragonOrPigMountsItTheBarNamesItAndHoldingEGetsOff()
    {
        foreach (var (pig, name) in new[] { (false, "Dragon  "), (true, "Pig  ") })
        {
            // Picks the nearest mount of the kind that has no rider (Rider 0).
            var d = Mounts.All.Where(b => b.IsPig == pig && b.Rider == 0).OrderBy(b => b.Pos.DistanceTo(P.State.Pos)).First();
            StandBy(d.Pos, 1.5f);
            Assert.StartsWith("[E]  Ride the", Mounts.Prompt);
            Tap(Godot.Key.E);
            Assert.True(Harness.Until(() => P.Mounted && !P.MountAnimating, 10, Tree));
            See(W.Hud, name);
            // The key is held down, not tapped, until the player is off.
            Key(Godot.Key.E, true);
            Assert.True(Harness.Until(() => !P.Mounted, 10, Tree));
            Key(Godot.Key.E, false);
            Frames(1);
        }
    }

    [Fact]
    public void ChatBoxSendsALineAndTheReplyToACommandShows()
    {
        Tap(Godot.Key.T);
        Assert.True(Chat.Open && P.InputBlocked);
        Type("hello there");
        Assert.False(Chat.Open);
        See(W.Hud, "Anon: hello there");
        // The slash key also opens the box; only "help" is typed after it.
        Tap(Godot.Key.Slash);
        Type("help");
        See(W.Hud, "Commands: /spawn");
        Tap(Godot.Key.T);
        Type("/weather stop");
        See(W.Hud, "Weather stopped: clear skies until /weather start.");
        Assert.True(W.WeatherFrozen);
    }

    [Fact]
    public void TheHudReadsOutAndMCompassAndEscShowTheMapHeadingAndPauseMenu()
    {
        // These rows come from the log written while the world was built.
        Assert.Contains("Goblin city at", _f.Built);
        Assert.Contains("White Witch's castle", _f.Built);
        Assert.Contains("Dragons: 6 roosting", _f.Built);
        Assert.NotEmpty(Bears.All);
        // Thirty-one frames let the HUD readouts refresh.
        Frames(31);
        See(W.Hud, "100 / 100");
        See(W.Hud, "1 online");
        // The position readout rounds each coordinate to a whole number.
        See(W.Hud, $"{P.State.Pos.X:0},{P.State.Pos.Y:0},{P.State.Pos.Z:0}");

        // Yaw -π/2 faces +X, which the compass reads as 90°.
        P.Yaw = -Mathf.Pi / 2;
        Frames(2);
        See(W.Hud, "90°");

        Tap(Godot.Key.M);
        See(W.Hud, "to close");
        // The map can take up to 10 s to show the player's marker.
        Assert.True(Harness.Until(() => Shows(W.Hud, "You: "), 10, Tree));
        Tap(Godot.Key.M);
        Assert.False(Shows(W.Hud, "You: "));

        Tap(Godot.Key.Escape);
        Assert.True(Shows(W.Hud, "Paused") && Shows(W.Hud, "Single player") && P.InputBlocked);
        All<Button>(W.Hud).First(b => b.Text == "Resume").EmitSignal(BaseButton.SignalName.Pressed);
        Assert.False(Shows(W.Hud, "Paused") || P.InputBlocked);
        // Resuming captures the mouse again.
        Assert.Equal(Input.MouseModeEnum.Captured, Input.MouseMode);
    }

    [Fact]
    public void SaveAndQuitInThePauseMenuSavesWhatTheNextStartLoads()
    {
        // Scripts are looked up so the main menu can be made, and ZALTANIA_OPEN=none keeps it from
        // opening a panel by itself.
        Godot.Bridge.ScriptManagerBridge.LookupScriptsInAssembly(typeof(MainMenu).Assembly);
        System.Environment.SetEnvironmentVariable("ZALTANIA_OPEN", "none");
        Select(0);
        // The hatchet is dropped before saving. After the reload it must lie in the world, not in
        // the inventory.
        Tap(Godot.Key.Q);
        Tap(Godot.Key.Escape);
        All<Button>(W.Hud).First(b => b.Text == "Save & Quit to Menu").EmitSignal(BaseButton.SignalName.Pressed);
        Frames(2);
        Assert.IsType<MainMenu>(Tree.CurrentScene);
        Assert.Null(World.I);
        Tree.CurrentScene.QueueFree();
        // The world is built again from Game.SaveDir, the folder that Save & Quit wrote.
        Harness.World(Tree, SessionMode.Host, 7, 512, Game.SaveDir);
        var drop = All<DroppedItemNode>(W).Single(d => d.Item.Item == ItemId.Hatchet);
        Assert.Equal(0, W.LocalInventory.Count(ItemId.Hatchet));
        Face(drop.GlobalPosition);
        Tap(Godot.Key.E);
        Assert.Equal(ItemId.Hatchet, W.LocalInventory.Slots[0].Id);
    }
}

/// <summary>A client with a display joins a dedicated server that the stand-in engine's host runs in its own process.</summary>
public class PlayNetTests : Play
{
    [Fact]
    public void AClientWalksDropsPicksUpChatsAndTakesOperatorByCodeThroughADedicatedServer()
    {
        int port = Harness.FreePort();
        var dir = Directory.CreateTempSubdirectory("zaltania-server").FullName;
        var cfg = Path.Combine(dir, "server.cfg");
        // The server's port, seed, map size and operator code come from this config.
        // everyone_operator=false makes /op need the code.
        File.WriteAllText(cfg, $"[server]\nport={port}\nseed=7\nmap_size=512\noperator_code=\"sesame42\"\neveryone_operator=false\n");
        // The server runs in a separate process; its output is read through server.Out.
        using var server = new Harness.HostRun(dir, true, ["--server", "--config", cfg]);
        try
        {
            Harness.Tree();
            OS.Headless = false;
            InputSetup.Ensure();
            Godot.Bridge.ScriptManagerBridge.LookupScriptsInAssembly(typeof(World).Assembly);
            Game.Args = new LaunchArgs();
            var clock = Stopwatch.StartNew();
            server.Shows(20, "starting dedicated server");
            string failed = null;
            // The callback stores the failure reason, which ends the waiting loops.
            Net.I.ConnectAndEnterWorld("127.0.0.1", port, r => failed = r);
            // Connecting counts frames of time: they pass at the real pace.
            while (!(Tree.CurrentScene is World) && failed == null && clock.Elapsed.TotalSeconds < 30)
            {
                Frames(1);
                System.Threading.Thread.Sleep(16);
            }
            // The world then needs its local player before play can start; the server's output is
            // the failure message.
            Assert.True(Harness.Until(() => Tree.CurrentScene is World { Local: not null } || failed != null, 60, Tree), server.Out);
            Assert.Null(failed);
            Frames(30);

            P.Yaw = P.Pitch = 0;
            var start = P.State.Pos;
            Tap(Godot.Key.W, 20);
            Frames(30);
            Assert.True(start.Z - P.State.Pos.Z > 0.5f, $"{start} -> {P.State.Pos}");

            Select(0);
            Tap(Godot.Key.Q);
            // The drop appears only once the server has answered, so this polls for up to 5 s.
            Assert.True(Harness.Until(() => All<DroppedItemNode>(W).Any(), 5, Tree));
            Assert.True(W.LocalInventory.Slots[0].IsEmpty);
            Face(All<DroppedItemNode>(W).Single().GlobalPosition);
            See(W.Hud, "E  Pick up 1 Hatchet");
            Tap(Godot.Key.E);
            Assert.True(Harness.Until(() => Shows(W.Hud, "+1 Hatchet"), 5, Tree));
            Assert.Equal(ItemId.Hatchet, W.LocalInventory.Slots[0].Id);

            Tap(Godot.Key.T);
            Type("hi all");
            Tap(Godot.Key.T);
            // A wrong code is tried first and must be refused; the right one follows.
            Type("/op 123456");
            Assert.True(Harness.Until(() => Shows(W.Hud, "Wrong code."), 5, Tree));
            See(W.Hud, "Anon: hi all");

            Tap(Godot.Key.T);
            Type("/op sesame42");
            Assert.True(Harness.Until(() => Shows(W.Hud, "You are now an operator."), 5, Tree));
            Tap(Godot.Key.T);
            Type("/weather stop");
            Assert.True(Harness.Until(() => W.WeatherFrozen, 5, Tree));
            // The server's log must show both the chat line and the command line.
            Assert.True(Harness.Until(() => server.Out.Contains("): hi all") && server.Out.Contains("): /op 123456"), 5, Tree), server.Out);
        }
        finally
        {
            // Null-conditional, because the connection may have failed before Net.I or the tree
            // existed.
            Net.I?.Shutdown();
            Tree?._Finalize();
            OS.Headless = true;
        }
    }
}

/*
 * Boot's start routes and the server's administration, as the program starts them. In a test scene
 * tree: the splash and menu (with the character creator offered on the first run), --singleplayer
 * with --seed, --wipe, --name, --bot, --time and --run-seconds, and the menu's delete, official
 * server, keybind and quit jobs. Through the host program (stubs/Host) as a process: the exit codes,
 * the screenshot course, and a dedicated server taking the operator code and its stdin console.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Godot;
using Xunit;

namespace ZaltaNia.Tests;

public class BootTests
{
    /// <summary>
    /// Runs once, before the first test: it registers the game's script classes with the stub
    /// bridge and sets ZALTANIA_OPEN to none, which the first test clears and later restores.
    /// </summary>
    static BootTests()
    {
        Godot.Bridge.ScriptManagerBridge.LookupScriptsInAssembly(typeof(Boot).Assembly);
        System.Environment.SetEnvironmentVariable("ZALTANIA_OPEN", "none");
    }

    /// <summary>A tree whose current scene is Boot, started with these user arguments.</summary>
    static SceneTree Boot(params string[] args)
    {
        // User arguments follow "--", as the host receives them. The single-player tests check
        // Boot's effects without running a frame, so the arguments must be set before Boot is
        // added.
        OS.StubArgs = new[] { "--headless", "--" }.Concat(args).ToArray();
        var tree = Harness.Tree();
        var boot = new Boot { Name = "Boot" };
        tree.CurrentScene = boot;
        tree.Root.AddChild(boot);
        return tree;
    }

    /// <summary>
    /// Walks depth first, each node before its children, and yields every descendant that is a T
    /// but never n itself; First and Last below depend on this order.
    /// </summary>
    static IEnumerable<T> All<T>(Node n) where T : class
    {
        foreach (var c in n.GetChildren())
        {
            if (c is T t) yield return t;
            foreach (var d in All<T>(c)) yield return d;
        }
    }

    /// <summary>
    /// First throws, failing the test, when no button has exactly this text; Press emits Pressed
    /// directly, with no input event or hit test.
    /// </summary>
    static Button Button(Node under, string text) => All<Button>(under).First(b => b.Text == text);
    static void Press(Button b) => b.EmitSignal(BaseButton.SignalName.Pressed);
    static void Press(Node under, string text) => Press(Button(under, text));

    static MainMenu Menu()
    {
        var tree = Harness.Tree();
        var menu = new MainMenu();
        tree.Root.AddChild(menu);
        Harness.Frames(tree, 1);
        return menu;
    }

    static string Temp() => Directory.CreateTempSubdirectory("zaltania-boot").FullName;

    [Fact]
    public void ClientStartGoesThroughTheSplashToTheMenuWhichOffersTheCreatorOnce()
    {
        string was = System.Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        System.Environment.SetEnvironmentVariable("XDG_DATA_HOME", Temp());
        System.Environment.SetEnvironmentVariable("ZALTANIA_OPEN", null);
        // The flag is static and outlives every menu; clearing it together with CharacterMade lets
        // this run's first menu offer the creator.
        var offered = typeof(MainMenu).GetField("_offeredCreator", BindingFlags.NonPublic | BindingFlags.Static);
        offered.SetValue(null, false);
        ClientSettings.CharacterMade = false;
        try
        {
            // A forced return shows its reason and does not open the creator.
            Game.LeaveReason = "The server closed.";
            var back = Menu();
            Assert.Contains(All<Label>(back), l => l.Text == "The server closed.");
            Assert.DoesNotContain(All<Label>(back), l => l.Text == "Character");

            var tree = Boot();
            Harness.Frames(tree, 2);
            Assert.IsType<Splash>(tree.CurrentScene);
            // Until runs the tree until the menu is the current scene, within its limit of 10.
            Assert.True(Harness.Until(() => tree.CurrentScene is MainMenu, 10, tree));
            Harness.Frames(tree, 1);
            var menu = tree.CurrentScene;
            // This menu still offers the creator, so the forced-return menu above did not use up
            // the once-per-run offer.
            Assert.Contains(All<Label>(menu), l => l.Text == "Character");

            // Save stores the look picked on the creator, sets made and closes the panel.
            int robe = (Wizard.RobeOf(ClientSettings.Character) + 1) % Wizard.RobeNames.Length;
            // The last ">" in tree order steps the robe, so the expected robe is the next one,
            // wrapping round: with five names, robe 4 gives 0.
            Press(All<Button>(menu).Where(b => b.Text == ">").Last());
            Press(menu, "Save");
            Harness.Frames(tree, 1);
            Assert.DoesNotContain(All<Label>(menu), l => l.Text == "Character");
            // The values in memory are overwritten before Load, so the asserts can only pass on
            // what Save stored.
            ClientSettings.Character = Appearance.Default;
            ClientSettings.CharacterMade = false;
            ClientSettings.Load();
            Assert.True(ClientSettings.CharacterMade);
            Assert.Equal(robe, Wizard.RobeOf(ClientSettings.Character));

            // Once per run: a second menu does not open it again.
            ClientSettings.CharacterMade = false;
            // With CharacterMade false again, only the static flag can keep the creator closed
            // here.
            Assert.DoesNotContain(All<Label>(Menu()), l => l.Text == "Character");
        }
        finally
        {
            System.Environment.SetEnvironmentVariable("XDG_DATA_HOME", was);
            System.Environment.SetEnvironmentVariable("ZALTANIA_OPEN", "none");
        }
    }

    [Fact]
    public void SinglePlayerCreatesWithTheSeedThenFindsBySlugAndWipesOnlyTheSave()
    {
        // The random suffix keeps the name unique, since worlds stay on disk and the wipe check
        // expects exactly one world with this name.
        string name = "Boot Isle " + Guid.NewGuid().ToString("N")[..6];
        Boot("--singleplayer", name, "--seed", "4242");
        var w = LocalWorlds.Find(name);
        // Given only a name and a seed, the world gets map size 17600 and is started as host,
        // saving into its own folder.
        Assert.Equal((4242L, 17600, SessionMode.Host, w.Dir), (w.Seed, w.MapSize, Game.Mode, Game.SaveDir));

        string save = Path.Combine(w.Dir, "save.json");
        File.WriteAllText(save, "{}");
        // The slug is still found when given in upper case; --wipe deletes save.json only, keeping
        // world.cfg, the single world and its save folder.
        Boot("--singleplayer", w.Slug.ToUpperInvariant(), "--wipe");
        Assert.False(File.Exists(save));
        Assert.True(File.Exists(Path.Combine(w.Dir, "world.cfg")));
        Assert.Single(LocalWorlds.List(), x => x.Name == name);
        Assert.Equal(w.Dir, Game.SaveDir);
    }

    [Fact]
    public void SinglePlayerRunTakesTheNameTheBotTheTimeAndTheRunSeconds()
    {
        var info = LocalWorlds.Create("Boot Run " + Guid.NewGuid().ToString("N")[..6], 99, 256);
        // Clearing the cached static _id makes the next Get build the id after --name Wren, hence
        // the -Wren ending; finally clears it again.
        typeof(PersistentId).GetField("_id", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        string name = ClientSettings.PlayerName;
        using var log = new Harness.Log();
        var tree = Boot("--singleplayer", info.Slug, "--name", "Wren", "--bot", "--time", "7.5", "--run-seconds", "1");
        try
        {
            Harness.Frames(tree, 1);
            var w = Assert.IsType<World>(tree.CurrentScene);
            Assert.Equal(7.5f, w.Sky.TimeOfDay, 0.01f);
            Assert.Equal("Wren", w.Local.PlayerName);
            Assert.NotNull(w.GetNodeOrNull<Bot>("Bot"));
            Assert.EndsWith("-Wren", PersistentId.Get());
            // With --run-seconds 1 the game quits by itself with code 0 after a second; Until
            // keeps the tree running until then.
            Assert.True(Harness.Until(() => tree.StubExitCode != null, 10, tree));
            Assert.Equal(0, tree.StubExitCode);
            Assert.Contains("Run of 1 s over.", log.ToString());
        }
        finally
        {
            tree._Finalize();
            ClientSettings.PlayerName = name;
            Game.Args = new LaunchArgs();
            typeof(PersistentId).GetField("_id", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }
    }

    [Fact]
    public void DeleteAsksFirstThenRemovesTheWorld()
    {
        var info = LocalWorlds.Create("Doomed " + Guid.NewGuid().ToString("N")[..6], 1, 256);
        var menu = Menu();
        Press(menu, "SINGLE PLAYER");
        var list = All<ItemList>(menu).Single();
        // Matching the name plus a space skips worlds whose names merely begin with this one.
        int row = Enumerable.Range(0, list.ItemCount).First(i => list.GetItemText(i).StartsWith(info.Name + " "));
        list.Select(row);
        Press(menu, "Delete");
        var dlg = All<ConfirmationDialog>(menu).Single();
        Assert.Equal($"Delete world \"{info.Name}\" and everything built in it?", dlg.DialogText);
        // The dialog alone removes nothing; only OK deletes the folder and its row.
        Assert.True(Directory.Exists(info.Dir));
        Press(dlg.GetOkButton());
        Assert.False(Directory.Exists(info.Dir));
        Assert.DoesNotContain(Enumerable.Range(0, list.ItemCount), i => list.GetItemText(i).StartsWith(info.Name + " "));
    }

    [Fact]
    public void JoinOfficialServerTakesTheAddressFromTheEnvironment()
    {
        // Pressing the button reads this variable, stores the address as the last server and
        // starts connecting; Back cancels that attempt.
        string address = "127.0.0.1:" + Harness.FreePort();
        System.Environment.SetEnvironmentVariable("ZALTANIA_OFFICIAL_SERVER", address);
        try
        {
            var menu = Menu();
            Press(menu, "MULTIPLAYER");
            Press(menu, "JOIN OFFICIAL SERVER");
            Assert.Equal(address, ClientSettings.LastServer);
            Assert.True(Net.I.IsConnecting);
            Press(menu, "Back");
            Assert.False(Net.I.IsConnecting);
        }
        finally
        {
            System.Environment.SetEnvironmentVariable("ZALTANIA_OFFICIAL_SERVER", null);
        }
    }

    [Fact]
    public void KeybindPageTakesAKeyEventAndSwapsAClash()
    {
        // Both keys are kept, because the swap below changes both; finally rebinds map.
        Key map = InputSetup.KeyOf("map"), drop = InputSetup.KeyOf(InputSetup.Drop);
        var page = KeybindUi.Build();
        Harness.Tree().Root.AddChild(page);
        var row = All<HBoxContainer>(page).First(r => All<Label>(r).Any(l => l.Text == "Map"));
        var b = All<Button>(row).Single();
        // No layout engine: the button is put where nothing else lies, and clicked there.
        b.Position = new Vector2(0, 600);
        // Press and release at (20, 610), which is 20 px right of and 10 px below the button's
        // corner at (0, 600).
        void Click() { foreach (bool down in new[] { true, false }) Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = down, Position = new Vector2(20, 610) }); }
        void Tap(Key k) { foreach (bool down in new[] { true, false }) Input.ParseInputEvent(new InputEventKey { PhysicalKeycode = k, Keycode = k, Pressed = down }); }
        Click();
        Assert.Equal("Press a key…", b.Text);
        try
        {
            Tap(drop);
            // Map takes drop's key and drop takes map's old one; the button shows the key and the
            // settings store it as an int.
            Assert.Equal((drop, map), (InputSetup.KeyOf("map"), InputSetup.KeyOf(InputSetup.Drop)));
            Assert.Equal(InputSetup.KeyName(drop), b.Text);
            Assert.Equal((int)drop, ClientSettings.Keys["map"]);
            // Esc disarms and keeps the key.
            Click();
            Tap(Key.Escape);
            Assert.Equal((InputSetup.KeyName(drop), drop), (b.Text, InputSetup.KeyOf("map")));
        }
        finally
        {
            InputSetup.Rebind("map", map);
        }
    }

    [Fact]
    public void QuitEndsTheProgram()
    {
        var menu = Menu();
        Press(menu, "QUIT");
        Assert.Equal(0, menu.GetTree().StubExitCode);
    }

    // ---- through the host program ----

    [Fact]
    public void HostExitsWithOneOnABusyPortTwoOnABadAddressAndThreeWhenNobodyAnswers()
    {
        // Port 0 lets the OS choose a port; the socket stays bound for the whole test, so the
        // server cannot bind that port and exits with 1.
        using var busy = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        int port = ((IPEndPoint)busy.Client.LocalEndPoint).Port;
        string cfg = Path.Combine(Temp(), "server.cfg");
        // All three programs start before any Exit and run side by side; the config path lies in a
        // new folder, so the defaults are written.
        var server = new Harness.HostRun(null, true, ["--server", "--config", cfg, "--port", port.ToString()]);
        // A port that is not a number gives exit code 2; connecting where nobody answers gives 3.
        var bad = new Harness.HostRun(null, true, ["--connect", "somewhere:port"]);
        var none = new Harness.HostRun(null, true, ["--connect", "127.0.0.1:" + Harness.FreePort()]);

        Assert.Equal(1, server.Exit());
        Assert.Contains($"server.cfg not found at {cfg}; writing defaults.", server.Out);
        Assert.True(File.Exists(cfg));
        Assert.Contains($"Could not bind UDP port {port}", server.Err);
        Assert.Equal(2, bad.Exit());
        Assert.Contains("Bad --connect address: somewhere:port", bad.Err);
        Assert.Equal(3, none.Exit());
        Assert.Contains("Connect failed: ", none.Err);
    }

    [Fact]
    public void ScreenshotCourseWritesItsPngsAndQuits()
    {
        string dir = Path.Combine(Temp(), "shots");
        // The shot times are set for the child process; the names carry the shot number and whole
        // seconds, so 0.3 gives shot_1_0s and 1.2 gives shot_2_1s.
        var run = new Harness.HostRun(null, false, ["--screenshot", dir], ("ZALTANIA_SHOT_TIMES", "0.3,1.2"));
        Assert.Equal(0, run.Exit());
        Assert.Equal(new[] { "shot_1_0s.png", "shot_2_1s.png" }, Directory.GetFiles(dir).Select(Path.GetFileName).Order());
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(Path.Combine(dir, "shot_1_0s.png"))[..4]);
        Assert.Contains("Screenshot saved: " + Path.Combine(dir, "shot_2_1s.png"), run.Out);
    }

    [Fact]
    public void DedicatedServerTakesTheOperatorCodeAndItsConsoleOnStdin()
    {
        string dir = Temp(), cfg = Path.Combine(dir, "server.cfg");
        // The command line's port and seed 77 override the file's port 1 and seed 5, as the
        // startup line shows; map 256 comes from the file.
        File.WriteAllText(cfg, "[server]\nport=1\nseed=5\nmap_size=256\noperator_code=\"secret1\"\neveryone_operator=false\n");
        int port = Harness.FreePort();
        var server = new Harness.HostRun(null, true, ["--server", "--config", cfg, "--port", port.ToString(), "--seed", "77"]);
        var tree = Harness.Tree();
        string name = ClientSettings.PlayerName;
        try
        {
            // Waits for the "Config: " line the server prints while starting; on failure, its
            // output and errors form the message.
            Assert.True(Harness.Until(() => server.Out.Contains("Config: "), 20, tree), server.Out + server.Err);
            Assert.Contains($"ZaltaNia Server: starting dedicated server on port {port} (seed 77, map 256m, max 32 players)", server.Out);
            Assert.Equal(Error.Ok, Net.I.Connect("127.0.0.1", port));
            Assert.True(Harness.Until(() => Net.I.IsOnline, 10, tree));
            // The name is set before the client world is made, so the server knows the player as
            // Wren.
            ClientSettings.PlayerName = "Wren";
            var w = Harness.World(tree, SessionMode.Client);
            Assert.True(Harness.Until(() => w.Ready, 20, tree));

            // The code is the file's operator_code; the server writes the player's id and name to
            // saves/operators.txt beside the config.
            Chat.Submit("/op secret1");
            Assert.True(Harness.Until(() => server.Out.Contains("CHAT Wren became an operator with the code"), 10, tree));
            string ops = File.ReadAllText(Path.Combine(dir, "saves", "operators.txt"));
            Assert.StartsWith("# ZaltaNia operators: one per line", ops);
            Assert.Contains(PersistentId.Get() + " Wren\n", ops);

            // The wait is on the reply to the last stdin line; the list and ops replies are then
            // looked for in the output gathered so far.
            server.In.WriteLine("list");
            server.In.WriteLine("ops");
            server.In.WriteLine("deop Wren");
            server.In.Flush();
            Assert.True(Harness.Until(() => server.Out.Contains("Wren is no longer an operator."), 10, tree), server.Out);
            Assert.Contains("1 online:\n  Wren  (peer " + Net.I.LocalId + ")", server.Out.Replace("\r", ""));
            Assert.Contains("  Wren  " + PersistentId.Get(), server.Out);
        }
        finally
        {
            // The server, the connection and the tree are stopped and the name is restored even
            // when an assert fails.
            server.Exit(0);
            Net.I.Shutdown();
            tree._Finalize();
            ClientSettings.PlayerName = name;
        }
    }
}

/*
 * The environment-driven test hooks, each started as the program starts it and read from its log:
 * the mount tests (dragon ride, fly, solid) on a small map, the house walk through an open town
 * door and the city walks (scorpion, witch, goblin) on the 17600 m island of seed 1337, the
 * screens that ZALTANIA_OPEN opens, the teleport and camera, and through the host program the
 * roll, drift and walk drivers and a client's reconcile log with dropped input sends.
 */
using System;
using System.IO;
using System.Linq;
using Godot;
using Xunit;

namespace ZaltaNia.Tests;

/// <summary>
/// Each test sets ZALTANIA_* variables before a world or process starts, then looks in the captured
/// log for the rows those hooks print. A test that builds a scene tree frees the tree's root in its
/// finally block and steps one frame, so the queued free runs before the next test.
/// </summary>
public class MoveHookTests
{
    /// <summary>Sets variables for one test and puts back what was there before.</summary>
    sealed class Env : IDisposable
    {
        /// <summary>
        /// Each entry pairs a variable's name with the value it had before construction, or null if
        /// it was unset; Dispose writes these back, and setting null removes the variable again.
        /// </summary>
        readonly (string, string)[] _was;
        public Env(params (string Name, string Value)[] vars)
        {
            // Every old value is read before any new one is set. So if a name is given twice, both
            // entries hold its first value, and restoring in any order brings that value back.
            _was = vars.Select(v => (v.Name, System.Environment.GetEnvironmentVariable(v.Name))).ToArray();
            foreach (var (n, v) in vars) System.Environment.SetEnvironmentVariable(n, v);
        }
        public void Dispose() { foreach (var (n, v) in _was) System.Environment.SetEnvironmentVariable(n, v); }
    }

    /// <summary>A host world on a small map (with a display unless headless), stepped until the log holds every wanted text.</summary>
    static string Play(bool headless, double seconds, (string, string)[] vars, params string[] want)
    {
        // The usings are disposed after the try/finally has run. So the variables stay set, and
        // the log keeps capturing, while the tree is being freed.
        using var env = new Env(vars);
        using var log = new Harness.Log();
        var tree = Harness.Tree();
        // Set after the tree is made but before the world is built, so the world builds with or
        // without a display. The finally block puts it back to true, which the other tests rely
        // on.
        OS.Headless = headless;
        try
        {
            Harness.World(tree, SessionMode.Host, 7, 1024);
            // Until's result is ignored here. On timeout the log is still returned, and Has then
            // fails, naming the missing text and showing the log's tail.
            Harness.Until(() => want.All(log.ToString().Contains), seconds, tree);
            return log.ToString();
        }
        finally
        {
            OS.Headless = true;
            // QueueFree only marks the root; the following frame performs the deletion.
            tree.Root.QueueFree();
            Harness.Frames(tree, 1);
        }
    }

    static void Has(string log, params string[] want)
    {
        // The message shows at most the last 3000 characters. Math.Max keeps the start at 0 for a
        // shorter log, so a 1200-character log is shown whole.
        foreach (var t in want) Assert.True(log.Contains(t), $"no '{t}' in:\n{log[Math.Max(0, log.Length - 3000)..]}");
    }

    [Fact]
    public void DragonRideMountsFliesAndGetsOffWithADisplay()
    {
        // Play stops as soon as "DRAGON dismounted" appears, or after 40 s. The other rows are
        // printed before it, so Has can check them afterwards.
        var log = Play(false, 40, new[] { ("ZALTANIA_DRAGON_TEST", "ride,0,back") }, "DRAGON dismounted");
        Has(log, "DRAGON mounted", "DRAGON t=5 speed", "DRAGON dismounted at");
    }

    [Fact]
    public void FlyTestMountsAndReportsItsRows()
    {
        var log = Play(true, 30, new[] { ("ZALTANIA_FLY_TEST", "1") }, "FLY flat out");
        Has(log, "FLY ceiling", "FLY crown of the tree", "FLY slow (Ctrl) with left button held [dragon 0.6 m up, rider 1", "mounted True", "FLY flat out");
        // three seconds flat out have the dragon under way
        var row = log.Split('\n').First(l => l.Contains("FLY flat out"));
        // Takes the text after the last "speed " up to the next comma, so "… speed 4.25, …" yields
        // 4.25. The invariant culture makes the dot parse in any locale, and the whole row is the
        // failure message.
        Assert.True(float.Parse(row[(row.LastIndexOf("speed ") + 6)..].Split(',')[0], System.Globalization.CultureInfo.InvariantCulture) > 3f, row);
    }

    [Fact]
    public void SolidTestIsStoppedByTheParkedDragon()
    {
        var log = Play(true, 30, new[] { ("ZALTANIA_SOLID_TEST", "1") }, "SOLID neck");
        Has(log, "SOLID head: started 3.50 m to its right", "SOLID neck");
        // The hook prints WENT THROUGH only if the player passed through the dragon, so its
        // absence is the pass condition.
        Assert.DoesNotContain("WENT THROUGH", log);
    }

    [Fact]
    public void OpenMapTeleportAndCameraTakeHoldInTheWorld()
    {
        var tree = Harness.Tree();
        OS.Headless = false;
        // The variables are set after the tree exists but before Harness.World, so the world reads
        // them as it starts. The checks below expect the player at (40, ground + 1.2, -30) with
        // yaw π/2, and the camera 10 m above the ground at the origin.
        using var env = new Env(("ZALTANIA_OPEN", "map"), ("ZALTANIA_TP", "40,-30,90,0"), ("ZALTANIA_CAM", "0,10,0,50,2,50"));
        try
        {
            var w = Harness.World(tree, SessionMode.Host, 7, 1024);
            // This polls for up to 20 s and accepts anything within 0.5 m, because the teleport
            // takes hold only after the world is running.
            Assert.True(Harness.Until(() => w.Local.State.Pos.DistanceTo(new Vector3(40, w.Gen.Height(40, -30) + 1.2f, -30)) < 0.5f, 20, tree));
            Assert.Equal(Mathf.Pi / 2, w.Local.Yaw, 3);
            // TopLevel makes the camera ignore its parent's transform, so its GlobalPosition is
            // the value it was given. The next assertion compares that value exactly.
            Assert.True(Harness.Until(() => tree.Root.GetCamera3D() is { } c && c.GetParent() == w && c.TopLevel, 10, tree));
            Assert.Equal(new Vector3(0, w.Gen.Height(0, 0) + 10, 0), tree.Root.GetCamera3D().GlobalPosition);
            // the map opened at 1.5 s, and the camera hid the HUD
            Assert.True(Harness.Until(() => Nodes(w.Hud).OfType<Label>().Any(l => l.Text.StartsWith("MAP") && l.Text.Contains("to close")), 5, tree));
            // FindChild with recursive false looks only among the HUD's direct children for
            // HudRoot.
            Assert.False(((Control)w.Hud.FindChild("HudRoot", false, false)).Visible);
        }
        finally
        {
            OS.Headless = true;
            tree.Root.QueueFree();
            Harness.Frames(tree, 1);
        }
    }

    [Fact]
    public void MenuOpensTheSettingsOrTheCharacterPanelByItself()
    {
        // For "character" no panel type is given, so the only check is that the settings panel did
        // not open.
        foreach (var (open, panel) in new[] { ("settings", typeof(SettingsPanel)), ("character", null) })
        {
            using var env = new Env(("ZALTANIA_OPEN", open));
            var tree = Harness.Tree();
            var menu = new MainMenu();
            tree.Root.AddChild(menu);
            // Two frames let the menu run its ready and first-frame logic, where the variable is
            // read.
            Harness.Frames(tree, 2);
            var names = Nodes(menu).Select(n => n.GetType().Name).ToList();
            // Type.Name is compared with GetType().Name for each node under the menu.
            if (panel != null) Assert.Contains(panel.Name, names);
            else Assert.DoesNotContain(nameof(SettingsPanel), names);
            tree.Root.QueueFree();
            Harness.Frames(tree, 1);
        }
    }

    /// <summary>
    /// Lists every node under n depth-first, each before its children, leaving out n itself.
    /// </summary>
    static System.Collections.Generic.IEnumerable<Node> Nodes(Node n)
    {
        foreach (var c in n.GetChildren())
        {
            yield return c;
            foreach (var d in Nodes(c)) yield return d;
        }
    }

    [Fact]
    public void IslandHouseAndCityWalksPass()
    {
        var tree = Harness.Tree();
        World w;
        // ZALTANIA_DOORS is set only while the world is built; the using restores it straight
        // afterwards.
        using (new Env(("ZALTANIA_DOORS", "open"))) w = Harness.World(tree, SessionMode.Host, 1337, 17600);
        try
        {
            // Each walk sets its own variable only for its duration, and its log holds only what
            // was written during that walk. The walks therefore run one after another on the same
            // world.
            string Walk(string name, string value, string until, double seconds)
            {
                using var env = new Env((name, value));
                using var log = new Harness.Log();
                Harness.Until(() => log.ToString().Contains(until), seconds, tree);
                return log.ToString();
            }
            var house = Walk("ZALTANIA_HOUSE_TEST", "walk", "HOUSE walk result", 30);
            Has(house, "HOUSE walk result: indoors True");
            var scorpion = Walk("ZALTANIA_SCORPION_TEST", "1", "SCORPION TEST P", 40);
            Has(scorpion, "SCORPION TEST: from", "SCORPION TEST PASSED");
            var witch = Walk("ZALTANIA_WITCH_TEST", "1", "WITCH TEST:", 15);
            Has(witch, "WITCH PATHS:", "gate to the stair", "WITCH TEST: from the gate");
            // Besides printing its rows, the witch walk must leave the player within 1 m of the
            // arrival point.
            Assert.True(w.Local.State.Pos.DistanceTo(WitchCity.Arrival(w.Gen)) < 1f);
            var goblin = Walk("ZALTANIA_GOBLIN_TEST", "dragon", "GOBLIN TEST dragon ", 30);
            Has(goblin, "GOBLIN TEST dragon: mounted True", "GOBLIN TEST dragon PASSED");
        }
        finally
        {
            // Clears the local player's bot input before the world is freed.
            w.Local.BotInput = null;
            tree.Root.QueueFree();
            Harness.Frames(tree, 1);
        }
    }

    [Fact]
    public void RollDriftAndWalkDriveThePlayerAndAClientLogsItsReconciles()
    {
        // A small single-player world made beforehand, played with a display.
        var data = Directory.CreateTempSubdirectory("zaltania-hooks").FullName;
        // The world folder is made in advance under the data path given to the host run; world.cfg
        // names it "Small", which is the name passed to --singleplayer.
        var dir = Path.Combine(data, "godot", "app_userdata", "ZaltaNia", "worlds", "small");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "world.cfg"), "[world]\nname=\"Small\"\nseed=7\nmap_size=1024\n");
        // The solo run starts first and keeps running while the server and client do. It is waited
        // on only after the client and server are finished.
        using var solo = new Harness.HostRun(data, false, ["--singleplayer", "Small", "--run-seconds", "18"],
            ("ZALTANIA_ROLL", "1"), ("ZALTANIA_DRIFT", "1"), ("ZALTANIA_WALK", "1"), ("ZALTANIA_JUMP", "1"), ("ZALTANIA_HOTBAR", "2"));

        int port = Harness.FreePort();
        var cfg = Path.Combine(Directory.CreateTempSubdirectory("zaltania-srv").FullName, "server.cfg");
        File.WriteAllText(cfg, "[server]\nmap_size=1000\n");
        // The server's config is written with map_size=1000 and passed through --config.
        using var server = new Harness.HostRun(null, true, ["--server", "--port", port.ToString(), "--config", cfg, "--run-seconds", "25"], ("ZALTANIA_NO_BEARS", "1"));
        using var client = new Harness.HostRun(null, true, ["--connect", "127.0.0.1:" + port, "--run-seconds", "8"],
            ("ZALTANIA_ROLL", "1"), ("ZALTANIA_NET_JITTER", "40"), ("ZALTANIA_RECON_LOG", "1"), ("ZALTANIA_RECON_ALL", "1"));
        // The client is waited on before the server, and only then is its output checked.
        client.Exit(40);
        server.Exit(0);
        Has(client.Out + client.Err, "RECON #1 tick", "ROLL start tick=", "ROLL end dist=");

        solo.Exit(60);
        var local = solo.Out + solo.Err;
        Has(local, "ROLL start tick=", "ROLL end dist=", "DRIFT tick");
        // the walk moves the player on from the first drift line to the last
        var at = local.Split('\n').Where(l => l.Contains("DRIFT tick")).Select(l => l[(l.IndexOf(" at ") + 4)..l.IndexOf(" ground")]).ToList();
        // At least three positions are required, and the first must differ from the last. The
        // joined list is the failure message.
        Assert.True(at.Count >= 3 && at[0] != at[^1], string.Join(" | ", at));
    }
}

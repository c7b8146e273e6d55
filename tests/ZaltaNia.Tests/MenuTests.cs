/*
 * The start route and the menu screens, driven through the game's own code on a scene tree of the
 * stand-in engine: the splash goes on to the menu, single player refuses Load In without a world
 * and creates one from its fields, multiplayer rejects a bad address, settings and the crosshair
 * page save and read back, and the update box reads the update-server stand-in's manifest, or shows
 * from the main loop that it cannot reach it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Godot;
using Xunit;
using ZaltaNia;
using Environment = System.Environment;

public class MenuTests
{
    static MenuTests()
    {
        // user:// goes to a fresh folder, and the character creator does not open by itself.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("zaltania-menu").FullName);
        Environment.SetEnvironmentVariable("ZALTANIA_OPEN", "none");
        Godot.Bridge.ScriptManagerBridge.LookupScriptsInAssembly(typeof(MainMenu).Assembly);
    }

    static SceneTree Tree(Node scene = null)
    {
        var tree = new SceneTree();
        tree._Initialize();
        tree.Root.AddChild(new Net());
        if (scene != null) tree.Root.AddChild(scene);
        Frames(tree, 1);
        return tree;
    }

    static void Frames(SceneTree tree, int n)
    {
        for (int i = 0; i < n; i++) { tree._PhysicsProcess(1 / 60.0); tree._Process(1 / 60.0); }
    }

    static IEnumerable<T> All<T>(Node n) where T : class
    {
        foreach (var c in n.GetChildren())
        {
            if (c is T t) yield return t;
            foreach (var d in All<T>(c)) yield return d;
        }
    }

    static void Press(Node under, string text) =>
        All<Button>(under).First(b => b.Text == text).EmitSignal(BaseButton.SignalName.Pressed);

    static bool Shows(Node under, string text) => All<Label>(under).Any(l => l.Text.Contains(text));

    [Fact]
    public void SplashGoesOnToTheMenu()
    {
        var tree = Tree();
        Scenes.Go(Boot.SplashScene);
        Frames(tree, 60);
        Assert.IsType<Splash>(tree.CurrentScene);
        Frames(tree, 150);
        Assert.IsType<MainMenu>(tree.CurrentScene);
    }

    [Fact]
    public void SinglePlayerNeedsASelectionAndCreatesFromTheFields()
    {
        var menu = new MainMenu();
        Tree(menu);
        Press(menu, "SINGLE PLAYER");
        All<ItemList>(menu).Single().DeselectAll();
        Press(menu, "Load In");
        Assert.True(Shows(menu, "Select a world first, or create one."));

        var edits = All<LineEdit>(menu).ToList();
        string name = "Menu Test " + Guid.NewGuid().ToString("N")[..6];
        edits[0].Text = name;
        edits[1].Text = "4242";
        All<OptionButton>(menu).Single().Select(2);
        Press(menu, "Create & Load In"); // no frame after it: the world scene would load
        var w = LocalWorlds.Find(name);
        Assert.Equal((4242L, 2048), (w.Seed, w.MapSize));
        Assert.Equal(SessionMode.Host, Game.Mode);
    }

    [Fact]
    public void MultiplayerRejectsABadAddress()
    {
        var menu = new MainMenu();
        Tree(menu);
        Press(menu, "MULTIPLAYER");
        All<LineEdit>(menu).ToList()[1].Text = "somewhere:port";
        Press(menu, "Connect");
        Assert.True(Shows(menu, "Enter an address like 203.0.113.5:7777"));
        Assert.Contains(All<Button>(menu), b => b.Text == "Connect");
    }

    [Fact]
    public void SettingsApplyAndSaveWritesWhatReadsBack()
    {
        var menu = new MainMenu();
        Tree(menu);
        Press(menu, "SETTINGS");
        var panel = All<SettingsPanel>(menu).Single();
        All<LineEdit>(panel).First().Text = "  Wren ";
        var bob = All<CheckBox>(panel).First(c => c.Text == "Head bob");
        bool wanted = !bob.ButtonPressed;
        bob.ButtonPressed = wanted;
        Press(panel, "Apply & Save");

        ClientSettings.PlayerName = "";
        ClientSettings.HeadBob = !wanted;
        ClientSettings.Load();
        Assert.True(File.Exists(ProjectSettings.GlobalizePath("user://settings.cfg")));
        Assert.Equal(("Wren", wanted), (ClientSettings.PlayerName, ClientSettings.HeadBob));
    }

    [Fact]
    public void CrosshairPageSavesItsStyle()
    {
        var page = Crosshair.BuildEditor();
        Tree(page);
        var style = All<OptionButton>(page).First();
        style.Select(3);
        style.EmitSignal(OptionButton.SignalName.ItemSelected, 3L);
        ClientSettings.CrossStyle = 0;
        ClientSettings.Load();
        Assert.Equal(3, ClientSettings.CrossStyle);
    }

    [Fact]
    public void UpdateBoxReportsANewerBuildOnly()
    {
        string dir = Directory.CreateTempSubdirectory("zaltania-updates").FullName;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var server = UpdateServer.Start(dir, port);
        string manifest = Path.Combine(dir, "manifest.json");
        Environment.SetEnvironmentVariable("ZALTANIA_UPDATE_TEST", "1");
        Environment.SetEnvironmentVariable("ZALTANIA_UPDATE_URL", $"http://127.0.0.1:{port}/");
        try
        {
            // The test process's folder has no build.json, so the installed build counts as 0.
            File.WriteAllText(manifest, "{\"version\":\"0.11.0\",\"build\":12,\"size\":48000000}");
            var box = UpdateUi.Build(false);
            var tree = Tree(box);
            Assert.True(WaitFor(tree, box, "Update available: 0.11.0  ·  build 12  ·  48 MB"));

            File.WriteAllText(manifest, "{\"version\":\"0.10.0\",\"build\":0,\"size\":48000000}");
            Press(box, "Check for updates");
            Assert.True(WaitFor(tree, box, "You are on the newest build."));

            // Nobody answers: the failure is shown from the main loop, as in Godot, and the button comes back.
            Environment.SetEnvironmentVariable("ZALTANIA_UPDATE_URL", $"http://127.0.0.1:{ZaltaNia.Tests.Harness.FreePort()}/");
            Press(box, "Check for updates");
            Thread.Sleep(500);
            Assert.True(Shows(box, "Checking for updates…"));
            Assert.True(WaitFor(tree, box, "Could not reach the update server: "));
            Assert.False(All<Button>(box).Single(b => b.Text == "Check for updates").Disabled);
        }
        finally
        {
            Environment.SetEnvironmentVariable("ZALTANIA_UPDATE_TEST", null);
            Environment.SetEnvironmentVariable("ZALTANIA_UPDATE_URL", null);
        }
    }

    static bool WaitFor(SceneTree tree, Node box, string text)
    {
        for (int i = 0; i < 500 && !Shows(box, text); i++) { Frames(tree, 1); Thread.Sleep(10); }
        return Shows(box, text);
    }
}

/*
 * Sky tests: the day starts where --time puts it and turns at the day length, daylight and the
 * clock follow the hour, the weather turns by itself unless held, the graphics level reaches the
 * window and the drawn sky, and the HUD's top line shows the clock and the weather.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using Xunit;

namespace ZaltaNia.Tests;

public class SkyTests
{
    /// <summary>
    /// The static constructor registers the game assembly's script classes with Godot's bridge
    /// before any test runs, so the engine can find World and the other game types when Boot's
    /// scene is loaded.
    /// </summary>
    static SkyTests() => Godot.Bridge.ScriptManagerBridge.LookupScriptsInAssembly(typeof(World).Assembly);

    /// <summary>
    /// Walks the subtree depth-first and lists each child before its own descendants, leaving n
    /// itself out, so the HUD can be searched for labels at any depth.
    /// </summary>
    static IEnumerable<Node> All(Node n) => n.GetChildren().SelectMany(c => All(c).Prepend(c));

    [Fact]
    public void DayStartsAtTheTimeArgumentAndTurnsAtTheDayLength()
    {
        // A random six-character suffix gives each run its own local world, so runs don't share
        // one.
        string name = "Sky " + System.Guid.NewGuid().ToString("N")[..6];
        LocalWorlds.Create(name, 7, 1024);
        // Everything after "--" is read as the game's own arguments: a single-player session in
        // the world just created, starting at hour 6.
        OS.StubArgs = new[] { "--headless", "--", "--singleplayer", name, "--time", "6" };
        var tree = Harness.Tree();
        tree.ChangeSceneToFile("res://scenes/Boot.tscn");
        // World.I may still point at a world left by another test, so the wait also requires that
        // the ready world belongs to this tree.
        Assert.True(Harness.Until(() => World.I is { Ready: true } w && w.GetTree() == tree, 20, tree));
        // The stub arguments are cleared once Boot has read them, so later trees in other tests
        // don't start with them.
        OS.StubArgs = System.Array.Empty<string>();
        var sky = World.I.Sky;
        float start = sky.TimeOfDay;
        Assert.InRange(start, 6f, 6.05f);
        Harness.Frames(tree, 60); // a second of a 24-minute day: a minute
        // One game minute is 1/60 of an hour, about 0.01667, so this narrow window allows only a
        // little frame-timing drift.
        Assert.InRange(sky.TimeOfDay - start, 0.0166f, 0.0168f);

        sky.TimeOfDay = 12f;
        Assert.True(sky.Daylight > 0.95f);
        sky.TimeOfDay = 0.5f;
        Assert.True(sky.Daylight < 0.05f);
        sky.TimeOfDay = 13.5f;
        // The fraction of the hour becomes minutes: 0.5 × 60 = 30, giving "13:30".
        Assert.Equal("13:30", sky.Clock());
    }

    [Fact]
    public void WeatherTurnsByItselfUnlessFrozen()
    {
        var tree = Harness.Tree();
        var w = Harness.World(tree, SessionMode.Host);
        var seen = new HashSet<Weather>();
        // Each call passes a 400-second delta, so the eight steps cover 3200 s of sky time, and
        // the set collects the weather seen after each step.
        for (int i = 0; i < 8; i++) { w._Process(400); seen.Add(w.Sky.Weather); }
        Assert.True(seen.Count > 1);
        w.WeatherFrozen = true;
        var held = w.Sky.Weather;
        for (int i = 0; i < 8; i++) w._Process(400);
        Assert.Equal(held, w.Sky.Weather);
    }

    [Fact]
    public void GraphicsReachTheWindowAndTheSkyAndTheHudShowsClockAndWeather()
    {
        // Both static settings are saved here so the finally block can put them back for other
        // tests.
        var (was, view) = (ClientSettings.Graphics, ClientSettings.ViewDistance);
        ClientSettings.ViewDistance = 2;
        var tree = Harness.Tree();
        // Level 3 is applied to the bare root before any world exists, so the MSAA check depends
        // on the window alone.
        ClientSettings.Graphics = 3;
        Sky.ApplyGraphics(tree.Root);
        Assert.Equal(Viewport.Msaa.Msaa4X, tree.Root.Msaa3D);
        // Headless is switched off while the world is built, because the test then needs one
        // WorldEnvironment and one sun under the sky.
        OS.Headless = false;
        try
        {
            var w = Harness.World(tree, SessionMode.Host);
            // Single() throws on none or on more than one, so the sky must hold exactly one
            // environment and one sun, and these same objects are checked after each ApplyGraphics
            // call.
            var env = w.Sky.GetChildren().OfType<WorldEnvironment>().Single().Environment;
            var sun = w.Sky.GetChildren().OfType<DirectionalLight3D>().Single();
            ClientSettings.Graphics = 0;
            Sky.ApplyGraphics(tree.Root);
            Assert.Equal((Viewport.Msaa.Disabled, false, false, false), (tree.Root.Msaa3D, env.SsaoEnabled, env.GlowEnabled, sun.ShadowEnabled));
            ClientSettings.Graphics = 2;
            Sky.ApplyGraphics(tree.Root);
            Assert.Equal((Viewport.Msaa.Msaa2X, true, true, true), (tree.Root.Msaa3D, env.SsaoEnabled, env.GlowEnabled, sun.ShadowEnabled));

            w.Sky.TimeOfDay = 7.5f;
            w.ChatWeather(Weather.Overcast);
            Harness.Frames(tree, 31);
            // The top line is the clock, two spaces, the weather name and a newline, so StartsWith
            // checks the whole first line.
            Assert.Contains(All(w.Hud).OfType<Label>(), l => l.Text.StartsWith("07:30  Overcast\n"));
        }
        finally
        {
            OS.Headless = true;
            (ClientSettings.Graphics, ClientSettings.ViewDistance) = (was, view);
        }
    }
}

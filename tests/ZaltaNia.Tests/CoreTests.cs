/*
 * Tests of the game's start-up code on the stand-in engine's core: launch arguments, the dedicated server's
 * config file, and the deferred quit that ends the main loop with the game's exit code.
 */
using System.IO;
using Godot;
using Xunit;

// The engine is one per process (its main loop, deferred calls and frees are static), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZaltaNia.Tests;

public class CoreTests
{
    [Fact]
    public void LaunchArgsReadOnlyUserArgsAndZeroABadNumber()
    {
        OS.StubArgs = new[] { "--headless", "--port", "1", "--", "--server", "--port", "9000", "--seed", "abc", "--run-seconds", "1.5", "--config" };
        var a = LaunchArgs.Parse();
        Assert.True(a.Server);
        Assert.Equal(9000, a.Port);
        Assert.Equal(0, a.Seed);
        Assert.Equal(1.5f, a.RunSeconds);
        Assert.Equal("", a.Config);
        Assert.Equal(-1f, a.TimeOfDay);
    }

    [Fact]
    public void ServerConfigWritesDefaultsForAMissingFileAndClampsTheMapSize()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var path = Path.Combine(dir, "cfg", "server.cfg");
        var c = ServerConfig.Load(path);
        Assert.True(File.Exists(path));
        Assert.Equal(Path.Combine(dir, "cfg", "saves"), c.SaveDir);
        // A fresh server makes nobody an operator without the code, and its file has the code's key.
        Assert.False(c.EveryoneOperator);
        Assert.Contains("operator_code=\"\"", File.ReadAllText(path));

        File.WriteAllText(path, File.ReadAllText(path).Replace("map_size=17600", "map_size=1000").Replace("port=7777", "port=7000"));
        c = ServerConfig.Load(path);
        Assert.Equal(992, c.MapSize);
        Assert.Equal(7000, c.Port);
        Assert.Equal(120f, c.SaveInterval);
    }

    [Fact]
    public void ScenesQuitEndsTheLoopAtTheEndOfTheFrame()
    {
        var tree = new SceneTree();
        tree._Initialize();
        Scenes.Quit(3);
        Assert.Null(tree.StubExitCode);
        Assert.True(tree._Process(1 / 60.0));
        Assert.Equal(3, tree.StubExitCode);
    }
}

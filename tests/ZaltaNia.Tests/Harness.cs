/*
 * Shared test harness: a headless scene tree with the game's Net autoload, a temporary user
 * folder, frame stepping, a world started in one of its roles, and the log captured.
 */
using System;
using System.IO;
using Godot;

namespace ZaltaNia.Tests;

public static class Harness
{
    static Harness()
    {
        System.Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("zaltania-user").FullName);
        OS.Headless = true;
    }

    /// <summary>A fresh tree with the Net autoload, as the host builds it.</summary>
    public static SceneTree Tree()
    {
        OS.Headless = true;
        var tree = new SceneTree();
        tree._Initialize();
        tree.Root.AddChild(new Net { Name = "Net" });
        return tree;
    }

    public static void Frames(SceneTree tree, int n)
    {
        for (int i = 0; i < n; i++)
        {
            tree._PhysicsProcess(1 / 60.0);
            tree._Process(1 / 60.0);
        }
    }

    /// <summary>Steps the trees until done is true or the (real) time is up.</summary>
    public static bool Until(Func<bool> done, double seconds, params SceneTree[] trees)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            if (DateTime.UtcNow > end) return false;
            foreach (var t in trees) Frames(t, 1);
        }
        return true;
    }

    /// <summary>A world in the given role on a small map, made the current scene.</summary>
    public static World World(SceneTree tree, SessionMode mode, long seed = 7, int mapSize = 1024, string saveDir = null)
    {
        Game.Mode = mode;
        Game.Args = new LaunchArgs();
        Game.SaveDir = saveDir ?? Directory.CreateTempSubdirectory("zaltania-save").FullName;
        Game.ServerCfg = new ServerConfig { Name = "Test", Seed = seed, MapSize = mapSize, SaveDir = Game.SaveDir, SaveInterval = 600 };
        var w = new World();
        tree.Root.AddChild(w);
        tree.CurrentScene = w;
        Frames(tree, 2);
        return w;
    }

    /// <summary>Everything printed while it is open.</summary>
    public sealed class Log : IDisposable
    {
        readonly TextWriter _was = Console.Out;
        readonly StringWriter _text = new();
        public Log() => Console.SetOut(_text);
        public override string ToString() => _text.ToString();
        public void Dispose() => Console.SetOut(_was);
    }
}

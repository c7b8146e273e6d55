/*
 * Shared test harness: a headless scene tree with the game's Net autoload, a temporary user
 * folder, frame stepping, a world started in one of its roles, and the log captured; a free loopback
 * port, and the host program (stubs/Host) run as a process with its output collected.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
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

    /// <summary>The folder holding project.godot.</summary>
    public static string Repo
    {
        get
        {
            var repo = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(repo.FullName, "project.godot"))) repo = repo.Parent;
            return repo.FullName;
        }
    }

    public static int FreePort()
    {
        using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)probe.Client.LocalEndPoint).Port;
    }

    /// <summary>
    /// The host program running the game of the folder holding project.godot with these user arguments and
    /// variables, in this user folder (or a fresh one); its stdout and stderr collected; killed when done with.
    /// </summary>
    public sealed class HostRun : IDisposable
    {
        readonly Process _p;
        readonly StringBuilder _out = new(), _err = new();
        public string Out { get { lock (_out) return _out.ToString(); } }
        public string Err { get { lock (_err) return _err.ToString(); } }
        public StreamWriter In => _p.StandardInput;

        public HostRun(string user, bool headless, string[] args, params (string, string)[] env)
        {
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Host.dll"));
            if (headless) psi.ArgumentList.Add("--headless");
            foreach (var a in new[] { "--path", Repo, "--" }.Concat(args)) psi.ArgumentList.Add(a);
            psi.Environment["XDG_DATA_HOME"] = user ?? Directory.CreateTempSubdirectory("zaltania-user").FullName;
            foreach (var (name, value) in env) psi.Environment[name] = value;
            _p = Process.Start(psi);
            _p.OutputDataReceived += (_, e) => { lock (_out) _out.AppendLine(e.Data); };
            _p.ErrorDataReceived += (_, e) => { lock (_err) _err.AppendLine(e.Data); };
            _p.BeginOutputReadLine();
            _p.BeginErrorReadLine();
        }

        /// <summary>Waits (at most the given seconds) until every text has been printed.</summary>
        public bool Shows(int seconds, params string[] texts)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!texts.All((Out + Err).Contains))
            {
                if (DateTime.UtcNow > end) return false;
                Thread.Sleep(100);
            }
            return true;
        }

        /// <summary>The exit code, killed first if it still runs after the given seconds.</summary>
        public int Exit(int seconds = 20)
        {
            if (!_p.WaitForExit(seconds * 1000)) _p.Kill(true);
            _p.WaitForExit();
            return _p.ExitCode;
        }

        public void Dispose() => Exit(0);
    }
}

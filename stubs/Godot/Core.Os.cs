/*
 * Stand-in for the Godot engine: the singletons about the process and project. GD (printing, random numbers),
 * OS (arguments, features, paths), Engine (frame counters, main loop), Time, ProjectSettings (project.godot,
 * res:// and user:// paths) and the string helpers the game calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace Godot
{
    public static partial class GD
    {
        static readonly Random _rng = new();
        public static void Print(string what) => Console.WriteLine(what);
        public static void PrintErr(string what) => Console.Error.WriteLine(what);
        public static void PushError(string message) => Console.Error.WriteLine("ERROR: " + message);
        public static void PushWarning(string message) => Console.Error.WriteLine("WARNING: " + message);
        public static float Randf() { lock (_rng) return _rng.NextSingle(); }
        public static uint Randi() { lock (_rng) return (uint)_rng.NextInt64(0, 1L << 32); }
    }

    public static partial class OS
    {
        /// <summary>Set by the host: --headless given, the engine's arguments, the executable.</summary>
        internal static bool Headless;
        internal static string[] StubArgs = System.Array.Empty<string>();
        internal static string StubExe = System.Environment.ProcessPath;

        public static string[] GetCmdlineArgs() => StubArgs.Where(a => a != "--" && a != "++").ToArray();
        public static string[] GetCmdlineUserArgs()
        {
            int i = System.Array.FindIndex(StubArgs, a => a == "--" || a == "++");
            return i < 0 ? System.Array.Empty<string>() : StubArgs[(i + 1)..];
        }

        /// <summary>
        /// Every system that is neither Windows nor macOS reports "Linux" here, whereas Godot
        /// reports that system's own name, such as FreeBSD or Android.
        /// </summary>
        public static string GetName() => OperatingSystem.IsWindows() ? "Windows" : OperatingSystem.IsMacOS() ? "macOS" : "Linux";
        /// <summary>
        /// The list is fixed, so these tags hold on every machine (x86_64 even on ARM) and the
        /// build always counts as a release template, matching IsDebugBuild below, which always
        /// returns false; Godot reports the real architecture and build type.
        /// </summary>
        public static bool HasFeature(string tagName) => tagName is "pc" or "64" or "x86_64" or "template" or "release"
            or "template_release" or "dotnet" || tagName == GetName().ToLowerInvariant();
        public static bool IsDebugBuild() => false;
        public static string GetExecutablePath() => StubExe;
        public static string GetUserDataDir() => ProjectSettings.GlobalizePath("user://");
        public static int GetProcessId() => System.Environment.ProcessId;
        public static string GetEnvironment(string variable) => System.Environment.GetEnvironmentVariable(variable) ?? "";

        public static string GetKeycodeString(Key code)
        {
            var n = code.ToString();
            if (char.IsDigit(n[0]) || n[0] == '-') return code >= (Key)33 && code < (Key)0x110000 ? char.ConvertFromUtf32((int)code) : "";
            return n.Length == 4 && n.StartsWith("Key") ? n[3..] : n;
        }
    }

    public static partial class Engine
    {
        internal static ulong PhysicsFrames, ProcessFrames;
        internal static double StubFraction;
        static double _fps;
        static ulong _fpsFrames, _fpsAt;

        public static int MaxFps { get; set; }
        public static double TimeScale { get; set; } = 1;
        public static int PhysicsTicksPerSecond { get; set; } = 60;
        public static MainLoop GetMainLoop() => SceneTree.Current;
        public static bool IsEditorHint() => false;
        public static ulong GetPhysicsFrames() => PhysicsFrames;
        public static ulong GetProcessFrames() => ProcessFrames;
        public static double GetPhysicsInterpolationFraction() => StubFraction;

        public static double GetFramesPerSecond() => _fps;

        /// <summary>Counts a process frame; the rate is the frames of the last whole second of real time.</summary>
        internal static void CountFrame()
        {
            ProcessFrames++;
            ulong now = Time.GetTicksMsec();
            if (now - _fpsAt < 1000) return;
            _fps = Math.Round((ProcessFrames - _fpsFrames) * 1000.0 / (now - _fpsAt));
            _fpsFrames = ProcessFrames;
            _fpsAt = now;
        }

        public static Collections.Dictionary GetVersionInfo() => new()
        {
            ["major"] = 4, ["minor"] = 4, ["patch"] = 1, ["hex"] = 0x040401, ["status"] = "stable",
            ["build"] = "stand-in", ["hash"] = "", ["timestamp"] = 0, ["string"] = "4.4.1-stable",
        };
    }

    public static partial class Time
    {
        /// <summary>Counted from the process start, as the engine counts from its own.</summary>
        static readonly long Start = Stopwatch.GetTimestamp()
            - (long)((DateTime.Now - Process.GetCurrentProcess().StartTime).TotalSeconds * Stopwatch.Frequency);
        public static ulong GetTicksUsec() => (ulong)((Stopwatch.GetTimestamp() - Start) * 1_000_000.0 / Stopwatch.Frequency);
        public static ulong GetTicksMsec() => GetTicksUsec() / 1000;
        public static double GetUnixTimeFromSystem() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
        static DateTime Now(bool utc) => utc ? DateTime.UtcNow : DateTime.Now;
        public static string GetDatetimeStringFromSystem(bool utc = false, bool useSpace = false)
            => Now(utc).ToString(useSpace ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-ddTHH:mm:ss");
        public static string GetTimeStringFromSystem(bool utc = false) => Now(utc).ToString("HH:mm:ss");
        public static string GetDatetimeStringFromUnixTime(long unixTimeVal, bool useSpace = false)
            => DateTimeOffset.FromUnixTimeSeconds(unixTimeVal).UtcDateTime.ToString(useSpace ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-ddTHH:mm:ss");
    }

    public static partial class ProjectSettings
    {
        static string _res = Directory.GetCurrentDirectory();
        static Dictionary<string, Variant> _settings;

        /// <summary>The folder of project.godot (res://); the host sets it from --path, tests may too.</summary>
        internal static string StubResDir { get => _res; set { _res = Path.GetFullPath(value); _settings = null; } }

        static Dictionary<string, Variant> Settings()
        {
            if (_settings != null) return _settings;
            var s = new Dictionary<string, Variant>();
            var f = new ConfigFile();
            if (f.Load(Path.Combine(_res, "project.godot")) == Error.Ok)
                foreach (var sec in f.GetSections())
                    foreach (var k in f.GetSectionKeys(sec))
                        s[sec == "" ? k : sec + "/" + k] = f.GetValue(sec, k);
            return _settings = s;
        }

        public static Variant GetSetting(string name, Variant defaultValue = default)
            => Settings().TryGetValue(name, out var v) ? v : defaultValue;
        public static void SetSetting(string name, Variant value) => Settings()[name] = value;

        public static string GlobalizePath(string path)
        {
            if (path.StartsWith("res://")) return Path.Combine(_res, path[6..]);
            if (!path.StartsWith("user://")) return path;
            // The Linux layout (XDG_DATA_HOME, else ~/.local/share) is used on every system, so on
            // Windows and macOS the folder differs from Godot's, which uses that platform's own
            // application data folder.
            var data = System.Environment.GetEnvironmentVariable("XDG_DATA_HOME") is { Length: > 0 } x ? x
                : Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), ".local", "share");
            var dir = Path.Combine(data, "godot", "app_userdata", (string)GetSetting("application/config/name", "[unnamed project]"));
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, path[7..]);
        }

        public static string LocalizePath(string path)
        {
            var full = Path.GetFullPath(GlobalizePath(path));
            return full.StartsWith(_res + "/") ? "res://" + full[(_res.Length + 1)..] : full == _res ? "res://" : path;
        }
    }

    public static partial class StringExtensions
    {
        /// <summary>The engine's string hash (djb2 over the code points).</summary>
        public static uint Hash(this string instance)
        {
            uint h = 5381;
            foreach (var r in instance.EnumerateRunes()) h = unchecked((h << 5) + h + (uint)r.Value);
            return h;
        }

        /// <summary>Wildcard match: "*" any run of characters, "?" any one character.</summary>
        public static bool Match(this string instance, string expr, bool caseSensitive = true)
        {
            bool M(int i, int j)
            {
                if (j == expr.Length) return i == instance.Length;
                if (expr[j] == '*') return M(i, j + 1) || i < instance.Length && M(i + 1, j);
                return i < instance.Length && (expr[j] == '?' || (caseSensitive ? instance[i] == expr[j]
                    : char.ToLowerInvariant(instance[i]) == char.ToLowerInvariant(expr[j]))) && M(i + 1, j + 1);
            }
            return M(0, 0);
        }
    }
}

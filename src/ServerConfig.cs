/*
 * Holds headless-server settings with defaults, read from and written to a "server" section of a
 * ConfigFile. Load uses server.cfg in HomeDir when no path is given, and writes the defaults when
 * the file cannot be loaded. Either way it then fills SaveDir and rounds MapSize. SaveTo writes
 * every setting except SaveDir and SourcePath.
 */
using System.IO;
using Godot;

namespace ZaltaNia
{
    /// <summary>Settings for a headless server, read from server.cfg.</summary>
    public sealed class ServerConfig
    {
        public string Name = "ZaltaNia Server";
        public int Port = 7777;
        public int MaxPlayers = 32;
        public long Seed = 1337;
        /// <summary>
        /// Load rounds this down to a multiple of 32, with a floor of 256.
        /// </summary>
        public int MapSize = 17600;
        public float SaveInterval = 120f;
        public float DayLengthMinutes = 24f;
        /// <summary>
        /// Empty means a "saves" folder beside the config file, filled in by Load.
        /// </summary>
        public string SaveDir = "";
        public bool UnlimitedAmmo = true;
        /// <summary>
        /// The path the settings were loaded from; it is set by Load and never saved.
        /// </summary>
        public string SourcePath = "";
        /// <summary>Code distributed to friends; joining with it makes a server operator,
        /// like host and singleplayer. Empty: set one in the server panel before sharing.</summary>
        public string OperatorCode = "";
        /// <summary>Whoever connects is an operator without the code — closed games.</summary>
        public bool EveryoneOperator = false;

        /// <summary>The folder server.cfg lives in: next to source when run from the editor,
        /// next to the executable in deployment.</summary>
        public static string HomeDir() => OS.HasFeature("editor")
            ? ProjectSettings.GlobalizePath("res://server")
            : Path.GetDirectoryName(OS.GetExecutablePath()) ?? ".";

        public static ServerConfig Load(string path)
        {
            var c = new ServerConfig();
            // A null path falls back to server.cfg in HomeDir.
            path ??= Path.Combine(HomeDir(), "server.cfg");
            c.SourcePath = path;
            var f = new ConfigFile();
            // Any error result, not only a missing file, takes this branch and writes the defaults
            // to path.
            if (f.Load(path) != Error.Ok)
            {
                Game.Log($"server.cfg not found at {path}; writing defaults.");
                c.SaveTo(path);
            }
            else
            {
                // Each key falls back to the current default when absent from the file.
                c.Name = (string)f.GetValue("server", "name", c.Name);
                c.Port = (int)f.GetValue("server", "port", c.Port);
                c.MaxPlayers = (int)f.GetValue("server", "max_players", c.MaxPlayers);
                c.Seed = (int)f.GetValue("server", "seed", (int)c.Seed);
                c.MapSize = (int)f.GetValue("server", "map_size", c.MapSize);
                c.SaveInterval = (float)f.GetValue("server", "save_interval", c.SaveInterval);
                c.DayLengthMinutes = (float)f.GetValue("server", "day_length_minutes", c.DayLengthMinutes);
                // SaveTo does not write save_dir, so a value here only comes from a hand-edited
                // file.
                c.SaveDir = (string)f.GetValue("server", "save_dir", "");
                c.UnlimitedAmmo = (bool)f.GetValue("server", "unlimited_ammo", c.UnlimitedAmmo);
                c.OperatorCode = (string)f.GetValue("server", "operator_code", "");
                c.EveryoneOperator = (bool)f.GetValue("server", "everyone_operator", c.EveryoneOperator);
            }
            // For example, game/server.cfg gives game/saves.
            if (string.IsNullOrEmpty(c.SaveDir)) c.SaveDir = Path.Combine(Path.GetDirectoryName(path) ?? ".", "saves");
            // Integer division rounds down: 17600 stays 17600, 1000 becomes 992, and 100 becomes
            // 96 and then 256.
            c.MapSize = Mathf.Max(256, c.MapSize / 32 * 32);
            return c;
        }

        public void SaveTo(string path)
        {
            var f = new ConfigFile();
            f.SetValue("server", "name", Name);
            f.SetValue("server", "port", Port);
            f.SetValue("server", "max_players", MaxPlayers);
            f.SetValue("server", "seed", (int)Seed);
            f.SetValue("server", "map_size", MapSize);
            f.SetValue("server", "save_interval", SaveInterval);
            f.SetValue("server", "day_length_minutes", DayLengthMinutes);
            f.SetValue("server", "unlimited_ammo", UnlimitedAmmo);
            f.SetValue("server", "operator_code", OperatorCode);
            f.SetValue("server", "everyone_operator", EveryoneOperator);
            // Creating the folder first lets Save succeed when the config directory does not exist
            // yet.
            Directory.CreateDirectory(Path.GetDirectoryName(path) ?? ".");
            f.Save(path);
        }
    }
}

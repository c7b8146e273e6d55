/*
 * Manages worlds saved on this machine. Each world is a folder under Game.UserWorldsDir holding a
 * world.cfg with its name, seed, map size and timestamps. List reads every folder with a loadable
 * cfg, most recently played first, and Find searches that list. Create picks a free folder, writes
 * the cfg and returns the info. Start stamps the play time, rewrites the cfg and hands the world
 * to a hosted session. Wipe removes only save.json, and Delete removes the whole folder.
 */
using Godot;
using System;
using System.IO;
using System.Collections.Generic;

namespace ZaltaNia;

/// <summary>A world that lives on this machine. Each one has its own folder under the user
/// data directory, so ten of them is ten folders and nothing gets mixed up.</summary>
public sealed class LocalWorldInfo
{
    /// <summary>
    /// The folder name, unique under the worlds root; Name is for display and can repeat between
    /// worlds.
    /// </summary>
    public string Slug = "";
    public string Name = "";
    public long Seed;
    public int MapSize = 2048;
    /// <summary>
    /// Seconds since the Unix epoch from system time, as is LastPlayed.
    /// </summary>
    public long Created;
    public long LastPlayed;
    /// <summary>
    /// Full path of the world's folder; world.cfg and save.json both live here.
    /// </summary>
    public string Dir = "";
}

public static class LocalWorlds
{
    public static List<LocalWorldInfo> List()
    {
        var outWorlds = new List<LocalWorldInfo>();
        string root = Game.UserWorldsDir;
        // With no worlds root yet there are no worlds: the result is an empty list, not an error.
        if (!Directory.Exists(root)) return outWorlds;
        foreach (var d in Directory.GetDirectories(root))
        {
            var w = Read(d);
            // Folders without a loadable world.cfg are skipped.
            if (w != null) outWorlds.Add(w);
        }
        // The larger LastPlayed sorts first, so the newest played world leads.
        outWorlds.Sort((a, b) => b.LastPlayed.CompareTo(a.LastPlayed));
        return outWorlds;
    }

    public static LocalWorldInfo Find(string nameOrSlug)
    {
        // Returns the first match in last-played order, comparing slug and name without regard to
        // case. Two worlds with the same name return the more recently played one.
        foreach (var w in List())
            if (string.Equals(w.Slug, nameOrSlug, StringComparison.OrdinalIgnoreCase)
                || string.Equals(w.Name, nameOrSlug, StringComparison.OrdinalIgnoreCase))
                return w;
        return null;
    }

    private static LocalWorldInfo Read(string dir)
    {
        using var cfg = new ConfigFile();
        // A folder whose cfg is missing or fails to load is not treated as a world.
        if (cfg.Load(Path.Combine(dir, "world.cfg")) != Error.Ok) return null;
        return new LocalWorldInfo
        {
            Slug = Path.GetFileName(dir),
            Dir = dir,
            Name = (string)cfg.GetValue("world", "name", Path.GetFileName(dir)),
            Seed = (long)cfg.GetValue("world", "seed", 0L),
            MapSize = (int)cfg.GetValue("world", "map_size", 2048),
            Created = (long)cfg.GetValue("world", "created", 0L),
            LastPlayed = (long)cfg.GetValue("world", "last_played", 0L),
        };
    }

    public static LocalWorldInfo Create(string name, long seed, int mapSize)
    {
        name = name.Trim();
        // A blank or all-space name becomes "New World".
        if (name.Length == 0) name = "New World";
        // One slug per world, so the old save.json that lived in the seed's folder cannot
        // come with it. Two worlds seeded the same would otherwise share one, and reloading
        // the second one would rebuild the terrain and then overwrite the player's
        // position from the other world's save.
        string slug = Slugify(name);
        string root = Game.UserWorldsDir;
        Directory.CreateDirectory(root);
        string dir = Path.Combine(root, slug);
        int n = 2;
        while (Directory.Exists(dir)) dir = Path.Combine(root, $"{slug}-{n++}");
        Directory.CreateDirectory(dir);
        var w = new LocalWorldInfo
        {
            Slug = Path.GetFileName(dir),
            Dir = dir,
            Name = name,
            Seed = seed,
            MapSize = Mathf.Max(256, mapSize / 32 * 32),
            Created = (long)Time.GetUnixTimeFromSystem(),
            LastPlayed = (long)Time.GetUnixTimeFromSystem(),
        };
        // Written at once, so the new world appears in List straight away.
        Write(w);
        return w;
    }

    private static void Write(LocalWorldInfo w)
    {
        using var cfg = new ConfigFile();
        cfg.SetValue("world", "name", w.Name);
        cfg.SetValue("world", "seed", w.Seed);
        cfg.SetValue("world", "map_size", w.MapSize);
        cfg.SetValue("world", "created", w.Created);
        cfg.SetValue("world", "last_played", w.LastPlayed);
        cfg.Save(Path.Combine(w.Dir, "world.cfg"));
    }

    public static void Delete(LocalWorldInfo w)
    {
        // Removes the folder and everything in it, save included; a folder that is already gone is
        // skipped.
        if (Directory.Exists(w.Dir)) Directory.Delete(w.Dir, true);
    }

    public static void Wipe(LocalWorldInfo w)
    {
        // Deletes the saved state, so the next load generates anew.
        string save = Path.Combine(w.Dir, "save.json");
        // Leaves world.cfg in place, so the world keeps its name, seed and size and stays in the
        // list.
        if (File.Exists(save)) File.Delete(save);
    }

    /// <summary>Hand a saved world to the host side of the game. Returns once the scene has
    /// been asked to change; the world loads from its own save folder.</summary>
    public static void Start(LocalWorldInfo w, SceneTree tree)
    {
        w.LastPlayed = (long)Time.GetUnixTimeFromSystem();
        // Written before leaving, so List puts this world first next time.
        Write(w);
        // Shuts down any running network session before the mode and config change.
        Net.I.Shutdown();
        Game.Mode = SessionMode.Host;
        // The host config fixes the save interval at 60, the day length at 24 minutes and the cap
        // at 8 players; only the name, seed, size and folder come from the world.
        Game.ServerCfg = new ServerConfig
        {
            Name = w.Name,
            Seed = w.Seed, MapSize = w.MapSize,
            SaveInterval = 60, DayLengthMinutes = 24,
            MaxPlayers = 8,
            SaveDir = w.Dir,
        };
        Game.SaveDir = w.Dir;
        // The scene change is requested last, after the session globals are set.
        Scenes.Go("res://scenes/World.tscn");
    }

    private static string Slugify(string s)
    {
        var sb = new System.Text.StringBuilder();
        foreach (char c in s.ToLowerInvariant())
        {
            // Lower-case letters and digits are kept, spaces, hyphens and underscores become
            // hyphens, and everything else is dropped. "Old Oak_Camp!" gives old-oak-camp, while
            // "a  b" keeps both hyphens as a--b.
            if (char.IsLetterOrDigit(c)) sb.Append(c);
            else if (c == ' ' || c == '-' || c == '_') sb.Append('-');
        }
        var outS = sb.ToString().Trim('-');
        // A name with no usable characters, such as "!!!", falls back to "world".
        return outS.Length == 0 ? "world" : outS;
    }
}

/*
 * Reads the user arguments that follow the engine's own into one object of public fields. Flags
 * set a bool, and valued options take the next argument. Unknown arguments are skipped, and a
 * missing value reads as an empty string. A value that fails to parse sets its numeric field to 0,
 * since TryParse writes the default on failure.
 */
using System.Collections.Generic;
using System.Globalization;
using Godot;

namespace ZaltaNia;

public sealed class LaunchArgs
{
    public bool Server;
    public int Port;
    public string Config;
    public string Connect;
    public string SinglePlayer;
    public string Name;
    public bool Bot;
    public float RunSeconds;
    public bool Wipe;
    /// <summary>
    /// Stays at this value when --seed is absent. When --seed is given, a non-numeric value becomes
    /// 0.
    /// </summary>
    public long Seed = long.MinValue;
    public string Screenshot;
    /// <summary>
    /// Stays at -1 when --time is absent.
    /// </summary>
    public float TimeOfDay = -1f;

    public static LaunchArgs Parse()
    {
        var a = new LaunchArgs();
        // Only the user arguments, those placed after the engine's own on the command line.
        var args = new List<string>(OS.GetCmdlineUserArgs());
        for (int i = 0; i < args.Count; i++)
        {
            switch (args[i])
            {
                case "--server": a.Server = true; break;
                // A valued option consumes its value: "--port 7777" leaves i on "7777", and the
                // loop steps past it.
                case "--port": int.TryParse(Next(args, ref i), out a.Port); break;
                case "--config": a.Config = Next(args, ref i); break;
                case "--connect": a.Connect = Next(args, ref i); break;
                case "--singleplayer": a.SinglePlayer = Next(args, ref i); break;
                case "--name": a.Name = Next(args, ref i); break;
                case "--bot": a.Bot = true; break;
                // Invariant culture makes "1.5" parse the same on machines whose locale uses a
                // decimal comma.
                case "--run-seconds": float.TryParse(Next(args, ref i), NumberStyles.Float, CultureInfo.InvariantCulture, out a.RunSeconds); break;
                case "--wipe": a.Wipe = true; break;
                case "--seed": long.TryParse(Next(args, ref i), out a.Seed); break;
                case "--screenshot": a.Screenshot = Next(args, ref i); break;
                case "--time": float.TryParse(Next(args, ref i), NumberStyles.Float, CultureInfo.InvariantCulture, out a.TimeOfDay); break;
            }
        }
        return a;
    }

    /// <summary>
    /// Advances i only when a value exists. At the end of the list it returns "" and leaves i
    /// alone, so a trailing "--config" sets Config to "".
    /// </summary>
    private static string Next(List<string> l, ref int i) => i + 1 < l.Count ? l[++i] : "";
}

/*
 * Runs once when the boot scene is ready and decides what the program becomes. It parses launch
 * arguments into Game.Args, loads client settings and input bindings, runs optional
 * environment-driven development aids, and may queue a screenshot runner. It then takes exactly
 * one route, in fixed priority: dedicated server, local world, connection to a server, a studio
 * scene, or the splash screen. Each branch returns, so only one can start. Failures exit with
 * distinct codes: 1 for an unbindable port, 2 for a bad address, 3 for a failed connection.
 */
using Godot;
using System;

namespace ZaltaNia;

/// <summary>First scene: seeds the client settings, applies CLI overrides, then routes to
/// the splash screen — or straight into a dedicated server when launched with --server.</summary>
public partial class Boot : Node
{
    public const string SplashScene = "res://scenes/Splash.tscn";
    public const string MenuScene = "res://scenes/MainMenu.tscn";
    public const string WorldScene = "res://scenes/World.tscn";

    public override void _Ready()
    {
        // Must come first, since every later step reads Game.Args.
        Game.Args = LaunchArgs.Parse();
        ClientSettings.Load();
        InputSetup.Ensure();
        if (System.Environment.GetEnvironmentVariable("ZALTANIA_DUMP_SKYNOISE") is { } skyPng) // retune aid
            SkyDome.NoiseImage().SavePng(skyPng);
        // Dev aid for rebinding: the KEYTEST lines show rebinds landing in InputMap and list
        // the loaded binds at startup, before the menu or world appears.
        // Format: NAME or NAME=scancode (applies a rebind first, printing any displaced bind too).
        if (System.Environment.GetEnvironmentVariable("ZALTANIA_TEST_REBIND") is { } rebind)
        {
            // A value without '=' or with a non-integer after it skips the rebind and only lists
            // the current binds.
            var kv = rebind.Split('=');
            if (kv.Length == 2 && int.TryParse(kv[1], out int newScancode))
                Game.Log("KEYTEST rebind " + kv[0] + " -> " + InputSetup.KeyName((Key)newScancode)
                    + ", swapped with: " + (InputSetup.Rebind(kv[0], (Key)newScancode) ?? "nothing"));
            foreach (var (action, _, _) in InputSetup.Binds)
                Game.Log("KEYTEST " + action + " = " + InputSetup.KeyName(InputSetup.KeyOf(action)));
        }
        // Runs after ClientSettings.Load, so the launch name overrides the stored name instead of
        // being overwritten by it.
        if (!string.IsNullOrEmpty(Game.Args.Name))
            ClientSettings.PlayerName = Game.Args.Name;

        // Optional screenshots at set times after start; the times can be overridden
        // with a comma-separated list.
        if (!string.IsNullOrEmpty(Game.Args.Screenshot) && !Game.IsHeadless)
        {
            const string TimesEnv = "ZALTANIA_SHOT_TIMES";
            // Without a world or connect target the run ends at the splash or menu, so shots come
            // at 1.8 and 6 s; world runs get 3, 7 and 12 s.
            float[] shotTimes = Game.Args.SinglePlayer == null && Game.Args.Connect == null
                ? new[] { 1.8f, 6.0f }
                : new[] { 3f, 7f, 12f };
            // Parsed with the invariant culture, so "2.5,8" reads the same in every locale; a
            // malformed entry makes float.Parse throw.
            if (System.Environment.GetEnvironmentVariable(TimesEnv) is { Length: > 0 } tEnv)
                shotTimes = Array.ConvertAll(tEnv.Split(','), t =>
                    float.Parse(t, System.Globalization.CultureInfo.InvariantCulture));
            // Deferred because the root is still busy setting up its children during _Ready, and
            // Godot rejects adding a child to it directly at that moment.
            GetTree().Root.CallDeferred(Node.MethodName.AddChild,
                new ScreenshotRunner(Game.Args.Screenshot, shotTimes));
        }

        // ---- dedicated server: no UI, headless-friendly ----
        if (Game.Args.Server || OS.HasFeature("dedicated_server"))
        {
            // Either the flag or a dedicated_server export feature starts the server, and the
            // return keeps every client route below from running.
            StartDedicatedServer();
            return;
        }
        if (Game.Args.SinglePlayer != null)
        {
            // Reuses a world with this name if one exists; a new one takes the launch seed only
            // when given, with long.MinValue meaning no seed.
            var info = LocalWorlds.Find(Game.Args.SinglePlayer)
                       ?? LocalWorlds.Create(Game.Args.SinglePlayer,
                            Game.Args.Seed != long.MinValue ? Game.Args.Seed : 1337,
                            17600);
            // Wiping happens after lookup or creation, so it applies to existing and new worlds
            // alike.
            if (Game.Args.Wipe) LocalWorlds.Wipe(info);
            LocalWorlds.Start(info, GetTree());
            return;
        }
        if (Game.Args.Connect != null)
        {
            if (!Net.TryParseAddress(Game.Args.Connect, out var host, out int port, 7777))
            {
                GD.PrintErr($"Bad --connect address: {Game.Args.Connect}");
                Scenes.Quit(2);
                return;
            }
            // The callback runs only on failure and exits with code 3; on success this method has
            // already returned.
            Net.I.ConnectAndEnterWorld(host, port, reason =>
            {
                GD.PrintErr($"Connect failed: {reason}");
                Scenes.Quit(3);
            });
            return;
        }
        // Dev shortcut: drop straight into a studio scene, skipping the menu, for
        // screenshot-driven iteration.
        if (AnimLab.Spec != null) { AnimLab.Start(GetTree()); return; }
        if (HandStudio.Spec != null) { HandStudio.Start(GetTree()); return; }
        if (WizardStudio.Spec != null) { WizardStudio.Start(GetTree()); return; }
        if (GoblinStudio.Spec != null) { GoblinStudio.Start(GetTree()); return; }
        Scenes.Go(SplashScene);
    }

    void StartDedicatedServer()
    {
        // Ports at or below zero and the long.MinValue seed mean not given, so the config file
        // values stay.
        var cfg = ServerConfig.Load(Game.Args.Config);
        if (Game.Args.Port > 0) cfg.Port = Game.Args.Port;
        if (Game.Args.Seed != long.MinValue) cfg.Seed = Game.Args.Seed;
        // Game state is filled in before hosting and before the world scene loads.
        Game.ServerCfg = cfg;
        Game.SaveDir = cfg.SaveDir;
        Game.Mode = SessionMode.DedicatedServer;
        Game.Log($"{cfg.Name}: starting dedicated server on port {cfg.Port} " +
                 $"(seed {cfg.Seed}, map {cfg.MapSize}m, max {cfg.MaxPlayers} players)");
        Game.Log("Config: " + cfg.SourcePath + "  Saves: " + cfg.SaveDir);
        var err = Net.I.Host(cfg.Port, cfg.MaxPlayers);
        if (err != Error.Ok)
        {
            GD.PrintErr($"Could not bind UDP port {cfg.Port}: {err}");
            Scenes.Quit(1);
            return;
        }
        Scenes.Go(WorldScene);
    }
}

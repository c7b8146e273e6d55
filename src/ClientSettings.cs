/*
 * Holds every client setting as a static field, loads and saves the settings through Godot's
 * ConfigFile, and pushes the display-related ones to the engine in Apply. Load and Save each end
 * by calling Apply, so the window mode, vsync, frame cap, 3D scale and graphics level follow
 * whatever is stored. The environment variables ZALTANIA_GFX and ZALTANIA_LOOK override the
 * file's graphics level and character colours at load time, and those overridden values are
 * written back if Save is called later.
 */
using System.Collections.Generic;
using Godot;

namespace ZaltaNia;

/// <summary>Settings + rebindable controls. Persisted to
/// user://settings.cfg and applied live.</summary>
public static class ClientSettings
{
    const string Path = "user://settings.cfg";
    // ---- values ----------------------------------------------------------
    public static string PlayerName = "Survivor";
    public static float Sensitivity = 0.12f;
    public static float Fov = 90f;
    public static bool Fullscreen = false;
    public static bool VSync = true;
    public static float RenderScale = 1.0f;
    public static int ViewDistance = 12;
    public static bool CharacterMade;  // false until the character has been created
    public static bool HeadBob = true;
    public static bool Compass = true;
    public static int Graphics = 2;     // 0 low … 3 ultra
    public static bool AimToggle = true;  // toggle vs hold
    public static float MaxFps = 240f;
    public static string LastServer = "127.0.0.1:7777";
    public static float Brightness = 1f;
    public static Appearance Character = Appearance.Default;

    /// <summary>
    /// Expects "body:shirt" with two bytes from 0 to 255; "3:7" sets Body 3 and Shirt 7. Any other
    /// shape is ignored and Character stays as it is.
    /// </summary>
    static void LookHook()
    {
        var look = System.Environment.GetEnvironmentVariable("ZALTANIA_LOOK");
        if (string.IsNullOrEmpty(look)) return;
        var parts = look.Split(':');
        if (parts.Length == 2 && byte.TryParse(parts[0], out byte body) && byte.TryParse(parts[1], out byte shirt))
        { Character.Body = body; Character.Shirt = shirt; }
    }
    public static void Load()
    {
        var c = new ConfigFile();
        // If the file is missing or unreadable, the defaults are kept, but the look override and
        // the display settings are still applied.
        if (c.Load(Path) != Error.Ok) { LookHook(); Apply(); return; }
        // Each read falls back to the field's current value when its key is absent, so a partial
        // file keeps the defaults for everything it lacks.
        PlayerName = (string)c.GetValue("player", "name", PlayerName);
        LastServer = (string)c.GetValue("player", "last_server", LastServer);
        Sensitivity = (float)c.GetValue("input", "sensitivity", Sensitivity);
        AimToggle = (bool)c.GetValue("input", "aim_toggle", AimToggle);
        Fov = (float)c.GetValue("video", "fov", Fov);
        Fullscreen = (bool)c.GetValue("video", "fullscreen", Fullscreen);
        VSync = (bool)c.GetValue("video", "vsync", VSync);
        RenderScale = (float)c.GetValue("video", "render_scale", RenderScale);
        ViewDistance = (int)c.GetValue("video", "view_distance", ViewDistance);
        HeadBob = (bool)c.GetValue("video", "head_bob", HeadBob);
        Compass = (bool)c.GetValue("video", "compass", Compass);
        // Clamped so a stored value can't select a level outside 0 to 3.
        Graphics = Mathf.Clamp((int)c.GetValue("video", "graphics", Graphics), 0, 3);
        // Read after the file value so it wins over it; a missing or non-numeric variable leaves
        // the file's value.
        if (int.TryParse(System.Environment.GetEnvironmentVariable("ZALTANIA_GFX"), out int gfx))
            Graphics = Mathf.Clamp(gfx, 0, 3); // environment override
        MaxFps = (float)c.GetValue("video", "max_fps", MaxFps);   // 0 = uncapped
        // Clamped to the 0.5 to 2 range whatever the file holds.
        Brightness = Mathf.Clamp((float)c.GetValue("video", "brightness", Brightness), 0.5f, 2f);
        Character = Appearance.Parse((string)c.GetValue("character", "look", ""));
        // Runs after parsing so the environment colours replace those from the saved look.
        LookHook();
        CharacterMade = (bool)c.GetValue("character", "made", false);
        CrossColour = (int)c.GetValue("crosshair", "colour", CrossColour);
        CrossStyle = (int)c.GetValue("crosshair", "style", CrossStyle);
        CrossSize = (float)c.GetValue("crosshair", "size", CrossSize);
        CrossOpacity = (float)c.GetValue("crosshair", "opacity", CrossOpacity);
        CrossOutline = (bool)c.GetValue("crosshair", "outline", CrossOutline);
        CrossDot = (bool)c.GetValue("crosshair", "dot", CrossDot);
        CrossDotSize = (float)c.GetValue("crosshair", "dot_size", CrossDotSize);
        CrossLines = (bool)c.GetValue("crosshair", "lines", CrossLines);
        CrossLength = (float)c.GetValue("crosshair", "length", CrossLength);
        CrossThickness = (float)c.GetValue("crosshair", "thickness", CrossThickness);
        CrossGap = (float)c.GetValue("crosshair", "gap", CrossGap);
        // Cleared first so bindings absent from the file don't survive from an earlier Load; each
        // stored value falls back to 0.
        Keys.Clear();
        if (c.HasSection("keys"))
            foreach (string k in c.GetSectionKeys("keys")) Keys[k] = (int)c.GetValue("keys", k, 0);
        Apply();
    }
    public static void Save()
    {
        // A fresh ConfigFile, so the file is rewritten with exactly these keys, and anything else
        // in the old file is dropped.
        var c = new ConfigFile();
        c.SetValue("player", "name", PlayerName);
        c.SetValue("player", "last_server", LastServer);
        c.SetValue("input", "sensitivity", Sensitivity);
        c.SetValue("video", "fov", Fov);
        c.SetValue("video", "fullscreen", Fullscreen);
        c.SetValue("video", "vsync", VSync);
        c.SetValue("video", "render_scale", RenderScale);
        c.SetValue("video", "view_distance", ViewDistance);
        c.SetValue("video", "head_bob", HeadBob);
        c.SetValue("video", "compass", Compass);
        c.SetValue("video", "graphics", Graphics);
        c.SetValue("input", "aim_toggle", AimToggle);
        c.SetValue("video", "max_fps", MaxFps);
        c.SetValue("video", "brightness", Brightness);
        c.SetValue("character", "look", Character.ToString());
        c.SetValue("character", "made", CharacterMade);
        c.SetValue("crosshair", "colour", CrossColour);
        c.SetValue("crosshair", "style", CrossStyle);
        c.SetValue("crosshair", "size", CrossSize);
        c.SetValue("crosshair", "opacity", CrossOpacity);
        c.SetValue("crosshair", "outline", CrossOutline);
        c.SetValue("crosshair", "dot", CrossDot);
        c.SetValue("crosshair", "dot_size", CrossDotSize);
        c.SetValue("crosshair", "lines", CrossLines);
        c.SetValue("crosshair", "length", CrossLength);
        c.SetValue("crosshair", "thickness", CrossThickness);
        c.SetValue("crosshair", "gap", CrossGap);
        foreach (var kv in Keys) c.SetValue("keys", kv.Key, kv.Value);
        c.Save(Path); Apply();
    }
    public static void Apply()
    {
        // Headless runs have no window, so nothing is applied.
        if (Game.IsHeadless) return;
        var mode = Fullscreen ? DisplayServer.WindowMode.ExclusiveFullscreen : DisplayServer.WindowMode.Windowed;
        // Switched only when different, so calling Apply repeatedly doesn't reset the window mode
        // each time.
        if (DisplayServer.WindowGetMode() != mode) DisplayServer.WindowSetMode(mode);
        DisplayServer.WindowSetVsyncMode(VSync ? DisplayServer.VSyncMode.Enabled : DisplayServer.VSyncMode.Disabled);
        // Truncated to a whole number; 0 leaves the frame rate uncapped.
        Engine.MaxFps = (int)MaxFps;
        // With no scene tree root yet, Apply stops after the window settings; render scale and
        // graphics take effect on a later call.
        var tree = (SceneTree?)Engine.GetMainLoop(); if (tree?.Root == null) return;
        // Clamped to 0.5 to 1 when applied, while the stored RenderScale keeps whatever value was
        // set.
        tree.Root.Scaling3DScale = Mathf.Clamp(RenderScale, 0.5f, 1f);
        Sky.ApplyGraphics(tree.Root);
    }

    // ---- crosshair -------------------------------------------------------
    public static int CrossColour = 0;
    public static int CrossStyle = 0;
    public static float CrossSize = 1f, CrossOpacity = 0.85f;
    public static bool CrossOutline = false;
    public static bool CrossDot = true;  // marker dot at screen centre
    public static float CrossDotSize = 4f;
    public static bool CrossLines = false;  // separate lines with a gap
    public static float CrossLength = 6f, CrossThickness = 2f, CrossGap = 4f;

    // Rebound keys by action name.
    public static readonly Dictionary<string, int> Keys = new();
}

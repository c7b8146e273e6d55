/*
 * The day and the weather. The time of day turns once every ServerConfig.DayLengthMinutes; the
 * server changes the weather now and then unless it is held, and sends both to the clients. Where
 * there is a display the sky is drawn: SkyDome's material in a WorldEnvironment, a sun light, the
 * player's brightness, and the wind from the weather. The static members serve the first-person
 * arms, the HUD and the settings with the live sky's light, its snow and the graphics level.
 */
using System;
using Godot;

namespace ZaltaNia;

public partial class Sky : Node
{
    /// <summary>The live sky of the world in the tree, if any.</summary>
    static Sky _live;

    public static bool Snowing { get; private set; }

    /// <summary>Hours, 0 to 24.</summary>
    public float TimeOfDay = 10f;
    public Weather Weather { get; set; }
    /// <summary>0 at night to 1 by day.</summary>
    public float Daylight => Mathf.SmoothStep(-0.08f, 0.25f, SunHeight);
    float SunHeight => Mathf.Sin((TimeOfDay - 6f) / 24f * Mathf.Tau);

    double _weatherIn = 300;
    Random _rng;
    WorldEnvironment _world;
    Godot.Environment _env;
    DirectionalLight3D _sun;
    ShaderMaterial _dome;
    float _overcast, _cloudTime;

    public string Clock()
    {
        int minutes = (int)(TimeOfDay * 60f) % (24 * 60);
        return $"{minutes / 60:00}:{minutes % 60:00}";
    }

    public override void _Ready()
    {
        _live = this;
        _rng = new Random((int)Game.ServerCfg.Seed);
        if (Game.IsHeadless || !Game.HasLocalPlayer) return;
        _dome = SkyDome.Material();
        _env = new Godot.Environment
        {
            BackgroundMode = Godot.Environment.BGMode.Sky,
            Sky = new Godot.Sky { SkyMaterial = _dome },
            AmbientLightSource = Godot.Environment.AmbientSource.Sky,
            TonemapMode = Godot.Environment.ToneMapper.Filmic,
        };
        _world = new WorldEnvironment { Environment = _env };
        AddChild(_world);
        _sun = new DirectionalLight3D { ShadowEnabled = true, DirectionalShadowMaxDistance = 180f };
        AddChild(_sun);
        ApplyGraphics(GetTree().Root);
    }

    public override void _ExitTree()
    {
        if (_live == this) { _live = null; Snowing = false; }
    }

    /// <summary>Server: the weather turns after a few minutes, unless it is held.</summary>
    public void WeatherTick(double dt, bool frozen)
    {
        if ((_weatherIn -= dt) > 0) return;
        _weatherIn = 240 + _rng.NextDouble() * 360;
        if (!frozen) Weather = (Weather)_rng.Next(3);
    }

    public override void _Process(double delta)
    {
        TimeOfDay = (TimeOfDay + (float)delta * 24f / (Math.Max(0.1f, Game.ServerCfg.DayLengthMinutes) * 60f)) % 24f;
        var w = World.I;
        var at = w?.Local?.State.Pos;
        Snowing = Weather == Weather.Rain && at is { } p && w.Gen?.BiomeAt(p.X, p.Z) == Biome.Snow;
        Art.SetWind(Weather == Weather.Rain ? 1.8f : Weather == Weather.Overcast ? 1.3f : 0.8f);
        if (_sun == null) return;
        float dt = (float)delta, day = Daylight;
        _overcast = Mathf.MoveToward(_overcast, Weather == Weather.Clear ? 0f : Weather == Weather.Overcast ? 0.6f : 1f, dt * 0.05f);
        _cloudTime += dt;
        // The sun climbs in the east and sets in the west; the moon stands opposite.
        float turn = (TimeOfDay - 6f) / 24f * Mathf.Tau;
        var sunDir = new Vector3(Mathf.Cos(turn), Mathf.Sin(turn), 0.25f).Normalized();
        _sun.LookAtFromPosition(Vector3.Zero, -sunDir, Vector3.Forward);
        float dusk = Mathf.Clamp(1f - Mathf.Abs(SunHeight) * 4f, 0f, 1f);
        var sunColor = new Color(1f, 0.93f, 0.82f).Lerp(new Color(1f, 0.55f, 0.3f), dusk);
        float bright = ClientSettings.Brightness;
        _sun.LightColor = sunColor;
        _sun.LightEnergy = Mathf.Max(0f, day * (1f - 0.6f * _overcast)) * 1.2f * bright;
        _env.AmbientLightEnergy = (0.15f + 0.55f * day) * bright;
        _env.TonemapExposure = bright;
        var top = new Color(0.02f, 0.03f, 0.08f).Lerp(new Color(0.24f, 0.45f, 0.8f), day);
        var horizon = new Color(0.05f, 0.06f, 0.1f).Lerp(new Color(0.7f, 0.8f, 0.9f), day).Lerp(new Color(0.95f, 0.6f, 0.4f), dusk * 0.6f);
        var grey = new Color(0.5f, 0.52f, 0.55f) * (0.2f + 0.8f * day);
        _dome.SetShaderParameter("top_color", top.Lerp(grey, _overcast));
        _dome.SetShaderParameter("horizon_color", horizon.Lerp(grey, _overcast));
        _dome.SetShaderParameter("sun_dir", sunDir);
        _dome.SetShaderParameter("moon_dir", -sunDir);
        _dome.SetShaderParameter("sun_color", sunColor);
        _dome.SetShaderParameter("sun_amount", Mathf.Clamp(SunHeight * 6f + 0.3f, 0f, 1f));
        _dome.SetShaderParameter("dusk", dusk);
        _dome.SetShaderParameter("night", 1f - day);
        _dome.SetShaderParameter("overcast", _overcast);
        _dome.SetShaderParameter("cover", 0.35f + 0.55f * _overcast);
        _dome.SetShaderParameter("energy", bright);
        _dome.SetShaderParameter("cloud_time", _cloudTime);
        _dome.SetShaderParameter("star_turn", TimeOfDay / 24f * Mathf.Tau);
        _dome.SetShaderParameter("cloud_lit", new Color(1f, 0.97f, 0.92f).Lerp(sunColor, dusk) * (0.15f + 0.85f * day));
        _dome.SetShaderParameter("cloud_dark", new Color(0.45f, 0.48f, 0.55f) * (0.1f + 0.9f * day));
    }

    /// <summary>The live sky's light for the first-person arms; false when no sky is drawn.</summary>
    public static bool HeldLight(out Basis sunDir, out Color sunCol, out float sunE, out Color amb, out float ambE, out float expo)
    {
        var s = _live;
        bool on = s?._sun != null;
        sunDir = on ? s._sun.GlobalTransform.Basis : Basis.Identity;
        sunCol = on ? s._sun.LightColor : Colors.White;
        sunE = on ? s._sun.LightEnergy : 1f;
        amb = new Color(0.6f, 0.65f, 0.75f);
        ambE = on ? (0.15f + 0.55f * s.Daylight) * ClientSettings.Brightness : 0.5f;
        expo = ClientSettings.Brightness;
        return on;
    }

    /// <summary>Applies the graphics level to the window and, when a sky is drawn, to its light and clouds.</summary>
    public static void ApplyGraphics(Window root)
    {
        int g = ClientSettings.Graphics;
        if (root != null) root.Msaa3D = g >= 3 ? Viewport.Msaa.Msaa4X : g >= 2 ? Viewport.Msaa.Msaa2X : Viewport.Msaa.Disabled;
        var s = _live;
        if (s?._sun == null) return;
        s._sun.ShadowEnabled = g >= 1;
        s._env.SsaoEnabled = g >= 2;
        s._env.GlowEnabled = g >= 1;
        s._dome.SetShaderParameter("detail", g == 0 ? 0f : 1f);
    }
}

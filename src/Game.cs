/*
 * Holds process-wide settings shared across the game: fixed version constants, refusal text built
 * from a protocol comparison and recognized again by its prefix, mutable session state (mode,
 * launch and server config, save folder, connect target) and a timestamped logger. The role
 * properties read Mode on every access, so they reflect whatever Mode was last set to.
 */
namespace ZaltaNia;

using Godot;

public static class Game
{
    public const string Studio = "Northbrook Games";
    public const string Title = "";
    public const string Codename = "ZaltaNia";
    public const string Version = "0.10.0-prealpha";
    public const int ProtocolVersion = 21;      // bump on breaking changes
    public const string OfficialServerDefault = "203.0.113.10:7777";

    /// <summary>
    /// Keeps the text before the first hyphen, so "0.10.0-prealpha" becomes "0.10.0"; a version
    /// without a hyphen is returned whole.
    /// </summary>
    public static string VersionShort => Version.Split('-')[0];

    // one message for both directions, in the game's voice
    public static string RefusalText(int theirProtocol) => theirProtocol >= ProtocolVersion
        ? $"Outdated server! This server is still on ZaltaNia {VersionShort}, older than your game."
        : $"Outdated client! This server is on ZaltaNia {VersionShort}. Press Update on the home screen.";

    /// <summary>
    /// Matches only the two openings RefusalText produces, so rewording either message's first
    /// words stops it from being recognized here.
    /// </summary>
    public static bool IsRefusal(string text) => text.StartsWith("Outdated client!")
        || text.StartsWith("Outdated server!");

    /// <summary>
    /// None makes both RunsServerLogic and HasLocalPlayer false, while Host is the only mode that
    /// makes both true.
    /// </summary>
    public static SessionMode Mode = SessionMode.None;
    public static LaunchArgs Args = new();
    public static ServerConfig ServerCfg = new();
    public static string SaveDir = "";

    public static bool IsHeadless => DisplayServer.GetName() == "headless";
    public static bool RunsServerLogic => Mode == SessionMode.DedicatedServer
                                          || Mode == SessionMode.Host;
    public static bool HasLocalPlayer => Mode == SessionMode.Host
                                         || Mode == SessionMode.Client;

    public static string UserWorldsDir =>
        ProjectSettings.GlobalizePath("user://worlds");

    // One formatting rule for every log line: [HH:MM:SS] message.
    public static void Log(string msg)
        => GD.Print($"[{Time.GetTimeStringFromSystem()}] {msg}");

    public static string ConnectIp = "127.0.0.1";
    public static int ConnectPort = 7777;
    public static string LeaveReason = "";  // why we went home, if it was forced
}

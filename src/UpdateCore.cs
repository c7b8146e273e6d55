/*
 * The work behind the update panel, kept free of UI. The update server publishes manifest.json
 * (an UpdateInfo) beside the build's zip; its address is ZALTANIA_UPDATE_URL, else the game's own.
 * Installed reads build.json in the install folder. An update downloads the zip to the user data
 * folder, checks its hash, unpacks it to a staging folder and leaves the copying to a script that
 * waits for the game to exit, copies the build over the install and starts the game again.
 * OfficialServer is the address of the official game server (ZALTANIA_OFFICIAL_SERVER overrides).
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Godot;

namespace ZaltaNia;

public static class UpdateCore
{
    public static string OfficialServer => Setting("ZALTANIA_OFFICIAL_SERVER", Game.OfficialServerDefault);

    static string UpdateUrl => Setting("ZALTANIA_UPDATE_URL",
        "http://" + Game.OfficialServerDefault.Split(':')[0] + "/updates/");

    static readonly System.Net.Http.HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    static readonly JsonSerializerOptions Json = new() { IncludeFields = true, PropertyNameCaseInsensitive = true };

    static string Setting(string name, string fallback) =>
        Environment.GetEnvironmentVariable(name) is { Length: > 0 } v ? v : fallback;

    static Uri ManifestUri => new(new Uri(UpdateUrl.TrimEnd('/') + "/"), "manifest.json");

    /// <summary>Version and build of the installed game, or null where the folder has no build.json.</summary>
    public static (string Version, int Build)? Installed(string installDir)
    {
        try
        {
            var info = JsonSerializer.Deserialize<UpdateInfo>(File.ReadAllText(Path.Combine(installDir, "build.json")), Json);
            return (info.Version, info.Build);
        }
        catch (Exception) { return null; }
    }

    public static async Task<UpdateInfo> FetchAsync()
    {
        var info = JsonSerializer.Deserialize<UpdateInfo>(await Http.GetStringAsync(ManifestUri), Json)
                   ?? throw new InvalidDataException("The update manifest is empty.");
        info.Notes ??= "";
        return info;
    }

    /// <summary>A build counts as new only by its number; an install without build.json is build 0.</summary>
    public static bool IsUpdate(UpdateInfo info, (string Version, int Build)? installed) =>
        info != null && info.Build > (installed?.Build ?? 0);

    public static bool CanWrite(string dir)
    {
        try
        {
            string probe = Path.Combine(dir, ".write_test");
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return true;
        }
        catch (Exception) { return false; }
    }

    /// <summary>Downloads the build's zip into dir, reporting (bytes done, bytes total); returns its path.</summary>
    public static async Task<string> DownloadAsync(UpdateInfo info, string dir, Action<long, long> progress)
    {
        Directory.CreateDirectory(dir);
        string zip = Path.Combine(dir, "build.zip");
        using var resp = await Http.GetAsync(new Uri(ManifestUri, info.Url), HttpCompletionOption.ResponseHeadersRead);
        resp.EnsureSuccessStatusCode();
        long total = resp.Content.Headers.ContentLength ?? info.Size, done = 0;
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using (var src = await resp.Content.ReadAsStreamAsync())
        await using (var dst = File.Create(zip))
        {
            var buf = new byte[81920];
            for (int n; (n = await src.ReadAsync(buf)) > 0;)
            {
                await dst.WriteAsync(buf.AsMemory(0, n));
                sha.AppendData(buf, 0, n);
                done += n;
                progress(done, total);
            }
        }
        if (info.Sha256.Length > 0 && !Convert.ToHexString(sha.GetHashAndReset()).Equals(info.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The download is damaged (checksum mismatch).");
        return zip;
    }

    /// <summary>Unpacks the zip into dir/staging and returns the folder holding the build (a
    /// single top folder in the zip is stepped into).</summary>
    public static string Extract(string zip, string dir)
    {
        string staging = Path.Combine(dir, "staging");
        if (Directory.Exists(staging)) Directory.Delete(staging, true);
        ZipFile.ExtractToDirectory(zip, staging);
        var subs = Directory.GetDirectories(staging);
        return subs.Length == 1 && Directory.GetFiles(staging).Length == 0 ? subs[0] : staging;
    }

    /// <summary>Writes the Windows script that installs the staged build once the game (pid) has
    /// exited, starts the game again and removes the download.</summary>
    public static string WriteApplyScript(string staging, string install, int pid, string downloads)
    {
        string script = Path.Combine(Path.GetTempPath(), "zaltania_update.cmd");
        File.WriteAllText(script, string.Join("\r\n",
            "@echo off",
            ":wait",
            $"tasklist /FI \"PID eq {pid}\" 2>NUL | find \"{pid}\" >NUL && (timeout /t 1 /nobreak >NUL & goto wait)",
            $"robocopy \"{staging}\" \"{install}\" /E /R:10 /W:1 >NUL",
            $"start \"\" \"{OS.GetExecutablePath()}\"",
            $"rmdir /S /Q \"{downloads}\"",
            ""));
        return script;
    }

    public static void RunApplyScript(string script) =>
        Process.Start(new ProcessStartInfo("cmd.exe", $"/c \"{script}\"") { UseShellExecute = false, CreateNoWindow = true });
}

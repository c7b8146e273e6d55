/*
 * Builds an embeddable update panel that checks the published build against the installed one and,
 * on request, downloads and unpacks it, hands off to an apply script, then quits. Build lays out
 * the controls and triggers Check once the panel is ready. Check fills a cache shared by every
 * panel, and StartUpdate acts only on that cached result. Because every panel shares the cache and
 * the busy flag, one running update blocks checks and updates from all other panels. Async steps
 * write to a panel only after testing that it is still on screen.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Godot;

namespace ZaltaNia;

/// <summary>
/// One update surface, embedded wherever it is wanted.
/// </summary>
public static class UpdateUi
{
    /// <summary>
    /// The last fetched result, shared by all panels; StartUpdate refuses to run until a check has
    /// filled it.
    /// </summary>
    static UpdateInfo _cached;
    /// <summary>
    /// Starts far in the past so the first check always fetches: now minus -1e9 is far above the 60
    /// second cache limit.
    /// </summary>
    static double _cachedAt = -1e9;
    /// <summary>
    /// Set once an update begins and cleared only if it fails; a successful update quits the game
    /// with it still set.
    /// </summary>
    static bool _busy;

    static string InstallDir => Path.GetDirectoryName(OS.GetExecutablePath()) ?? "";
    static bool CanApply => OS.GetName() == "Windows" && !OS.HasFeature("editor");
    /// <summary>
    /// Checking is also allowed when the test variable is "1", so the panel can report an update
    /// where applying is impossible; the button is then shown but disabled.
    /// </summary>
    static bool CanCheck => CanApply || Environment.GetEnvironmentVariable("ZALTANIA_UPDATE_TEST") == "1";

    sealed class Box
    {
        public VBoxContainer Root;
        public Label Line;
        public Button Update;
        public Button Again;
        public ProgressBar Bar;
        public bool Compact;
        /// <summary>True while this panel is still on screen. Parts of what it shows load
        /// asynchronously, so anything that changes what it shows after an await must
        /// check this first.</summary>
        public bool Alive => GodotObject.IsInstanceValid(Root) && Root.IsInsideTree();
    }

    /// <summary>
    /// The update surface, laid out for where it lives: tall and inviting on the Launcher
    /// front page, small and out of the way on the title screen and in options.
    /// </summary>
    public static Control Build(bool compact)
    {
        // The compact layout has a larger full-width UPDATE button, no heading and no manual check
        // button, so Again stays null and every use of it is null-checked.
        var box = new Box { Compact = compact, Root = new VBoxContainer() };
        box.Root.AddThemeConstantOverride("separation", 6);

        float width = compact ? 420 : 440;
        if (!compact)
        {
            box.Root.AddChild(Ui.Sep());
            box.Root.AddChild(Ui.Lbl("Updates", 20, null, HorizontalAlignment.Left));
        }
        box.Line = Ui.Lbl(InstalledText(), compact ? 13 : 15, Ui.Muted, HorizontalAlignment.Left);
        box.Line.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        box.Line.CustomMinimumSize = new Vector2(width, 0);
        box.Bar = new ProgressBar { MinValue = 0, MaxValue = 100, Visible = false,
                                    ShowPercentage = false, CustomMinimumSize = new Vector2(width, 14) };

        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 8);
        box.Update = Ui.Btn("UPDATE", () => StartUpdate(box), compact ? 22 : 16, compact ? 420 : 160, compact ? 52 : 36);
        box.Update.Visible = false;
        row.AddChild(box.Update);
        if (!compact)
        {
            box.Again = Ui.Btn("Check for updates", () => Check(box, true), 16, 180, 36);
            row.AddChild(box.Again);
        }
        if (compact)
        {
            box.Root.AddChild(row);
            box.Root.AddChild(box.Bar); box.Root.AddChild(box.Line);
        }
        else
        {
            box.Root.AddChild(row); box.Root.AddChild(box.Bar); box.Root.AddChild(box.Line);
        }

        // Checking waits for Ready so the panel is in the tree when results arrive; a panel built
        // within 60 seconds of another reuses the cached result.
        box.Root.Ready += () => Check(box, false);
        return box.Root;
    }

    static string InstalledText()
    {
        var installed = UpdateCore.Installed(InstallDir);
        // Installed yields a version and build pair, or null, in which case a fixed version text
        // is shown.
        return installed != null
            ? $"Installed: {installed.Value.Item1}  ·  build {installed.Value.Item2}"
            : "Installed: 0.10.0-prealpha";
    }

    static async Task Check(Box b, bool force)
    {
        // While an update runs, checks are ignored until it fails.
        if (_busy) return;
        if (!CanCheck)
        { b.Line.Text = InstalledText() + "\nUpdating works in the installed Windows game."; return; }

        double now = Time.GetTicksMsec() / 1000.0;
        try
        {
            // Fetches when forced, when nothing is cached, or when the cache is over 60 seconds
            // old; otherwise the cached info is reused without a network call.
            if (force || _cached == null || now - _cachedAt > 60)
            {
                b.Line.Text = InstalledText() + "\nChecking for updates…";
                if (b.Again != null) b.Again.Disabled = true;
                _cached = await UpdateCore.FetchAsync();
                _cachedAt = now;
            }
            if (!b.Alive) return;
            var info = _cached;
            if (UpdateCore.IsUpdate(info, UpdateCore.Installed(InstallDir)))
            {
                // Size is shown in whole megabytes by integer division, so 123456789 bytes shows
                // as 123 MB; release notes appear only on the full panel.
                b.Line.Text = InstalledText()
                    + $"\nUpdate available: {info.Version}  ·  build {info.Build}  ·  {info.Size / 1000000} MB"
                    + (info.Notes.Length > 0 && !b.Compact ? "\n" + info.Notes : "");
                b.Line.AddThemeColorOverride("font_color", Ui.Accent);
                b.Update.Text = b.Compact ? "UPDATE TO " + info.Version : "Update now";
                b.Update.Visible = true;
                b.Update.Disabled = !CanApply;
            }
            else
            {
                b.Line.Text = InstalledText() + "\nYou are on the newest build.";
                b.Line.AddThemeColorOverride("font_color", Ui.Muted);
                b.Update.Visible = false;
            }
        }
        catch (Exception e)
        {
            // The page can have changed while this was in flight; a Label that has
            // left the tree must not be written.
            if (!b.Alive) return;
            b.Line.Text = InstalledText() + "\nCould not reach the update server: " + Short(e);
            b.Line.AddThemeColorOverride("font_color", Ui.Muted);
        }
        finally { if (b.Alive && b.Again != null) b.Again.Disabled = false; }
    }

    static async Task StartUpdate(Box b)
    {
        // A click is ignored unless a check result is cached and applying is possible here.
        if (_busy || _cached == null || !CanApply) return;
        var info = _cached;
        string install = InstallDir;
        // Tested before anything is downloaded, so an unwritable folder costs no download.
        if (!UpdateCore.CanWrite(install))
        {
            Say(b, "Windows will not let the game change its own folder here (" + install +
                   "). Move the ZaltaNia folder somewhere like Documents or the Desktop, then update.", Ui.Danger);
            return;
        }
        _busy = true; b.Update.Disabled = true; if (b.Again != null) b.Again.Disabled = true;
        b.Bar.Visible = true;

        // Taken before the first await, while the panel is known to be in the tree, so the quit
        // still works if the panel has left by the end.
        var tree = b.Root.GetTree();
        try
        {
            string downloads = Path.Combine(OS.GetUserDataDir(), "update");
            long last = 0;
            string zip = await UpdateCore.DownloadAsync(info, downloads, (done, total) =>
            {
                // Progress is throttled to once per 524288 bytes (1 << 19) plus the final call
                // where done equals total, so a 100 MB download updates the panel about 190 times.
                if (done - last < (1 << 19) && done != total) return;
                last = done;
                // Deferred so the bar and label are written from the main loop, and skipped if the
                // panel has closed meanwhile.
                Callable.From(() =>
                {
                    if (!b.Alive) return;
                    b.Bar.Value = total > 0 ? 100.0 * done / total : 0;
                    b.Line.Text = $"Downloading {info.Version}…  {done / 1000000} / {total / 1000000} MB";
                }).CallDeferred();
            });
            Say(b, "Unpacking…", Ui.Accent);
            // Extraction runs on a worker thread so frames keep drawing; it returns the staging
            // folder that the apply script installs from.
            string staging = await Task.Run(() => UpdateCore.Extract(zip, downloads));
            string script = UpdateCore.WriteApplyScript(staging, install, OS.GetProcessId(), downloads);
            Say(b, "Restarting into the new build…", Ui.Accent);
            UpdateCore.RunApplyScript(script);
            // Give the script a head start, then leave cleanly.
            await Task.Delay(400);
            tree.Quit(0);
        }
        catch (Exception e)
        {
            // Cleared before the liveness test so that a failure on a closed panel still frees the
            // other panels.
            _busy = false;
            if (!b.Alive) return;
            b.Bar.Visible = false; b.Update.Disabled = false; if (b.Again != null) b.Again.Disabled = false;
            Say(b, "Update failed: " + Short(e) + "  The game was not changed.", Ui.Danger);
        }
    }

    static void Say(Box b, string text, Color colour)
    {
        if (!b.Alive) return;
        b.Line.Text = text;
        b.Line.AddThemeColorOverride("font_color", colour);
    }

    static string Short(Exception e)
    {
        string m = (e.InnerException ?? e).Message;
        // Prefers the inner exception's message, capped at 160 characters plus an ellipsis.
        return m.Length <= 160 ? m : m[..160] + "…";
    }
}

/*
 * The developer studios and labs, each started from Boot by its environment variable as in a windowed
 * run, without the character and animation files (missing art): AnimLab dump and bake, AnimStudio
 * strip, film and live, HandStudio, WizardStudio, and GoblinStudio's city, witch, snake and scorpion
 * benches. Each must build its stage (or take the code's own no-files route and say so) with no
 * engine error.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Godot;
using Xunit;

namespace ZaltaNia.Tests;

/// <summary>
/// Each test boots the game through Boot with a studio variable set, then checks the captured log
/// and the labels of the camera cells the studio built.
/// </summary>
public class StudioTests
{
    /// <summary>Boot with the variable set (and extra name=value pairs), stepped a few frames.</summary>
    static (SceneTree Tree, string Log) Studio(string variable, string spec, params string[] extra)
    {
        // Standard error goes into this writer, so any engine line containing ERROR during the
        // frames fails the test.
        var err = new StringWriter();
        var wasErr = Console.Error;
        // Each extra "name=value" is split at its first '=' only, so a value that itself holds '='
        // stays whole; for example "ZALTANIA_ANIM_SRC=/t/a=b" becomes the name and "/t/a=b". The
        // studio variable is added last.
        var vars = extra.Select(e => e.Split('=', 2)).Append(new[] { variable, spec }).ToArray();
        foreach (var v in vars) System.Environment.SetEnvironmentVariable(v[0], v[1]);
        // Empty stub arguments keep Boot from acting on arguments another test left behind.
        OS.StubArgs = Array.Empty<string>();
        var tree = Harness.Tree();
        // Headless is switched off to match a windowed run.
        OS.Headless = false;
        Console.SetError(err);
        try
        {
            // The log is read while the return expression is evaluated, before the using disposes
            // it.
            using var log = new Harness.Log();
            // Boot is created in code and made the current scene before it joins the tree; four
            // frames give it time to build its stage.
            var boot = new Boot { Name = "Boot" };
            tree.CurrentScene = boot;
            tree.Root.AddChild(boot);
            Harness.Frames(tree, 4);
            // This check sits inside try so a failure still restores stderr and the variables in
            // finally.
            Assert.DoesNotContain("ERROR", err.ToString());
            return (tree, log.ToString());
        }
        finally
        {
            Console.SetError(wasErr);
            OS.Headless = true;
            // Setting a variable to null removes it, so no studio variable is left for the next
            // Boot.
            foreach (var v in vars) System.Environment.SetEnvironmentVariable(v[0], null);
        }
    }

    /// <summary>The labels of the camera cells, in grid order.</summary>
    static string[] Views(SceneTree tree) => tree.Root.FindChildren("*", "SubViewportContainer", true, false)
        .Select(c => c.GetChildren().OfType<Label>().First().Text).ToArray();

    /// <summary>
    /// Regex.Escape makes the line match literally, and Matches counts occurrences that don't
    /// overlap.
    /// </summary>
    static int Count(string log, string line) => Regex.Matches(log, Regex.Escape(line)).Count;

    /// <summary>
    /// Each call makes a new temporary directory, so the paths built inside it don't exist
    /// beforehand.
    /// </summary>
    static string Temp() => Directory.CreateTempSubdirectory("zaltania-studio").FullName;

    [Fact]
    public void AnimLabDumpSaysItCannotReadAMissingModelAndQuits()
    {
        string model = Path.Combine(Temp(), "none.glb");
        var (tree, log) = Studio("ZALTANIA_ANIM", "dump:" + model);
        Assert.Contains("ANIM cannot read " + model, log);
        // An exit code of 0 shows the studio asked to quit cleanly; the live test expects null
        // because that studio keeps running.
        Assert.Equal(0, tree.StubExitCode);
    }

    [Fact]
    public void AnimLabBakeWithoutTheModelWritesNothingAndQuits()
    {
        string dir = Temp(), cache = Path.Combine(dir, "moves.lwa");
        // The source directory is empty, and the cache path inside it must stay unwritten.
        var (tree, log) = Studio("ZALTANIA_ANIM", "bake", "ZALTANIA_ANIM_SRC=" + dir, "ZALTANIA_ANIM_OUT=" + cache);
        Assert.Contains("ANIM bake: no p01 model", log);
        Assert.False(File.Exists(cache));
        Assert.Equal(0, tree.StubExitCode);
    }

    [Fact]
    public void AnimStudioStripWithoutTheMovesNamesTheMissingMoveAndQuits()
    {
        var (tree, log) = Studio("ZALTANIA_ANIM", "strip");
        // The list of moves after "There are: " is empty here, so only the prefix is checked.
        Assert.Contains("ANIM: no move called Walk_Loop. There are: ", log);
        Assert.Equal(0, tree.StubExitCode);
    }

    [Fact]
    public void AnimStudioFilmWithoutABodyQuitsBeforeTheFirstFrame()
    {
        string frames = Path.Combine(Temp(), "frames");
        var (tree, _) = Studio("ZALTANIA_ANIM", "film:show:0.1:10", "ZALTANIA_ANIM_FRAMES=" + frames);
        Assert.Equal(0, tree.StubExitCode);
        // Directory.GetFiles throws when the directory is absent, so this also requires the frames
        // directory to exist while holding no file.
        Assert.Empty(Directory.GetFiles(frames));
        Assert.NotNull(tree.Root.GetNodeOrNull("AnimStudio"));
    }

    [Fact]
    public void AnimStudioLiveBuildsItsFrontAndSideViews()
    {
        // Live mode doesn't quit, so the exit code stays null, and it builds two cells, the first
        // labelled with the move named in the spec.
        var (tree, _) = Studio("ZALTANIA_ANIM", "live:run:2");
        var views = Views(tree);
        Assert.Equal(2, views.Length);
        Assert.StartsWith("the game driving the body: run", views[0]);
        Assert.Null(tree.StubExitCode);
    }

    [Fact]
    public void HandStudioInEitherPersonSaysItHasNoCharacterFiles()
    {
        // The same checks run for a first-person spec and a "tp" spec: the missing-file line is
        // logged exactly once, two lights stand, and no camera cell is built.
        foreach (var spec in new[] { "Wolfram:0.5:0:0", "tp:Pickaxe:1:0.2:2:R" })
        {
            var (tree, log) = Studio("ZALTANIA_HANDS", spec);
            Assert.Equal(1, Count(log, "HANDS: no character files"));
            Assert.Equal(2, tree.Root.GetNode("HandStudio").GetChildren().OfType<DirectionalLight3D>().Count());
            Assert.Empty(Views(tree));
        }
    }

    [Fact]
    public void WizardStudioFramesItsViewsAndSaysItHasNoBodyFiles()
    {
        // The view label keeps only the part of the spec before ';'.
        var (one, log) = Studio("ZALTANIA_WIZARD", "one:3:2:rifle;0,1,-3,0,1,0");
        Assert.Equal(1, Count(log, "WIZ: no body files beside the game"));
        Assert.Equal(new[] { "one:3:2:rifle" }, Views(one));
        var (lineup, all) = Studio("ZALTANIA_WIZARD", "lineup");
        // The lineup logs the missing-file line once for each chin name and builds six cells.
        Assert.Equal(Wizard.ChinNames.Length, Count(all, "WIZ: no body files beside the game"));
        Assert.Equal(6, Views(lineup).Length);
    }

    [Fact]
    public void GoblinStudioBuildsTheCityAndTheLineWithTheirViews()
    {
        // Each pair holds a bench spec and the label its first camera cell must carry.
        var firsts = new[] { ("city", "from the air"), ("line", "row 0 left"), ("towers", "the chief's door"), ("street", "a hut") };
        foreach (var (spec, first) in firsts)
        {
            var (tree, log) = Studio("ZALTANIA_GOBLINS", spec);
            Assert.Equal(first, Views(tree)[0]);
            // The line bench writes no GOBLINS line, so it skips the build checks.
            if (spec == "line") { Assert.DoesNotContain("GOBLINS", log); continue; }
            // [1-9]\d* needs a positive count with no leading zero, so a report of zero triangles,
            // huts or pots fails.
            Assert.Matches(@"GOBLINS city alone [1-9]\d* triangles", log);
            Assert.Matches(@"GOBLINS built in \d+ ms: [1-9]\d* huts, [1-9]\d* pots", log);
        }
    }

    [Fact]
    public void WitchBenchBuildsTheCityAndReportsItsPaths()
    {
        var (tree, log) = Studio("ZALTANIA_GOBLINS", "witch:@gate+court");
        Assert.Contains("WITCH PATHS:\n", log);
        // The escaped '+' matches the literal plus between the two timings.
        Assert.Matches(@"WITCH built in \d+ ms \+ \d+ ms for the statues: [1-9]\d* statues", log);
        // One cell per name after '@', split at '+', in the order written.
        Assert.Equal(new[] { "gate", "court" }, Views(tree));
    }

    [Fact]
    public void SnakeBenchShowsItsFiveSnakes()
    {
        var (tree, _) = Studio("ZALTANIA_GOBLINS", "snake");
        Assert.Equal(new[] { "coiled", "rattling", "its head", "the strike", "crawling", "dead" }, Views(tree));
        Assert.True(tree.Root.GetNode("SnakeStudio").GetChildCount() >= 7);
    }

    [Fact]
    public void ScorpionStudioShowsTheLineUpAndBuildsTheColony()
    {
        var (line, _) = Studio("ZALTANIA_GOBLINS", "scorpion");
        Assert.Equal("worker, standing (the post is a man)", Views(line)[0]);
        var (colony, log) = Studio("ZALTANIA_GOBLINS", "colony");
        Assert.Matches(@"colony built in \d+ ms: [1-9]\d* scorpions at home", log);
        // Like the wizard lineup, the colony must build six cells.
        Assert.Equal(6, Views(colony).Length);
    }
}

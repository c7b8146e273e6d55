/*
 * The environment-driven test hooks, each run as the program starts it: KEYTEST and the sky-noise
 * dump from Boot, the leaf-spray dump where the spray is built, the bot variants in a host world;
 * the bear, snake and bow tests, the gun test's bot views, and the voice, looks and gun tests on
 * clients of a dedicated server, through the host program (their switches are read once per
 * process); and the project setting that lets voice capture the microphone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Godot;
using Xunit;

namespace ZaltaNia.Tests;

public class HookTests
{
    static void Env(string name, string value) => System.Environment.SetEnvironmentVariable("ZALTANIA_" + name, value);

    static Image Png(string path)
    {
        var img = new Image();
        Assert.Equal(Error.Ok, img.Load(path));
        return img;
    }

    [Fact]
    public void KeytestAndSkyNoiseDumpRunAtBoot()
    {
        var png = Path.Combine(Directory.CreateTempSubdirectory("hook-sky").FullName, "sky.png");
        OS.StubArgs = Array.Empty<string>();
        var tree = Harness.Tree();
        var was = InputSetup.KeyOf("jump");
        Env("TEST_REBIND", "jump=" + (int)Key.K);
        Env("DUMP_SKYNOISE", png);
        using var log = new Harness.Log();
        try
        {
            tree.Root.AddChild(new Boot());
            Harness.Frames(tree, 1);
        }
        finally
        {
            Env("TEST_REBIND", null);
            Env("DUMP_SKYNOISE", null);
            InputSetup.Rebind("jump", was);
        }
        var text = log.ToString();
        Assert.Contains("KEYTEST rebind jump -> K, swapped with: nothing", text);
        Assert.Contains("KEYTEST jump = K", text);
        Assert.Equal(InputSetup.Binds.Length + 1, text.Split('\n').Count(l => l.Contains("KEYTEST ")));
        Assert.Equal(512, Png(png).GetWidth());
    }

    [Fact]
    public void SprayDumpWritesTheLeafPicture()
    {
        var dir = Directory.CreateTempSubdirectory("hook-art").FullName;
        var set = Path.Combine(dir, "assets", "tex", "HookSpray");
        Directory.CreateDirectory(set);
        foreach (var name in new[] { "color.jpg", "opacity.jpg" })
        {
            using var f = File.Create(Path.Combine(set, name));
            new StbImageWriteSharp.ImageWriter().WriteJpg(Enumerable.Repeat((byte)200, 96 * 96 * 3).ToArray(), 96, 96,
                StbImageWriteSharp.ColorComponents.RedGreenBlue, f, 90);
        }
        var png = Path.Combine(dir, "spray.png");
        var exe = OS.StubExe;
        OS.StubExe = Path.Combine(dir, "Host");
        Env("DUMP_SPRAY", png);
        try
        {
            Assert.NotNull(Art.LeafSpray("HookSpray"));
        }
        finally
        {
            Env("DUMP_SPRAY", null);
            OS.StubExe = exe;
        }
        var img = Png(png);
        Assert.Equal((1024, 1024), (img.GetWidth(), img.GetHeight()));
    }

    /// <summary>
    /// A host world with a bot on its local player, the given bot switches on. The tests run the bot's
    /// own frames at 60 a second while the world stands still, so the player stays where it is put.
    /// </summary>
    static (World, Action<int>) BotWorld(int mapSize, params string[] switches)
    {
        foreach (var v in switches) Env(v, "1");
        var w = Harness.World(Harness.Tree(), SessionMode.Host, 7, mapSize);
        var bot = new Bot();
        w.AddChild(bot);
        return (w, n => { for (int i = 0; i < n; i++) bot._Process(1 / 60.0); });
    }

    [Fact]
    public void RoamingBotWalksOnAndTogglesATownDoorFromAfarEveryFourSeconds()
    {
        var (w, frames) = BotWorld(17600, "BOT_ROAM", "DOOR_TEST");
        try
        {
            var door = Towns.Doors.Values.First();
            bool was = door.Open;
            using var log = new Harness.Log();
            frames(60 * 6);
            Assert.Contains("BOT: phase -> Walk", log.ToString());
            Assert.DoesNotContain("phase -> FindTree", log.ToString());
            Assert.NotEqual(was, door.Open);
            frames(60 * 4);
            Assert.Equal(was, door.Open);
        }
        finally { Env("BOT_ROAM", null); Env("DOOR_TEST", null); }
    }

    [Fact]
    public void BotTakesTheWrongToolAndLooksForOreFirst()
    {
        var (w, frames) = BotWorld(1024, "BOT_ORE", "BOT_WRONGTOOL");
        try
        {
            // A tree with rock and ore among the props within two chunks, where the bot looks.
            var (cx, cz) = TerrainGen.ChunkOf(w.Local.State.Pos);
            var near = Enumerable.Range(-4, 9).SelectMany(dx => Enumerable.Range(-4, 9).Select(dz => (cx + dx, cz + dz)));
            List<PropInstance> Around((int x, int z) c) => Enumerable.Range(-2, 5).SelectMany(dx => Enumerable.Range(-2, 5)
                .SelectMany(dz => w.Gen.GetProps(c.x + dx, c.z + dz))).ToList();
            var at = near.First(c => w.Gen.GetProps(c.Item1, c.Item2).Any(p => p.Kind == PropKind.Tree)
                && Around(c).Any(p => p.Kind == PropKind.Rock) && Around(c).Any(p => p.Kind == PropKind.Ore));
            w.Local.Teleport(w.Gen.GetProps(at.Item1, at.Item2).First(p => p.Kind == PropKind.Tree).Pos);
            w.LocalInventory.Add(ItemId.Wood, 220);
            using var log = new Harness.Log();
            frames(60 * 6);
            Assert.Contains("BOT: phase -> FindRock", log.ToString());
            Assert.Equal(1, w.Local.Hotbar);
            Assert.Contains("BOT: target Ore", log.ToString());
        }
        finally { Env("BOT_ORE", null); Env("BOT_WRONGTOOL", null); }
    }

    // ---- through the host program ----

    /// <summary>A fresh user folder holding a local world of 1024 m named "hooks".</summary>
    static string UserWithSmallWorld()
    {
        var user = Directory.CreateTempSubdirectory("hook-user").FullName;
        var dir = Path.Combine(user, "godot", "app_userdata", "ZaltaNia", "worlds", "hooks");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "world.cfg"), "[world]\nname=\"hooks\"\nseed=7\nmap_size=1024\n");
        return user;
    }

    [Fact]
    public void BearAndSnakeTestsCountTheShotsToKillEachGun()
    {
        using var run = new Harness.HostRun(UserWithSmallWorld(), true, ["--singleplayer", "hooks", "--run-seconds", "20"],
            ("ZALTANIA_BEAR_TEST", "1"), ("ZALTANIA_SNAKE_TEST", "1"));
        var last = GunDef.All[^1].Name;
        Assert.True(run.Shows(20, $"BEAR shots to kill with the {last}", $"SNAKE shots to kill with the {last}",
            "lies coiled 7.5 m in front of you"), run.Out + run.Err);
        foreach (var g in GunDef.All)
            Assert.Matches($"BEAR shots to kill with the {g.Name} \\({g.Damage}\\):  body [1-9][0-9]?  head [1-9]", run.Out);
    }

    [Fact]
    public void BowTestLoosesAnArrowAtTheRange()
    {
        using var run = new Harness.HostRun(UserWithSmallWorld(), false, ["--singleplayer", "hooks", "--run-seconds", "30"], ("ZALTANIA_BOW_TEST", "0.5"));
        // Every arrow ends in a line of its flight: a hit or where it landed.
        Assert.True(run.Shows(30, "ARROW loosed speed=", " flight="), run.Out + run.Err);
    }

    [Fact]
    public void ToneClientsOfAServerTalkTradeLooksAndShoot()
    {
        // A seed whose first two spawn points lie within voice range, so the server relays.
        int seed = Enumerable.Range(1, 200).First(s => { var g = new TerrainGen(s, 1024); return g.SpawnPoint(0).DistanceTo(g.SpawnPoint(1)) < 30; });
        var dir = Directory.CreateTempSubdirectory("hook-server").FullName;
        var cfg = Path.Combine(dir, "server.cfg");
        File.WriteAllText(cfg, $"[server]\nseed={seed}\nmap_size=1024\nsave_dir=\"{dir}\"\n");
        int port = Harness.FreePort();
        var at = "127.0.0.1:" + port;
        var tone = ("ZALTANIA_VOICE_TEST", "tone");
        using var server = new Harness.HostRun(dir, true, ["--server", "--config", cfg, "--port", port.ToString(), "--run-seconds", "60"], tone);
        Assert.True(server.Shows(20, "starting dedicated server"), server.Out + server.Err);
        using var a = new Harness.HostRun(dir, true, ["--connect", at, "--name", "Ann", "--run-seconds", "60"], tone);
        using var b = new Harness.HostRun(dir, false, ["--connect", at, "--name", "Bob", "--run-seconds", "60"], tone,
            ("ZALTANIA_GUN_TEST", "0,1,1,pvp"), ("ZALTANIA_PVP_LOG", "1"), ("ZALTANIA_VM_LOG", "1"));
        Assert.True(b.Shows(40, "GUNTEST shot Wren kind", "PVP my hit landed", "VM aim", "LOOKS got"), b.Out + b.Err);
        Assert.True(a.Shows(10, "VOICE sent 50 packets", "LOOKS got", "VOICE heard"), a.Out + a.Err);
        Assert.True(server.Shows(5, "VOICE server relayed 50 packets"), server.Out + server.Err);
    }

    [Fact]
    public void TheProjectEnablesTheMicrophoneForVoice()
    {
        var project = new ConfigFile();
        Assert.Equal(Error.Ok, project.Load(Path.Combine(Harness.Repo, "project.godot")));
        Assert.True((bool)project.GetValue("audio", "driver/enable_input", false));
    }

    [Fact]
    public void GunTestAimsBotAtTheBodyAndBotheadAtTheHead()
    {
        var runs = new[] { ("bot", "body"), ("bothead", "head") }.Select(v => (v.Item2, new Harness.HostRun(UserWithSmallWorld(), false,
            ["--singleplayer", "hooks", "--run-seconds", "40"], ("ZALTANIA_GUN_TEST", "0,1,0," + v.Item1)))).ToList();
        foreach (var (part, run) in runs)
            using (run) Assert.True(run.Shows(40, "GUNTEST bot 0 hit " + part), run.Out + run.Err);
    }
}

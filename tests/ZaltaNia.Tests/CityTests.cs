/*
 * The witch's castle and the scorpion colony through the game's own code, on the island of
 * seed 1337 at 17600 m: the castle's route report and walk-into trials, a ray cast down onto its
 * court, the witch walking on from her first stop, and the colony's arrival point, people and
 * colliders (none of it on a map too small for a colony).
 */
using System;
using System.Linq;
using Godot;
using Xunit;

namespace ZaltaNia.Tests;

public class CityTests
{
    private static readonly Lazy<TerrainGen> Island = new(() => new TerrainGen(1337, 17600));

    private static WitchCity Castle()
    {
        var gen = Island.Value;
        var (back, axis) = gen.WitchSite;
        return new WitchCity(gen.Seed, (x, z) => gen.Height(back.X + x, back.Y + z), axis);
    }

    private static Vector3? RayDown(SceneTree tree, Vector2 at, float from, float to)
    {
        var q = PhysicsRayQueryParameters3D.Create(new Vector3(at.X, from, at.Y), new Vector3(at.X, to, at.Y), 2);
        var hit = tree.Root.GetWorld3D().DirectSpaceState.IntersectRay(q);
        return hit.Count > 0 ? (Vector3)hit["position"] : null;
    }

    [Fact]
    public void WitchVerifyReportsRoutesAndTrialsNameSolids()
    {
        var city = Castle();
        var report = city.Verify();
        foreach (var route in new[] { "gate to the stair", "stair to the terrace", "the witch's round", "terrace to the tower", "up the tower" })
            Assert.Contains(route, report);
        Assert.Equal(5, report.Split('\n', StringSplitOptions.RemoveEmptyEntries).Length);
        var trials = city.SolidTrials();
        Assert.Contains(trials, t => t.What.StartsWith("Rampart"));
        Assert.Contains(trials, t => t.What == "goblin statue");
        // every stand-off is clear of the solids and a few metres from what it walks at
        foreach (var t in trials)
        {
            Assert.True(city.Clearance(t.From, 0.3f, 1.7f, out _) > 0.5f, t.What);
            Assert.InRange((new Vector2(t.From.X, t.From.Z) - t.Toward).Length(), 1.5f, 40f);
        }
    }

    [Fact]
    public void ARayCastDownAtTheCourtHitsTheCastle()
    {
        var tree = new SceneTree();
        tree._Initialize();
        var city = Castle();
        var node = new Node3D();
        tree.Root.AddChild(node);
        city.BuildBodies(node);
        var court = city.Parts.First(p => p.Look == WitchCity.Look.Court).P;
        var hit = RayDown(tree, court + new Vector2(0f, 33.5f), city.CourtY + 50f, city.CourtY - 20f);
        Assert.NotNull(hit);
        Assert.True(hit.Value.Y >= city.CourtY - 0.01f, $"hit at {hit}");
        tree._Finalize();
    }

    [Fact]
    public void TheWitchWalksOnFromHerFirstStop()
    {
        var city = Castle();
        var root = new Node3D();
        city.BuildLooks(root);
        city.Tick(0.0, 0.05f, Vector3.Zero, null);
        var witch = (Node3D)root.FindChild("WhiteWitch", false, false);
        var start = witch.Position;
        // six seconds of watching at the first stop, then on toward the next
        for (int i = 1; i <= 200; i++) city.Tick(i * 0.05, 0.05f, Vector3.Zero, null);
        Assert.True(witch.Position.DistanceTo(start) > 1.5f, $"from {start} to {witch.Position}");
        Assert.Equal(city.TerraceY, witch.Position.Y, 0.01f);
    }

    [Fact]
    public void TheColonyHasAnArrivalPeopleAndColliders()
    {
        Assert.Null(ScorpionCity.Arrival(new TerrainGen(1337, 4096)));
        var gen = Island.Value;
        var plan = gen.Scorpions;
        var at = ScorpionCity.Arrival(gen).Value;
        Assert.InRange((new Vector2(at.X, at.Z) - plan.C).Length(), 60f, 100f);
        Assert.Equal(gen.Height(at.X, at.Z) + 1f, at.Y, 0.01f);

        var tree = new SceneTree();
        tree._Initialize();
        var city = new ScorpionCity(plan, (x, z) => gen.Height(plan.C.X + x, plan.C.Y + z));
        var node = new Node3D();
        tree.Root.AddChild(node);
        city.BuildBodies(node);
        Assert.True(city.Count > 0);
        // straight down onto a chamber's dome: the shell stands over the dug floor
        var ch = plan.Chambers[2];
        var hit = RayDown(tree, ch.P + new Vector2(ch.R * 0.5f, 0f), ch.Top + 30f, ch.Floor - 5f);
        Assert.NotNull(hit);
        Assert.True(hit.Value.Y > ch.Floor + 2f, $"hit at {hit}");
        tree._Finalize();
    }
}

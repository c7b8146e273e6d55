/*
 * Physics through the game's own code: a body stepped by MoveSim settles on a chunk's heightmap
 * collider and walks up its slope without sinking; the player's interaction ray (mask 26, as the
 * HUD casts it) hits a prop's collider behind a body on a layer outside that mask.
 */
using Godot;
using Xunit;

namespace ZaltaNia.Tests;

public class PhysicsTests
{
    private static SceneTree Tree()
    {
        var tree = new SceneTree();
        tree._Initialize();
        return tree;
    }

    [Fact]
    public void MoveSimStandsOnAHeightmapAndWalksUphill()
    {
        var tree = Tree();
        // One chunk collider as ChunkStreamer builds it, rising 0.2 m per metre along X.
        var data = new float[33 * 33];
        for (int i = 0; i < data.Length; i++) data[i] = 0.2f * (i % 33);
        var ground = new StaticBody3D { CollisionLayer = 1, CollisionMask = 0, Position = new Vector3(16f, 0f, 16f) };
        ground.AddChild(new CollisionShape3D { Shape = new HeightMapShape3D { MapWidth = 33, MapDepth = 33, MapData = data } });
        tree.Root.AddChild(ground);
        var body = new CharacterBody3D { CollisionLayer = 4, CollisionMask = 11, FloorMaxAngle = Mathf.DegToRad(48), FloorSnapLength = 0.35f, SafeMargin = 0.01f };
        var capsule = new CapsuleShape3D { Radius = MoveSim.Radius, Height = MoveSim.StandHeight };
        var shape = new CollisionShape3D { Shape = capsule, Position = new Vector3(0f, 0.9f, 0f) };
        body.AddChild(shape);
        tree.Root.AddChild(body);

        // Dropped from 1.7 m above the slope, facing uphill (+X); no terrain callback to fall back on.
        var s = MoveState.Spawn(new Vector3(4f, 2.5f, 16f));
        var input = new MoveInput { Yaw = -Mathf.Pi / 2 };
        void Run() { for (int t = 0; t < 60; t++) MoveSim.Step(body, capsule, shape, ref s, in input, (_, _) => -1000f, 1000f, 1000f); }
        Run();
        Assert.True(s.Has(MoveFlags.OnFloor));
        Assert.InRange(s.Pos.Y - 0.2f * s.Pos.X, 0f, 0.05f);
        input.MoveY = 1f;
        Run();
        Assert.True(s.Has(MoveFlags.OnFloor));
        Assert.True(s.Pos.X > 8f, $"walked to {s.Pos}");
        Assert.InRange(s.Pos.Y - 0.2f * s.Pos.X, 0f, 0.05f);
        tree._Finalize();
    }

    [Fact]
    public void InteractionRayHitsThePropAndNotOtherLayers()
    {
        var tree = Tree();
        var p = new Player();
        p.Setup(1, "a", PlayerRole.ServerSim, true, Vector3.Zero);
        tree.Root.AddChild(p);
        // A trunk 2 m ahead on the prop layer, behind a crown-layer body 1 m ahead.
        StaticBody3D Post(uint layer, float z)
        {
            var b = new StaticBody3D { CollisionLayer = layer, CollisionMask = 0, Position = new Vector3(0f, 0f, z) };
            b.AddChild(new CollisionShape3D { Shape = new CylinderShape3D { Radius = 0.3f, Height = 3f }, Position = new Vector3(0f, 1.5f, 0f) });
            tree.Root.AddChild(b);
            return b;
        }
        var prop = Post(2, -2f);
        Post(128, -1f);
        var hit = p.Raycast(3.6f, 26u);
        Assert.Same(prop, hit["collider"].AsGodotObject());
        Assert.Equal(-1.7f, ((Vector3)hit["position"]).Z, 0.01f);
        Assert.Empty(p.Raycast(1.5f, 26u));
        tree._Finalize();
    }
}

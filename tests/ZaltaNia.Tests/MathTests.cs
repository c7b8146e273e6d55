/*
 * Checks that the game's own conventions agree with the engine's math: yaw and look directions
 * (-Z forward), camera angles in Euler order YXZ, building-piece transforms and their inverse,
 * and seeded appearance rolls.
 */
using Godot;
using Xunit;

namespace ZaltaNia.Tests;

public class MathTests
{
    private static void Near(Vector3 want, Vector3 got) => Assert.True(want.DistanceTo(got) < 1e-4f, $"{want} != {got}");

    [Fact]
    public void YawVectorsMatchTheEngineRotationAndLookingAt()
    {
        foreach (float yaw in new[] { 0f, 0.7f, -2.5f })
        {
            var turn = new Basis(Vector3.Up, yaw);
            Near(turn * Vector3.Forward, MoveSim.Forward(yaw));
            Near(turn * Vector3.Right, MoveSim.Right(yaw));
            var look = Basis.LookingAt(MoveSim.Forward(yaw), Vector3.Up);
            Near(turn.X, look.X);
            Near(turn.Z, look.Z);
        }
    }

    [Fact]
    public void RollYawGivesItsDirectionBack()
    {
        // MoveSim stores a roll direction as Atan2(-x, -z) and reads it back through Forward.
        var dir = new Vector3(0.6f, 0, 0.8f);
        Near(dir, MoveSim.Forward(Mathf.Atan2(-dir.X, -dir.Z)));
    }

    [Fact]
    public void CameraAnglesInYxzKeepForwardOnTheYaw()
    {
        // A pitched camera still looks along the body's yaw once flattened, and the angles come back.
        var angles = new Vector3(-0.6f, 2.2f, 0);
        var cam = Basis.FromEuler(angles);
        Near(MoveSim.Forward(angles.Y), (-cam.Z * new Vector3(1, 0, 1)).Normalized());
        Near(angles, cam.GetEuler());
        Near(angles, new Basis(cam.GetRotationQuaternion()).GetEuler());
    }

    [Fact]
    public void QuarterTurnedWallStaysOnItsBorderAndInverts()
    {
        var p = new BuildPiece { Type = PieceType.Wall, Rot = 1, Pos = BuildIndex.EdgePos(0, 0, 1, 0) };
        Vector3 end = p.Transform * new Vector3(BuildDefs.Cell * 0.5f, 2, 0);
        Assert.Equal(BuildDefs.Cell, end.X, 4);
        Near(new Vector3(1, 2, 3), p.Transform.AffineInverse() * (p.Transform * new Vector3(1, 2, 3)));
    }

    [Fact]
    public void StrangersAreSeededAndReachBothEndsOfTheirRanges()
    {
        Assert.Equal(Appearance.Random(new RandomNumberGenerator { Seed = 77 }).ToString(),
            Appearance.Random(new RandomNumberGenerator { Seed = 77 }).ToString());
        var rng = new RandomNumberGenerator { Seed = 1 };
        var heights = new System.Collections.Generic.HashSet<byte>();
        for (int i = 0; i < 300; i++)
            heights.Add(Appearance.Random(rng).Height);
        Assert.Equal(new byte[] { 3, 4, 5, 6, 7 }, System.Linq.Enumerable.Order(heights));
    }
}

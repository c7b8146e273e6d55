/*
 * Tests of the drawing side through the game's own code: the sky's noise picture survives a PNG
 * round trip, a prop box flattened from the engine's BoxMesh has twelve outward triangles, and a
 * splat-baked chunk faces up and out with its skirts carrying their corners' normals and weights.
 */
using System.IO;
using System.Linq;
using Godot;
using Xunit;

namespace ZaltaNia.Tests;

public class DrawTests
{
    [Fact]
    public void SkyNoiseSavedAsPngReadsBackTheSame()
    {
        var img = SkyDome.NoiseImage();
        var path = Path.Combine(Path.GetTempPath(), $"skynoise-{System.Guid.NewGuid():N}.png");
        Assert.Equal(Error.Ok, img.SavePng(path));
        var back = new Image();
        Assert.Equal(Error.Ok, back.Load(path));
        File.Delete(path);
        Assert.Equal((512, 512, img.GetFormat()), (back.GetWidth(), back.GetHeight(), back.GetFormat()));
        Assert.Equal(img.GetData(), back.GetData());
        Assert.True(img.GetData().Distinct().Count() > 100);
    }

    [Fact]
    public void PropBoxHasTwelveOutwardTriangles()
    {
        var mesh = PropMeshes.Box(new Vector3(2, 1, 4), Colors.White, new Vector3(0, 0.5f, 0));
        Assert.Equal(1, mesh.GetSurfaceCount());
        var a = mesh.SurfaceGetArrays(0);
        var v = (Vector3[])a[(int)Mesh.ArrayType.Vertex];
        var n = (Vector3[])a[(int)Mesh.ArrayType.Normal];
        Assert.Equal(36, v.Length);
        var centre = new Vector3(0, 0.5f, 0);
        for (int i = 0; i < v.Length; i += 3)
            Assert.True(n[i].Dot((v[i] + v[i + 1] + v[i + 2]) / 3 - centre) > 0);
        var box = mesh.GetAabb();
        Assert.Equal((new Vector3(-1, 0, -2), new Vector3(2, 1, 4)), (box.Position, box.Size));
    }

    [Fact]
    public void SplatChunkFacesUpAndOutAndItsSkirtsKeepTheirCornersAttributes()
    {
        ChunkMesher.Splat = true;
        ChunkBuild b;
        try { b = ChunkMesher.Build(new TerrainGen(7, 1024), 1, 1, 1, true, false); }
        finally { ChunkMesher.Splat = false; }
        var v = b.Verts;
        Assert.Contains(b.Normals, n => n.Y < 0.99f);
        for (int i = 0; i < v.Length; i += 3)
        {
            var n = (v[i + 2] - v[i]).Cross(v[i + 1] - v[i]);
            Assert.True(n.Y > 1e-3f || (n.Y > -1e-3f && n.Dot((v[i] + v[i + 1] + v[i + 2]) / 3 - new Vector3(16, 0, 16)) > 0));
        }
        Assert.All(v.Select((p, i) => (p, i)).GroupBy(t => (t.p.X, t.p.Z)),
            g => Assert.Single(g.Select(t => (b.Normals[t.i], b.Colors[t.i], b.Uv2[t.i])).Distinct()));
    }
}

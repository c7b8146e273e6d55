/*
 * The island through the game's own code: a 17600 m world repeats for its seed and changes with
 * another, its rivers run downhill into the sea with carved channels, water, flow and no props in
 * them, small maps stay river-free, the towns raise their lots with doors, and models built through
 * the joined mesh calls come out with triangles.
 */
using System;
using System.Linq;
using Godot;
using Xunit;
using ZaltaNia;

public class LandTests
{
    static readonly Lazy<TerrainGen> Big = new(() => new TerrainGen(7, 17600));

    static int Triangles(Node n)
    {
        int t = 0;
        if (n is MeshInstance3D { Mesh: ArrayMesh m })
            for (int s = 0; s < m.GetSurfaceCount(); s++)
                t += m.SurfaceGetArrays(s)[(int)Mesh.ArrayType.Index].AsInt32Array().Length / 3;
        foreach (var c in n.GetChildren()) t += Triangles(c);
        return t;
    }

    [Fact]
    public void SameSeedSameLandAnotherSeedOther()
    {
        TerrainGen a = Big.Value, b = new(7, 17600), c = new(8, 17600);
        var p = a.Rivers.All[0].P[40];
        Assert.Equal(a.Height(p.X, p.Y), b.Height(p.X, p.Y));
        Assert.NotEqual(a.Height(p.X, p.Y), c.Height(p.X, p.Y));
        Assert.Equal(a.GetProps(3, -5).Select(q => q.Pos), b.GetProps(3, -5).Select(q => q.Pos));
        Assert.NotEqual(a.GetProps(3, -5).Select(q => q.Pos), c.GetProps(3, -5).Select(q => q.Pos));
        Assert.Equal(a.Rivers.All.Select(r => r.P.Length), b.Rivers.All.Select(r => r.P.Length));
        Assert.Equal(a.Rivers.All[0].P, b.Rivers.All[0].P);
        Assert.NotEqual(a.Rivers.All[0].P[0], c.Rivers.All[0].P[0]);
    }

    [Fact]
    public void RiversRunDownhillIntoTheSeaInCarvedChannels()
    {
        var gen = Big.Value;
        Assert.NotEmpty(gen.Rivers.All);
        foreach (var r in gen.Rivers.All)
        {
            for (int u = 1; u < r.W.Length; u++) Assert.True(r.W[u] <= r.W[u - 1]);
            Assert.True(r.W[0] > 5f);
            Assert.True(gen.Height(r.P[^1].X, r.P[^1].Y) < TerrainGen.WaterLevel);
        }
        // A point on a course, clear of falls and above the sea.
        var (river, i) = gen.Rivers.All.SelectMany(r => Enumerable.Range(r.P.Length / 4, r.P.Length / 2).Select(k => (r, k)))
            .First(c => c.r.W[c.k] > 0.5f && !c.r.Falls.Any(f => Math.Abs(f - c.k) < 3));
        var at = river.P[i];
        Assert.True(gen.Rivers.Query(at.X, at.Y, out var hit));
        Assert.True(hit.Dist < 0.5f);
        Assert.True(gen.Height(at.X, at.Y) < hit.Surface - 0.3f);
        Assert.True(gen.WaterAt(at.X, at.Y, out float top, out Vector2 flow));
        Assert.Equal(hit.Surface, top, 3);
        Assert.True(flow.Dot(river.P[i + 1] - river.P[i]) > 0f);
        // No prop stands in the channel anywhere along the course.
        for (int k = 0; k < river.P.Length; k += 20)
        {
            var (cx, cz) = TerrainGen.ChunkOf(new Vector3(river.P[k].X, 0, river.P[k].Y));
            foreach (var prop in gen.GetProps(cx, cz))
                Assert.False(gen.Rivers.Query(prop.Pos.X, prop.Pos.Z, out var ph) && ph.Dist < ph.HalfWidth);
        }
        // The channel shows as water on the land's colour.
        Assert.Equal(new Color(0.20f, 0.42f, 0.58f, 1), gen.ColorAt(at.X, at.Y, gen.Height(at.X, at.Y), 1f));
    }

    [Fact]
    public void SmallMapsHaveNoRivers()
    {
        var gen = new TerrainGen(7, 1024);
        Assert.Null(gen.Rivers);
        Assert.False(gen.WaterAt(0, 0, out _, out Vector2 flow) && flow != Vector2.Zero);
    }

    [Fact]
    public void TownsRaiseTheirLotsWithDoorsForgeAndGraves()
    {
        var gen = Big.Value;
        var w = new World();
        Towns.Build(w, gen, false);
        Assert.NotEmpty(Towns.Doors);
        var root = w.GetNode("Towns");
        Assert.Equal(gen.Atlas.Towns.Length, root.GetChildCount());
        // The street towns ask for a forge and a graveyard; they are built as a smithy and the
        // graves yard.
        var south = gen.Atlas.Towns.First(t => t.Kind == TownKind.South);
        Assert.Contains(south.Lots, l => l.Kind == LotKind.Smithy);
        Assert.Contains(south.Lots, l => l.Kind == LotKind.Yard && l.Trade == "GRAVES");
        var node = root.GetChild(Array.IndexOf(gen.Atlas.Towns, south));
        Assert.Contains(node.GetChildren(), c => c.Name.ToString() == "Smithy" && c.GetChildCount() > 0);
        Assert.Contains(gen.Atlas.Towns.First(t => t.Kind == TownKind.Desert).Lots, l => l.Kind == LotKind.Rail);
    }

    [Fact]
    public void ModelsBuiltThroughTheJoinedCallsHaveTriangles()
    {
        Assert.True(Triangles(new WolfModel().Root) > 1000);
        Assert.True(Triangles(new SnakeModel(3).Root) > 1000);
    }
}

/*
 * Traces the rivers of an atlas island once per world. The land is sampled on a coarse grid and
 * flooded up from the sea, which gives every cell a way down over the lowest saddles; the basins
 * that drain the most land carry the rivers, each followed up its main stem to a spring below the
 * summit. A course is rounded off and stepped every 6 m to the sea or a lake. Its surface never
 * rises downstream: where the land does, the channel is cut through it, and a sharp drop is a
 * fall. Every course segment sits in a spatial grid, so Query, Carve and Water (asked for every
 * terrain sample) read only the segments near a point. The same seed and land give the same rivers.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace ZaltaNia;

/// <summary>One river's course, source first, a point every 6 m.</summary>
public sealed class River
{
    public Vector2[] P;             // course points, world XZ
    public float[] W;               // water surface per point; 0 at the sea
    public float[] Hw;              // half width of the water per point
    public readonly List<int> Falls = new();    // a fall starts between u and u + 1
    public float Speed;             // how fast the water runs, 0.7 to 4
}

/// <summary>The rivers of the atlas island, and the water and channels they make.</summary>
public sealed class Rivers
{
    const float Step = 6f;
    /// <summary>A point within Pad of a segment finds it in its own grid cell, so distances under
    /// Pad are exact; Query is true wherever a cell holds a segment.</summary>
    const float Cell = 64f, Pad = 72f;
    /// <summary>The drainage grid's cell, and the land (in cells) a river mouth and a spring
    /// must drain.</summary>
    const float Grid = 40f;
    const int MinBasin = 400, MinSpring = 30;
    /// <summary>A drop of the surface over one step that reads as a fall rather than a rapid.</summary>
    const float FallDrop = 1.6f;

    public readonly List<River> All = new();
    /// <summary>How much water runs today: a multiplier on the flow the shaders and Water use.</summary>
    public float Flow = 1f;

    readonly Noise _wander;
    readonly List<(River R, int U)> _segs = new();
    readonly Dictionary<(int, int), List<int>> _grid = new();

    public Rivers(long seed, Atlas atlas, Func<float, float, float> height)
    {
        _wander = new Noise(seed + 31);
        // The island on a coarse grid, flooded up from the sea: each cell drains to the cell it
        // was reached from, over the lowest saddle there is, so every land cell has a way down to
        // the sea (or a lake's mere). A little noise in the order lets flats wind.
        int nx = (int)(atlas.HalfX * 2f / Grid) + 1, nz = (int)(atlas.HalfZ * 2f / Grid) + 1, n = nx * nz;
        Vector2 At(int k) => new(-atlas.HalfX + k % nx * Grid, -atlas.HalfZ + k / nx * Grid);
        var h = new float[n];
        var down = new int[n];
        var acc = new int[n];
        var order = new List<int>(n);
        var flood = new PriorityQueue<int, float>();
        for (int k = 0; k < n; k++)
        {
            var p = At(k);
            h[k] = atlas.Inland(p.X, p.Y) < -60f ? TerrainGen.MinHeight : height(p.X, p.Y);
            down[k] = -2;
            int i = k % nx, j = k / nx;
            if (h[k] < TerrainGen.WaterLevel || i == 0 || j == 0 || i == nx - 1 || j == nz - 1)
            {
                down[k] = -1;
                flood.Enqueue(k, h[k]);
            }
        }
        var level = (float[])h.Clone();
        while (flood.TryDequeue(out int k, out _))
        {
            order.Add(k);
            int i = k % nx, j = k / nx;
            for (int dj = -1; dj <= 1; dj++)
                for (int di = -1; di <= 1; di++)
                {
                    int a = i + di, b = j + dj, m = b * nx + a;
                    if (a < 0 || b < 0 || a >= nx || b >= nz || down[m] != -2) continue;
                    down[m] = k;
                    level[m] = Mathf.Max(h[m], level[k]);
                    var p = At(m);
                    flood.Enqueue(m, level[m] + _wander.Sample(p.X * 0.01f, p.Y * 0.01f) * 0.6f);
                }
        }
        // How much land drains through each cell, gathered from the top of the order down.
        for (int o = order.Count - 1; o >= 0; o--)
        {
            int k = order[o];
            if (down[k] < 0) continue;
            acc[k]++;
            if (down[down[k]] >= 0) acc[down[k]] += acc[k];
        }
        // The biggest basins that reach the sea carry the rivers; each is walked up its main
        // stem, always into the larger branch, to where too little land drains to run.
        var mouths = new List<int>();
        for (int k = 0; k < n; k++)
            if (down[k] >= 0 && down[down[k]] == -1 && acc[k] >= MinBasin) mouths.Add(k);
        mouths.Sort((a, b) => acc[b] != acc[a] ? acc[b].CompareTo(acc[a]) : a.CompareTo(b));
        foreach (int mouth in mouths)
        {
            if (All.Count >= 9) break;
            var stem = new List<int> { down[mouth], mouth };
            for (int k = mouth; ;)
            {
                int best = -1, i = k % nx, j = k / nx;
                for (int dj = -1; dj <= 1; dj++)
                    for (int di = -1; di <= 1; di++)
                    {
                        int a = i + di, b = j + dj, m = b * nx + a;
                        if (a >= 0 && b >= 0 && a < nx && b < nz && down[m] == k && (best < 0 || acc[m] > acc[best])) best = m;
                    }
                if (best < 0 || acc[best] < MinSpring || atlas.Mountain(At(best).X, At(best).Y) > 0.5f) break;
                stem.Add(k = best);
            }
            stem.Reverse();
            var pts = new List<Vector2>();
            var sizes = new List<float>();
            foreach (int k in stem) { pts.Add(At(k)); sizes.Add(down[k] == -1 ? acc[mouth] : acc[k]); }
            var r = Course(pts, sizes, height);
            if (r != null) Add(r);
        }
    }

    /// <summary>A stem of grid cells made a river: rounded off, stepped every 6 m, its surface
    /// falling as the land does and never rising; null if too short or too near another.</summary>
    River Course(List<Vector2> pts, List<float> sizes, Func<float, float, float> height)
    {
        // Two rounds of corner cutting take the grid's steps out of the line.
        for (int round = 0; round < 2; round++)
        {
            var p2 = new List<Vector2> { pts[0] };
            var s2 = new List<float> { sizes[0] };
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                p2.Add(pts[i].Lerp(pts[i + 1], 0.25f)); s2.Add(Mathf.Lerp(sizes[i], sizes[i + 1], 0.25f));
                p2.Add(pts[i].Lerp(pts[i + 1], 0.75f)); s2.Add(Mathf.Lerp(sizes[i], sizes[i + 1], 0.75f));
            }
            p2.Add(pts[^1]); s2.Add(sizes[^1]);
            pts = p2; sizes = s2;
        }
        // On past the last cell's centre, so the course surely meets the water.
        pts.Add(pts[^1] + (pts[^1] - pts[^2]).Normalized() * 40f); sizes.Add(sizes[^1]);
        var P = new List<Vector2>();
        var W = new List<float>();
        var Hw = new List<float>();
        float along = 0f, w = float.MaxValue;
        int sea = 0;
        for (int i = 0; i + 1 < pts.Count && sea < 4; i++)
        {
            float len = pts[i].DistanceTo(pts[i + 1]);
            for (; along < len && sea < 4; along += Step)
            {
                float f = along / len;
                var q = pts[i].Lerp(pts[i + 1], f);
                float g = height(q.X, q.Y);
                // The surface stays off the sea's level until the sea (or a lake) is met; then
                // the course runs a few steps on into it.
                if (g < TerrainGen.WaterLevel || sea > 0) sea++;
                w = Mathf.Max(sea > 0 ? 0f : 0.05f, Mathf.Min(w - 0.005f, g));
                P.Add(q); W.Add(w);
                // Wider as more land drains through, and a little uneven.
                Hw.Add(Mathf.Clamp(1f + 0.28f * Mathf.Sqrt(Mathf.Lerp(sizes[i], sizes[i + 1], f)), 1.2f, 10f)
                       * (1f + 0.2f * _wander.Sample(q.X * 0.01f, q.Y * 0.01f)));
            }
            along -= len;
        }
        int n = P.Count;
        if (n < 80) return null;
        foreach (var q in P)
            if (Query(q.X, q.Y, out var other) && other.Dist < other.HalfWidth + 30f) return null;
        var r = new River { P = P.ToArray(), W = W.ToArray(), Hw = Hw.ToArray() };
        float run = 0f;
        for (int u = 0; u + 1 < n; u++)
        {
            float drop = r.W[u] - r.W[u + 1];
            if (drop > FallDrop) r.Falls.Add(u); else run += drop;
        }
        // The mean slope between the falls sets the pace.
        r.Speed = Mathf.Clamp(0.7f + run / (n * Step) * 150f, 0.7f, 4f);
        return r;
    }

    /// <summary>Enters every segment of a course in each cell its padded box touches.</summary>
    void Add(River r)
    {
        All.Add(r);
        for (int u = 0; u + 1 < r.P.Length; u++)
        {
            int id = _segs.Count;
            _segs.Add((r, u));
            Vector2 a = r.P[u], b = r.P[u + 1];
            int x0 = Mathf.FloorToInt((Mathf.Min(a.X, b.X) - Pad) / Cell), x1 = Mathf.FloorToInt((Mathf.Max(a.X, b.X) + Pad) / Cell);
            int z0 = Mathf.FloorToInt((Mathf.Min(a.Y, b.Y) - Pad) / Cell), z1 = Mathf.FloorToInt((Mathf.Max(a.Y, b.Y) + Pad) / Cell);
            for (int gx = x0; gx <= x1; gx++)
                for (int gz = z0; gz <= z1; gz++)
                {
                    if (!_grid.TryGetValue((gx, gz), out var list)) _grid[(gx, gz)] = list = new List<int>();
                    list.Add(id);
                }
        }
    }

    /// <summary>The nearest course segment to a point, if one runs within reach of its cell.</summary>
    public bool Query(float x, float z, out RiverHit hit)
    {
        hit = default;
        if (!_grid.TryGetValue((Mathf.FloorToInt(x / Cell), Mathf.FloorToInt(z / Cell)), out var list)) return false;
        var p = new Vector2(x, z);
        float best = float.MaxValue, bt = 0f;
        int bi = -1;
        foreach (int id in list)
        {
            var (r, u) = _segs[id];
            var ab = r.P[u + 1] - r.P[u];
            float t = Mathf.Clamp((p - r.P[u]).Dot(ab) / Mathf.Max(ab.LengthSquared(), 1e-4f), 0f, 1f);
            float d = p.DistanceTo(r.P[u] + ab * t);
            if (d < best) { best = d; bt = t; bi = id; }
        }
        var (rv, i) = _segs[bi];
        bool fall = rv.W[i] - rv.W[i + 1] > FallDrop;
        hit.River = rv;
        hit.Index = i;
        hit.T = bt;
        hit.Dist = best;
        hit.Top = rv.W[i];
        // Over a fall the surface holds to the lip at mid-segment and then stands at the foot.
        hit.Surface = fall ? (bt < 0.5f ? rv.W[i] : rv.W[i + 1]) : Mathf.Lerp(rv.W[i], rv.W[i + 1], bt);
        hit.Fall = fall ? rv.W[i] - rv.W[i + 1] : 0f;
        hit.HalfWidth = Mathf.Lerp(rv.Hw[i], rv.Hw[i + 1], bt);
        hit.Depth = 0.6f + 0.13f * hit.HalfWidth;
        hit.Dir = (rv.P[i + 1] - rv.P[i]).Normalized();
        return true;
    }

    /// <summary>The land h hollowed by the river: a bowl of Depth under the surface across the
    /// water, then a bank back up to the land, the steeper the higher the land stands.</summary>
    public float Carve(float x, float z, float h)
    {
        if (!Query(x, z, out var r)) return h;
        float bank = Mathf.Min(4f + Mathf.Max(h - r.Surface, 0f) * 1.2f, Pad - r.HalfWidth);
        if (r.Dist >= r.HalfWidth + bank) return h;
        float k = r.Dist / r.HalfWidth, e = Mathf.Clamp((r.Dist - r.HalfWidth) / bank, 0f, 1f);
        float bed = k < 1f ? r.Surface - r.Depth * (1f - k * k) : Mathf.Lerp(r.Surface, h, e * e * (3f - 2f * e));
        return Mathf.Min(h, bed);
    }

    /// <summary>River water at a point: its surface and the flow down the course.</summary>
    public bool Water(float x, float z, out float surface, out Vector2 flow)
    {
        surface = 0f; flow = Vector2.Zero;
        if (!Query(x, z, out var r) || r.Dist >= r.HalfWidth) return false;
        surface = r.Surface;
        // Fastest mid-stream, slack by the banks.
        float k = r.Dist / r.HalfWidth;
        flow = r.Dir * (r.River.Speed * Flow * (1f - 0.6f * k * k));
        return true;
    }
}

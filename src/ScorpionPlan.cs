/*
 * Scans the terrain for a flat hub site, then builds the whole layout from the map seed alone: a
 * sunken hall, two rings of chambers joined by bent tunnels, ramps, spires, pylons, props and 12
 * m-step walking trails. Height, roof, trail and collision queries are then answered against that
 * layout. Build it only through Make; the constructor must run Lay before LayTrails, because
 * trails start from the ramp mouths and the trail grid is filled last. Chambers, tunnels, spires,
 * props and posts are hub-local (relative to C), while trails, routes, Ends and the segment grid
 * use world x/z. Dig, Floor, RoofBump and Shells all read the same lists, so Chambers[0] must stay
 * the hall and tunnel order must stay fixed.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace ZaltaNia;

/// <summary>
/// The Scorpion Spire. A sunken hall at the hub with a ring of six chambers around it and eight smaller
/// ones further out, all joined by arched tunnels. Two open ramps run into the hall along the gate axis,
/// and five ramped mouths lead in from the outside ground. Around them stand spires, pylons on the rim,
/// pillars in the hall, props in every chamber and things scattered on a domed plateau, with wandering
/// trails out into the map.
///
/// All of it is a function of the map seed, so peers agree. The ground is not a mesh: <see cref="Dig"/>
/// blends the terrain down to the dome base inside 282 m of the hub and cuts the chamber and tunnel
/// floors; <see cref="Shells"/> gives the domes and tunnel roofs.
/// </summary>
public sealed class ScorpionPlan
{
    public const float Core = 156f;
    /// <summary>
    /// Radius of the domed plateau: Base falls from Y0 + Hill at the hub to Y0 here and stays flat
    /// beyond it, and Track's plateau wear ends here.
    /// </summary>
    public const float Flat = 192f;
    public const float Blend = 90f;
    public const float Hill = 8f;
    /// <summary>
    /// Default tunnel half width; it is also the roof crown at a ramp mouth before the crown eases
    /// to RoofCrown.
    /// </summary>
    public const float TunnelHalf = 2.7f;
    public const float WallRun = 1.5f;
    /// <summary>
    /// Half width of a tunnel roof arch, used across the centre line by RoofBump, Clear and the
    /// roof shells.
    /// </summary>
    public const float RoofHalf = 5f;
    /// <summary>
    /// RoofSink is taken off the crown, so the arch edges sit 0.35 m under the dome base and a
    /// joining tunnel peaks 1.15 m above it.
    /// </summary>
    public const float RoofCrown = 1.5f;
    public const float RoofSink = 0.35f;
    /// <summary>
    /// Trail wear is full within TrailHalf of a trail and gone at TrailEdge; the grid pads segments
    /// by 4.4 m, so every point within TrailEdge finds its segment.
    /// </summary>
    public const float TrailHalf = 2f;
    public const float TrailEdge = 3.4f;
    /// <summary>
    /// The hall's radius, floor depth below the dome base and dome rise above it; LedgeDepth is how
    /// far the hall's outer ledge sits under the surrounding ground.
    /// </summary>
    public const float HallR = 34f;
    public const float HallDepth = 11f;
    public const float HallRise = 21f;
    public const float LedgeDepth = 5f;

    /// <summary>
    /// Hub centre in world x/z, chosen by Make; Dig, Inside and Track subtract it to get hub-local
    /// points.
    /// </summary>
    public readonly Vector2 C;
    /// <summary>
    /// G is a unit vector at a seeded angle within ±0.5 rad of +x, and S is G turned a quarter
    /// turn; the hall, ramps and gate pieces are laid out in this (G, S) frame.
    /// </summary>
    public readonly Vector2 G;
    public readonly Vector2 S;
    /// <summary>
    /// Mean raw height of the 31 samples within 174 m of the site; Base builds the dome on it.
    /// </summary>
    public readonly float Y0;
    public readonly long Seed;

    /// <summary>
    /// Cell size of the trail grid in world metres; _lo and _hi bound the plateau and every trail,
    /// so Track can skip the grid outside them.
    /// </summary>
    private const float GridCell = 32f;
    private Vector2 _lo;
    private Vector2 _hi;

    public float TrailLength { get; private set; }

    public readonly List<Chamber> Chambers = new();
    public readonly List<Tunnel> Tunnels = new();
    /// <summary>
    /// Spires hold (position, radius, height); Pylons hold (position, angle around the hub).
    /// </summary>
    public readonly List<(Vector2, float, float)> Spires = new();
    public readonly List<(Vector2, float)> Pylons = new();
    public readonly List<Vector2> Pillars = new();
    /// <summary>
    /// Smoothed trails in world coordinates; Ends holds each trail's last point, plus the first
    /// point of each lone trail.
    /// </summary>
    public readonly List<Vector2[]> Trails = new();
    public readonly List<Vector2> Ends = new();
    public readonly List<Route> Routes = new();
    /// <summary>
    /// Maps a 32 m cell to the indices of the _segs entries whose padded bounds touch it; filled
    /// once, at the end of LayTrails.
    /// </summary>
    private readonly Dictionary<(int, int), List<int>> _grid = new();
    private readonly List<(Vector2, Vector2)> _segs = new();
    public readonly List<Item> Things = new();

    public enum Room : byte { Hall, Brood, Larder, Resin, Moult, Nursery }

    public enum Thing : byte { Eggs, Stalagmite, Bones, Husk, Mother, Pool, RibArch, Vent }

    /// <summary>
    /// Smoothstep: 0 at or below a, 1 at or above b, with a cubic ease between them; Sm(192, 282,
    /// 237) gives t = 0.5 and returns 0.5.
    /// </summary>
    private static float Sm(float a, float b, float x)
    {
        float t = Mathf.Clamp((x - a) / (b - a), 0f, 1f);
        return t * t * (3f - 2f * t);
    }

    private static Vector2 Dir(float a) => new Vector2(Mathf.Cos(a), Mathf.Sin(a));

    /// <summary>Finds the flattest open site away from rivers, roads and mountains; null if none.</summary>
    public static ScorpionPlan Make(TerrainGen gen, Func<float, float, float> raw)
    {
        Atlas atlas = gen.Atlas;
        if (atlas == null) return null;
        Vector2 best = default;
        // bestScore staying at float.MaxValue is the only sign that no site passed; it ends the
        // pass loop and makes Make return null.
        float bestScore = float.MaxValue, bestY = 0f;
        for (int pass = 0; pass < 2 && bestScore == float.MaxValue; pass++)
        {
            // The second pass, with a looser region limit, runs only when the strict pass found
            // nothing.
            float minRegion = pass == 0 ? 0.97f : 0.8f;
            // Candidates lie on a 110 m grid kept 300 m inside the map's half extents.
            for (float z = -gen.HalfZ + 300f; z < gen.HalfZ - 300f; z += 110f)
            {
                for (float x = -gen.HalfX + 300f; x < gen.HalfX - 300f; x += 110f)
                {
                    atlas.Regions(x, z, out float region, out _, out _);
                    if (region < minRegion || atlas.Mountain(x, z) > 0.01f) continue;
                    float lo = float.MaxValue, hi = float.MinValue, sum = 0f;
                    int count = 0;
                    bool bad = false;
                    // Samples the centre plus four rings of ten points at 58 m steps, out to 232
                    // m; each ring is rotated 0.7 rad more than the last, and the first bad sample
                    // rejects the site.
                    for (int ring = 0; ring <= 4 && !bad; ring++)
                    {
                        for (int n = ring == 0 ? 1 : 10, k = 0; k < n && !bad; k++)
                        {
                            Vector2 p = new Vector2(x, z) + Dir(k * Mathf.Tau / n + ring * 0.7f) * (ring * 232f / 4f);
                            atlas.Regions(p.X, p.Y, out float pr, out _, out _);
                            float h = raw(p.X, p.Y);
                            // A sample fails below the relaxed region limit, under 9 m, off the
                            // map, or within 60 m of a river edge when Rivers.Query reports a hit.
                            bad = pr < minRegion - 0.1f || h < 9f || !gen.InsideMap(p.X, p.Y)
                                || gen.Rivers != null && gen.Rivers.Query(p.X, p.Y, out RiverHit hit) && hit.Dist < hit.HalfWidth + 60f;
                            // Only rings out to 174 m feed the height spread and the mean; the
                            // outer ring only has to pass the hard tests.
                            if (ring <= 3)
                            {
                                lo = Mathf.Min(lo, h);
                                hi = Mathf.Max(hi, h);
                                sum += h;
                                count++;
                            }
                        }
                    }
                    if (bad) continue;
                    foreach (Vector2[] road in atlas.Roads)
                        for (int i = 1; i < road.Length && !bad; i++)
                            bad = Atlas.SegDistance(new Vector2(x, z), road[i - 1], road[i]) < 237f;
                    if (bad) continue;
                    // Lower is better: the height spread in metres plus 60 per unit that
                    // atlas.T(z) lies from 0.49. A 4 m spread with T at 0.54 scores 4 + 3 = 7.
                    float score = hi - lo + Mathf.Abs(atlas.T(z) - 0.49f) * 60f;
                    if (score < bestScore)
                    {
                        bestScore = score;
                        best = new Vector2(x, z);
                        bestY = sum / count;
                    }
                }
            }
        }
        if (bestScore == float.MaxValue) return null;
        return new ScorpionPlan(gen, raw, best, bestY);
    }

    private ScorpionPlan(TerrainGen gen, Func<float, float, float> raw, Vector2 c, float y0)
    {
        C = c;
        Y0 = y0;
        Seed = gen.Seed;
        // Every layout draw comes from this one stream, passed by ref through Lay and LayTrails,
        // so equal seeds give equal layouts. Adding or reordering a draw changes the whole layout
        // for a seed.
        var rng = new Pcg(Pcg.Hash(gen.Seed, 9101, 31));
        G = Dir(rng.Range(-0.5f, 0.5f));
        S = new Vector2(-G.Y, G.X);
        Lay(ref rng);
        LayTrails(gen, raw, ref rng);
    }

    /// <summary>The dome base height at a hub-local point.</summary>
    public float Base(Vector2 l) => Y0 + Hill * (0.5f + 0.5f * Mathf.Cos(Mathf.Pi * Mathf.Min(l.Length() / Flat, 1f)));

    /// <summary>
    /// Chambers and tunnels must exist before spires and pylons, because Clear tests against them;
    /// props come last, because they test the finished tunnels.
    /// </summary>
    private void Lay(ref Pcg rng)
    {
        float gAng = Mathf.Atan2(G.Y, G.X);
        // The hall is always Chambers[0], and Floor, Posts and the gate helpers read it by that
        // index. Its two doors face both ways along G, where the open ramps arrive.
        var hall = new Chamber
        {
            P = Vector2.Zero, R = HallR, Depth = HallDepth, Rise = HallRise, Eye = 5.5f, Kind = Room.Hall,
            Doors = new[] { gAng, gAng + Mathf.Pi },
        };
        Chambers.Add(hall);
        Room[] inner = { Room.Brood, Room.Larder, Room.Resin, Room.Nursery, Room.Moult, Room.Brood };
        Room[] outer = { Room.Larder, Room.Resin, Room.Brood, Room.Moult, Room.Nursery, Room.Resin, Room.Larder, Room.Brood };
        for (int g = 0; g < 6; g++)
        {
            // Inner chambers sit 84 ± 4 m out at 30°, 90° and so on from the gate axis, so none
            // lies on it. For r = 18, Depth is clamp(8.1, 5.5, 8.5) = 8.1 and Rise is 11.88; even
            // slots get an eye of 0.17 r.
            float ang = gAng + Mathf.DegToRad(30f + g * 60f) + rng.Range(-0.07f, 0.07f);
            float r = rng.Range(16f, 20f);
            Chambers.Add(new Chamber
            {
                P = Dir(ang) * (84f + rng.Range(-4f, 4f)), R = r, Depth = Mathf.Clamp(r * 0.45f, 5.5f, 8.5f), Rise = r * 0.66f,
                Eye = g % 2 == 0 ? r * 0.17f : 0f, Kind = inner[g], Ph = rng.Range(0f, 6f),
            });
        }
        for (int j = 0; j < 8; j++)
        {
            // Outer chambers sit 134 ± 3 m out, between the 45° spokes; slots 1, 4 and 7 get an
            // eye.
            float ang = gAng + Mathf.DegToRad(22.5f + j * 45f) + rng.Range(-0.05f, 0.05f);
            float r = rng.Range(12f, 15f);
            Chambers.Add(new Chamber
            {
                P = Dir(ang) * (134f + rng.Range(-3f, 3f)), R = r, Depth = Mathf.Clamp(r * 0.45f, 5.5f, 8.5f), Rise = r * 0.7f,
                Eye = j % 3 == 1 ? r * 0.18f : 0f, Kind = outer[j], Ph = rng.Range(0f, 6f),
            });
        }
        // Floor and Top hang from the dome base at each centre, so chambers nearer the hub sit
        // higher; the hall floor is Y0 + 8 − 11 = Y0 − 3.
        foreach (Chamber ch in Chambers)
        {
            float b = Base(ch.P);
            ch.Floor = b - ch.Depth;
            ch.Top = b + ch.Rise;
        }

        // Tunnel order is fixed: six hall spokes, then each outer chamber to its nearest inner one
        // (the lower index wins a tie), then seven side pairs. Shells records tunnels by this
        // index.
        for (int i = 1; i <= 6; i++) Join(0, i, ref rng);
        for (int o = 7; o <= 14; o++)
        {
            int nearest = 1;
            for (int i = 2; i <= 6; i++)
                if ((Chambers[i].P - Chambers[o].P).Length() < (Chambers[nearest].P - Chambers[o].P).Length())
                    nearest = i;
            Join(nearest, o, ref rng);
        }
        foreach (var (a, b) in new[] { (1, 2), (3, 4), (5, 6), (7, 8), (9, 10), (11, 12), (13, 14) })
            Join(a, b, ref rng);

        // the two open ramps down into the hall along the gate axis
        foreach (float end in new[] { 1f, -1f })
        {
            // Straight runs from 68 m to 23 m out on each side, ending inside the hall's 34 m
            // radius; B = 0 ties them to the hall, while A stays -1.
            Tunnel t = Path(new[] { G * (end * 68f), G * (end * 23f) }, 0f);
            // Open tunnels have no roof, and RoofBump, Shells and LayTrails skip them.
            t.Ramp = t.Open = true;
            t.Half = 4.2f;
            t.F0 = Base(t.Pts[0]);
            t.F1 = hall.Floor;
            t.B = 0;
            Tunnels.Add(t);
        }

        // ramped mouths from the outside ground into some of the outer chambers
        foreach (int idx in new[] { 7, 9, 10, 12, 13 })
        {
            Chamber ch = Chambers[idx];
            Vector2 outward = ch.P.Normalized();
            Vector2 side = new Vector2(-outward.Y, outward.X);
            float off = rng.Range(-5f, 5f);
            // The three control points run outward from 2.5 m inside the chamber edge to 36 m
            // beyond it, with a seeded sideways kink; Pts[0] is the outer end.
            Tunnel t = Path(new[]
            {
                ch.P + outward * (ch.R + 36f) + side * off,
                ch.P + outward * (ch.R + 16f) + side * off * 0.6f,
                ch.P + outward * (ch.R - 2.5f),
            }, 0f);
            t.Ramp = true;
            t.F0 = Base(t.Pts[0]);
            t.F1 = ch.Floor;
            t.B = idx;
            // MouthCrown lets the roof start at TunnelHalf height (see Crown). A stays -1, so only
            // this chamber's props avoid the ramp.
            t.MouthCrown = TunnelHalf;
            t.RoofFrom = t.Total;
            // The roof starts at the first 0.5 m step where the dome base stands more than 3.3 m
            // over the sloping floor. If that never happens, RoofFrom stays at Total, below
            // RoofTo, so the ramp gets neither a shell nor a bump.
            for (float d = 0f; d < t.Total; d += 0.5f)
            {
                Vector2 p = t.At(d, out _);
                if (Base(p) - Mathf.Lerp(t.F0, t.F1, d / t.Total) > 3.3f)
                {
                    t.RoofFrom = d;
                    break;
                }
            }
            t.RoofTo = t.Total - TrailEdge;
            Tunnels.Add(t);
        }

        // The eight hall pillars stand at 17.5 m on the diagonals between the doors; Floor's
        // spokes follow the same directions.
        for (int i = 0; i < 8; i++)
            Pillars.Add(Dir(gAng + Mathf.DegToRad(22.5f + i * 45f)) * 17.5f);

        for (int tries = 0; tries < 400 && Spires.Count < 30; tries++)
        {
            // The square root of a uniform draw over [576, 32400] spreads spires evenly by area
            // from 24 to 180 m out. The first six get 11 m more height, and 400 tries place at
            // most 30.
            float dist = Mathf.Sqrt(rng.Range(576f, 32400f));
            float ang = rng.Range(0f, Mathf.Tau);
            float r = rng.Range(1.2f, 2.6f);
            float h = rng.Range(7f, 15f) + (Spires.Count < 6 ? 11f : 0f);
            Vector2 p = Dir(ang) * dist;
            if (Clear(p, r + 4.8f)) Spires.Add((p, r, h));
        }

        const int pylons = 52;
        for (int i = 0; i < pylons; i++)
        {
            float ang = i * Mathf.Tau / pylons;
            // 52 pylons ring the hub at 186 m with a ±2.5 m sine wobble. A pylon is dropped if it
            // comes within 7 m of a chamber, tunnel or spire, or stands within 9 m of the gate
            // axis line.
            Vector2 p = Dir(ang) * (186f + 2.5f * Mathf.Sin(i * 2.4f));
            if (Clear(p, 7f) && Mathf.Abs(p.Dot(S)) > 9f) Pylons.Add((p, ang));
        }

        LayThings(ref rng);
    }

    private void LayThings(ref Pcg rng)
    {
        for (int b = 1; b < Chambers.Count; b++)
        {
            Chamber c = Chambers[b];
            float floorR = c.FloorR;
            // The centre prop's radius is at most 2.6 and stays 1.9 m inside the lane; Mother and
            // Husk are capped at 1.7.
            float centreR = Mathf.Min(2.6f, c.Lane - 1.9f);
            Thing main = c.Kind switch
            {
                Room.Brood => Thing.Eggs,
                Room.Larder => Thing.Bones,
                Room.Resin => Thing.Pool,
                Room.Moult => Thing.Husk,
                _ => Thing.Mother,
            };
            // A pool is 0.1 m tall and not solid, so Posts gives it no collider.
            Things.Add(new Item
            {
                P = c.P, R = main == Thing.Mother || main == Thing.Husk ? Mathf.Min(centreR, 1.7f) : centreR,
                H = main == Thing.Pool ? 0.1f : 1.5f, Y = c.Floor, Yaw = rng.Range(0f, Mathf.Tau), Kind = main, Chamber = b,
                Solid = main != Thing.Pool,
            });

            Thing edge = c.Kind switch
            {
                Room.Brood => Thing.Eggs,
                Room.Larder => Thing.Bones,
                Room.Resin => Thing.Stalagmite,
                Room.Moult => Thing.Husk,
                _ => Thing.Eggs,
            };
            float size = edge == Thing.Husk ? 1.1f : edge == Thing.Stalagmite ? 0.6f : 0.85f;
            // The ring hugs the floor edge and is skipped when it would come within 1.35 m of the
            // lane. For R = 14 eggs: FloorR is 9.5, Lane is 5.7, ringR is 8.85, and 8.0 ≥ 7.05, so
            // the ring is laid.
            float ringR = floorR - size + 0.2f;
            if (ringR - size < c.Lane + 1.35f) continue;
            // One prop fits per 2 × size + 2.4 m of circumference; for that ring, 55.6 / 4.1 gives
            // 13.
            int count = (int)(Mathf.Tau * ringR / (size * 2f + 2.4f));
            float phase = rng.Range(0f, 6f);
            for (int n = 0; n < count; n++)
            {
                Vector2 p = c.P + Dir(phase + n * Mathf.Tau / count) * ringR;
                bool blocked = false;
                // Props in the path of a tunnel attached to this chamber are dropped. Yaw and
                // height are drawn only for kept props, so this test shifts every later draw.
                foreach (Tunnel t in Tunnels)
                    blocked |= (t.A == b || t.B == b) && Off(t, p, out _) < t.Half + size + 1.6f;
                if (!blocked)
                {
                    Things.Add(new Item
                    {
                        P = p, R = size, H = edge == Thing.Stalagmite ? rng.Range(2.4f, 4.2f) : 1.1f, Y = c.Floor,
                        Yaw = rng.Range(0f, Mathf.Tau), Kind = edge, Chamber = b,
                    });
                }
            }
        }

        // Two egg clusters stand on the hall floor, 15.6 m either side of the gate axis. They
        // carry Chamber 0, so scatter spacing ignores them.
        foreach (float side in new[] { 1f, -1f })
            Things.Add(new Item { P = S * (side * 15.6f), R = 2.3f, H = 1.6f, Y = Chambers[0].Floor, Kind = Thing.Eggs, Chamber = 0 });

        Thing[] scatter = { Thing.Bones, Thing.Bones, Thing.Husk, Thing.RibArch, Thing.Vent, Thing.Vent, Thing.Bones, Thing.RibArch };
        // Scatter kinds cycle by the count placed so far; the square-root draw puts them 40 to 186
        // m out, and 900 tries place at most 54.
        for (int tries = 0, placed = 0; tries < 900 && placed < 54; tries++)
        {
            float dist = Mathf.Sqrt(rng.Range(1600f, 34596f));
            float ang = rng.Range(0f, Mathf.Tau);
            float yaw = rng.Range(0f, Mathf.Tau);
            Thing kind = scatter[placed % scatter.Length];
            float r = kind switch
            {
                Thing.RibArch => 2.6f,
                Thing.Vent => 1.3f,
                Thing.Husk => 1.2f,
                _ => 1f,
            };
            Vector2 p = Dir(ang) * dist;
            bool ok = Clear(p, r + 4.8f);
            // Scatter pieces keep 3 m apart; props with a chamber index are exempt from this test.
            foreach (Item it in Things)
                ok &= it.Chamber >= 0 || (it.P - p).Length() > it.R + r + 3f;
            if (ok)
            {
                Things.Add(new Item
                {
                    P = p, R = r, H = kind == Thing.Vent ? 1.7f : kind == Thing.RibArch ? 3.6f : 0.9f, Y = Base(p), Yaw = yaw, Kind = kind,
                });
                placed++;
            }
        }
    }

    private void Join(int a, int b, ref Pcg rng)
    {
        Chamber ca = Chambers[a];
        Chamber cb = Chambers[b];
        Vector2 dir = (cb.P - ca.P).Normalized();
        Vector2 side = new Vector2(-dir.Y, dir.X);
        // Both ends sit 2.5 m inside each chamber's radius on the line between the centres, so the
        // tunnel floor meets the chamber floors. The middle point is pushed 7 to 15% of the length
        // to a random side.
        Vector2 from = ca.P + dir * (ca.R - 2.5f);
        Vector2 to = cb.P - dir * (cb.R - 2.5f);
        float len = (to - from).Length();
        float bend = rng.Range(0.07f, 0.15f) * len * (rng.NextF() < 0.5f ? -1f : 1f);
        Tunnel t = Path(new[] { from, from.Lerp(to, 0.5f) + side * bend, to }, bend);
        t.F0 = ca.Floor;
        t.F1 = cb.Floor;
        t.A = a;
        t.B = b;
        // The roof stops 3.4 m short of each end, so the tunnel opens into the chamber domes.
        t.RoofFrom = TrailEdge;
        t.RoofTo = t.Total - TrailEdge;
        Tunnels.Add(t);
    }

    private static Tunnel Path(Vector2[] ctl, float bend)
    {
        var pts = new List<Vector2>();
        // Samples a polyline about every 2 m: two control points give a straight line of at least
        // 2 segments, three give a quadratic Bezier of at least 4.
        if (ctl.Length == 2)
        {
            int n = Mathf.Max(2, (int)((ctl[1] - ctl[0]).Length() / 2f));
            for (int i = 0; i <= n; i++) pts.Add(ctl[0].Lerp(ctl[1], (float)i / n));
        }
        else
        {
            float len = (ctl[1] - ctl[0]).Length() + (ctl[2] - ctl[1]).Length();
            for (int n = Mathf.Max(4, (int)(len / 2f)), i = 0; i <= n; i++)
            {
                float t = (float)i / n;
                // This control makes the curve pass through ctl[1] at t = 0.5, since 0.25 ctl[0] +
                // 0.5 mid + 0.25 ctl[2] equals ctl[1].
                Vector2 mid = ctl[1] * 2f - (ctl[0] + ctl[2]) * 0.5f;
                pts.Add(ctl[0].Lerp(mid, t).Lerp(mid.Lerp(ctl[2], t), t));
            }
        }
        var tunnel = new Tunnel { Pts = pts.ToArray(), Cum = new float[pts.Count] };
        Vector2 lo = pts[0], hi = pts[0];
        for (int i = 1; i < pts.Count; i++)
        {
            tunnel.Cum[i] = tunnel.Cum[i - 1] + (pts[i] - pts[i - 1]).Length();
            lo = new Vector2(Mathf.Min(lo.X, pts[i].X), Mathf.Min(lo.Y, pts[i].Y));
            hi = new Vector2(Mathf.Max(hi.X, pts[i].X), Mathf.Max(hi.Y, pts[i].Y));
        }
        tunnel.Total = tunnel.Cum[tunnel.Cum.Length - 1];
        // Mid and Reach bound the tunnel for quick rejects. Half the box diagonal plus 7 m covers
        // the widest distance any query tests: 5.7 m for an open ramp's floor cut, 5 m for roofs.
        tunnel.Mid = (lo + hi) * 0.5f;
        tunnel.Reach = (hi - lo).Length() * 0.5f + 5f + 2f;
        return tunnel;
    }

    /// <summary>Distance from p to the tunnel's centre line, and how far along it the nearest point lies.</summary>
    public static float Off(Tunnel t, Vector2 p, out float along)
    {
        // Projects p onto each segment, clamped to its ends, and keeps the nearest foot; along is
        // that foot's running length from Cum. On a tie, the earlier segment wins.
        float best = float.MaxValue;
        along = 0f;
        for (int i = 1; i < t.Pts.Length; i++)
        {
            Vector2 a = t.Pts[i - 1];
            Vector2 ab = t.Pts[i] - a;
            float f = Mathf.Clamp((p - a).Dot(ab) / Mathf.Max(ab.LengthSquared(), 1e-6f), 0f, 1f);
            float d2 = (a + ab * f - p).LengthSquared();
            if (d2 < best)
            {
                best = d2;
                along = t.Cum[i - 1] + (t.Cum[i] - t.Cum[i - 1]) * f;
            }
        }
        return Mathf.Sqrt(best);
    }

    /// <summary>True when a circle of radius rad at p touches no chamber, tunnel or spire.</summary>
    public bool Clear(Vector2 p, float rad)
    {
        // Chambers block out to their Rim, tunnels (open ramps included) to the roof half width,
        // and spires to their radius plus 1 m.
        foreach (Chamber ch in Chambers)
            if ((ch.P - p).Length() < ch.Rim + rad) return false;
        foreach (Tunnel t in Tunnels)
            if ((t.Mid - p).Length() < t.Reach + rad && Off(t, p, out _) < RoofHalf + rad) return false;
        foreach (var (sp, r, _) in Spires)
            if ((sp - p).Length() < r + rad + 1f) return false;
        return true;
    }

    /// <summary>The terrain height h at world x/z, blended to the dome and cut by the chambers and tunnels.</summary>
    public float Dig(float x, float z, float h)
    {
        float dx = x - C.X;
        float dz = z - C.Y;
        // Beyond 282 m the raw height comes back untouched; the box test skips the square root for
        // most of the map.
        if (Mathf.Abs(dx) > 282f || Mathf.Abs(dz) > 282f) return h;
        Vector2 l = new Vector2(dx, dz);
        float d = l.Length();
        if (d > 282f) return h;
        // The ground is fully the dome within 192 m and fully raw at 282 m; at 237 m it lies
        // halfway between them.
        float blended = Mathf.Lerp(h, Base(l), 1f - Sm(Flat, 282f, d));
        // Every cut lies within 201 m of the hub; the outermost ramp starts about 188 m out and
        // adds a 4.2 m skirt.
        if (!(d < 201f)) return blended;
        return Floor(l, blended);
    }

    /// <summary>The ground at hub-local l lowered into any chamber or tunnel floor below it.</summary>
    public float Floor(Vector2 l, float ground)
    {
        // A cut can only lower the ground, and overlapping cuts keep the deepest, so the order of
        // chambers and tunnels has no effect.
        float y = ground;
        foreach (Chamber c in Chambers)
        {
            float d = (c.P - l).Length();
            if (d >= c.R) continue;
            if (c.Kind == Room.Hall)
            {
                Vector2 dir = l / Mathf.Max(d, 1e-4f);
                // ang is the bearing in the (G, S) frame, so the spokes at ±45° and ±135° line up
                // with the pillars at any gate angle. diag is 1 within 0.1 rad of a spoke and 0
                // beyond 0.17 rad.
                float ang = Mathf.Atan2(dir.Dot(S), dir.Dot(G));
                float diag = 0f;
                foreach (float spoke in new[] { 0.785f, 2.356f, -0.785f, -2.356f })
                    diag = Mathf.Max(diag, 1f - Sm(0.1f, 0.17f, Mathf.Abs(Mathf.AngleDifference(ang, spoke))));
                float ledge = ground - LedgeDepth;
                // Off the spokes, the floor steps up to a ledge 5 m under the ground between 21.5
                // and 23.5 m; on a spoke it rises gradually from 13 m. The ledge meets the ground
                // between 28.5 m and the edge. At 10 m off a spoke this gives the hall floor; at
                // 25 m it gives ground − 5.
                float bowl = Mathf.Lerp(Mathf.Lerp(c.Floor, ledge, Mathf.Lerp(Sm(21.5f, 23.5f, d), Sm(13f, 23.5f, d), diag)), ground, Sm(28.5f, c.R, d));
                // A 1.5 m dais fills the middle, fading out between 6.5 and 9 m.
                float dais = 1.5f * (1f - Sm(6.5f, 9f, d));
                y = Mathf.Min(y, bowl + dais);
            }
            else
            {
                // Other chambers are flat at their floor inside FloorR and rise to the ground
                // across the Wall band.
                y = Mathf.Min(y, Mathf.Lerp(ground, c.Floor, 1f - Sm(c.R - c.Wall, c.R, d)));
            }
        }
        foreach (Tunnel t in Tunnels)
        {
            if ((t.Mid - l).LengthSquared() > t.Reach * t.Reach) continue;
            float off = Off(t, l, out float along);
            if (off >= t.Half + 1.5f) continue;
            // The floor slopes from F0 to F1 by running length, never above the ground, and blends
            // back to the ground over 1.5 m past the half width.
            float f = Mathf.Lerp(t.F0, t.F1, along / t.Total);
            y = Mathf.Min(y, Mathf.Lerp(ground, Mathf.Min(f, ground), 1f - Sm(t.Half, t.Half + 1.5f, off)));
        }
        return y;
    }

    /// <summary>How far the tunnel roof arches rise above the dome base at l.</summary>
    public float RoofBump(Vector2 l)
    {
        // Takes the highest cosine arch of any closed tunnel, never below 0. A joining tunnel's
        // centre gives 1.15 m; at 5 m from the centre the arch is −0.35 and adds nothing.
        float bump = 0f;
        foreach (Tunnel t in Tunnels)
        {
            if (t.Open) continue;
            if ((t.Mid - l).LengthSquared() > t.Reach * t.Reach) continue;
            float off = Off(t, l, out float along);
            if (off < RoofHalf && along >= t.RoofFrom && along <= t.RoofTo)
                bump = Mathf.Max(bump, Crown(t, along) * Mathf.Cos(off / RoofHalf * Mathf.Pi * 0.5f) - RoofSink);
        }
        return bump;
    }

    private static float Crown(Tunnel t, float along)
    {
        // Joining tunnels keep RoofCrown; a ramp's roof starts at MouthCrown where the roof begins
        // and reaches RoofCrown 9 m later.
        if (!t.Ramp) return RoofCrown;
        return Mathf.Lerp(t.MouthCrown, RoofCrown, Sm(0f, 9f, along - t.RoofFrom));
    }

    /// <summary>
    /// Where the arch rises above the base, this matches the roof shell vertex heights.
    /// </summary>
    public float Surface(Vector2 l) => Base(l) + RoofBump(l);

    public bool Inside(float x, float z)
    {
        float dx = x - C.X;
        float dz = z - C.Y;
        // True within 198 m of the hub (198² = 39204), compared squared to skip the root.
        return dx * dx + dz * dz < 39204f;
    }

    /// <summary>How strongly the ground at world x/z reads as worn track: the plateau and the trails.</summary>
    public float Track(float x, float z)
    {
        // Outside the box around the plateau and the trails there is nothing to find, so the grid
        // is never touched.
        if (x < _lo.X || x > _hi.X || z < _lo.Y || z > _hi.Y) return 0f;
        float dx = x - C.X;
        float dz = z - C.Y;
        float d2 = dx * dx + dz * dz;
        // Plateau wear is 0.8 inside 162 m and fades to 0 at 192 m; trail wear is 0.92 within
        // TrailHalf and fades to 0 at TrailEdge; the larger value wins.
        float plateau = d2 < Flat * Flat ? 0.8f * (1f - Sm(162f, Flat, Mathf.Sqrt(d2))) : 0f;
        float d = TrailDistance(x, z);
        if (!(d < TrailEdge)) return plateau;
        return Mathf.Max(plateau, 0.92f * (1f - Sm(TrailHalf, TrailEdge, d)));
    }

    public float TrailDistance(float x, float z)
    {
        // Looks only in the query's 32 m cell, and an empty cell gives 1e6. Results are exact only
        // within the 4.4 m pad used when segments were filed, which covers TrailEdge.
        if (!_grid.TryGetValue(((int)Mathf.Floor(x / GridCell), (int)Mathf.Floor(z / GridCell)), out List<int> cell))
            return 1e6f;
        Vector2 p = new Vector2(x, z);
        float best = 1e12f;
        foreach (int i in cell)
        {
            var (a, b) = _segs[i];
            Vector2 ab = b - a;
            float f = Mathf.Clamp((p - a).Dot(ab) / Mathf.Max(ab.LengthSquared(), 1e-6f), 0f, 1f);
            best = Mathf.Min(best, (a + ab * f - p).LengthSquared());
        }
        return Mathf.Sqrt(best);
    }

    private void LayTrails(TerrainGen gen, Func<float, float, float> raw, ref Pcg rng)
    {
        Atlas atlas = gen.Atlas;
        // owner maps 40 m cells to the id of the first walk that stepped there; me is the current
        // walk's id, and young counts its first steps, during which other walks' cells are
        // allowed.
        var owner = new Dictionary<(int, int), int>();
        int me = 0, young = 0;
        int trunk = 0;

        foreach (Tunnel t in Tunnels)
        {
            // Only the roofed ramp mouths start trails; the open hall ramps and the joining
            // tunnels are skipped.
            if (!t.Ramp || t.Open) continue;
            Vector2 start = C + t.Pts[0];
            Vector2 dir = (t.Pts[0] - t.Pts[1]).Normalized();
            // The walk leaves the ramp's outer end heading away from the chamber, for up to 330
            // steps; with fewer than 6 points the ramp gets no trails.
            List<Vector2> main = Walk(start, Mathf.Atan2(dir.Y, dir.X), 330, ref rng, true);
            if (main.Count < 6) continue;
            var inside = new List<Vector2>();
            // Runs back from the chamber end of the ramp to the point before its outer end; the
            // smoothed trail supplies that outer point first, so each route starts inside the
            // chamber.
            for (int i = t.Pts.Length - 1; i >= 1; i--) inside.Add(C + t.Pts[i]);
            var branches = new List<List<Vector2>> { main };
            // Branches may split off at point 40 and every 46 points after it, not within 10
            // points of the end, turning 0.8 to 1.3 rad to either side; a branch is kept only with
            // more than 14 points.
            for (int m = 40; m < main.Count - 10; m += 46)
            {
                Vector2 along = (main[m + 1] - main[m - 1]).Normalized();
                float side = rng.NextF() < 0.5f ? -1f : 1f;
                List<Vector2> branch = Walk(main[m], Mathf.Atan2(along.Y, along.X) + side * rng.Range(0.8f, 1.3f), 120, ref rng, false);
                if (branch.Count > 14)
                {
                    // A branch route is the main trail up to the split, then the branch, which
                    // starts at the split point itself.
                    List<Vector2> full = main.GetRange(0, m);
                    full.AddRange(branch);
                    branches.Add(full);
                    AddTrail(Soften(branch));
                }
            }
            AddTrail(Soften(main));
            for (int r = 0; r < branches.Count; r++)
            {
                var pts = new List<Vector2>(inside);
                pts.AddRange(Soften(branches[r]));
                // All routes from this ramp share one Trunk, and Phase is r / count, for example
                // 0, 1/3 and 2/3 for three routes.
                var route = new Route { Pts = pts.ToArray(), Cum = new float[pts.Count], Trunk = trunk, Phase = (float)r / branches.Count };
                FinishRoute(route, pts);
                Routes.Add(route);
            }
            trunk++;
        }

        // lone wild trails across the rest of the map
        for (float z = -gen.HalfZ; z < gen.HalfZ; z += 520f)
        {
            for (float x = -gen.HalfX; x < gen.HalfX; x += 520f)
            {
                // One seed per 520 m square, placed up to 300 m into it. The position and heading
                // are drawn before any skip, so a skipped square still uses its draws.
                Vector2 p = new Vector2(x + rng.Range(0f, 300f), z + rng.Range(0f, 300f));
                float heading = rng.Range(0f, Mathf.Tau);
                atlas.Regions(p.X, p.Y, out float region, out _, out _);
                if (region < 0.9f || raw(p.X, p.Y) < 3f) continue;
                if ((p - C).Length() < 392f) continue;
                // Rejects seeds within six 40 m cells of ground any earlier walk claimed.
                bool taken = false;
                for (int dx = -6; dx <= 6 && !taken; dx++)
                    for (int dz = -6; dz <= 6 && !taken; dz++)
                        taken = owner.ContainsKey(((int)Mathf.Floor(p.X / 40f) + dx, (int)Mathf.Floor(p.Y / 40f) + dz));
                if (taken) continue;
                List<Vector2> fwd = Walk(p, heading, 130, ref rng, false);
                List<Vector2> back = Walk(p, heading + Mathf.Pi, 130, ref rng, false);
                me--;
                // The two halves need 40 points together or the trail is dropped; their cells stay
                // claimed either way.
                if (fwd.Count + back.Count < 40) continue;
                // back ends at the start point, so after the reverse its last entry is removed and
                // the start appears once.
                back.Reverse();
                back.RemoveAt(back.Count - 1);
                back.AddRange(fwd);
                List<Vector2> pts = Soften(back);
                AddTrail(pts);
                Ends.Add(pts[0]);
                var route = new Route { Pts = pts.ToArray(), Cum = new float[pts.Count], Trunk = trunk++, Phase = rng.NextF() };
                FinishRoute(route, pts);
                Routes.Add(route);
            }
        }

        _lo = C - new Vector2(Flat, Flat);
        _hi = C + new Vector2(Flat, Flat);
        // Files each segment into every 32 m cell its padded bounds touch and grows the Track box
        // to fit it; this must follow the last AddTrail.
        for (int i = 0; i < _segs.Count; i++)
        {
            var (a, b) = _segs[i];
            Vector2 lo = new Vector2(Mathf.Min(a.X, b.X), Mathf.Min(a.Y, b.Y)) - new Vector2(4.4f, 4.4f);
            Vector2 hi = new Vector2(Mathf.Max(a.X, b.X), Mathf.Max(a.Y, b.Y)) + new Vector2(4.4f, 4.4f);
            _lo = new Vector2(Mathf.Min(_lo.X, lo.X), Mathf.Min(_lo.Y, lo.Y));
            _hi = new Vector2(Mathf.Max(_hi.X, hi.X), Mathf.Max(_hi.Y, hi.Y));
            for (int cx = (int)Mathf.Floor(lo.X / GridCell); cx <= (int)Mathf.Floor(hi.X / GridCell); cx++)
            {
                for (int cz = (int)Mathf.Floor(lo.Y / GridCell); cz <= (int)Mathf.Floor(hi.Y / GridCell); cz++)
                {
                    if (!_grid.TryGetValue((cx, cz), out List<int> cell))
                        _grid[(cx, cz)] = cell = new List<int>();
                    cell.Add(i);
                }
            }
        }

        static void FinishRoute(Route route, List<Vector2> pts)
        {
            route.Lo = route.Hi = pts[0];
            for (int i = 1; i < pts.Count; i++)
            {
                route.Cum[i] = route.Cum[i - 1] + (pts[i] - pts[i - 1]).Length();
                route.Lo = new Vector2(Mathf.Min(route.Lo.X, pts[i].X), Mathf.Min(route.Lo.Y, pts[i].Y));
                route.Hi = new Vector2(Mathf.Max(route.Hi.X, pts[i].X), Mathf.Max(route.Hi.Y, pts[i].Y));
            }
            route.Total = route.Cum[route.Cum.Length - 1];
        }

        static (int, int) Cell(Vector2 p) => ((int)Mathf.Floor(p.X / 40f), (int)Mathf.Floor(p.Y / 40f));

        // Refuses a step into another walk's cell once young runs out, or off the map, into low
        // regions, onto ground under 2.2 m, across a rise over 4.6 m, into mountains, within 222 m
        // of the hub unless leaving home, or within 10 m of a river edge.
        bool CanStep(Vector2 from, Vector2 to, bool nearHome)
        {
            if (young <= 0 && owner.TryGetValue(Cell(to), out int who) && who != me) return false;
            if (!gen.InsideMap(to.X, to.Y)) return false;
            atlas.Regions(to.X, to.Y, out float region, out _, out _);
            float h = raw(to.X, to.Y);
            if (region < 0.72f || h < 2.2f || Mathf.Abs(h - raw(from.X, from.Y)) > 4.6f || atlas.Mountain(to.X, to.Y) > 0.01f)
                return false;
            if (!nearHome && (to - C).Length() < 222f) return false;
            return gen.Rivers == null || !gen.Rivers.Query(to.X, to.Y, out RiverHit hit) || hit.Dist > hit.HalfWidth + 10f;
        }

        List<Vector2> Walk(Vector2 start, float heading, int steps, ref Pcg r, bool fromHome)
        {
            var pts = new List<Vector2> { start };
            Vector2 at = start;
            float drift = r.Range(-0.02f, 0.02f);
            float phase = r.Range(0f, 6f);
            // A new id and a grace of 7 let steps 0 to 5 cross other walks' cells.
            me++;
            young = 7;
            for (int step = 0; step < steps; step++)
            {
                young--;
                // The heading drifts steadily, sways on a sine and jitters; the first passable
                // turn in the list, straightest first, is taken and kept in the heading, and the
                // walk ends when none passes.
                heading += drift + 0.11f * Mathf.Sin(step * 0.23f + phase) + r.Range(-0.06f, 0.06f);
                bool moved = false;
                foreach (float turn in new[] { 0f, 0.45f, -0.45f, 0.95f, -0.95f, 1.5f, -1.5f, 2.1f, -2.1f })
                {
                    Vector2 next = at + Dir(heading + turn) * 12f;
                    if (CanStep(at, next, fromHome && step < 5))
                    {
                        heading += turn;
                        at = next;
                        pts.Add(at);
                        // TryAdd keeps the first claimant, so a walk never takes over a cell
                        // already owned.
                        owner.TryAdd(Cell(at), me);
                        moved = true;
                        break;
                    }
                }
                if (!moved) break;
            }
            return pts;
        }
    }

    private static List<Vector2> Soften(List<Vector2> pts)
    {
        // Two passes of Chaikin corner cutting. Endpoints stay, and each segment becomes its 1/4
        // and 3/4 points, so n points become 2n per pass and 4n overall; lists of two or fewer
        // points come back unchanged.
        for (int pass = 0; pass < 2 && pts.Count > 2; pass++)
        {
            var next = new List<Vector2> { pts[0] };
            for (int i = 0; i < pts.Count - 1; i++)
            {
                next.Add(pts[i].Lerp(pts[i + 1], 0.25f));
                next.Add(pts[i].Lerp(pts[i + 1], 0.75f));
            }
            next.Add(pts[pts.Count - 1]);
            pts = next;
        }
        return pts;
    }

    private void AddTrail(List<Vector2> pts)
    {
        // Segments must be added before LayTrails files them into the grid, or TrailDistance
        // cannot find them.
        Trails.Add(pts.ToArray());
        Ends.Add(pts[pts.Count - 1]);
        for (int i = 1; i < pts.Count; i++)
        {
            _segs.Add((pts[i - 1], pts[i]));
            TrailLength += (pts[i] - pts[i - 1]).Length();
        }
    }

    /// <summary>Height of a chamber's dome at radius r from its centre, rising from rimY to its top.</summary>
    public static float DomeY(Chamber ch, float r, float rimY)
    {
        // The profile is sqrt(1 − f²) raised to 0.9, a little fuller than a half ellipse, from Top
        // at the centre to rimY at the Rim; f = 0.6 gives 0.8^0.9 ≈ 0.82 of the rise.
        float f = Mathf.Clamp(r / ch.Rim, 0f, 1f);
        return rimY + (ch.Top - rimY) * Mathf.Pow(Mathf.Sqrt(1f - f * f), 0.9f);
    }

    /// <summary>The dome of every chamber and the roof arch of every closed tunnel.</summary>
    public List<Shell> Shells()
    {
        var list = new List<Shell>();
        for (int ci = 0; ci < Chambers.Count; ci++)
        {
            Chamber c = Chambers[ci];
            // Rings get a multiple of 4 segments between 20 and 60: R = 34 gives 57, then 56; R =
            // 18 gives 30, then 28. The hall has 12 rows and other domes 8.
            int nu = Mathf.Clamp((int)(c.R * 1.7f) / 4 * 4, 20, 60);
            int nv = c.Kind == Room.Hall ? 12 : 8;
            var shell = new Shell { Nu = nu, Nv = nv, Chamber = ci, Wrap = true, P = new Vector3[(nu + 1) * (nv + 1)], Skip = new bool[nu * nv] };
            for (int g = 0; g <= nv; g++)
            {
                float v = (float)g / nv * Mathf.Pi * 0.5f;
                for (int i = 0; i <= nu; i++)
                {
                    // Column nu maps back to angle 0 through i % nu, so the seam vertices
                    // coincide.
                    float u = i % nu * Mathf.Tau / nu;
                    float wobble = 1f + 0.03f * Mathf.Sin(u * 5f + c.Ph) * Mathf.Sin(v * 2f) + 0.018f * Mathf.Sin(u * 11f + c.Ph * 2f);
                    Vector2 rim = c.P + Dir(u) * c.Rim;
                    float rr = c.Rim * Mathf.Cos(v) * wobble;
                    // The seeded wobble stays within 4.8%. Each column's rim sits 0.6 m under the
                    // base at the unwobbled rim point, so the edge sinks into the ground; v runs
                    // from the rim at 0 to the apex at π/2.
                    float rimY = Base(rim) - 0.6f;
                    Vector2 o = c.P + Dir(u) * rr;
                    shell.P[g * (nu + 1) + i] = new Vector3(o.X, rimY + (c.Top - rimY) * Mathf.Pow(Mathf.Sin(v), 0.9f), o.Y);
                }
            }
            for (int g = 0; g < nv; g++)
            {
                float v = (g + 0.5f) / nv * Mathf.Pi * 0.5f;
                float rr = c.Rim * Mathf.Cos(v);
                float rise = c.Rise * Mathf.Sin(v);
                for (int i = 0; i < nu; i++)
                {
                    float u = (i + 0.5f) * Mathf.Tau / nu;
                    // The eye opens whole rows whose upper edge radius is inside Eye, so the top
                    // row always opens. Door cells open when they are low on the dome and within
                    // 5.6 m of arc of a door angle.
                    bool open = c.Eye > 0f && c.Rim * Mathf.Cos((g + 1f) / nv * Mathf.Pi * 0.5f) < c.Eye;
                    foreach (float door in c.Doors)
                        open |= rise < 8.2f && Mathf.Abs(Mathf.AngleDifference(u, door)) * rr < 5.6f;
                    shell.Skip[g * nu + i] = open;
                }
            }
            list.Add(shell);
        }
        for (int ti = 0; ti < Tunnels.Count; ti++)
        {
            Tunnel t = Tunnels[ti];
            // Only closed tunnels with 2 m or more of roofed length get a shell, with rows about
            // every 2.2 m and 8 columns across the 10 m arch.
            if (t.Open || t.RoofTo - t.RoofFrom < 2f) continue;
            int nv = Mathf.Max(2, (int)((t.RoofTo - t.RoofFrom) / 2.2f));
            const int nu = 8;
            var shell = new Shell { Nu = nu, Nv = nv, Tunnel = ti, P = new Vector3[(nu + 1) * (nv + 1)], Skip = new bool[nu * nv] };
            for (int g = 0; g <= nv; g++)
            {
                float along = Mathf.Lerp(t.RoofFrom, t.RoofTo, (float)g / nv);
                Vector2 mid = t.At(along, out Vector2 dir);
                Vector2 side = new Vector2(-dir.Y, dir.X);
                float crown = Crown(t, along);
                for (int i = 0; i <= nu; i++)
                {
                    float off = ((float)i / nu * 2f - 1f) * RoofHalf;
                    Vector2 p = mid + side * off;
                    // The same arch as RoofBump, but not clamped, so the edges dip 0.35 m below
                    // the base.
                    shell.P[g * (nu + 1) + i] = new Vector3(p.X, Base(p) - RoofSink + crown * Mathf.Cos(off / RoofHalf * Mathf.Pi * 0.5f), p.Y);
                }
            }
            list.Add(shell);
        }
        return list;
    }

    /// <summary>Solid upright footprints: position, radius, bottom and top.</summary>
    public IEnumerable<(Vector2, float, float, float)> Posts()
    {
        foreach (var (p, r, h) in Spires)
        {
            // Each spire is four stacked 1/4-height slices from 1 m below the base, each sized by
            // SpireTaper at its lower edge. For r = 2 and h = 11, the slices are 3 m tall with
            // radii 2.6, 1.49, 1.10 and 0.76.
            float bottom = Base(p) - 1f;
            for (int k = 0; k < 4; k++)
                yield return (p, r * SpireTaper(k / 4f), bottom + (h + 1f) * k / 4f, bottom + (h + 1f) * (k + 1) / 4f);
        }
        foreach (var (p, _) in Pylons)
            yield return (p, 0.75f, Base(p) - 1f, Base(p) + 4.4f);
        Chamber hall = Chambers[0];
        foreach (Vector2 p in Pillars)
        {
            // Each pillar runs from below the hall floor to 0.5 m above the dome at its radius, so
            // it meets the hall shell.
            float top = DomeY(hall, p.Length(), Base(p)) + 0.5f;
            yield return (p, 1.6f, hall.Floor - 1f, top);
        }
        yield return (Vector2.Zero, 4.6f, hall.Floor, hall.Floor + 4.6f);
        foreach (var (p, _) in GateClaws())
            yield return (p, 1.25f, Base(p) - 9f, Base(p) + 7f);
        foreach (Vector2 p in Tails())
            yield return (p, TunnelHalf, Base(p) - 1f, Base(p) + 13f);
        foreach (Vector2 p in Guards())
            yield return (p, 1.9f, Base(p) - 1f, Base(p) + 1.5f);
        foreach (var (a, b) in AvenueRibs())
        {
            yield return (a, 0.6f, Base(a) - 1f, Base(a) + 4.5f);
            yield return (b, 0.6f, Base(b) - 1f, Base(b) + 4.5f);
        }
        foreach (Item it in Things)
        {
            if (!it.Solid) continue;
            // A rib arch collides as two legs at ±(R − 0.3) along its yaw, up to three quarters of
            // its height; pools are skipped above.
            if (it.Kind == Thing.RibArch)
            {
                Vector2 leg = Dir(it.Yaw) * (it.R - 0.3f);
                yield return (it.P + leg, 0.42f, it.Y - 1f, it.Y + it.H * 0.75f);
                yield return (it.P - leg, 0.42f, it.Y - 1f, it.Y + it.H * 0.75f);
            }
            else
            {
                yield return (it.P, it.R, it.Y - 1f, it.Y + it.H);
            }
        }
    }

    public IEnumerable<(Vector2, float)> GateClaws()
    {
        foreach (float end in new[] { 1f, -1f })
            foreach (float side in new[] { 1f, -1f })
                yield return (G * (end * (Chambers[0].Rim + 1.2f)) + S * (side * 7.6f), side * end);
    }

    public IEnumerable<Vector2> Tails()
    {
        float gAng = Mathf.Atan2(G.Y, G.X);
        foreach (float deg in new[] { 60f, 120f, 240f, 300f })
            yield return Dir(gAng + Mathf.DegToRad(deg)) * (Chambers[0].Rim + 9f);
    }

    public IEnumerable<Vector2> Guards()
    {
        foreach (float end in new[] { 1f, -1f })
            foreach (float side in new[] { 1f, -1f })
                yield return G * (end * 72f) + S * (side * 10.5f);
    }

    public IEnumerable<(Vector2, Vector2)> AvenueRibs()
    {
        foreach (float end in new[] { 1f, -1f })
        {
            foreach (float step in new[] { 8f, 16f, 24f, 32f })
            {
                // Pairs stand 8 to 32 m past the hall rim along the open ramps, 7.4 m either side,
                // outside their 5.7 m floor cut.
                Vector2 p = G * (end * (Chambers[0].Rim + step));
                yield return (p + S * 7.4f, p - S * 7.4f);
            }
        }
    }

    /// <summary>
    /// Gives 1.3 at the base; the flare is gone by k = 0.18, then the factor tapers toward 0.22 at
    /// k = 1, so k = 0.5 gives 0.55.
    /// </summary>
    public static float SpireTaper(float k) =>
        Mathf.Lerp(1f, 0.22f, Mathf.Pow(k, 0.8f)) * (1f + 0.3f * (1f - Sm(0f, 0.18f, k)));

    /// <summary>A round chamber: its floor lies Depth below the dome base, its dome rises Rise above it,
    /// and each door angle is left open in its shell.</summary>
    public sealed class Chamber
    {
        public Vector2 P;
        public float R, Depth, Rise;
        /// <summary>Radius of the opening at the top of the dome; 0 keeps it closed.</summary>
        public float Eye;
        /// <summary>
        /// Floor and Top are absolute heights set in Lay from Base(P), and Ph phases the shell
        /// wobble.
        /// </summary>
        public float Floor, Top, Ph;
        public Room Kind;
        /// <summary>
        /// The hall has a 6 m wall band and other chambers 4.5 m; R = 14 gives FloorR 9.5, Lane 5.7
        /// and Rim 15.2.
        /// </summary>
        public float Wall => R > 30f ? 6f : 4.5f;
        public float FloorR => R - Wall;
        /// <summary>Inner radius kept clear of the ring of props.</summary>
        public float Lane => FloorR * 0.6f;
        public float Rim => R + 1.2f;
        public float[] Doors = Array.Empty<float>();
    }

    /// <summary>
    /// A tunnel: polyline Pts with running lengths Cum and half width <see cref="Half"/>; its floor runs
    /// from F0 to F1 along its length and its roof arch covers RoofFrom to RoofTo. Open tunnels have no roof.
    /// </summary>
    public sealed class Tunnel
    {
        /// <summary>
        /// F0 and F1 are absolute floor heights at the two ends, and Total is the polyline length.
        /// </summary>
        public float F0, F1, Total, Reach;
        public float RoofFrom, RoofTo;
        public Vector2 Mid;
        public bool Ramp, Open;

        public Vector2 At(float d, out Vector2 dir)
        {
            // d is clamped to the tunnel, the segment is found by a linear scan, and dir is that
            // segment's unit direction; the 1e-4 minimum guards zero-length segments.
            d = Mathf.Clamp(d, 0f, Total);
            int i = 1; while (i < Cum.Length - 1 && Cum[i] < d) i++;
            float seg = Mathf.Max(Cum[i] - Cum[i - 1], 1e-4f);
            dir = (Pts[i] - Pts[i - 1]) / seg;
            return Pts[i - 1].Lerp(Pts[i], (d - Cum[i - 1]) / seg);
        }

        public Vector2[] Pts = Array.Empty<Vector2>();
        public float[] Cum = Array.Empty<float>();
        public float Half = TunnelHalf;
        /// <summary>
        /// Chamber index at each end, or -1 where an end lies outside any chamber.
        /// </summary>
        public int A = -1, B = -1;
        public float MouthCrown = RoofCrown;
    }

    /// <summary>A grid of Nu by Nv quads for a chamber dome or a tunnel roof; Skip marks cells left open.</summary>
    public sealed class Shell
    {
        /// <summary>
        /// Vertices run row by row, Nu + 1 per row for Nv + 1 rows, and Skip has one entry per quad
        /// at g × Nu + i. Wrap marks domes whose last column repeats the first.
        /// </summary>
        public int Nu, Nv;
        public bool Wrap;
        /// <summary>Exactly one of these: a chamber's dome or a tunnel's roof.</summary>
        public int Chamber = -1, Tunnel = -1;
        public Vector3[] P = Array.Empty<Vector3>();
        public bool[] Skip = Array.Empty<bool>();
    }

    /// <summary>A walking route: a ramp's inside run followed by a trail out into the map, or a lone wild trail.</summary>
    public sealed class Route
    {
        public float Total, Phase;
        public Vector2 Lo, Hi;
        public int Trunk;

        public Vector2 At(float d, out Vector2 dir, ref int hint)
        {
            d = Mathf.Clamp(d, 0f, Total);
            // Works like Tunnel.At but starts from the caller's hint and steps forward or back, so
            // a slowly changing d costs little; hint is left on the segment used.
            int i = Mathf.Clamp(hint, 1, Cum.Length - 1);
            while (i < Cum.Length - 1 && Cum[i] < d) i++;
            while (i > 1 && Cum[i - 1] > d) i--;
            hint = i;
            float seg = Mathf.Max(Cum[i] - Cum[i - 1], 1e-4f);
            dir = (Pts[i] - Pts[i - 1]) / seg;
            return Pts[i - 1].Lerp(Pts[i], (d - Cum[i - 1]) / seg);
        }

        public int Find(float d)
        {
            // Binary search for the first index from 1 whose Cum reaches d, clamped to the last
            // segment; it makes a good first hint for At.
            int lo = 1, hi = Cum.Length - 1;
            while (lo < hi) { int m = (lo + hi) / 2; if (Cum[m] < d) lo = m + 1; else hi = m; }
            return lo;
        }

        public Vector2[] Pts = Array.Empty<Vector2>();
        public float[] Cum = Array.Empty<float>();
    }

    public sealed class Item
    {
        public Vector2 P;
        /// <summary>
        /// R is the radius and H the height above Y, the floor or ground the item stands on;
        /// Chamber is -1 for plateau scatter.
        /// </summary>
        public float R, H, Y, Yaw;
        public Thing Kind;
        public int Chamber = -1;
        /// <summary>Pools are wet floor, not rock: no body collision</summary>
        public bool Solid = true;
    }
}

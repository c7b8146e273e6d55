/*
 * Builds one deterministic island from a seed and a map size: a parametric outline (spine offset,
 * half width, signed inland distance), smooth region and mountain weights, and then, in Finish,
 * the start spot, town centres, trunk roads, clearings and a lattice of country lanes. Positions
 * along the island use t, from 0 at the southern tip to 1 at the northern end, and u, the offset
 * across the half width, with u = ±1 on the nominal shore. Finish must run after construction
 * because it takes the terrain height function. Its steps run in a fixed order: roads feed a
 * spatial grid that the clearings query, and the clearings in turn block lanes. Layout and
 * LayoutStreetTown fill a Town with streets and placed lots, each lot given a position, a facing
 * yaw, a footprint, a height and an optional trade label.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace ZaltaNia
{
    // ---------- shared atlas ----------
    // One hand-shaped island, the same on every server: a long body with a cap at the south end and a dome
    // to the north, a mountain on the axis, five towns and a road net between them.
    public sealed class Atlas
    {
        public const int MinMapSize = 8192;
        /// <summary>
        /// PeakPlateau is the radius of the flat summit: Mountain returns exactly 1 inside it, and
        /// Frostpeak uses it as its flat radius.
        /// </summary>
        public const float ShoreBand = 220f, PeakPlateau = 170f, LakeRadius = 150f;
        /// <summary>
        /// Height shared by every deck, lot and lantern in the lake town, which sits just under
        /// that town's Y of 1.7.
        /// </summary>
        public const float DeckY = 1.3f;

        /// <summary>
        /// Shop names per town kind. Layout code cycles through each list with a modulo counter, so
        /// a town with more trade lots than names repeats names from the start of its list.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<TownKind, string[]> Trades = new()
        {
            [TownKind.South] = new[] { "BAKERY", "GENERAL STORE", "LANTERN MAKER", "TAILOR", "HERBALIST", "COOPER", "BREWERY",
                                     "CARPENTER", "POTTER", "BUTCHER", "GROCER", "WEAVER", "APOTHECARY", "CARTOGRAPHER",
                                     "FURRIER", "OUTFITTER", "GUNSMITH", "TAVERN" },
            // The port.
            [TownKind.North] = new[] { "CHANDLER", "FISHMONGER", "NET LOFT", "SMOKEHOUSE", "POST OFFICE", "GENERAL STORE", "TAVERN",
                                     "COOPER", "FURRIER", "BAKERY", "OUTFITTER", "APOTHECARY", "CARTOGRAPHER", "GUNSMITH",
                                     "TAILOR", "BREWERY", "SHIPWRIGHT" },
            [TownKind.Lake] = new[] { "FISHMONGER", "BOATWRIGHT", "TEA HOUSE", "NET LOFT", "POST OFFICE", "FERRY", "WEAVER", "POTTER", "HERBALIST", "INN", "GROCER" },
            [TownKind.Desert] = new[] { "SALOON", "SHERIFF", "ASSAY OFFICE", "GENERAL STORE", "STAGE OFFICE", "POST OFFICE",
                                     "GUNSMITH", "CANTINA", "UNDERTAKER", "OUTFITTER", "POTTER", "BUTCHER", "APOTHECARY" },
            [TownKind.Summit] = new[] { "MOUNTAIN GUIDES", "SKI & SLED", "TEA HOUSE", "POST OFFICE", "INN", "BAKERY", "FURRIER", "APOTHECARY", "LANTERN MAKER" },
        };

        /// <summary>
        /// All are set once in the constructor. With mapSize 8192: HalfZ 4096, ZSouth 4016, ZNorth
        /// -4016, Length 8032, Wmax about 2211.8, and HalfX 2880, which is (2211.8·1.1+420) rounded
        /// up to a multiple of 32.
        /// </summary>
        public readonly float HalfX, HalfZ, Wmax, ZSouth, ZNorth, Length;
        public Town[] Towns = Array.Empty<Town>();
        /// <summary>
        /// Every trunk and lane road as its bent polyline. The same segments are also entered into
        /// _segs and _grid for distance queries.
        /// </summary>
        public readonly List<Vector2[]> Roads = new();    // each as polyline points
        /// <summary>
        /// Centres of the clearings that Finish accepted. WebRoad refuses any lane that passes
        /// within 75 units of one.
        /// </summary>
        public readonly List<Vector2> Circles = new();
        public readonly Vector2 Peak;
        /// <summary>
        /// Start and StartY are only filled in by Finish and are still default until it runs.
        /// </summary>
        public Vector2 Start;
        public readonly float PeakR, PeakH;
        public float StartY;
        public readonly List<Vector2> Roosts = new();    // town centres

        /// <summary>
        /// Two noise sources with fixed offsets from the seed. _coast roughens the shoreline in
        /// Inland, and _reg drives both the region boundaries and the sideways wander of roads.
        /// </summary>
        private readonly Noise _coast;
        private readonly Noise _reg;
        private readonly long _seed;

        /// <summary>
        /// Count of lattice links that passed every test in WebRoad and became roads.
        /// </summary>
        public int WebRoads { get; private set; }

        /// <summary>
        /// Side length of the square cells in the road lookup grid. Each segment is registered in
        /// every cell its bounding box touches after padding by 40 units.
        /// </summary>
        private const float Cell = 128f;
        private readonly List<(Vector2 a, Vector2 b)> _segs = new();
        private readonly Dictionary<(int, int), List<int>> _grid = new();

        /// <summary>
        /// Field order matters here: At, and through it Cx, Hw and Zof, reads Wmax, Length and
        /// ZSouth, so Peak must be computed only after those are assigned.
        /// </summary>
        public Atlas(long seed, int mapSize)
        {
            _seed = seed;
            _coast = new Noise(seed + 21);
            _reg = new Noise(seed + 22);
            HalfZ = mapSize * 0.5f;
            // Both ends keep an 80-unit margin from the map edge, so the tips at t = 0 and t = 1
            // still leave water before the border.
            ZSouth = HalfZ - 80f;
            ZNorth = -HalfZ + 80f;
            Length = ZSouth - ZNorth;
            Wmax = mapSize * 0.27f;
            HalfX = Mathf.Ceil((Wmax * 1.1f + 420f) / 32f) * 32f;
            // For mapSize 8192 this gives about (123.4, 0): z is 0 because t = 0.5 is the middle
            // of the length, and x is the spine's sway at that t.
            Peak = At(0.5f, 0);                               // sits on the axis
            PeakR = mapSize * 0.1f; PeakH = 430f;
        }

        // 0 at the southern tip, 1 at the northern end.
        public float T(float z) => (ZSouth - z) / Length;
        /// <summary>
        /// Inverse of T. For example, with ZSouth 4016 and Length 8032, t = 0.25 gives z = 2008.
        /// </summary>
        public float Zof(float t) => ZSouth - t * Length;
        // the spine, a gentle sway around the axis
        public float Cx(float t) => Wmax * 0.1f * Mathf.Sin(t * 4.1f + 0.5f);

        // the island's half width: a short rounded cap to the south, a widening body, then a dome to the north.
        public float Hw(float t)
        {
            // Outside the open range (0, 1) the width is zero, so At(t, u) collapses onto the
            // spine there.
            if (t <= 0f || t >= 1f) return 0f;
            // South cap: a quarter ellipse in t, rising from 0 at the tip to 0.2·Wmax at t = 0.05,
            // where it meets the body without a step.
            if (t < 0.05f)
            {
                float b = 1 - t / 0.05f;
                return Wmax * 0.2f * Mathf.Sqrt(1 - b * b);
            }
            // Body: grows from 0.2·Wmax to the full Wmax at t = 0.68. For example, t = 0.365 gives
            // 0.5^1.1 ≈ 0.467, so the half width is about 0.573·Wmax.
            if (t < 0.68f) return Wmax * (0.2f + 0.8f * Mathf.Pow((t - 0.05f) / 0.63f, 1.1f));
            // North dome: e runs from 0 to 1 over the last 0.32 of the length, and the half width
            // falls from Wmax to 0 along an ellipse.
            float e = (t - 0.68f) / 0.32f;
            return Wmax * Mathf.Sqrt(1 - e * e);
        }
        public Vector2 At(float t, float u) => new(Cx(t) + u * Hw(t), Zof(t));

        // ---------- land ----------
        // Distance inland from the coast, with coastal noise that fades out near the southern cap.
        public float Inland(float x, float z)
        {
            // t stays unclamped so that points beyond either tip still fall into a cap branch. The
            // spine and width are read at the clamped tc.
            float t = T(z), tc = Mathf.Clamp(t, 0, 1);
            float u = x - Cx(tc);                             // offset from the spine
            // Each cap branch measures against the same ellipse that Hw traces there, centred on
            // the join with the body (t = 0.05 or t = 0.68). Positive values are on land and
            // negative values are at sea, and the result is continuous across the joins.
            float edgeU = t < 0.05f ? CapDistance(x - Cx(tc), z - Zof(0.05f), Wmax * 0.2f, 0.05f * Length)
                        : t > 0.68f ? CapDistance(x - Cx(tc), z - Zof(0.68f), Wmax, 0.32f * Length)
                        : Hw(tc) - Mathf.Abs(u);
            float brink = Smooth(0.1f, 0.22f, tc);
            // Two noise octave sets add up to about ±375 units of shoreline wobble. Because the
            // wobble is scaled by brink, it is zero for tc below 0.1.
            return edgeU + _coast.Fbm(x * 0.0009f, z * 0.0009f, 3, 2f, 0.5f) * 330f * brink + _coast.Fbm(x * 0.004f + 50, z * 0.004f, 2, 2f, 0.5f) * 45f * brink;
        }

        // Approximate signed distance to an ellipse with half axes a and b.
        private static float CapDistance(float dx, float dz, float a, float b)
        {
            // k is the normalised elliptical radius: 1 on the ellipse, below 1 inside.
            float k = Mathf.Sqrt(dx * dx / (a * a) + dz * dz / (b * b));
            // At the very centre the gradient below would divide by zero, so the smaller half axis
            // is returned as the depth.
            if (k < 1e-3f) return Mathf.Min(a, b);
            // g is the length of the gradient of k, so (1 − k)/g is a first-order distance to the
            // k = 1 curve. On an axis this is exact: dx = a/2 and dz = 0 gives k = 0.5, g = 1/a,
            // and a result of a/2.
            float g = Mathf.Sqrt(dx * dx / (a * a * a * a) + dz * dz / (b * b * b * b)) / k;
            return (1f - k) / g;
        }

        // Region weights: desert on the western middle, away from the mountain; east; cold to the north.
        public void Regions(float x, float z, out float desert, out float east, out float cold)
        {
            // u is the across-island position normalised by the half width, so −1 and +1 are the
            // two shores. Noise shifts it by up to about 0.2, which makes the region edges ragged.
            // Smaller x is treated as the west side.
            float t = Mathf.Clamp(T(z), 0, 1);
            float u = (x - Cx(t)) / Mathf.Max(Hw(t), 1f) + _reg.Fbm(x * 0.0012f, z * 0.0012f, 2, 2f, 0.5f) * 0.2f;
            float du = new Vector2(x - Peak.X, z - Peak.Y).Length() / PeakR;
            // The first Smooth has its edges reversed, so the weight rises as u goes from −0.14
            // down to −0.4. The other factors limit desert to t between about 0.2 and 0.78 and
            // keep it at least 0.7·PeakR from the summit. The three weights are independent and
            // are not normalised, so east and cold can both be near 1 at once.
            desert = Smooth(-0.14f, -0.4f, u) * Smooth(0.2f, 0.3f, t) * (1 - Smooth(0.66f, 0.78f, t)) * Smooth(0.7f, 1f, du);
            east = Smooth(0.12f, 0.36f, u);
            // A small noise nudge to t makes the cold boundary wave across the island instead of
            // running straight.
            cold = Smooth(0.7f, 0.92f, t + _reg.Fbm(x * 0.002f + 9, z * 0.002f, 2, 2f, 0.5f) * 0.05f);
        }

        public float Mountain(float x, float z)
        {
            // Returns a weight from 0 to 1. Outside PeakR it is 0, and inside the plateau it is 1.
            // Between the two it follows a cosine from 1 down to 0, so halfway across the slope
            // the weight is 0.5. Callers use the weight to tell summit from slope from open land.
            float d = new Vector2(x - Peak.X, z - Peak.Y).Length();
            if (d >= PeakR) return 0;
            if (d <= PeakPlateau) return 1;                    // a flat summit
            float u = (d - PeakPlateau) / (PeakR - PeakPlateau);
            return 0.5f + 0.5f * Mathf.Cos(Mathf.Pi * u);
        }

        /// <summary>
        /// Hermite smoothstep of x from edge a to edge b, clamped to 0..1. If a is greater than b
        /// the ramp falls as x rises, which Regions relies on.
        /// </summary>
        public static float Smooth(float a, float b, float x) { float k = Mathf.Clamp((x - a) / (b - a), 0, 1); return k * k * (3 - 2 * k); }

        // sets the start spot, the towns, the roads, the clearings and the lane web.
        public void Finish(Func<float, float, float> raw)
        {
            // raw is the terrain height at a world (x, z). StartY keeps the spawn at least 4 units
            // up even if the ground there is lower.
            Start = At(0.03f, 0);                                 // just inside the south cap
            StartY = Mathf.Max(raw(Start.X, Start.Y), 4f);
            var haven = new Town { Name = "Lantern Rest", Kind = TownKind.South, C = At(0.085f, 0), Dir = new Vector2(0, -1), Large = true, Flat = 240 };
            // Frostpeak sits on the summit, and its Flat matches the plateau radius, so the town
            // covers exactly the part of the mountain that Mountain treats as level.
            var frost = new Town { Name = "Frostpeak", Kind = TownKind.Summit, C = Peak, Dir = new Vector2(0, -1), Flat = PeakPlateau, Blend = 40 };
            var dusty = new Town { Name = "Dry Gulch", Kind = TownKind.Desert, C = At(0.44f, -0.66f), Dir = new Vector2(1, 0), Flat = 160 };
            var lake = new Town { Name = "Hollowmere", Kind = TownKind.Lake, C = At(0.6f, 0.62f), Dir = new Vector2(1, 0), Flat = 250, Blend = 160 };

            // the port walks north from the dome until the coast is close enough
            float northX = Cx(0.95f);
            // The loop starts at t = 0.9 on the spine and steps 16 units north while the next
            // point is still more than 445 units inland. It never passes ZNorth.
            float northZ = Zof(0.9f);
            while (northZ > ZNorth && Inland(northX, northZ - 16f) > 445f) northZ -= 16f;
            var north = new Town { Name = "Coldharbor", Kind = TownKind.North, C = new Vector2(northX, northZ), Dir = new Vector2(0, -1), Large = true, Flat = 240 };

            // Three towns take the ground height clamped to 5..40. The port's value is then
            // replaced by the fixed 3.6, and the lake and summit heights are set separately.
            foreach (var town in new[] { haven, dusty, north })
                town.Y = Mathf.Clamp(raw(town.C.X, town.C.Y), 5f, 40f);
            north.Y = 3.6f;
            frost.Y = raw(Peak.X, Peak.Y);
            lake.Y = 1.7f;
            Towns = new[] { haven, north, frost, dusty, lake };
            foreach (var town in Towns) Layout(town);
            // Roosts receives the five centres in this order: south, north, summit, desert, lake.
            foreach (var town in new[] { haven, north, frost, dusty, lake }) Roosts.Add(town.C);

            // The trunk network is a spine from Start through the south town and the summit to the
            // port, plus two loops. The western loop goes from the southern hub through the desert
            // town to a western point at t = 0.62 and back to the northern hub. The eastern loop
            // does the same through the lake town and a point at t = 0.72. These roads must exist
            // before the clearings below, because clearings test RoadDistance.
            var southHub = At(0.27f, 0);
            var northHub = At(0.77f, 0);
            Road(Start, haven.C);
            Road(haven.C, southHub);
            Road(southHub, Peak);
            Road(Peak, northHub);
            Road(northHub, north.C);
            Road(southHub, dusty.C);
            Road(dusty.C, At(0.62f, -0.55f));
            Road(At(0.62f, -0.55f), northHub);
            Road(southHub, lake.C);
            Road(lake.C, At(0.72f, 0.5f));
            Road(At(0.72f, 0.5f), northHub);

            // clearings, alternating sides down the island
            var circleRng = new Pcg(Pcg.Hash(_seed, 4040, 1));
            // Up to 14 candidates, with t from about 0.14 to 0.89 in steps of 0.058. Even indices
            // go to the positive-u side and odd ones to the negative side, with |u| between 0.28
            // and 0.72.
            for (int i = 0; i < 14; i++)
            {
                float t = 0.14f + 0.058f * i + circleRng.Range(-0.012f, 0.012f);
                var p = At(t, ((i & 1) == 0 ? 1f : -1f) * circleRng.Range(0.28f, 0.72f));
                float slope = Mountain(p.X, p.Y);
                // A clearing may sit off the mountain (weight 0.02 or less) or on the level summit
                // (0.985 or more), but never on the slope between.
                if (slope > 0.02f && slope < 0.985f) continue;
                // A rejected candidate is simply dropped, so fewer than 14 clearings can result.
                // The 30-unit road test lies within the 40-unit padding of the road grid, so that
                // distance is exact.
                if (TownAt(p.X, p.Y, 80f) != null || RoadDistance(p.X, p.Y) < 30f || raw(p.X, p.Y) < 3f || Inland(p.X, p.Y) < 260f) continue;
                Circles.Add(p);
            }

            // a jittered grid of lane nodes, joined where the whole lane stays on clear land
            var webRng = new Pcg(Pcg.Hash(_seed, 6363, 2));
            // Across-island lanes at fixed u values, symmetric about the spine. Each node gets its
            // own jitter of up to ±0.08 in u.
            float[] lanes = { -0.76f, -0.46f, -0.16f, 0.16f, 0.46f, 0.76f };
            var nodes = new Vector2[16, lanes.Length];
            // All 96 node positions are drawn from webRng before any link is tested. Rows run from
            // t ≈ 0.12 to 0.9075, each with up to ±0.014 of jitter.
            for (int row = 0; row < 16; row++)
                for (int col = 0; col < lanes.Length; col++)
                    nodes[row, col] = At(0.12f + 0.0525f * row + webRng.Range(-0.014f, 0.014f), lanes[col] + webRng.Range(-0.08f, 0.08f));
            // Each node tries a link to its neighbour in the same row and to the node in the next
            // row. With probability 0.3 it also tries the diagonal to the next row's next lane.
            // The extra random draw happens only where a diagonal is possible, which fixes the
            // order of draws from webRng.
            for (int row = 0; row < 16; row++)
            {
                for (int col = 0; col < lanes.Length; col++)
                {
                    if (col + 1 < lanes.Length) WebRoad(nodes[row, col], nodes[row, col + 1], raw);
                    if (row + 1 < 16)
                    {
                        WebRoad(nodes[row, col], nodes[row + 1, col], raw);
                        if (col + 1 < lanes.Length && webRng.NextF() < 0.3f) WebRoad(nodes[row, col], nodes[row + 1, col + 1], raw);
                    }
                }
            }
        }

        private void WebRoad(Vector2 a, Vector2 b, Func<float, float, float> raw)
        {
            float len = a.DistanceTo(b);
            // Samples roughly every 45 units along the straight chord, with at least three
            // samples. A 300-unit link gives 7 steps and 8 sampled points.
            int steps = Mathf.Max(2, Mathf.CeilToInt(len / 45f));
            for (int i = 0; i <= steps; i++)
            {
                var p = a.Lerp(b, (float)i / steps);
                // Any single failing sample rejects the whole link: ground below 3.5, closer than
                // 265 to the coast, touching the mountain's footprint, near a town, or within 75
                // units of a clearing.
                if (raw(p.X, p.Y) < 3.5f || Inland(p.X, p.Y) < 265f || Mountain(p.X, p.Y) > 0.02f || TownAt(p.X, p.Y, 70f) != null) return;
                foreach (var c in Circles)
                    if (c.DistanceTo(p) < 75f) return;
            }
            // The tests above check the straight chord. The road that Road then builds is bent by
            // up to 0.7 of the usual wander, which is at most 182 units at mid-length.
            Road(a, b, 0.7f);
            WebRoads++;
        }

        private static Vector2 End(Town t, int side) => t.C + t.Dir * (side * (t.Large ? 172f : 107f));

        private void Road(Vector2 a, Vector2 b, float wander = 1f)
        {
            float len = a.DistanceTo(b);
            // About one point every 80 units, and never fewer than one segment.
            int n = Mathf.Max(1, Mathf.CeilToInt(len / 80f));
            // Unit vector perpendicular to a→b. Clamping the length to at least 1 avoids a
            // division by zero when a and b coincide.
            var normal = new Vector2(-(b - a).Y, (b - a).X) / Mathf.Max(len, 1f);
            // Sideways amplitude is 9% of the length, capped at 260 units. A 1000-unit road may
            // swing about 90 units; any road of about 2900 units or more hits the cap.
            float amp = Mathf.Min(260f, len * 0.09f) * wander;
            var pts = new Vector2[n + 1];
            for (int i = 0; i <= n; i++)
            {
                float k = (float)i / n;
                var p = a.Lerp(b, k);
                // The sin factor is zero at both ends, so the endpoints stay exactly on a and b
                // and connected roads still meet.
                float off = _reg.Fbm(p.X * 0.0016f + 31f, p.Y * 0.0016f, 2, 2f, 0.5f) * amp * Mathf.Sin(Mathf.Pi * k);
                if (Mountain(p.X, p.Y) > 0f) off *= 0.15f;          // roads keep straight on the mountain
                pts[i] = p + normal * off;
            }
            Roads.Add(pts);
            // Each segment's id is its index in _segs. It is added to every grid cell that its
            // bounding box, padded by 40 units, overlaps. Any point within 40 units of a segment
            // therefore finds that segment in its own cell.
            for (int i = 0; i < n; i++)
            {
                int id = _segs.Count;
                _segs.Add((pts[i], pts[i + 1]));
                int x0 = Mathf.FloorToInt((Mathf.Min(pts[i].X, pts[i + 1].X) - 40f) / Cell);
                int x1 = Mathf.FloorToInt((Mathf.Max(pts[i].X, pts[i + 1].X) + 40f) / Cell);
                int z0 = Mathf.FloorToInt((Mathf.Min(pts[i].Y, pts[i + 1].Y) - 40f) / Cell);
                int z1 = Mathf.FloorToInt((Mathf.Max(pts[i].Y, pts[i + 1].Y) + 40f) / Cell);
                for (int gx = x0; gx <= x1; gx++)
                    for (int gz = z0; gz <= z1; gz++)
                    {
                        if (!_grid.TryGetValue((gx, gz), out var list)) _grid[(gx, gz)] = list = new List<int>();
                        list.Add(id);
                    }
            }
        }

        /// <summary>
        /// Reads only the one cell containing the point. Distances under 40 are exact. Larger
        /// values are the nearest of the segments listed in that cell, which may exceed the true
        /// distance, and 1000 means the cell holds no segment.
        /// </summary>
        public float RoadDistance(float x, float z)
        {
            if (!_grid.TryGetValue((Mathf.FloorToInt(x / Cell), Mathf.FloorToInt(z / Cell)), out var list)) return 1000f;
            float best = 1000f;
            var p = new Vector2(x, z);
            foreach (int id in list) best = Mathf.Min(best, SegDistance(p, _segs[id].a, _segs[id].b));
            return best;
        }

        public static float SegDistance(Vector2 p, Vector2 a, Vector2 b)
        {
            var ab = b - a;
            // k is the projection of p onto the segment, clamped to the ends. The 0.0001 floor
            // keeps a zero-length segment from dividing by zero and makes it measure to a.
            float k = Mathf.Clamp((p - a).Dot(ab) / Mathf.Max(ab.LengthSquared(), 0.0001f), 0f, 1f);
            return p.DistanceTo(a + ab * k);
        }

        /// <summary>
        /// Returns the first town in Towns order whose reach, grown by extra, contains the point,
        /// so overlapping towns resolve by array order. Returns null when no town matches.
        /// </summary>
        public Town TownAt(float x, float z, float extra = 0f)
        {
            foreach (var town in Towns)
            {
                float dx = x - town.C.X, dz = z - town.C.Y;
                float r = town.Reach + extra;
                if (dx * dx + dz * dz < r * r) return town;
            }
            return null;
        }

        /// <summary>
        /// Distance to the nearest street edge: the centre-line distance minus the street's half
        /// width, which is negative inside a street. A town with no streets gives 1000.
        /// </summary>
        public static float StreetDistance(Town t, float x, float z)
        {
            float best = 1000f;
            var p = new Vector2(x, z);
            foreach (var street in t.Streets) best = Mathf.Min(best, SegDistance(p, street.A, street.B) - street.Half);
            return best;
        }

        /// <summary>
        /// Only Solid lots count. Lots are checked in insertion order, and the method returns true
        /// at the first hit.
        /// </summary>
        public static bool OnLot(Town t, float x, float z, float margin)
        {
            foreach (var lot in t.Lots)
            {
                if (!lot.Solid) continue;
                float dx = x - lot.Pos.X, dz = z - lot.Pos.Y;
                // Cheap reject first. (W + D)/2 is at least half the rectangle's diagonal, so this
                // circle always encloses the rotated lot plus its margin.
                float r = (lot.W + lot.D) * 0.5f + margin;
                if (dx * dx + dz * dz > r * r) continue;
                // Rotates the offset by the lot's yaw into the lot's own width/depth axes, then
                // tests against the half extents grown by margin.
                float sin = Mathf.Sin(lot.Yaw), cos = Mathf.Cos(lot.Yaw);
                float lx = dx * cos - dz * sin;
                float lz = dx * sin + dz * cos;
                if (Mathf.Abs(lx) < lot.W * 0.5f + margin && Mathf.Abs(lz) < lot.D * 0.5f + margin) return true;
            }
            return false;
        }

        /// <summary>
        /// Converts a facing vector into a yaw about the vertical axis, taking the unrotated
        /// forward as −Z. Facing (0, −1) gives 0, and facing (1, 0) gives −π/2.
        /// </summary>
        private static float YawFacing(Vector2 f) => Mathf.Atan2(-f.X, -f.Y);

        private void Layout(Town t)
        {
            // Each town kind gets its own generator, so its layout does not depend on other towns.
            // The per-lot seed mixes the kind with a running serial number, so lot seeds follow
            // the order in which lots are added.
            var rng = new Pcg(Pcg.Hash(_seed, 9100 + (int)t.Kind, 3));
            int serial = 0;
            Lot Add(LotKind kind, Vector2 pos, Vector2 facing, float w, float d, float y)
            {
                var lot = new Lot { Kind = kind, Pos = pos, Yaw = YawFacing(facing), W = w, D = d, Y = y };
                // Masking to 31 bits keeps the cast to int non-negative.
                lot.Seed = (int)(Pcg.Hash(_seed, (int)t.Kind * 1000 + serial++, 17) & 0x7FFFFFFFUL);
                t.Lots.Add(lot);
                return lot;
            }

            // side is dir turned a quarter turn. For the summit's dir of (0, −1), side is (1, 0).
            var dir = t.Dir;
            var side = new Vector2(-dir.Y, dir.X);
            if (t.Kind == TownKind.Summit)
            {
                // One straight street, 316 units long and 4 wide in half width, runs through the
                // summit along dir.
                t.Streets.Add(new Street { A = t.C - dir * 158f, B = t.C + dir * 158f, Half = 4f });
                int trade = 0;
                t.CoreRound = 82f;
                Add(LotKind.Lodge, t.C + side * 30f + dir * 6f, -side, 20f, 13f, t.Y);
                Add(LotKind.Observatory, t.C - side * 46f + dir * 58f, side, 11f, 11f, t.Y);
                Add(LotKind.Well, t.C - side * 12f - dir * 8f, side, 3f, 3f, t.Y);
                Add(LotKind.ClockTower, t.C - side * 16f + dir * 14f, side, 5f, 5f, t.Y);
                // Two house rings: 12 at radius 46 and 18 at radius 68, with the outer ring turned
                // 0.2 radians. Each radius gets ±5 of jitter, and houses face inward.
                for (int ring = 0; ring < 2; ring++)
                {
                    int count = ring == 0 ? 12 : 18;
                    float radius = ring == 0 ? 46f : 68f;
                    for (int i = 0; i < count; i++)
                    {
                        float ang = (i + 0.5f) * Mathf.Tau / count + ring * 0.2f;
                        var outward = new Vector2(Mathf.Sin(ang), Mathf.Cos(ang));
                        var pos = t.C + outward * (radius + rng.Range(-5f, 5f));
                        // With dir pointing north–south, a small outward.X means the slot lies
                        // across the street line. The OnLot test skips slots within 7 units of a
                        // Solid lot already placed, such as the lodge or the observatory.
                        if (Mathf.Abs(outward.X) < 0.2f || OnLot(t, pos.X, pos.Y, 7f)) continue;   // keep the street clear
                        var house = Add(LotKind.House, pos, -outward, rng.Range(8f, 10.5f), rng.Range(7f, 8.5f), t.Y);
                        // Every inner-ring house gets a trade, and in the outer ring only indices
                        // divisible by 3 do.
                        if (ring == 0 || i % 3 == 0)
                            house.Trade = Trades[TownKind.Summit][trade++ % Trades[TownKind.Summit].Length];
                    }
                }
                Add(LotKind.Bathhouse, t.C + side * 24f - dir * 22f, -side, 11f, 12f, t.Y);
                Add(LotKind.Paving, t.C, dir, 9f, 150f, t.Y);
                // Eleven lantern positions every 14 units from −70 to 70, alternating sides of the
                // street. floor(a/14) is −5 at a = −70, which is odd, so the first lantern sits on
                // the negative side. Bunting goes on every position except the central a = 0.
                for (float a = -70f; a <= 70f; a += 14f)
                {
                    float flip = ((int)Mathf.Floor(a / 14f) & 1) == 0 ? 1f : -1f;
                    Add(LotKind.Lantern, t.C + dir * a + side * 4.6f * flip, -side * flip, 0.4f, 0.4f, t.Y);
                    if (Mathf.Abs(a) > 10f) Add(LotKind.Bunting, t.C + dir * (a + 7f), dir, 11f, 5.4f, t.Y);
                }
                for (int i = 0; i < 4; i++)
                {
                    float ang = (i + 0.5f) * Mathf.Pi * 0.5f;
                    var o = new Vector2(Mathf.Sin(ang), Mathf.Cos(ang));
                    Add(LotKind.Stall, t.C + o * 13f + dir * 26f, -o, 3f, 1.9f, t.Y);
                }
                Add(LotKind.Gate, t.C + dir * 84f, dir, 9f, 2f, t.Y);
                Add(LotKind.Gate, t.C - dir * 84f, -dir, 9f, 2f, t.Y);
                Add(LotKind.Yard, t.C - side * 30f - dir * 30f, side, 6f, 5f, t.Y).Trade = "WOOD";
                return;
            }
            // The lake town is a set of decks on the water, all at DeckY: a 30×30 central square,
            // a ring of planks at radius 64, and four spokes between them.
            if (t.Kind == TownKind.Lake)
            {
                float deck = DeckY;
                Add(LotKind.Deck, t.C, dir, 30f, 30f, deck);
                Add(LotKind.ClockTower, t.C, dir, 5f, 5f, deck);
                // boardwalk ring
                for (int i = 0; i < 22; i++)
                {
                    float ang = (i + 0.5f) * Mathf.Tau / 22f;
                    var o = new Vector2(Mathf.Sin(ang), Mathf.Cos(ang));
                    Add(LotKind.Deck, t.C + o * 64f, o, 19.878359f, 5f, deck);
                }
                // spokes
                for (int i = 0; i < 4; i++)
                {
                    float ang = i * Mathf.Pi * 0.5f;
                    var o = new Vector2(Mathf.Sin(ang), Mathf.Cos(ang));
                    // Spokes are 47 long and centred at radius 38.5, so each spans 15 to 62. That
                    // reaches from the edge of the 30-unit central deck to the inner side of the
                    // ring planks.
                    Add(LotKind.Deck, t.C + o * 38.5f, o, 4.5f, 47f, deck);
                }
                // causeways to the shore
                foreach (float s in new[] { -1f, 1f })
                {
                    // The causeways east and west span 66 to 162 units from the centre. A shore
                    // street then runs from 158 out to 245, and the eastern street ends 30 units
                    // north of the line.
                    Add(LotKind.Deck, t.C + new Vector2(s * 114f, 0f), new Vector2(s, 0f), 5f, 96f, deck);
                    t.Streets.Add(new Street { A = t.C + new Vector2(s * 158f, 0f), B = t.C + new Vector2(s * 245f, s > 0f ? -30f : 0f), Half = 3.5f });
                }
                int trade = 0;
                for (int i = 0; i < 22; i++)
                {
                    float ang = (i + 0.5f) * Mathf.Tau / 22f;
                    var o = new Vector2(Mathf.Sin(ang), Mathf.Cos(ang));
                    // Skips ring slots pointing nearly due east or west, where the causeways join
                    // the ring.
                    if (Mathf.Abs(o.Y) < 0.2f) continue;
                    float depth = rng.Range(8f, 9.6f);
                    // The house is centred at 67.7 plus half its depth, so its inner face sits at
                    // 67.7, just outside the ring's outer edge at 66.5.
                    var house = Add(LotKind.House, t.C + o * (67.7f + depth * 0.5f), -o, rng.Range(8.2f, 10f), depth, deck);
                    if (i % 2 == 0) house.Trade = Trades[TownKind.Lake][trade++ % Trades[TownKind.Lake].Length];
                    // Odd slots get a boat instead of a trade, moored 4.6 beyond the house's outer
                    // face at water level (Y 0), lying along the ring's tangent.
                    if (i % 2 == 1) Add(LotKind.Boat, t.C + o * (67.7f + depth + 4.6f), new Vector2(o.Y, -o.X), 1.4f, 4f, 0f);
                }
                for (int i = 0; i < 4; i++)
                {
                    float ang = (i + 0.5f) * Mathf.Pi * 0.5f;
                    var o = new Vector2(Mathf.Sin(ang), Mathf.Cos(ang));
                    Add(LotKind.Stall, t.C + o * 13.5f, -o, 3f, 1.9f, deck);
                    float armAng = i * Mathf.Pi * 0.5f;
                    var arm = new Vector2(Mathf.Sin(armAng), Mathf.Cos(armAng));
                    // Bunting on each spoke line at radii 22, 35 and 48.
                    for (float r = 22f; r < 60f; r += 13f)
                        Add(LotKind.Bunting, t.C + arm * r, arm, 4f, 3.4f, deck).Tall = 1;
                }
                foreach (float s in new[] { -1f, 1f })
                {
                    Add(LotKind.Gate, t.C + new Vector2(s * 160f, 0f), new Vector2(s, 0f), 5.4f, 2f, deck);
                    for (float r = 78f; r < 156f; r += 19f)
                        Add(LotKind.Bunting, t.C + new Vector2(s * r, 0f), new Vector2(s, 0f), 4.5f, 3.4f, deck).Tall = 1;
                }
                Add(LotKind.Yard, t.C + new Vector2(-196f, 30f), new Vector2(0f, -1f), 10f, 5f, t.Y).Trade = "FISH";
                Add(LotKind.Stable, t.C + new Vector2(190f, 34f), new Vector2(0f, -1f), 12.5f, 5f, t.Y);
                foreach (var corner in new[] { new Vector2(1f, 1f), new Vector2(-1f, 1f), new Vector2(1f, -1f), new Vector2(-1f, -1f) })
                    Add(LotKind.Lantern, t.C + corner * 13.5f, dir, 0.4f, 0.4f, deck);
                for (int i = 0; i < 22; i += 2)
                {
                    float ang = i * Mathf.Tau / 22f;
                    var o = new Vector2(Mathf.Sin(ang), Mathf.Cos(ang));
                    Add(LotKind.Lantern, t.C + o * 61.9f, o, 0.4f, 0.4f, deck);
                }
                // shore cottages along both roads
                foreach (float s in new[] { -1f, 1f })
                    for (int i = 0; i < 3; i++)
                        Add(LotKind.House, t.C + new Vector2(s * (176f + i * 19f), i % 2 == 0 ? 14f : -15f), new Vector2(0f, i % 2 == 0 ? -1f : 1f), rng.Range(8.5f, 10.5f), rng.Range(7f, 8.5f), t.Y);
                Add(LotKind.Barn, t.C + new Vector2(-222f, 46f), new Vector2(0f, -1f), 14f, 11f, t.Y);
                Add(LotKind.Sign, t.C + new Vector2(-240f, 5f), new Vector2(-1f, 0f), 3f, 0.3f, t.Y);
                return;
            }
            // The south, north and desert kinds all share the street layout. It receives the local
            // Add so that lot seeds keep counting in the same sequence.
            LayoutStreetTown(t, rng, Add);
        }

        // a main street with a plaza in the middle and cross streets, for the south, north and desert towns
        private void LayoutStreetTown(Town t, Pcg rng, Func<LotKind, Vector2, Vector2, float, float, float, Lot> Add)
        {
            // Along/across coordinates: Local(along, across) is the centre plus along·dir plus
            // across·side. back and front bound the main-street frontage, and the plaza is a
            // square of half size plaza at the centre.
            var dir = t.Dir;
            var side = new Vector2(-dir.Y, dir.X);
            bool port = t.Kind == TownKind.North;
            bool desert = t.Kind == TownKind.Desert;
            // A large town has a 340-unit main street, a 19-unit plaza half size and two cross
            // streets. A small one has 210, 13 and a single cross street at −42. The port pushes
            // its front to 122 so the quay has room.
            float length = t.Large ? 340f : 210f;
            float back = t.Large ? -108f : -76f;
            float front = port ? 122f : t.Large ? 108f : 76f;
            float plaza = t.Large ? 19f : 13f;
            float[] crossAt = t.Large ? port ? new[] { -60f, 62f } : new[] { -60f, 60f } : new[] { -42f };
            float crossHalf = t.Large ? 64f : 48f;
            t.Streets.Add(new Street { A = t.C - dir * (length * 0.5f + 4f), B = t.C + dir * (length * 0.5f + 4f), Half = 5f });
            // The plaza is stored as a street whose half width equals the plaza half size, so
            // StreetDistance is negative throughout it.
            t.Streets.Add(new Street { A = t.C - dir * plaza, B = t.C + dir * plaza, Half = plaza });
            foreach (float at in crossAt)
                t.Streets.Add(new Street { A = t.C + dir * at - side * crossHalf, B = t.C + dir * at + side * crossHalf, Half = 4.2f });
            // Half extents of the town core. For the port: max(108, 122) + 6 = 128 along the
            // street, and 64 + 4 = 68 across it.
            t.CoreAlong = Mathf.Max(-back, front) + 6f;
            t.CoreAcross = crossHalf + 4f;
            string[] trades = Trades[t.Kind];
            int trade = 0;

            Vector2 Local(float along, float across) => t.C + dir * along + side * across;
            string NextTrade() => trades[trade++ % trades.Length];
            // True when the along-street interval from..to overlaps the plaza (±plaza + 0.5) or
            // any cross street (its half width 3.6 plus a 0.9 gap).
            bool Blocked(float from, float to)
            {
                if (from < plaza + 0.5f && to > -plaza - 0.5f) return true;
                foreach (float at in crossAt)
                    if (from < at + 3.6f + 0.9f && to > at - 3.6f - 0.9f) return true;
                return false;
            }
            // Packs lots along one frontage from from toward to. Each lot's front face sits at
            // frontAt, and its depth extends away from the street. at maps (along, across) to
            // world positions, so the same loop serves both the main and cross streets.
            void Row(Func<float, float, Vector2> at, Vector2 facing, float from, float to, float frontAt, float shops, Func<float, float, bool> blocked)
            {
                float pos = from;
                while (pos < to - 5.5f)
                {
                    float w = Mathf.Min(rng.Range(6.2f, 9.6f), to - pos);
                    float d = rng.Range(7.6f, 10.4f);
                    // If the remainder after this lot would be under 5.5, the lot stretches to
                    // fill it. A row therefore ends flush at to, with no sliver left over.
                    if (to - pos - w < 5.5f) w = to - pos;
                    // A blocked span is skipped in steps of 1.5 until the lot clears the plaza or
                    // the crossing.
                    if (blocked(pos, pos + w)) { pos += 1.5f; continue; }
                    // Each lot is drawn 0.12 narrower than its slot, which leaves a thin seam
                    // between neighbours.
                    var lot = Add(LotKind.Shop, at(pos + w * 0.5f, frontAt + Mathf.Sign(frontAt) * d * 0.5f), facing, w - 0.12f, d, t.Y);
                    if (rng.NextF() < shops) lot.Trade = NextTrade();
                    pos += w;
                    // One lot in ten is followed by a gap of 1.8 to 2.6 units.
                    if (rng.NextF() < 0.1f) pos += rng.Range(1.8f, 2.6f);
                }
            }
            Lot Yard(string what, Vector2 at, Vector2 facing, float w, float d)
            {
                var lot = Add(LotKind.Yard, at, facing, w, d, t.Y);
                lot.Trade = what;
                return lot;
            }

            // The main-street paving runs from back − 8 to front + 8.
            Add(LotKind.Paving, Local((back + front) * 0.5f, 0f), dir, 10.599999f, front - back + 16f, t.Y);
            Add(LotKind.Paving, Local(0f, 0f), dir, plaza * 2f + 1.2f, plaza * 2f + 1.2f, t.Y);
            foreach (float at in crossAt)
                Add(LotKind.Paving, Local(at, 0f), side, 8.4f, crossHalf * 2f, t.Y);

            // main street frontage on both sides
            for (int s = -1; s <= 1; s += 2)
                Row(Local, -side * s, back + 7f, front - 3f, s * 5.2999997f, 0.78f, Blocked);

            // civic buildings round the plaza
            string[] civic = port ? new[] { "HARBOURMASTER", "INN", "CUSTOMS HOUSE", "BANK" }
                           : desert ? new[] { "BANK", "SALOON" }
                           : new[] { "TOWN HALL", "INN", "BANK", "POST OFFICE" };
            // Civic halls fill each side of the plaza: two per side in a large town and one in a
            // small one. Each spans part of the plaza's 2·plaza length, sits back across the
            // street, and takes names from the civic list in order.
            int civicIndex = 0;
            for (int s = -1; s <= 1; s += 2)
            {
                float along = -plaza;
                int count = t.Large ? 2 : 1;
                for (int i = 0; i < count; i++)
                {
                    float w = plaza * 2f / count;
                    float d = rng.Range(10f, 12f);
                    // The hall's front face is 0.7 beyond the plaza edge, and its depth of 10 to
                    // 12 extends outward from there.
                    var hall = Add(LotKind.Shop, Local(along + w * 0.5f, s * (plaza + 0.7f + d * 0.5f)), -side * s, w - 0.12f, d, t.Y);
                    hall.Trade = civic[civicIndex++ % civic.Length];
                    hall.Tall = t.Kind == TownKind.Desert ? 2 : 3;
                    along += w;
                }
            }

            // cross street frontage
            foreach (float at in crossAt)
                for (int s = -1; s <= 1; s += 2)
                    for (int f = -1; f <= 1; f += 2)
                    {
                        // Cross-street frontage starts clear of the main street, or clear of the
                        // plaza when a crossing lies within the plaza. At ±60 or −42 the start is
                        // 16.8 across.
                        float from = Mathf.Abs(at) < plaza + 1f ? plaza + 13.5f : 16.8f;
                        // Here the row runs across the town, and frontAt is an offset along dir.
                        // Every span counts as unblocked, and only 30% of these lots get a trade.
                        Row((q, across) => Local(at + across, s * q), -dir * f, from, crossHalf - 2f, f * 4.2999997f, 0.3f, (x, y) => false);
                    }

            Add(LotKind.Fountain, Local(0f, 0f), dir, 8f, 8f, t.Y);
            Add(LotKind.ClockTower, Local(-plaza + 4.2f, -plaza + 4.2f), side, 5f, 5f, t.Y);
            Add(LotKind.Well, Local(plaza - 3.6f, plaza - 3.6f), -side, 3f, 3f, t.Y);
            // The stalls form a ring of radius plaza − 6.6, inside the corner lanterns.
            int stalls = t.Large ? 8 : 5;
            for (int i = 0; i < stalls; i++)
            {
                float ang = (i + 0.5f) * Mathf.Tau / stalls + 0.3f;
                var o = new Vector2(Mathf.Sin(ang), Mathf.Cos(ang));
                Add(LotKind.Stall, t.C + o * (plaza - 6.6f), -o, rng.Range(2.6f, 3.4f), 1.9f, t.Y);
            }
            for (int i = 0; i < 4; i++)
            {
                float ang = i * Mathf.Pi * 0.5f + Mathf.Pi * 0.25f;
                var o = new Vector2(Mathf.Sin(ang), Mathf.Cos(ang));
                Add(LotKind.Bunting, t.C + o * (plaza * 0.7f), new Vector2(o.Y, -o.X), plaza * 1.38f, 6.4f, t.Y).Tall = t.Kind == TownKind.South ? i % 2 : 0;
            }
            Add(LotKind.Yard, Local(-plaza + 1.6f, plaza - 6f), dir, 2.4f, 0.4f, t.Y).Trade = "NOTICES";
            foreach (float at in crossAt)
                for (float r = 24f; r < crossHalf - 6f; r += 13f)
                    foreach (float s in new[] { -1f, 1f })
                        Add(LotKind.Bunting, Local(at, s * (r + (s > 0f ? 0f : 5f))), side, 8.8f, 4.3f, t.Y).Tall = 2;
            // Main-street bunting every 17 units. Anything within plaza + 4 of the centre is
            // skipped, so none hangs over the plaza.
            for (float a = back + 12f; a < front - 6f; a += 17f)
            {
                if (Mathf.Abs(a) < plaza + 4f) continue;
                Add(LotKind.Bunting, Local(a, 0f), dir, 10.4f, 5.6f, t.Y).Tall = t.Kind == TownKind.South && ((int)(a / 17f) & 1) == 0 ? 1 : 0;
            }

            // lanterns
            for (float a = back + 6f; a < front; a += 13f)
            {
                // Lanterns every 13 units, alternating sides by the parity of floor(a/13). Spots
                // in the plaza or on a crossing are skipped.
                if (Mathf.Abs(a) < plaza + 2f || Blocked(a - 1f, a + 1f)) continue;
                float flip = ((int)Mathf.Floor(a / 13f) & 1) == 0 ? 1f : -1f;
                Add(LotKind.Lantern, Local(a, flip * 4.35f), -side * flip, 0.4f, 0.4f, t.Y);
            }
            foreach (var corner in new[] { new Vector2(1f, 1f), new Vector2(-1f, 1f), new Vector2(1f, -1f), new Vector2(-1f, -1f) })
                Add(LotKind.Lantern, Local(corner.X * (plaza - 0.8f), corner.Y * (plaza - 0.8f)), -side * corner.Y, 0.4f, 0.4f, t.Y);
            foreach (float at in crossAt)
                for (float r = 20f; r < crossHalf; r += 15f)
                {
                    Add(LotKind.Lantern, Local(at + 3.6f - 0.3f, r), -dir, 0.4f, 0.4f, t.Y);
                    Add(LotKind.Lantern, Local(at - 3.6f + 0.3f, -r - 7f), dir, 0.4f, 0.4f, t.Y);
                }

            // carts in the street
            string[] goods = { "BARRELS", "SACKS", "CRATES", "HAY" };
            // A cart that lands in the plaza or on a crossing is dropped, not retried, so a town
            // can end up with fewer carts than attempts.
            for (int i = 0; i < (t.Large ? 5 : 3); i++)
            {
                float a = rng.Range(back + 14f, front - 14f);
                if (Mathf.Abs(a) < plaza + 5f || Blocked(a - 3f, a + 3f)) continue;
                Add(LotKind.Cart, Local(a, rng.Range(-1f, 1f) < 0f ? -3f : 3f), rng.NextF() < 0.5f ? dir : -dir, 1.6f, 3.2f, t.Y).Trade = goods[rng.Range(0, goods.Length)];
            }

            Add(LotKind.Gate, Local(back - 1.5f, 0f), -dir, 10.2f, 3.2f, t.Y);
            // The port gets no front gate; its street continues to the quay instead.
            if (!port) Add(LotKind.Gate, Local(front + 1.5f, 0f), dir, 10.2f, 3.2f, t.Y);
            Add(LotKind.Sign, Local(back - 22f, -8f), -dir, 3f, 0.3f, t.Y);
            float yard = 25.6f;
            // The church goes past the front end, or in the port past the back end, because the
            // harbour fills the front.
            int churchEnd = port ? -1 : 1;
            Add(LotKind.Church, Local(churchEnd > 0 ? front + 22f : back - 24f, 21f), -side, 10f, 17f, t.Y);
            // The desert town has its own set of outbuildings and returns early, so it gets none
            // of the barn, graveyard or harbour pieces below.
            if (desert)
            {
                Add(LotKind.Smithy, Local(back + 10f, yard + 3f), -side, 6.4f, 5f, t.Y);
                Add(LotKind.Stable, Local(30f, yard + 5f), -side, 12.5f, 5f, t.Y);
                Yard("HAY", Local(46f, yard + 3f), -side, 5f, 4f);
                Add(LotKind.Corral, Local(56f, yard + 20f), -side, 16f, 12f, t.Y);
                Add(LotKind.Rail, Local(front + 30f, -40f), side, 10f, 50f, t.Y);
                Add(LotKind.Mill, Local(40f, -yard - 6f), side, 12f, 10f, t.Y);
                Add(LotKind.WaterTower, Local(58f, -yard - 6f), side, 6f, 6f, t.Y);
                Yard("GRAVES", Local(front + 44f, 44f), -side, 12f, 8f);
                Yard("CARGO", Local(20f, -yard - 4f), side, 6f, 5f);
                return;
            }
            Add(LotKind.Smithy, Local(back + 10f, yard + 3f), -side, 6.4f, 5f, t.Y);
            Add(LotKind.Stable, Local(back + 22f, yard + 5f), -side, 12.5f, 5f, t.Y);
            Yard("HAY", Local(front - 36f, yard + 3f), -side, 5f, 4f);
            Add(LotKind.Barn, Local(front - 16f, yard + 6f), -side, 13f, 10f, t.Y);
            Yard("WOOD", Local(front - 5f, yard + 3f), -side, 6f, 5f);
            // Inland street towns add a graveyard, a mill, a water tower and a corral, then stop.
            // Only the port carries on to the harbour.
            if (!port)
            {
                Yard("GRAVES", Local(back - 18f, -29f), -dir, 22f, 50f);
                Add(LotKind.Mill, Local(front - 16f, -yard - 12f), side, 12f, 12f, t.Y);
                Add(LotKind.WaterTower, Local(back - 22f, 22f), -side, 6f, 6f, t.Y);
                Add(LotKind.Corral, Local(front + 22f, -30f), side, 16f, 12f, t.Y);
                return;
            }

            // the harbour past the north end of the street
            float quay = length * 0.5f;
            // The quay centre sits at (front + quay)/2 + 4. With front 122 and quay 170 that is
            // 150, and with a depth of 58 the quay spans 121 to 179 along the street.
            Add(LotKind.Quay, Local((front + quay) * 0.5f + 4f, 0f), dir, 84f, quay - front + 10f, t.Y);
            Add(LotKind.Warehouse, Local(front + 16f, 24f), -side, 18f, 13f, t.Y).Trade = "BONDED STORE";
            Add(LotKind.Warehouse, Local(front + 16f, -24f), side, 18f, 13f, t.Y).Trade = "SHIP STORES";
            Add(LotKind.Warehouse, Local(front + 36f, -27f), side, 16f, 12f, t.Y).Trade = "WHALE OIL";
            Add(LotKind.Crane, Local(quay - 6f, 12f), dir, 4f, 4f, t.Y);
            Add(LotKind.Crane, Local(quay - 6f, -14f), dir, 4f, 4f, t.Y);
            Yard("CARGO", Local(front + 37f, 22f), -side, 9f, 7f);
            Yard("FISH", Local(front + 40f, 36f), -side, 10f, 5f);
            Yard("FISH", Local(front + 26f, -40f), side, 10f, 5f);
            // The pier is centred 99 beyond the quay end and is 190 long, so it spans quay + 4 to
            // quay + 194, at a fixed height of 1.5.
            Add(LotKind.Pier, Local(quay + 4f + 95f, 0f), dir, 7f, 190f, 1.5f);
            Add(LotKind.Lighthouse, Local(quay + 44f, 74f), -side, 9f, 9f, t.Y);
            t.Streets.Add(new Street { A = t.C + dir * quay, B = t.C + dir * (quay + 60f), Half = 5f });
            // Ships and boats sit at water level (Y 0) beyond the quay, and each boat gets a
            // random facing and a side offset of 5.2 to 6.4 units.
            Add(LotKind.Ship, Local(quay + 150f, 11.5f), dir, 9f, 38f, 0f);
            Add(LotKind.Ship, Local(quay + 112f, -13f), -dir, 11f, 48f, 0f).Tall = 2;
            for (int i = 0; i < 7; i++)
                Add(LotKind.Boat, Local(quay + 62f + i * 9f + rng.Range(-2f, 2f), (i % 2 == 0 ? 1f : -1f) * rng.Range(5.2f, 6.4f)), rng.NextF() < 0.5f ? dir : -dir, 1.4f, 4f, 0f);
        }
    }
}

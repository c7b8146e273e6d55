/*
 * Picks a site for the goblin base on generated terrain, answers local queries about it, and
 * builds its collision and decoration. FindSite scores candidate centres by the height spread
 * under an ellipse stretched along a gate axis. Mud, Inside and Arrival all measure points in that
 * gate frame through Out. Attach and Frame share the static _w, _live and _looks: the city is
 * built once on the first frame that has terrain, and later frames switch visibility and animation
 * by the camera's horizontal distance. On the instance side, PlanTowers must run before
 * PlanBridges and before any LevelY call, because it sets Level0. The Spans that PlanBridges
 * records are read later to open the rim walls, deck rails and goblin spots.
 */
using System.Collections.Generic;
using Godot;

namespace ZaltaNia;

/// The goblin advance base on the plains.
public sealed partial class GoblinCity
{
    /// <summary>
    /// Each candidate is tried with four gate headings, 0 to 135 degrees in 45-degree steps. The
    /// opposite headings are covered by the flip at the end. Ring 0 is one centre sample, and rings
    /// 1 to 7 hold 18 samples each at radius k*11.1, so the outer ring reaches 77.7 across and
    /// 77.7*Stretch along the gate.
    /// </summary>
    public static (Vector2 Site, Vector2 Gate) FindSite(TerrainGen gen)
    {
        // A bestCost of float.MaxValue means nothing has been accepted yet, and both later stages
        // test it. The default gate (0,1) survives only if no Try succeeds.
        Vector2 best = default, bestGate = new(0f, 1f); float bestCost = float.MaxValue;
        void Try(Vector2 v, float extra, bool strict)
        {
            for (int r = 0; r < 4; r++)
            {
                Vector2 g = Dir(r * Mathf.Pi / 4f), w = new(-g.Y, g.X);
                float ha = float.MaxValue, hb = float.MinValue; bool bad = false;
                // Sampling stops at the first bad sample, so ha and hb may be partial, but that
                // candidate is then rejected anyway.
                for (int k = 0; k <= 7 && !bad; k++)
                {
                    int n = k == 0 ? 1 : 18;
                    for (int i = 0; i < n && !bad; i++)
                    {
                        // Adding k to the angle staggers the rings so their samples do not line up
                        // radially. The along component is scaled by Stretch, turning the circle
                        // into an ellipse on the gate axis.
                        Vector2 rel = Dir(i * Mathf.Tau / n + k) * (k * 11.1f), p = v + g * (rel.Dot(g) * Stretch) + w * rel.Dot(w);
                        float y = gen.Height(p.X, p.Y);
                        ha = Mathf.Min(ha, y); hb = Mathf.Max(hb, y);
                        // These rules hold in both modes: inside the map, not InRange, and ground
                        // at least 2.5 high.
                        bad = !gen.InsideMap(p.X, p.Y) || gen.InRange(p.X, p.Y) || y < 2.5f;
                        if (!bad && strict)
                        {
                            // Strict mode also rejects a height change of more than 1.3 over 3
                            // units in x or z. It rejects snow above 0.05, river water within 4 of
                            // the half-width, a road within 6, and mountain above 0.02.
                            bad = Mathf.Abs(gen.Height(p.X + 3, p.Y) - y) > 1.3f || Mathf.Abs(gen.Height(p.X, p.Y + 3) - y) > 1.3f || gen.SnowAt(p.X, p.Y, y) > 0.05f
                                     || gen.Rivers != null && gen.Rivers.Query(p.X, p.Y, out var rh) && rh.Dist < rh.HalfWidth + 4f
                                     || gen.Atlas != null && (gen.Atlas.RoadDistance(p.X, p.Y) < 6f || gen.Atlas.Mountain(p.X, p.Y) > 0.02f);
                        }
                    }
                }
                // Probes 112 and 132 units out on both sides of the gate axis. 112 is also the
                // Arrival offset, so the drop point is sure to lie on ground at least 2.5 high.
                foreach (float sh in new float[] { 112f, 132f, -112f, -132f })
                {
                    Vector2 o = v + g * sh;
                    bad |= gen.Height(o.X, o.Y) < 2.5f || strict && gen.Rivers != null && gen.Rivers.Query(o.X, o.Y, out var oh) && oh.Dist < oh.HalfWidth + 8f;
                }
                // Example: samples ranging from 3.0 to 5.2 with extra 0 give a cost of 2.2, and
                // the lowest cost wins.
                float cost = hb - ha + extra;
                if (!bad && cost < bestCost) { bestCost = cost; best = v; bestGate = g; }
            }
        }
        if (gen.Atlas != null)
        {
            // Pass 0 is strict and keeps only candidates that pass the Regions filter. Pass 1 runs
            // only if pass 0 found nothing, and drops both the filter and strict mode. The grid
            // spans 0.52 to 0.85 of HalfX and -0.56 to -0.38 of HalfZ.
            for (int pass = 0; pass < 2 && bestCost == float.MaxValue; pass++)
            {
                for (float a = -0.56f; a <= -0.38f; a += 0.01f)
                    for (float d = 0.52f; d <= 0.85f; d += 0.015f)
                    {
                        var v = new Vector2(d * gen.HalfX, a * gen.HalfZ);
                        gen.Atlas.Regions(v.X, v.Y, out float first, out float m, out float c);
                        // Pass 0 keeps points with m at least 0.9, and with c and first at most
                        // 0.05.
                        if (pass == 0 && (m < 0.9f || c > 0.05f || first > 0.05f)) continue;
                        Try(v, 0f, pass == 0);
                    }
            }
        }
        // Reached when there is no Atlas, or when both grid passes failed.
        if (bestCost == float.MaxValue)
        {
            var (site, walk) = gen.RangeSite;
            Vector2 fwd = new(site.X, site.Z);
            var walk2 = new Vector2(walk.X, walk.Z);
            // Presets best to 260 units behind the site, opposite walk, so a position is returned
            // even if every Try below fails.
            best = fwd - walk2 * 260f;
            for (int r = 0; r < 24; r++)
                foreach (float off in new[] { 230f, 280f, 340f, 420f }) Try(fwd + Dir(r * Mathf.Tau / 24f) * off, off * 0.012f, false);
        }
        // Flips the gate so it never points away from the world origin. Example: best (500,-300)
        // with gate (0.707,0.707) has a dot of about 141, so the gate becomes (-0.707,-0.707).
        if (bestGate.Dot(best) > 0f) bestGate = -bestGate;
        return (best, bestGate);
    }

    /// <summary>
    /// Returns an elliptical distance in which the signed along component is divided by Stretch, so
    /// ground on the gate axis counts as nearer. along and across are always set, but the result is
    /// float.MaxValue outside an axis-aligned 140-unit box around the site.
    /// </summary>
    static float Out(TerrainGen gen, float x, float z, out float along, out float across)
    {
        var (site, gate) = gen.GoblinSite;
        float dx = x - site.X, dz = z - site.Y;
        along = dx * gate.X + dz * gate.Y; across = Mathf.Abs(-dx * gate.Y + dz * gate.X);
        if (Mathf.Abs(dx) > 140f || Mathf.Abs(dz) > 140f) return float.MaxValue;
        float n = along / Stretch;
        return Mathf.Sqrt(n * n + across * across);
    }

    /// <summary>Local mud amount around the goblin site: the camp itself and a narrow strip along the gate axis.</summary>
    public static float Mud(TerrainGen gen, float x, float z)
    {
        float near = Out(gen, x, z, out float along, out float across);
        if (near == float.MaxValue) return 0f;
        // Full mud within 69 units of elliptical distance, fading to none at 75.
        float south = 1f - Mathf.SmoothStep(69f, 75f, near); // by the camp
        // The strip is full within 2.5 of the axis and gone by 5. Along the axis it fades between
        // 114 and 130, on both sides of the site. Example: across 3.75 and along 50 gives about
        // 0.5.
        float cone = (1f - Mathf.SmoothStep(2.5f, 5f, across)) * (1f - Mathf.SmoothStep(114f, 130f, Mathf.Abs(along)));
        return Mathf.Max(south, cone);
    }

    /// <summary>Inside the cleared ground, or near the center line along the gate axis.</summary>
    public static bool Inside(TerrainGen gen, float x, float z)
    {
        float near = Out(gen, x, z, out float along, out float across);
        // The float.MaxValue test is needed because along and across are still filled in outside
        // the box. Without it, far points on the axis line would count as inside.
        return near < Cleared || (near != float.MaxValue && across < 5f && Mathf.Abs(along) < 130f);
    }

    /// <summary>Where you drop in: out along the gate direction, one unit above the ground.</summary>
    public static Vector3 Arrival(TerrainGen gen)
    {
        // Uses the same 112-unit offset that FindSite checked for dry ground.
        var (site, gate) = gen.GoblinSite; Vector2 p = site + gate * 112f;
        return new Vector3(p.X, gen.Height(p.X, p.Y) + 1f, p.Y);
    }

    /// <summary>Hooks the world's frame event; the city is built on the first frame that has terrain and unhooked when the world leaves the tree.</summary>
    public static void Attach(World w)
    {
        // Clearing the statics drops any city built for an earlier World. Frame compares _w with
        // its own w, so a handler left from another World does nothing.
        _w = w; _live = null; _looks = null;
        var tree = w.GetTree();
        void Frame() => GoblinCity.Frame(w);
        tree.ProcessFrame += Frame;
        // The statics are cleared only if they still belong to this World, so a later Attach to
        // another World is not undone.
        w.TreeExiting += () =>
        {
            tree.ProcessFrame -= Frame;
            if (_w == w) { _w = null; _live = null; _looks = null; }
        };
    }

    static void Frame(World w)
    {
        if (_w != w || !GodotObject.IsInstanceValid(w) || w.Gen == null) return;
        if (_live == null)
        {
            var gen = w.Gen;
            var (c, gate) = gen.GoblinSite;
            // Heights are given relative to the site centre, so the instance plans in local
            // coordinates. The root sits at the centre with Y 0, so local heights stay world
            // heights.
            _live = new GoblinCity(gen.Seed, (x, z) => gen.Height(c.X + x, c.Y + z), gate);
            var root = new Node3D { Name = "GoblinCity", Position = new Vector3(c.X, 0, c.Y) };
            w.AddChild(root);
            // Collision is always built, even headless. The meshes are built only when a display
            // exists.
            _live.BuildBodies(root);
            if (!Game.IsHeadless)
            {
                ulong tk = Time.GetTicksMsec();
                _looks = new Node3D { Name = "Looks" }; root.AddChild(_looks);
                _live.BuildLooks(_looks);
                Game.Log($"Goblin city at {c.X:0},{c.Y:0}: {_live.Towers.Count} towers, {_live.Bridges.Count} bridges, "
                    + $"{_live.Huts.Count} huts, {_live.Pots.Count} pots, {_live._gobs.Count} goblins, "
                    + $"drawn in {Time.GetTicksMsec() - tk} ms");
            }
            else Game.Log($"Goblin city at {c.X:0},{c.Y:0}: {_live.Huts.Count} huts");
        }
        // In headless runs _looks stays null, so each frame returns here after the build.
        if (_looks == null || !GodotObject.IsInstanceValid(_looks)) return;
        var cam = w.GetViewport()?.GetCamera3D();
        if (cam == null) return;
        Vector3 dXYZ = cam.GlobalPosition - _looks.GlobalPosition;
        float d = new Vector2(dXYZ.X, dXYZ.Z).Length();
        // Only horizontal distance counts. Detailed looks show within 470 units and the skyline
        // within 2600. The checks before each assignment avoid setting Visible every frame.
        bool near = d < 470f, far = d < 2600f;
        if (_looks.Visible != near) _looks.Visible = near;
        if (_live.Skyline != null && _live.Skyline.Visible != far) _live.Skyline.Visible = far;
        if (near) _live.Tick(Time.GetTicksMsec() / 1000.0, (float)w.GetProcessDeltaTime(), dXYZ);
    }

    // === model side: building + planning below
    public float LevelY(int k) => Level0 + k * Rise;

    /// <summary>
    /// The first placement is fixed, 19.5 units to the side of the gate heading, and later code
    /// treats Towers[0] as the arrival tower. Then each tier ring gets up to Count towers, each
    /// from up to 300 random tries. A tower whose tries all fail is simply left out.
    /// </summary>
    void PlanTowers()
    {
        AddTower(Dir(_gateAng + Mathf.Pi / 2f) * 19.5f, 5.5f, 0, 5, 15.5f, 0, 1f);

        // Each row gives the ring radius, the gd size, the kind and the number of towers.
        var tiers = new (float Offset, float Gd, int Kind, int Count)[]
        {
            (33f,  4.4f, 1, 3),
            (44f,  4.4f, 1, 4),
            (18.3f, 3.3f, 2, 2),
            (44f,  3.4f, 2, 2),
            (54.5f, 3.6f, 2, 5),
        };
        int style = 0;
        foreach (var (rad, gd, kind, n) in tiers)
            for (int k = 0; k < n; k++)
                for (int t = 0; t < 300; t++)
                {
                    float ang = _rp.Range(0, Mathf.Tau), lv = _rp.Range(0, 1), qy = _rp.Range(-0.5f, 0.5f);
                    Vector2 pos = Dir(ang) * rad;
                    // A tower is kept only if the absolute projection of its position on _s
                    // exceeds gd + 4.4.
                    bool ok = Mathf.Abs(pos.Dot(_s)) > gd + 4.4f;
                    // Keeps centres at least 15 apart between two kind-2 towers and 19 apart
                    // otherwise. This relies on _towerQ being indexed in step with Towers.
                    for (int q = 0; q < _towerQ.Count && ok; q++) ok = (_towerQ[q] - pos).Length() >= (kind == 2 && Towers[q].Kind == 2 ? 15f : 19f);
                    if (!ok) continue;
                    // style cycles the fourth argument through 2 to 4 for kind 1 and 1 to 3 for
                    // kind 2. The fifth argument is gd times 2.3 to 2.9, or 2 to 2.5, and the sign
                    // of the last argument alternates.
                    AddTower(pos, gd, kind, kind == 1 ? 2 + style % 3 : 1 + style % 3,
                        kind == 1 ? gd * Mathf.Lerp(2.3f, 2.9f, lv) : gd * Mathf.Lerp(2f, 2.5f, lv), qy, (style % 2 == 0) ? 1f : -1f);
                    style++; break;
                }

        // Level 0 sits above the highest ground any footprint covers.
        float top = float.MinValue;
        foreach (var w in Towers) top = Mathf.Max(top, w.Ground);
        // Level 0 sits 9.5 above the highest tower ground. Top is worked out only after this,
        // because LevelY depends on Level0.
        Level0 = top + 9.5f;
        foreach (var w in Towers) w.Top = LevelY(w.Levels - 1) + 3.4f + 0.14f * w.Cap;
        var arrive = Towers[0];
        // Take is called at a point 2.3 past the arrival tower's radius, along its Yaw.
        Take(arrive.P + Dir(arrive.Yaw) * (arrive.R + 2.3f), 2.2f);
    }

    /// <summary>
    /// Clamps the projection to the segment. The 1e-6 floor avoids dividing by zero when a equals
    /// b.
    /// </summary>
    static float SegDist(Vector2 p, Vector2 a, Vector2 b)
    {
        var v = b - a; float t = Mathf.Clamp((p - a).Dot(v) / Mathf.Max(v.LengthSquared(), 1e-6f), 0f, 1f);
        return ((a + v * t) - p).Length();
    }

    /// <summary>
    /// Only proper crossings count: both products must be strictly negative, so touching or
    /// collinear segments return false.
    /// </summary>
    static bool Cross(Vector2 a, Vector2 b, Vector2 c, Vector2 d)
    {
        static float S(Vector2 p, Vector2 q, Vector2 r) => (q.X - p.X) * (r.Y - p.Y) - (q.Y - p.Y) * (r.X - p.X);
        return S(a, b, c) * S(a, b, d) < 0f && S(c, d, a) * S(c, d, b) < 0f;
    }

    /// <summary>
    /// Greedy pass, level by level: the candidate pairs with the shortest gaps are tried first, and
    /// each accepted bridge can block later ones.
    /// </summary>
    void PlanBridges()
    {
        // Lowest level first, as the footprints are.
        for (int lv = 0; lv < 5; lv++)
        {
            float y = LevelY(lv);
            var edges = new List<(float Gap, int A, int B)>();
            for (int i = 0; i < Towers.Count; i++)
                for (int j = i + 1; j < Towers.Count; j++)
                {
                    var A = Towers[i]; var B = Towers[j];
                    if (A.Levels <= lv || B.Levels <= lv) continue;
                    // gap is the distance between the two deck rims plus 0.6. Only gaps from 4 to
                    // 46 become candidates.
                    float gap = (A.P - B.P).Length() - (A.R + A.Deck + B.R + B.Deck) + 0.6f;
                    if (gap >= 4f && gap <= 46f) edges.Add((gap, i, j));
                }
            // Equal gaps are ordered by the key A*100+B, so the result does not depend on the
            // sort's stability.
            edges.Sort((p, q) => p.Gap == q.Gap ? (p.A * 100 + p.B).CompareTo(q.A * 100 + q.B) : p.Gap.CompareTo(q.Gap));
            foreach (var (_, i, j) in edges)
            {
                var A = Towers[i]; var B = Towers[j];
                Vector2 dir = (B.P - A.P).Normalized();
                float adir = Mathf.Atan2(dir.Y, dir.X);
                bool avail = true; int ca = 0, cb = 0;
                // A new span must differ by more than 0.75 rad from every span already on this
                // level of either tower, and each tower takes at most 3 spans per level.
                foreach (var (sl, sa) in A.Spans) if (sl == lv) { ca++; avail &= Mathf.Abs(Mathf.Wrap(sa - adir, -Mathf.Pi, Mathf.Pi)) > 0.75f; }
                foreach (var (sl, sa) in B.Spans) if (sl == lv) { cb++; avail &= Mathf.Abs(Mathf.Wrap(sa - (adir + Mathf.Pi), -Mathf.Pi, Mathf.Pi)) > 0.75f; }
                if (!avail || ca >= 3 || cb >= 3) continue;
                // Both ends stop 0.3 inside the deck rim, so the bridge overlaps each deck.
                Vector2 x0 = A.P + dir * (A.R + A.Deck - 0.3f), x1 = B.P - dir * (B.R + B.Deck - 0.3f);
                for (int t = 0; t < Towers.Count && avail; t++)
                {
                    if (t == i || t == j) continue;
                    var W = Towers[t];
                    // A tower whose cap top (Top + 0.75*Cap) is more than 0.5 below the deck
                    // cannot block the bridge.
                    if (W.Top + W.Cap * 0.75f < y - 0.5f) continue;
                    // Towers that have this level need deck radius + 1.2 of clearance. Shorter
                    // ones need only Cap + 1.0 around the centre.
                    avail = SegDist(W.P, x0, x1) > (W.Levels > lv ? W.R + W.Deck + 1.2f : W.Cap + 1.0f);
                }
                // A hut passes if it is far enough from the segment, or if its ground + 9.3 is
                // more than 0.6 below the deck.
                foreach (var H in Huts) avail &= SegDist(H.P, x0, x1) > H.R * 2.1f + 1.5f || _h(H.P.X, H.P.Y) + 9.3f < y - 0.6f;
                // Bridges on different levels may cross in plan, but bridges on the same level may
                // not.
                foreach (var (_, _, sl, sa, sb) in Bridges) avail &= sl != lv || !Cross(x0, x1, sa, sb);
                if (!avail) continue;
                // Each tower records the heading toward the other tower, so B's angle is adir + π.
                Bridges.Add((i, j, lv, x0, x1)); A.Spans.Add((lv, adir)); B.Spans.Add((lv, adir + Mathf.Pi));
            }
        }
    }

    /// <summary>
    /// Step i sits three staves past Yaw, turning one way or the other with the sign of Turn.
    /// </summary>
    static float StepAng(Tower t, int i) => t.Yaw + t.Turn * (i + 3) * StaveAng;
    /// <summary>
    /// A modulo that is never negative. Example: Mod(-1) is StairN-1.
    /// </summary>
    static int Mod(int a) => (a % StairN + StairN) % StairN;

    /// <summary>
    /// A step's tread top is Ground + (step+1)*StepUp, as in TowerBodies. This returns the step
    /// whose tread is nearest to level k.
    /// </summary>
    int DoorStep(Tower t, int k) => Mathf.RoundToInt((LevelY(k) - t.Ground) / StepUp) - 1;
    static int StaveOf(Tower t, int step) => Mod((int)t.Turn * (step + 3));

    /// <summary>
    /// Lists the vertical (from, to) openings that stave j needs in a hollow tower's wall: the
    /// ground door centred on Yaw, plus one door per level beside the stair's arrival step.
    /// </summary>
    List<(float, float)> Gaps(Tower t, int j)
    {
        var g = new List<(float, float)>();
        // j must be StairN-1, 0 or 1. The middle stave gets the full DoorHigh and the two side
        // staves are 0.5 lower. The ground door starts at float.MinValue so the wall below it
        // opens too.
        int step = Mod(j + 1); if (step <= 2) // top landing, one tave clear of the turn
        {
            var pos = t.P + Dir(t.Yaw) * t.R;
            g.Add((float.MinValue, _h(pos.X, pos.Y) + DoorHigh - (step == 1 ? 0f : 0.5f)));
        }
        for (int k = 0; k < t.Levels; k++)
        {
            // Uses the same three-stave pattern as the ground door, centred one stave back from
            // the stave that holds the level's door step.
            int s = Mod(j - StaveOf(t, DoorStep(t, k)) + 1);
            if (s <= 2) g.Add((LevelY(k), LevelY(k) + DoorHigh - (s == 1 ? 0f : 0.5f)));
        }
        return g;
    }

    void TowerBodies(StaticBody3D body)
    {
        void Box(Vector2 p, float cc, Vector3 size, float ang) => body.AddChild(new CollisionShape3D { Shape = new BoxShape3D { Size = size }, Transform = new Transform3D(Face(ang), new Vector3(p.X, cc, p.Y)) });
        void Cyl(Vector2 p, float lo, float hi, float ct) => body.AddChild(new CollisionShape3D { Shape = new CylinderShape3D { Radius = ct, Height = hi - lo }, Position = new Vector3(p.X, (lo + hi) * 0.5f, p.Y) });
        foreach (var t in Towers)
        {
            const float Sink = -3f;
            // The cap collider is two stacked cylinders, a wide lower one and a narrower upper
            // one.
            float cbase = t.Top + 0.1f * t.Cap, half = t.Cap * 0.62f;
            Cyl(t.P, cbase, cbase + half * 0.45f, t.Cap * 0.93f);
            Cyl(t.P, cbase + half * 0.45f, cbase + half * 0.86f, t.Cap * 0.62f);
            float outer = t.R + t.Deck;
            for (int k = 0; k < t.Levels; k++)
            {
                float yk = LevelY(k);
                // On solid towers the deck ring overlaps the body by 0.2. On hollow ones it stops
                // 0.15 outside the wall.
                float inner = t.R + (t.Hollow ? 0.15f : -0.2f);
                for (int i = 0; i < 24; i++)
                {
                    float d = i * Mathf.Tau / 24;
                    // Each of the 24 boxes is a full chord wide at the outer radius, plus 0.05, so
                    // neighbouring segments close the seams.
                    Box(t.P + Dir(d) * ((inner + outer) * 0.5f), yk - 0.20f,
                        new Vector3(2 * outer * Mathf.Tan(Mathf.Pi / 24) + 0.05f, 0.4f, outer - inner), d);
                }
                // The rim wall, left open where a bridge leaves the deck (InSpan).
                for (int i = 0; i < 48; ++i)
                {
                    float d = i * Mathf.Tau / 48;
                    // The opening is the 1.25 bridge half-width turned into an angle, plus half a
                    // segment.
                    if (InSpan(t, k, d, 1.25f / outer + Mathf.Pi / 48)) continue;
                    Box(t.P + Dir(d) * (outer - 0.1f), yk + 0.5f,
                        new Vector3(2 * outer * Mathf.Tan(Mathf.Pi / 48) + 0.04f, 1f, 0.14f), d);
                }
            }
            if (!t.Hollow) continue;
            // The inner floor starts 3 below ground, so the stair column and lower steps reach
            // under the terrain.
            float floor = t.Ground + Sink;
            Cyl(t.P, floor, t.Top, 0.6f);
            for (int s = 0; s < StairN; s++)
            {
                float ang = t.Yaw + s * StaveAng;
                // Sorted by start, and cur only grows, so overlapping gaps merge. The MinValue
                // ground-door gap makes its first Piece negative, so it is skipped.
                var gaps = Gaps(t, s); gaps.Sort((x, y) => x.Item1.CompareTo(y.Item1));
                void Piece(float from, float to)
                {
                    if (to - from > 0.05f) Box(t.P + Dir(ang) * (t.R - 0.25f), (from + to) * 0.5f,
                        new Vector3(2 * t.R * Mathf.Tan(Mathf.Pi / 40) + 0.06f, to - from, 0.5f), ang);
                }
                float cur = floor;
                foreach (var (from, to) in gaps) { Piece(cur, from); cur = Mathf.Max(cur, to); }
                Piece(cur, t.Top);
            }
            int doorStep = DoorStep(t, t.Levels - 1);
            // Steps run from 8 below ground to 3 past the top door step. Steps past doorStep keep
            // its height, which forms a flat landing.
            for (int step = -8; step <= doorStep + 3; step++)
            {
                float ang = StepAng(t, step);
                float tread = t.Ground + (Mathf.Min(step, doorStep) + 1) * StepUp;
                Box(t.P + Dir(ang) * ((0.45f + t.R - 0.5f) * 0.5f), tread - 0.15f,
                    new Vector3(2 * (t.R - 0.5f) * Mathf.Tan(Mathf.Pi / 40) + 0.14f, 0.3f, t.R - 0.95f), ang);
            }
            // Mounting tread tips at each level.
            for (int k = 0; k < t.Levels; k++)
            {
                // A wider tread tip at every level's door step joins the stair to the deck.
                float tread = StepAng(t, DoorStep(t, k));
                Box(t.P + Dir(tread) * (t.R - 0.1f), LevelY(k) - 0.20f,
                    new Vector3(2 * t.R * Mathf.Tan(3 * Mathf.Pi / 40) + 0.1f, 0.4f, 0.9f), tread);
            }
        }
        // The goblin highway.
        foreach (var (_, _, lv, A, B) in Bridges)
        {
            var d = (B - A).Normalized(); var nrm = new Vector2(-d.Y, d.X);
            var mid = (A + B) * 0.5f; float len = (B - A).Length(), an = Mathf.Atan2(d.Y, d.X), y = LevelY(lv);
            // A plank deck between two thin gunwales.
            Box(mid, y - 0.175f, new(2.1f, 0.35f, len + 0.5f), an);
            // The gunwales sit 1.0 to each side and are 0.2 shorter than the span.
            Box(mid + nrm * 1.0f, y + 0.5f, new(0.12f, 1f, len - 0.2f), an);
            Box(mid - nrm * 1.0f, y + 0.5f, new(0.12f, 1f, len - 0.2f), an);
        }
    }

    static bool InSpan(Tower t, int level, float ang, float half)
    {
        foreach (var (sl, sa) in t.Spans)
            if (sl == level && Mathf.Abs(Mathf.Wrap(sa - ang, -Mathf.Pi, Mathf.Pi)) < half) return true;
        return false;
    }

    /// <summary>
    /// The radius flares by up to 0.9 at the ground and decays with height on a 2.2 scale. Example:
    /// 2.2 above ground adds about 0.33, plus a small sine ripple.
    /// </summary>
    static float Skin(Tower t, float y, float ang)
    {
        float bulge = 0.9f * Mathf.Exp(-Mathf.Max((y - t.Ground), 0) / 2.2f);
        return t.R + bulge + 0.05f + 0.05f * Mathf.Sin(ang * 3 + y * 0.35f + t.Style);
    }

    // === model side: the goblin look ============================================================================
    Vector3 Up3(Vector2 p, float y) => new(p.X, y, p.Y);

    // The doorway dressing: a stone arch, maybe a skull above it, and a lamp hung from a bracket beside it.
    void DoorDress(Tower t, float ang, float y, float out_, bool glow)
    {
        var b = Face(ang);
        float span = t.R * Mathf.Tan(3 * Mathf.Pi / 40);
        var center = Up3(t.P + Dir(ang) * out_, y);
        for (int i = 0; i <= 12; ++i) // the arch: 13 blocks
        {
            // The arch runs from -0.15 to π+0.15 rad, so its feet dip just below the horizontal.
            float th = Mathf.Lerp(-0.15f, Mathf.Pi + 0.15f, i / 12f);
            var pos = center + b * new Vector3(Mathf.Cos(th) * span * 1.08f, Mathf.Sin(th) * (DoorHigh - 0.15f), 0.05f);
            _c.Ball(pos, new(V(0.5f, 0.7f), V(0.45f, 0.6f), V(0.45f, 0.6f)), Stone * V(0.8f, 1.2f), 6,
                new Basis(Vector3.Up, V(0, 3)));
        }
        // About 60 percent of doors get a skull above the arch.
        if (Chance(0.6f)) Skull(center + Vector3.Up * (DoorHigh + 0.25f) + Flat(Dir(ang), 0) * 0.25f, 0.5f, b, glow);
        var hookBase = center + b * new Vector3(span * 1.3f, 1.6f, 0);
        var barEnd = hookBase + Flat(Dir(ang), 0) * 0.8f + Vector3.Up * 0.3f;
        var hook = barEnd - Vector3.Up * 0.4f;
        _c.Pipe([hookBase, hookBase + Flat(Dir(ang), 0) * 0.45f + Vector3.Up * 0.35f, barEnd], 0.045f, 0.03f, Wood);
        _c.Tube(barEnd, hook + Vector3.Up * 0.14f, 0.008f, 0.008f, Dark * 2f);
        var lampCol = Chance(0.5f) ? new Color(0.7f, 1f, 0.35f) : new Color(1f, 0.6f, 0.2f);
        _gl.Ball(hook, new Vector3(0.26f, 0.34f, 0.26f), lampCol, 8); // emissive
        _c.Torus(hook + Vector3.Up * 0.15f, 0.08f, 0.018f, Iron * 2f, 7, 3);
    }

    void DeckLooks(Tower t, int k)
    {
        float yk = LevelY(k);
        float r = t.R + t.Deck;
        float depth = t.Deck;
        _c.Lathe(new Transform3D(Basis.Identity, Up3(t.P, yk)),
        [
            (t.R * 0.98f, -1.9f), (t.R + 0.5f * depth, -0.8f),
            (r + 0.1f, -0.22f), (r + 0.14f, -0.06f), (r, 0f), (t.R - 0.02f, 0f),
        ], Shelf * 0.55f, Cream * 0.95f, StairN, true);
        // Posts stand about 1.25 apart around the rim. ear is that same 1.25 turned into an angle.
        int n = Mathf.RoundToInt(Mathf.Tau * r / 1.25f);
        float ear = 1.25f / r;
        Vector3 prev = default; bool gone = false;
        for (int i = 0; i <= n; ++i)
        {
            float d = i * Mathf.Tau / n;
            // Resetting gone keeps the rope from spanning the bridge opening.
            if (InSpan(t, k, d, ear)) { gone = false; continue; } // bridge span
            var top = Up3(t.P + Dir(d) * (r - 0.12f), yk - 0.1f);
            var bot = top + Vector3.Up * V(1.05f, 1.25f) + Flat(Dir(d), 0) * V(0f, 0.12f);
            // At i == n the angle comes back to 0, so no second post is placed there. The ropes
            // only close the loop to the first post.
            if (i < n)
            {
                _c.Tube(top, bot, 0.055f, 0.04f, Wood * V(0.7f, 1.15f), 5, true);
                if (i % 5 == 2)
                {
                    if (Chance(0.5f)) Skull(bot + Vector3.Up * 0.14f, 0.26f, Face(d), Chance(0.3f));
                    else _gl.Ball(bot + Vector3.Up * 0.16f, new Vector3(0.2f, 0.26f, 0.2f), Chance(0.5f) ? new Color(0.7f, 1f, 0.35f) : new Color(1f, 0.6f, 0.2f), 7);
                }
            }
            // Two ropes run from the previous post, with the second hanging 0.5 lower.
            if (gone) { _c.Tube(prev, bot - Vector3.Up * 0.12f, 0.022f, 0.022f, Sack * 0.55f, 4); _c.Tube(prev - Vector3.Up * 0.5f, bot - Vector3.Up * 0.62f, 0.02f, 0.02f, Sack * 0.5f, 4); }
            prev = bot - Vector3.Up * 0.12f; gone = true;
        }
        // Hanging strings under the deck edge, each ending in a glowing blob or a rag.
        for (int i = 0; i < 3 + (int)depth; i++)
        {
            float d = V(0, Mathf.Tau), l = V(0.5f, 1.6f);
            var pos = Up3(t.P + Dir(d) * (r - 0.1f), yk - 0.2f);
            var lv = pos - Vector3.Up * l;
            _c.Tube(pos, lv, 0.008f, 0.008f, Dark * 2f);
            if (Chance(0.6f)) _gl.Ball(lv - Vector3.Up * 0.12f, new Vector3(0.2f, 0.27f, 0.2f), Goo[Pick(Goo.Length)], 7);
            else _c.Ball(lv - Vector3.Up * 0.25f, new(0.16f, 0.55f, 0.03f), Rag * V(0.7f, 1.6f), 6, Face(d));
        }
        // Goblins on the deck, clear of bridge spans and the stair landing.
        for (int u = 0; u < (t.Kind == 0 ? 3 : 1 + Pick(2)); u++)
        {
            float d = V(0, Mathf.Tau);
            if (InSpan(t, k, d, ear * 1.6f)) continue;
            // Keeps goblins at least 0.5 rad away from where the stair meets this level.
            if (t.Hollow && Mathf.Abs(Mathf.Wrap(d - StepAng(t, DoorStep(t, k)), -Mathf.Pi, Mathf.Pi)) < 0.5f) continue;
            bool centre = Chance(0.5f);
            // A goblin in the middle of the deck stands with a hammer, and one nearer the wall
            // sits, with a bundle 40 percent of the time.
            Static(t.P + Dir(d) * (t.R + depth * (centre ? 0.72f : 0.5f)), d,
                centre ? GoblinAct.Stand : GoblinAct.Sit,
                centre ? GoblinCarry.Hammer : (Chance(0.4f) ? GoblinCarry.Bundle : GoblinCarry.None),
                V(0.9f, 1.2f), Pick(5), 0f, yk);
        }
    }
}

/*
 * Holds part of the goblin city: a server-side self-test, the hut, goblin and tower data types,
 * colour tables, tower placement and the collision footprints. ClimbTest runs once per tick and
 * keeps its progress in static fields: _ctT and _ctPhaseT count time, and _ctStep, _ctPath and
 * _ctWp track the phase and route. It steers the player toward waypoints by setting yaw and a
 * BotInput delegate. Step 9 ends the test for good. Solids lazily yields (centre, radius, height)
 * discs for every blocking object, and only towers that are not hollow count as blocking.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace ZaltaNia;

public sealed partial class GoblinCity
{
    /// <summary>
    /// Steps run in order: 0 sets up the climb, 1 walks it, 2 sets up a bridge, 3 crosses it and 4
    /// finishes. Each walking phase logs PASSED or FAILED and then moves to the next step.
    /// </summary>
    public static void ClimbTest(World w, Player p, float dt)
    {
        // Nothing runs unless the variable is set, this instance runs server logic and a live city
        // exists. Once _ctStep reaches 9 the test never runs again.
        if (Environment.GetEnvironmentVariable("ZALTANIA_GOBLIN_TEST") == null || !Game.RunsServerLogic
            || _live == null || _ctStep >= 9)
        {
            return;
        }

        _ctT += dt;
        _ctPhaseT += dt;
        var test = Environment.GetEnvironmentVariable("ZALTANIA_GOBLIN_TEST");
        // From 4 s on, this retries the mount once per second until the player is mounted. At 10 s
        // it teleports to Arrival, and at 13 s it checks the result.
        if (test == "dragon")
        {
            if (_ctStep == 0 && _ctT > 4f && !p.Mounted && _ctPhaseT > 1f)
            {
                _ctPhaseT = 0f;
                // The loop with break takes only the first mount. If Mounts.All is empty, no mount
                // happens and the check at 13 s fails.
                foreach (var d in Mounts.All)
                {
                    p.Teleport(d.Pos + Vector3.Up * 0.3f);
                    Mounts.RequestMount(d.Id);
                    break;
                }
            }

            if (_ctStep == 0 && _ctT > 10f)
            {
                _ctStep = 1;
                Game.Log($"GOBLIN TEST dragon: mounted {p.Mounted} at {p.State.Pos:0}; teleporting");
                w.ChatTeleport(p.PeerId, Arrival(w.Gen) + Vector3.Up * 2f, true);
            }

            if (_ctStep == 1 && _ctT > 13f)
            {
                _ctStep = 9;
                var gate = Arrival(w.Gen);
                Vector3? dragonPos = null;
                foreach (var d in Mounts.All)
                {
                    if (d.Rider == p.PeerId)
                    {
                        dragonPos = d.Pos;
                    }
                }

                // A pass needs three things: the player is mounted, some mount names this peer as
                // rider, and the horizontal distance to the gate is under 150. For example, an
                // offset of (90, 120) gives exactly 150 and fails.
                Game.Log($"GOBLIN TEST dragon {(p.Mounted && dragonPos.HasValue && new Vector2(p.State.Pos.X - gate.X, p.State.Pos.Z - gate.Z).Length() < 150 ? "PASSED" : "FAILED")}"
                    + $": mounted {p.Mounted}, rider at {p.State.Pos:0}, dragon at {dragonPos:0}, gate at {gate:0}");
            }

            return;
        }

        var city = _live;
        var centre = w.Gen.GoblinSite.Item1;
        // Adds the GoblinSite centre to a city-local offset, but takes the height as an absolute
        // world Y.
        Vector3 Wp(Vector2 local, float ax) => new(centre.X + local.X, ax, centre.Y + local.Y);
        var t0 = city.Towers[0];
        var outward = Dir(t0.Yaw);

        // 1. onto a bridge tower's open top deck
        if (_ctStep == 0 && _ctT > 3f)
        {
            // The first waypoint is at ground level, 1.2 m inside the tower wall.
            _ctPath = [Wp(t0.P + outward * (t0.R - 1.2f), t0.Ground)];
            var top = city.DoorStep(t0, t0.Levels - 1);
            // Only every second step becomes a waypoint. With top = 7, steps 0, 2, 4 and 6 are
            // used, each at height Ground + (step + 1) × StepUp. The last waypoint stands 1.8 m
            // outside the radius at the top deck's height.
            for (var step = 0; step <= top; step += 2)
            {
                _ctPath.Add(Wp(t0.P + Dir(StepAng(t0, step)) * (t0.R - 1.6f), t0.Ground + (step + 1) * StepUp));
            }

            _ctPath.Add(Wp(t0.P + Dir(StepAng(t0, top)) * (t0.R + 1.8f), city.LevelY(t0.Levels - 1)));
            // Spawn outside the tower.
            var spawn = t0.P + outward * (t0.R + 4f);
            // The 0.4 m lift keeps the spawn above the terrain height that _h returns.
            p.Teleport(Wp(spawn, city._h(spawn.X, spawn.Y) + 0.4f));
            _ctStep = 1;
            _ctWp = 0;
            _ctPhaseT = 0f;
            Game.Log($"GOBLIN TEST climb: {top + 1} steps to the top deck at y {city.LevelY(t0.Levels - 1):0.00}, ground {t0.Ground:0.00}");
        }

        if (_ctStep == 1 || _ctStep == 3)
        {
            if (_ctPath != null)
            {
                var me = p.State.Pos;
                var err = _ctPath[_ctWp] - me;
                // A waypoint counts as reached within 0.6 m horizontally and 1.5 m vertically. At
                // most one waypoint advances per tick.
                if (new Vector2(err.X, err.Z).Length() < 0.6f && Mathf.Abs(err.Y) < 1.5f)
                {
                    _ctWp++;
                }

                var done = _ctWp >= _ctPath.Count;
                // Each walking phase gives up after 140 s. Incrementing the step turns 1 into 2
                // (bridge setup) and 3 into 4 (finish), and clearing BotInput stops the forced
                // walking.
                if (done || _ctPhaseT > 140f)
                {
                    var goal = _ctPath[^1];
                    Game.Log($"GOBLIN TEST {(_ctStep == 1 ? "climb" : "bridge")} {(done ? "PASSED" : "FAILED")}: waypoint {_ctWp}/{_ctPath.Count} after {_ctPhaseT:0.0} s, feet at y {me.Y:0.00} (goal {goal.Y:0.00}), {new Vector2(goal.X - me.X, goal.Z - me.Z).Length():0.0} m from the goal, health {p.State.Health:0}");
                    p.BotInput = null;
                    _ctStep++;
                    _ctPhaseT = 0f;
                    return;
                }

                // The offset is recomputed because _ctWp may have just advanced. It is still in
                // range, since done was false.
                err = _ctPath[_ctWp] - me;
                // The negated offset turns the player to face the waypoint, which matches Godot's
                // -Z forward direction.
                p.Yaw = Mathf.Atan2(-err.X, -err.Z);
                p.Pitch = 0f;
                // The delegate holds forward movement on every input poll until it is cleared.
                p.BotInput = (ref MoveInput i) => i.MoveY = 1f;
            }
        }

        // 2. across a bridge from a tower's deck
        if (_ctStep == 2)
        {
            // The step is set to 9 first, so the test ends quietly if no bridge touches tower 0.
            _ctStep = 9;
            foreach (var b in city.Bridges)
            {
                var (a, c2, y, p0, p1) = b;
                // Uses the first bridge with either end at tower index 0. The player starts 1.4 m
                // behind p0 and must reach 1.4 m past p1, at that level's height.
                if (a == 0 || c2 == 0)
                {
                    var bd = (p1 - p0).Normalized();
                    var y0 = city.LevelY(y);
                    _ctPath = [Wp(p1 + bd * 1.4f, y0)];
                    p.Teleport(Wp(p0 - bd * 1.4f, y0 + 0.3f));
                    _ctWp = 0;
                    _ctStep = 3;
                    _ctPhaseT = 0f;
                    Game.Log($"GOBLIN TEST bridge: {(p1 - p0).Length():0.0} m at level {y}, y {y0:0.00}");
                    break;
                }
            }
        }

        // Step 4 is only reached after the bridge phase has logged, so this closes the test.
        if (_ctStep == 4)
        {
            _ctStep = 9;
        }
    }

    static readonly (float f, float hi)[] Lanes =
    [(9, 2.2f), (27, 1.3f), (38.5f, 0.9f), (49.5f, 0.9f), (59.5f, 0.85f), (67.3f, 0.8f)];

    public sealed class Hut { public Vector2 P; public float R, Yaw; public int Style; public bool Hall; }
    sealed class Gob
    {
        public GoblinModel M;
        public int Kind;
        public float Lane = 1, Ang, Speed, Wob, WobF, Ph, Along, Side, Lo, Hi, Yaw, Up;
        public float Dir = 1;
        public double Pause, NextPause;
        public Vector2 P, From, To;
    }

    /// <summary>
    /// Kind 2 towers are solid and appear in Solids. Kind sets Deck: 3.4 for kind 0, 2.6 for kind
    /// 1, and 2.3 otherwise.
    /// </summary>
    public sealed class Tower
    {
        public Vector2 P;
        public float R, Ground, Top, Cap, Yaw;
        public int Kind, Levels, Style;
        public bool Hollow => Kind != 2;
        public float Deck => Kind == 0 ? 3.4f : Kind == 1 ? 2.6f : 2.3f;
        public float Turn = 1f;
        public readonly List<(int lane, float y)> Spans = [];
    }

    private static readonly Color Shelf = new(0.62f, 0.36f, 0.13f);

    static readonly Color Bone = new(0.86f, 0.82f, 0.68f), Wood = new(0.33f, 0.22f, 0.12f);
    static readonly Color Dark = new(0.06f, 0.05f, 0.045f), Iron = new(0.11f, 0.11f, 0.12f);
    static readonly Color Sack = new(0.6f, 0.5f, 0.3f), Gold = new(0.95f, 0.72f, 0.16f);
    static readonly Color Rag = new(0.36f, 0.2f, 0.13f), Stone = new(0.36f, 0.35f, 0.32f);
    static readonly Color Cream = new(0.66f, 0.6f, 0.44f), Slime = new(0.22f, 0.36f, 0.09f);
    static readonly Color Fire = new(1f, 0.5f, 0.1f);

    static readonly Color[] WallCols =
    [
        new(0.47f, 0.38f, 0.26f), new(0.40f, 0.38f, 0.33f), new(0.36f, 0.35f, 0.23f), new(0.5f, 0.42f, 0.33f)
    ];
    static readonly Color[] CapCols =
    [
        new(0.42f, 0.1f, 0.07f), new(0.3f, 0.14f, 0.32f), new(0.46f, 0.26f, 0.09f), new(0.13f, 0.28f, 0.24f),
        new(0.42f, 0.35f, 0.12f), new(0.26f, 0.07f, 0.09f), new(0.34f, 0.22f, 0.13f), new(0.2f, 0.24f, 0.34f)
    ];
    public static readonly Color[] Goo =
        [new(0.35f, 0.95f, 0.15f), new(0.72f, 0.22f, 0.95f), new(1f, 0.55f, 0.1f), new(0.85f, 0.9f, 0.2f),
        new(0.85f, 0.08f, 0.1f), new(0.1f, 0.85f, 0.75f), new(0.55f, 0.42f, 0.12f)];

    static readonly (float, float)[] Pill = [(0f, 0f), (0.44f, 0f), (0.5f, -0.35f), (0.38f, -1f), (0f, -1f)];

    /// <summary>
    /// Ov converts q into p, and p sets the ground height and a yaw of Atan2(-p.Y, -p.X) plus
    /// jitter. Style is the tower's index in the list. _towerQ and _taken store q rather than p,
    /// and _taken reserves a disc 0.6 larger than R.
    /// </summary>
    void AddTower(Vector2 q, float R, int kind, int levels, float cap, float yawJit, float turn)
    {
        var p = Ov(q);
        Towers.Add(new Tower
        {
            P = p, R = R, Kind = kind, Levels = levels, Cap = cap,
            Ground = _h(p.X, p.Y), Yaw = Mathf.Atan2(-p.Y, -p.X) + yawJit,
            Turn = turn, Style = Towers.Count
        });
        _towerQ.Add(q);
        _taken.Add((q, R + 0.6f));
    }

    /// <summary>
    /// Radii are padded slightly: huts by 6% and pots by 12%. The third value is a height: 9 for
    /// halls and 5 for other huts.
    /// </summary>
    public IEnumerable<(Vector2 pos, float rad, float top)> Solids()
    {
        foreach (var hu in Huts)
        {
            yield return (hu.P, hu.R * 1.06f, hu.Hall ? 9f : 5f);
        }

        foreach (var (pos, r, _) in Pots)
        {
            yield return (pos, r * 1.12f, r * 1.4f);
        }

        foreach (var st in Stems)
        {
            yield return st;
        }

        foreach (var w in Wells)
        {
            yield return (w, 1.05f, 1f);
        }

        foreach (var q in Barrels)
        {
            yield return (q, 0.42f, 0.95f);
        }

        foreach (var sen in Watch)
        {
            yield return (sen, 0.5f, Rise);
        }

        foreach (var tw in Towers)
        {
            // Hollow towers yield no disc, which lets ClimbTest's stair waypoints at R − 1.6 be
            // reached.
            if (!tw.Hollow)
            {
                yield return (tw.P, tw.R, tw.Top - tw.Ground);
            }
        }

        // Wall posts come from a ring at 1.05. Posts inside the gate are skipped so the gateway
        // stays open.
        foreach (var (u, _) in WallRing(1.05f))
        {
            if (!InGate(u))
            {
                yield return (u, 0.6f, 3.4f);
            }
        }

        for (var s = 0; s < 4; s++)
        {
            // Even s gives +3.9 along _s and odd s gives −3.9. For s = 0 and 1 the posts sit at _g
            // × HalfLong, and for s = 2 and 3 at _g × −100.
            yield return (_g * (s >= 2 ? -100f : HalfLong) + _s * (s % 2 == 0 ? 3.9f : -3.9f), 0.6f, 4.5f);
        }
    }
}

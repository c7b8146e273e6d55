/*
 * The scorpion colony at run time, built from its ScorpionPlan in hub-local coordinates (the plan's
 * centre C is the origin; its trails and routes are world points and are moved by -C). The
 * constructor settles its people: the queen on the hall's throne drum, soldiers on the guard
 * plinths, mothers on their nursery mounds, workers milling round each chamber's lane and hauling
 * loads out along the ramp routes, and lone wanderers on the wild trails. BuildBodies gives the
 * colony its colliders: a cylinder for every post the plan lists and a thin convex plate for every
 * closed cell of the domes and tunnel roofs. The static half attaches the colony to a World,
 * builds it on the first frame that has terrain, and runs the colony walk test
 * (ZALTANIA_SCORPION_TEST): from the arrival point down the open ramp into the great hall.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace ZaltaNia;

public sealed partial class ScorpionCity
{
    /// <summary>One scorpion: still, circling a centre, or walking a route out and back.</summary>
    private sealed class Bug
    {
        public ScorpionModel M;
        public ScorpionKind Kind;
        public ScorpionLoad Load;
        public float Size, Yaw, Y, Speed, Pause;
        public bool Brood, Guard;
        public Vector2 P, C;
        public float R, A, Dir = 1f, D;
        public int Route = -1, Hint = 1;
    }

    private readonly ScorpionPlan _p;
    private readonly Func<float, float, float> _h;
    private readonly List<Bug> _bugs = new();
    private Pcg _r;

    /// <summary>Scorpions within the colony's ground (198 m of the hub).</summary>
    public int Count
    {
        get
        {
            int n = 0;
            foreach (var b in _bugs) if (b.P.LengthSquared() < 198f * 198f) n++;
            return n;
        }
    }

    public ScorpionCity(ScorpionPlan plan, Func<float, float, float> height)
    {
        _p = plan;
        _h = height;
        _r = new Pcg(Pcg.Hash(plan.Seed, 9103, 57));
        var hall = plan.Chambers[0];
        Add(new Bug { Kind = ScorpionKind.Queen, Size = 9f, P = Vector2.Zero, Y = hall.Floor + 4.6f, Yaw = YawOf(plan.G) });
        foreach (var g in plan.Guards())
            Add(new Bug { Kind = ScorpionKind.Soldier, Size = 2.6f, P = g, Y = plan.Base(g) + 1.5f, Yaw = YawOf(g), Guard = true });
        foreach (var it in plan.Things)
            if (it.Kind == ScorpionPlan.Thing.Mother)
                Add(new Bug { Kind = ScorpionKind.Pale, Size = 1.4f + it.R * 0.3f, P = it.P, Y = it.Y + it.H * 0.4f, Yaw = it.Yaw, Brood = true });
        for (int i = 0; i < plan.Chambers.Count; i++)
        {
            var c = plan.Chambers[i];
            int n = c.Kind == ScorpionPlan.Room.Hall ? 5 : 2;
            for (int k = 0; k < n; k++)
            {
                var (kind, load) = c.Kind switch
                {
                    ScorpionPlan.Room.Brood => (ScorpionKind.Worker, ScorpionLoad.Egg),
                    ScorpionPlan.Room.Larder => (ScorpionKind.Worker, ScorpionLoad.Bone),
                    ScorpionPlan.Room.Resin => (ScorpionKind.Worker, ScorpionLoad.Resin),
                    ScorpionPlan.Room.Nursery => (ScorpionKind.Pale, ScorpionLoad.None),
                    ScorpionPlan.Room.Moult => (ScorpionKind.Soldier, ScorpionLoad.None),
                    _ => (k % 2 == 0 ? ScorpionKind.Worker : ScorpionKind.Soldier, k % 3 == 0 ? ScorpionLoad.Egg : ScorpionLoad.None),
                };
                float r = c.Kind == ScorpionPlan.Room.Hall ? _r.Range(10f, 12.5f) : c.Lane;
                Add(new Bug
                {
                    Kind = kind, Load = load, Size = kind == ScorpionKind.Soldier ? 2.4f : kind == ScorpionKind.Pale ? 1.4f : 1.7f,
                    C = c.P, R = r, A = _r.Range(0f, Mathf.Tau), Dir = _r.NextF() < 0.5f ? -1f : 1f, Speed = _r.Range(0.5f, 1.1f),
                });
            }
        }
        // haulers on the ramp routes, in step with the routes' phases; one wanderer on each wild trail
        var loads = new[] { ScorpionLoad.Cactus, ScorpionLoad.Rock, ScorpionLoad.Lizard, ScorpionLoad.Bone, ScorpionLoad.None };
        for (int i = 0; i < plan.Routes.Count; i++)
        {
            var rt = plan.Routes[i];
            bool home = (rt.Pts[0] - plan.C).Length() < ScorpionPlan.Flat;
            for (int k = 0; k < (home ? 2 : 1); k++)
                Add(new Bug
                {
                    Kind = home ? ScorpionKind.Worker : ScorpionKind.Soldier, Size = home ? 1.7f : 2.4f,
                    Load = home ? loads[(i + k) % loads.Length] : ScorpionLoad.None, Route = i,
                    D = rt.Total * ((rt.Phase + k * 0.5f) % 1f), Speed = _r.Range(1.2f, 2f), Dir = k == 0 ? 1f : -1f,
                });
        }
        foreach (var b in _bugs) Move(b, 0f);
    }

    private void Add(Bug b) => _bugs.Add(b);

    /// <summary>Yaw that turns a model's -Z forward along d.</summary>
    private static float YawOf(Vector2 d) => Mathf.Atan2(-d.X, -d.Y);

    /// <summary>Moves one scorpion on by dt along its route or circle and sets its height and heading.</summary>
    private float Move(Bug b, float dt)
    {
        float spd = 0f;
        if (b.Pause > 0f) b.Pause -= dt;
        else if (b.Route >= 0)
        {
            var rt = _p.Routes[b.Route];
            spd = b.Speed;
            b.D += b.Dir * spd * dt;
            // out to the trail's end and back home again, with a rest at either end
            if (b.D > rt.Total || b.D < 0f) { b.D = Mathf.Clamp(b.D, 0f, rt.Total); b.Dir = -b.Dir; b.Pause = _r.Range(2f, 8f); }
            b.P = rt.At(b.D, out var dir, ref b.Hint) - _p.C;
            b.Yaw = YawOf(dir * b.Dir);
            b.Y = _h(b.P.X, b.P.Y);
        }
        else if (b.R > 0f)
        {
            spd = b.Speed;
            b.A += b.Dir * spd / b.R * dt;
            b.P = b.C + new Vector2(Mathf.Cos(b.A), Mathf.Sin(b.A)) * b.R;
            b.Yaw = YawOf(new Vector2(-Mathf.Sin(b.A), Mathf.Cos(b.A)) * b.Dir);
            b.Y = _h(b.P.X, b.P.Y);
            if (dt > 0f && _r.NextF() < dt * 0.05f) b.Pause = _r.Range(1f, 5f);
        }
        return spd;
    }

    // ------------------------------------------------------------------ bodies

    /// <summary>Colliders: every post of the plan as a cylinder, every closed shell cell as a thin plate.</summary>
    public void BuildBodies(Node3D root)
    {
        var body = new StaticBody3D { Name = "ScorpionSolids", CollisionLayer = Layers.Props, CollisionMask = 0 };
        root.AddChild(body);
        int n = 0;
        void Put(CollisionShape3D s)
        {
            if (++n % 400 == 0)
            {
                body = new StaticBody3D { Name = "ScorpionSolids" + n, CollisionLayer = Layers.Props, CollisionMask = 0 };
                root.AddChild(body);
            }
            body.AddChild(s);
        }
        foreach (var (p, r, lo, hi) in _p.Posts())
            Put(new CollisionShape3D
            {
                Shape = new CylinderShape3D { Radius = r, Height = hi - lo },
                Position = new Vector3(p.X, (lo + hi) * 0.5f, p.Y),
            });
        foreach (var s in _p.Shells())
        {
            var inward = Inward(s);
            for (int g = 0; g < s.Nv; g++)
                for (int i = 0; i < s.Nu; i++)
                {
                    if (s.Skip[g * s.Nu + i]) continue;
                    var q = Cell(s, i, g);
                    var mid = (q[0] + q[1] + q[2] + q[3]) * 0.25f;
                    var nn = (q[1] - q[0]).Cross(q[2] - q[0]).Normalized();
                    if (nn.Dot(inward(mid) - mid) < 0f) nn = -nn;
                    var pts = new Vector3[8];
                    for (int k = 0; k < 4; k++) { pts[k] = q[k]; pts[k + 4] = q[k] + nn * 0.5f; }
                    Put(new CollisionShape3D { Shape = new ConvexPolygonShape3D { Points = pts } });
                }
        }
    }

    /// <summary>The four corners of shell cell (i, g).</summary>
    private static Vector3[] Cell(ScorpionPlan.Shell s, int i, int g)
    {
        int a = g * (s.Nu + 1) + i, b = a + s.Nu + 1;
        return new[] { s.P[a], s.P[a + 1], s.P[b + 1], s.P[b] };
    }

    /// <summary>A point inside the shell for a point on it: the chamber's floor centre, or 5 m below a roof.</summary>
    private Func<Vector3, Vector3> Inward(ScorpionPlan.Shell s)
    {
        if (s.Chamber < 0) return m => m + Vector3.Down * 5f;
        var c = _p.Chambers[s.Chamber];
        return _ => new Vector3(c.P.X, c.Floor, c.P.Y);
    }

    // ------------------------------------------------------------------ the world

    private static World _w;
    private static ScorpionCity _live;
    private static Node3D _solids, _looks;
    private static int _wtStep, _wtWp;
    private static float _wtT;
    private static List<Vector3> _wtPath;

    /// <summary>Where a visitor arrives: 80 m out along the gate axis, before the open ramp down to the hall; null without a colony.</summary>
    public static Vector3? Arrival(TerrainGen gen)
    {
        if (gen?.Scorpions is not { } p) return null;
        var at = p.C + p.G * 80f;
        return new Vector3(at.X, gen.Height(at.X, at.Y) + 1f, at.Y);
    }

    /// <summary>Hooks the colony's per-frame work onto the world's tree; it is built on the first frame with terrain.</summary>
    public static void Attach(World w)
    {
        _w = w;
        _live = null;
        _solids = _looks = null;
        _wtStep = 0;
        _wtT = 0f;
        var tree = w.GetTree();
        Action frame = () => Frame(w);
        tree.ProcessFrame += frame;
        w.TreeExiting += () =>
        {
            tree.ProcessFrame -= frame;
            if (_w == w) { _w = null; _live = null; _solids = _looks = null; }
        };
    }

    private static void Frame(World w)
    {
        if (_w != w || !GodotObject.IsInstanceValid(w) || w.Gen?.Scorpions is not { } plan) return;
        var gen = w.Gen;
        if (_live == null)
        {
            var c = plan.C;
            _live = new ScorpionCity(plan, (x, z) => gen.Height(c.X + x, c.Y + z));
            _solids = new Node3D { Name = "ScorpionColony", Position = new Vector3(c.X, 0f, c.Y) };
            w.AddChild(_solids);
            _live.BuildBodies(_solids);
            Game.Log($"Scorpion colony at {c.X:0},{c.Y:0}: {plan.Chambers.Count} chambers, {plan.Tunnels.Count} tunnels, {_live.Count} scorpions at home, {plan.Routes.Count} routes");
        }
        if (Game.IsHeadless) return;
        var cam = w.GetViewport()?.GetCamera3D();
        if (cam == null) return;
        var eye = cam.GlobalPosition - _solids.GlobalPosition;
        float d = new Vector2(eye.X, eye.Z).Length();
        if (_looks == null)
        {
            if (d > 2500f) return;
            ulong t0 = Time.GetTicksMsec();
            _looks = new Node3D { Name = "Looks" };
            _solids.AddChild(_looks);
            _live.BuildLooks(_looks);
            Game.Log($"Scorpion colony drawn in {Time.GetTicksMsec() - t0} ms");
        }
        bool near = d < 3000f;
        if (_looks.Visible != near) _looks.Visible = near;
        if (near) _live.Tick(Time.GetTicksMsec() / 1000.0, (float)w.GetProcessDeltaTime(), eye);
    }

    /// <summary>The colony walk test (ZALTANIA_SCORPION_TEST): from the arrival point down the open ramp to the queen's drum.</summary>
    public static void WalkTest(World w, Player p, float dt)
    {
        if (System.Environment.GetEnvironmentVariable("ZALTANIA_SCORPION_TEST") == null || !Game.RunsServerLogic || _live == null || _wtStep >= 2) return;
        _wtT += dt;
        var plan = _live._p;
        var cc = new Vector3(plan.C.X, 0f, plan.C.Y);
        if (_wtStep == 0)
        {
            if (_wtT < 3f) return;
            _wtPath = new List<Vector3>();
            foreach (float d in new[] { 72f, 60f, 45f, 30f, 20f, 10f })
            {
                var q = plan.G * d;
                _wtPath.Add(cc + new Vector3(q.X, _live._h(q.X, q.Y), q.Y));
            }
            p.Teleport(Arrival(w.Gen).Value);
            _wtStep = 1;
            _wtT = 0f;
            _wtWp = 0;
            Game.Log($"SCORPION TEST: from {Arrival(w.Gen).Value:0} down the ramp to the hall floor (y {plan.Chambers[0].Floor:0.00}), {_wtPath.Count} waypoints");
            return;
        }
        var feet = p.State.Pos;
        var goal = _wtPath[_wtWp] - feet;
        if (new Vector2(goal.X, goal.Z).Length() < 0.8f && Mathf.Abs(goal.Y) < 1.5f) _wtWp++;
        bool done = _wtWp >= _wtPath.Count;
        if (done || _wtT > 90f)
        {
            Game.Log($"SCORPION TEST {(done ? "PASSED" : "FAILED")}: waypoint {_wtWp}/{_wtPath.Count} after {_wtT:0.0} s, feet at {feet - cc:0.0}, health {p.State.Health:0}");
            p.BotInput = null;
            _wtStep = 2;
            return;
        }
        goal = _wtPath[_wtWp] - feet;
        p.Yaw = Mathf.Atan2(-goal.X, -goal.Z);
        p.Pitch = 0f;
        p.BotInput = static (ref MoveInput i) => { i.MoveY = 1f; };
    }
}

/*
 * The castle's per-frame life and its self-checks. Tick drains the queued building work a few
 * milliseconds at a time, walks the White Witch through her Round (a Watch stop looks about, a
 * Cast stop raises the staff, lights the beam and ring and starts the flurry, the Sit stop puts
 * her on the throne with her lap drawn over the seat; Hold keeps her at the first stop of the named
 * kind), and animates flames, flickering lights, banners, wisps, wolves and the Heart near the
 * camera. Verify walks the castle's routes sample by sample over the planned solids and reports
 * their clearance and steepest rise; SolidTrials gives a stand-off point and target for walking
 * into a few solids of every kind.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace ZaltaNia;

public sealed partial class WitchCity
{
    /// <summary>One frame: cam and player are relative to the castle's root.</summary>
    public void Tick(double time, float dt, Vector3 cam, Vector3? player)
    {
        // building work queued by BuildLooks: at least one piece a frame, then up to 4 ms
        if (_todo.Count > 0)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            do _todo.Dequeue()(); while (_todo.Count > 0 && sw.ElapsedMilliseconds < 4);
        }
        if (new Vector2(cam.X, cam.Z).Length() > 700f) return;
        float t = (float)(time % 100000.0);
        foreach (var (n, s, ph) in _flames)
        {
            n.Scale = new Vector3(s * (0.9f + 0.1f * Mathf.Sin(t * 7f + ph)), s * (0.85f + 0.2f * Mathf.Sin(t * 9.3f + ph) * Mathf.Sin(t * 3.1f + ph)),
                s * (0.9f + 0.1f * Mathf.Cos(t * 6f + ph)));
            n.Rotation = new Vector3(0f, t * 0.6f + ph, 0f);
        }
        foreach (var (l, e, ph) in _flicker)
            l.LightEnergy = e * (0.85f + 0.15f * Mathf.Sin(t * 8f + ph) * Mathf.Sin(t * 2.7f + ph * 2f));
        foreach (var (n, b, ph, amp) in _banners)
            n.Basis = b * new Basis(Vector3.Right, amp * Mathf.Sin(t * 1.1f + ph) + amp * 0.5f * Mathf.Sin(t * 2.7f + ph * 1.3f));
        foreach (var (n, c, r, y, sp, ph) in _wisps)
        {
            float a = t * sp + ph;
            n.Position = Up3(c + Dir(a) * r, y + 0.6f * Mathf.Sin(a * 2.3f));
            n.Scale = Vector3.One * (0.8f + 0.25f * Mathf.Sin(t * 3f + ph));
        }
        if (_heart != null)
        {
            _heart.Rotation = new Vector3(0f, t * 0.3f, 0f);
            _heart.Scale = Vector3.One * (1f + 0.04f * Mathf.Sin(t * 2.2f));
        }
        TickWolves(t, dt, cam, player);
        TickWitch(t, dt, player);
    }

    private void TickWolves(float t, float dt, Vector3 cam, Vector3? player)
    {
        foreach (var w in _wolves)
        {
            float spd = 0f;
            if (w.Mode == 1)
            {
                // pace an arc of the lane about Home, halting a while at each end
                if (w.Halt > 0f) w.Halt -= dt;
                else
                {
                    spd = w.Speed;
                    w.S += w.Dir * spd / WolfLane * dt;
                    if (Mathf.AngleDifference(w.Home, w.S) * w.Dir > 0.9f) { w.Dir = -w.Dir; w.Halt = V(1f, 4f); }
                }
                w.N.Position = At(L(CourtA, 0f) + Dir(w.S) * WolfLane);
                w.Yaw = Mathf.LerpAngle(w.Yaw, YawTo(Dir(w.S + Mathf.Pi / 2f) * w.Dir), Mathf.Min(1f, dt * 6f));
                w.N.Rotation = new Vector3(0f, w.Yaw, 0f);
            }
            var to = player is { } pl ? pl - w.N.Position : new Vector3(999f, 0f, 0f);
            bool near = to.LengthSquared() < 14f * 14f;
            w.M.Act = w.Mode == 1 ? (near && spd == 0f ? WolfAct.Alert : WolfAct.Stand)
                : near ? (w.Home == 3 ? WolfAct.Sit : WolfAct.Alert) : w.Home == 3 ? WolfAct.Sleep : WolfAct.Sit;
            w.M.LookYaw = near ? Mathf.AngleDifference(w.Yaw, YawTo(new Vector2(to.X, to.Z))) : 0f;
            if ((w.N.Position - cam).LengthSquared() < 150f * 150f) w.M.Animate(t, dt, spd);
        }
    }

    private void TickWitch(float t, float dt, Vector3? player)
    {
        if (_witchNode == null) return;
        // Hold names a kind of stop (watch, cast, sit, pass): she goes straight to the first such stop and stays
        Do hd = Do.Pass;
        bool held = Hold != null && Enum.TryParse(Hold, true, out hd);
        if (held && Round[_wLeg].Item3 != hd)
        {
            _wLeg = Array.FindIndex(Round, r => r.Item3 == hd);
            held = _wLeg >= 0;
            if (!held) _wLeg = 0;
            _wAt = new Vector2(Round[_wLeg].Item1, Round[_wLeg].Item2);
            _wArrived = true;
            _wT = 0f;
        }
        var (ax, az, act, hold, flag) = Round[_wLeg];
        var goal = new Vector2(ax, az);
        float len = act switch { Do.Watch or Do.Sit => hold, Do.Cast => 5f, _ => 0f };
        if (!_wArrived)
        {
            var to = goal - _wAt;
            float d = to.Length();
            _wSpeed = Mathf.MoveToward(_wSpeed, d < 0.8f ? 0.5f : 1.15f, dt * 1.5f);
            float step = _wSpeed * dt;
            if (d <= step) { _wAt = goal; _wArrived = true; _wT = 0f; }
            else
            {
                _wAt += to / d * step;
                _wYaw = Mathf.LerpAngle(_wYaw, YawTo(L(to.X, to.Y)), Mathf.Min(1f, dt * 5f));
            }
        }
        else
        {
            _wSpeed = Mathf.MoveToward(_wSpeed, 0f, dt * 3f);
            _wT += dt;
            // she faces out over the court to watch and cast, across the overlook at a flagged stop
            var face = act == Do.Pass ? Vector2.Zero : flag > 0f ? _s * Mathf.Sign(az) : _g;
            if (face != Vector2.Zero) _wYaw = Mathf.LerpAngle(_wYaw, YawTo(face), Mathf.Min(1f, dt * 2.5f));
            if (!held && _wT >= len) { _wLeg = (_wLeg + 1) % Round.Length; _wArrived = false; }
        }
        bool casting = _wArrived && act == Do.Cast && _wT > 0.6f && (held || _wT < len - 0.8f);
        bool sitting = _wArrived && act == Do.Sit && (held || _wT < len - 1.6f);
        _wCast = Mathf.MoveToward(_wCast, casting ? 1f : 0f, dt * 1.5f);
        _wSit = Mathf.MoveToward(_wSit, sitting ? 1f : 0f, dt * 0.8f);
        _castGlow = Mathf.MoveToward(_castGlow, _wCast, dt * 2f);
        _cloakLift = Mathf.Lerp(_cloakLift, _wSpeed / 1.15f + _wCast * 0.6f, Mathf.Min(1f, dt * 2f));

        // sitting slides her back from the throne's foot onto the seat, hips on the cushion
        float along = Mathf.Lerp(_wAt.X, SitHips, _wSit);
        float seat = TerraceY + 0.5625f + 0.7f;
        float y = Mathf.Lerp(TerraceFloor(_wAt.X, _wAt.Y), seat + 0.12f - _pelvis.Y * Tall, _wSit);
        _witchNode.Position = Up3(L(along, _wAt.Y), y);
        _witchNode.Rotation = new Vector3(0f, _wYaw, 0f);
        if (_lap != null) _lap.Visible = _wSit > 0.9f;

        // the head turns to a player close by, otherwise sweeps slowly while she watches
        float hy = 0f, hp = 0f;
        if (player is { } pl && (pl - _witchNode.Position).LengthSquared() < 14f * 14f)
        {
            var d = pl - (_witchNode.Position + Vector3.Up * 1.9f);
            hy = Mathf.Clamp(Mathf.AngleDifference(_wYaw, YawTo(new Vector2(d.X, d.Z))), -1.1f, 1.1f);
            hp = Mathf.Clamp(Mathf.Atan2(d.Y, new Vector2(d.X, d.Z).Length()), -0.5f, 0.5f);
        }
        else if (_wArrived && act == Do.Watch) hy = 0.9f * Mathf.Sin(t * 0.35f);
        _headYaw = Mathf.Lerp(_headYaw, hy, Mathf.Min(1f, dt * 3f));
        _headPitch = Mathf.Lerp(_headPitch, hp, Mathf.Min(1f, dt * 3f));

        if (_cloak != null) _cloak.Rotation = new Vector3(-0.22f * _cloakLift - 0.03f * Mathf.Sin(t * 1.7f), 0f, 0.02f * Mathf.Sin(t * 1.1f));
        if (_skirt != null) _skirt.Rotation = new Vector3(0.04f * _wSpeed * Mathf.Sin(t * 5.5f), 0f, 0.03f * _wSpeed * Mathf.Sin(t * 2.75f));
        if (_staff != null) _staff.Rotation = new Vector3(-1.0f * _wCast + 0.1f * _wSpeed * Mathf.Sin(t * 2.75f), 0f, 0.05f);
        if (_staffLight != null) _staffLight.LightEnergy = 1.4f + 3.5f * _castGlow * (0.85f + 0.15f * Mathf.Sin(t * 13f));
        if (_beam != null) { _beam.Visible = _wCast > 0.5f; _beam.Scale = new Vector3(1f, 1f + 7f * _wCast, 1f); }
        if (_ring != null)
        {
            _ring.Visible = _wCast > 0.05f;
            _ring.Scale = Vector3.One * (0.6f + 0.8f * _wCast);
            _ring.Rotation = new Vector3(0f, t * 0.8f, 0f);
        }
        if (_flurry != null) _flurry.Emitting = _wCast > 0.3f;

        if (_witch == null) return;
        _witch.Riding = _wSit > 0.5f;
        _witch.Animate(_witchNode.Position, 0f, 0f, true, dt);
        _witch.Living(t, 1f - Mathf.Min(1f, _wSpeed), 1.2f);
        _witch.HeadTo(_headYaw, _headPitch);
        _witch.LeftArm(_wCast * 0.9f, _wSit);
        var sx = _staff.Transform;
        _witch.HoldStaff(sx * new Vector3(0f, StaffGrip, 0f), sx.Basis * Vector3.Up, sx.Basis * Vector3.Right, 0.026f);
        _pelvis = _witch.BoneAt("Bip01 Pelvis");
    }

    // ------------------------------------------------------------------ checks

    /// <summary>Whether the part's footprint holds the point (spikes never count as floor).</summary>
    private static bool Holds(Part pt, Vector2 p)
    {
        if (pt.Shape == 1) return (p - pt.P).Length() <= pt.R;
        if (pt.Shape != 0) return false;
        var off = p - pt.P;
        var fw = Dir(pt.Ang);
        return Mathf.Abs(off.Dot(new Vector2(fw.Y, -fw.X))) <= pt.Sx * 0.5f && Mathf.Abs(off.Dot(fw)) <= pt.Sz * 0.5f;
    }

    /// <summary>The highest floor under p that a walker at reach could step onto: ground or a part's top.</summary>
    private float FloorAt(Vector2 p, float reach)
    {
        float y = G(p);
        foreach (var pt in Parts)
            if (pt.Hi > y && pt.Hi <= reach && Holds(pt, p)) y = pt.Hi;
        return y;
    }

    /// <summary>The walkability of the castle's routes: one line each.</summary>
    public string Verify()
    {
        var t = Towers[0];
        var spiral = new List<Vector2>();
        for (int step = TowerDoor1; step <= TowerDoor2; step++) spiral.Add(t.P + Dir(StepAng(t, step)) * 2.75f);
        spiral.Add(t.P + Dir(StepAng(t, TowerDoor2)) * 6.4f);
        var round = new List<Vector2>();
        foreach (var r in Round) round.Add(L(r.Item1, r.Item2));
        var routes = new (string Name, List<Vector2> Pts, float Y)[]
        {
            ("gate to the stair", new() { L(190f, 0f), L(101f, 0f), L(87f, 0f), L(39f, 14f), L(-5f, 12f), L(-46f, 0f), L(StairS + 0.3f, 0f) }, G(L(190f, 0f))),
            ("stair to the terrace", new() { L(StairS + 0.3f, 0f), L(-72f, 0f) }, CourtY),
            ("the witch's round", round, TerraceY),
            ("terrace to the tower", new() { L(-77f, 20f), L(TowerA, 30f), L(TowerA, 53.4f), L(TowerA, 56.6f) }, TerraceY),
            ("up the tower", spiral, TowerLevel(t, 1)),
        };
        var sb = new System.Text.StringBuilder();
        foreach (var (name, pts, y0) in routes)
        {
            float y = FloorAt(pts[0], y0 + 0.45f), rise = 0f, least = float.MaxValue, run = 0f;
            string near = "";
            Vector3 worst = default;
            for (int i = 1; i < pts.Count; i++)
            {
                float seg = (pts[i] - pts[i - 1]).Length();
                run += seg;
                int n = Mathf.Max(1, Mathf.CeilToInt(seg / 0.4f));
                for (int k = 1; k <= n; k++)
                {
                    var p = pts[i - 1].Lerp(pts[i], (float)k / n);
                    float ny = FloorAt(p, y + 0.45f);
                    rise = Mathf.Max(rise, ny - y);
                    y = ny;
                    float c = Clearance(new Vector3(p.X, y, p.Y), 0.3f, 1.7f, out var what);
                    if (c < least) { least = c; near = what; worst = new Vector3(p.X, y, p.Y); }
                }
            }
            bool ok = least > 0.3f && rise < 0.45f;
            sb.Append($"  {name}: {run:0} m, ends at y {y:0.00}, least clearance {least:0.00} m by {near} at {worst:0.0}, steepest rise {rise:0.00} m: {(ok ? "walkable" : "BLOCKED")}\n");
        }
        return sb.ToString();
    }

    /// <summary>Walk-into trials: for a few solids of every kind, a free stand-off point beside it and its centre to walk at.</summary>
    public List<(string What, Vector3 From, Vector2 Toward)> SolidTrials()
    {
        var list = new List<(string What, Vector3 From, Vector2 Toward)>();
        var per = new Dictionary<Look, int>();
        // a stand-off 1.5 m out on one of four sides, on a floor the solid rises well above
        bool Try(string what, Vector2 c, Vector2 fw, float ex, float ez, float lo, float hi)
        {
            var side = new Vector2(fw.Y, -fw.X);
            foreach (var (d, e) in new[] { (fw, ez), (-fw, ez), (side, ex), (-side, ex) })
            {
                var q = c + d * (e + 1.5f);
                float y = FloorAt(q, lo + 0.5f);
                if (y + 1f >= hi || y < lo - 1.5f || Clearance(new Vector3(q.X, y, q.Y), 0.3f, 1.7f, out _) < 0.6f) continue;
                list.Add((what, new Vector3(q.X, y + 0.05f, q.Y), c));
                return true;
            }
            return false;
        }
        for (int i = 0; i < Parts.Count; i++)
        {
            var p = Parts[i];
            per.TryGetValue(p.Look, out int had);
            if (had >= 2) continue;
            bool box = p.Shape == 0;
            float r = box ? 0f : p.R * (p.Shape == 2 ? 0.85f : 1f);
            if (Try($"{p.Look} {i}", p.P, box ? Dir(p.Ang) : Vector2.Right, box ? p.Sx * 0.5f : r, box ? p.Sz * 0.5f : r, p.Lo, p.Hi))
                per[p.Look] = had + 1;
        }
        int goblins = 0, dragons = 0;
        foreach (var st in Statues)
        {
            bool dragon = st.Kind == StatueKind.Dragon;
            if (st.Kind != StatueKind.Goblin && !dragon || (dragon ? dragons : goblins) >= 3) continue;
            float r = dragon ? 3f * DragonScale(st) : 0.45f * st.Size;
            if (Try(dragon ? "dragon statue" : "goblin statue", st.P, Vector2.Right, r, r, st.Y, st.Y + (dragon ? 3f : 1.3f * st.Size)))
                if (dragon) dragons++; else goblins++;
        }
        return list;
    }
}

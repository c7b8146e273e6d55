/*
 * The colony's looks and its per-frame life. BuildLooks draws the domes and tunnel roofs from the
 * plan's shells (open cells left out), the spires, pylons, hall pillars, throne drum, gate claws,
 * the ring of stings, guard plinths and the rib arches over the ramps, then the props of every
 * chamber and of the plateau, a few lights, and one ScorpionModel for every scorpion. Tick moves
 * every scorpion along its round and poses those near the eye, raising their threat when the eye
 * comes close.
 */
using System.Collections.Generic;
using Godot;

namespace ZaltaNia;

public sealed partial class ScorpionCity
{
    /// <summary>
    /// Threat and lights reuse these base colours, often scaled by a factor such as Shell * 1.5f or
    /// Amber * 0.6f rather than declaring a new colour.
    /// </summary>
    private static readonly Color Sand = new(0.66f, 0.48f, 0.31f);
    private static readonly Color SandHi = new(0.85f, 0.69f, 0.49f);
    private static readonly Color Rust = new(0.46f, 0.26f, 0.15f);
    private static readonly Color Shell = new(0.20f, 0.11f, 0.07f);
    private static readonly Color Bone = new(0.86f, 0.80f, 0.66f);
    private static readonly Color Egg = new(0.93f, 0.87f, 0.72f);
    private static readonly Color Amber = new(1f, 0.6f, 0.16f);

    /// <summary>
    /// Lifts a plan point (X, Z stored as X, Y) to 3D at height y.
    /// </summary>
    private static Vector3 Up3(Vector2 p, float y) => new(p.X, y, p.Y);

    /// <summary>Draws the colony under root and gives every scorpion its model.</summary>
    public void BuildLooks(Node3D root)
    {
        // Two builders fill at once: c takes the ordinary stone, g only the amber pieces (pylon
        // balls, the drum's ring, pools, vent mouths) with no grain; Flush merges both into one
        // mesh.
        var c = new Clay { Grain = 0.07f };
        var g = new Clay { Grain = 0f };
        void Flush(string name)
        {
            // Empty builders make no node, so the repeated Flush calls at the end of each group
            // are harmless.
            if (c.Count + g.Count == 0) return;
            root.AddChild(new MeshInstance3D { Name = name, Mesh = Clay.Both(c, g), ExtraCullMargin = 4f });
            c = new Clay { Grain = 0.07f };
            g = new Clay { Grain = 0f };
        }
        // Draws from the colony's shared generator. BuildLooks runs before the first Tick, since
        // Frame returns until the looks exist, so the scatter follows only the constructor's draws
        // and comes out the same for the same plan.
        float R(float a, float b) => _r.Range(a, b);

        // domes and tunnel roofs, in courses that shade lighter toward the top
        foreach (var s in _p.Shells())
        {
            // The normal points from the shell's inner point out through q: away from the
            // chamber's floor centre for a dome, straight up for a roof.
            var inward = Inward(s);
            float lo = float.MaxValue, hi = float.MinValue;
            foreach (var q in s.P) { lo = Mathf.Min(lo, q.Y); hi = Mathf.Max(hi, q.Y); }
            c.Sheet(s.Nu, s.Nv, (i, v) =>
            {
                var q = s.P[v * (s.Nu + 1) + i];
                // Shade climbs with height inside this shell; with lo 10, hi 30 and q.Y 25 the
                // colour is three quarters of the way to SandHi. The 0.01 floor keeps a flat shell
                // from dividing by zero, and odd courses are darkened to 0.93.
                return (q, (q - inward(q)).Normalized(), Sand.Lerp(SandHi, (q.Y - lo) / Mathf.Max(hi - lo, 0.01f)) * (v % 2 == 0 ? 1f : 0.93f));
            }, (i, v) => s.Skip[v * s.Nu + i]);
            // Splits the shells into several meshes once the builder passes 40000, rather than one
            // mesh for the whole colony.
            if (c.Count > 40000) Flush("Shells");
        }
        foreach (var ch in _p.Chambers)
            if (ch.Eye > 0f)
            {
                // A rust ring of radius Eye sits on the dome at the height the dome has at that
                // radius, read from the ground just past the rim.
                float rimY = _p.Base(ch.P + new Vector2(ch.Rim, 0f)) - 0.6f;
                c.Torus(Up3(ch.P, ScorpionPlan.DomeY(ch, ch.Eye, rimY)), ch.Eye, 0.45f, Rust, 18, 5);
            }
        Flush("Shells");

        // spires, pylons, the hall's pillars and throne drum
        foreach (var (p, r, h) in _p.Spires)
        {
            var prof = new (float r, float y)[10];
            // Nine tapering rings rise to h + 1, then a tenth point closes the tip at h + 1.8; the
            // foot starts 1 m down so sloping ground shows no gap.
            for (int k = 0; k <= 8; k++) prof[k] = (r * ScorpionPlan.SpireTaper(k / 8f), (h + 1f) * k / 8f);
            prof[9] = (0f, h + 1.8f);
            c.Lathe(new Transform3D(Basis.Identity, Up3(p, _p.Base(p) - 1f)), prof, Rust, SandHi, 7, true, 0.08f, 3, p.X);
        }
        foreach (var (p, _) in _p.Pylons)
        {
            float b = _p.Base(p);
            c.Tube(Up3(p, b - 1f), Up3(p, b + 4.4f), 0.75f, 0.45f, Shell * 1.5f, 7, true, Rust);
            g.Ball(Up3(p, b + 4.6f), 0.5f, Amber, 7);
        }
        var hall = _p.Chambers[0];
        foreach (var p in _p.Pillars)
        {
            // Each pillar reaches the hall dome's height at its own distance from the hub, plus
            // 0.5 m so its flared cap sinks into the shell.
            float top = ScorpionPlan.DomeY(hall, p.Length(), _p.Base(p)) + 0.5f;
            c.Lathe(new Transform3D(Basis.Identity, Up3(p, hall.Floor - 1f)),
                new[] { (1.6f, 0f), (1.3f, (top - hall.Floor) * 0.5f), (1.4f, top - hall.Floor - 1f), (2.1f, top - hall.Floor + 1f) }, Rust, Sand, 12, true, 0.06f, 6, 0f);
        }
        // The throne drum is 4.6 m high, the height the queen is set at in the constructor.
        c.Lathe(new Transform3D(Basis.Identity, Up3(Vector2.Zero, hall.Floor)),
            new[] { (4.9f, 0f), (4.6f, 4.2f), (4.2f, 4.6f), (0f, 4.6f) }, Shell * 1.4f, Rust, 28, false);
        // The amber ring lies 0.01 m above the drum's lid so the two flat faces never share a
        // plane.
        g.Lathe(new Transform3D(Basis.Identity, Up3(Vector2.Zero, hall.Floor + 4.61f)), new[] { (4.1f, 0f), (3.7f, 0f) }, Amber, null, 28, false);
        Flush("Spires");

        // the gate claws, the ring of stings, guard plinths and the ribs over the ramps
        foreach (var (p, _) in _p.GateClaws())
        {
            // Points back across the gate axis, so each claw leans toward the axis, 3 m at its 8 m
            // top since the offset grows as f squared.
            var inward = Flat(-_p.S * Mathf.Sign(p.Dot(_p.S)));
            float b = _p.Base(p);
            var pts = new Vector3[6];
            for (int k = 0; k < 6; k++) { float f = k / 5f; pts[k] = Up3(p, b - 1f + 8f * f) + inward * (3f * f * f); }
            c.Pipe(pts, 1.25f, 0.08f, Shell * 1.3f, 8, Rust);
        }
        foreach (var p in _p.Tails())
        {
            float b = _p.Base(p), w = ScorpionPlan.TunnelHalf * 2f;
            // Six segments of tunnel width, each 8% narrower, alternate shade; the last centre
            // sits at 0.8 + 5 * 2.05 = 11.05 m and the barb starts at 12.6 m, curling outward away
            // from the hub.
            for (int k = 0; k < 6; k++)
                c.Ball(Up3(p, b + 0.8f + k * 2.05f), new Vector3(w * (1f - 0.08f * k), 2.4f, w * (1f - 0.08f * k)), Rust * (k % 2 == 0 ? 1f : 0.85f), 10);
            var o = Flat(p.Normalized());
            var top = Up3(p, b + 12.6f);
            c.Pipe(new[] { top, top + Vector3.Up * 1.6f + o * 1f, top + Vector3.Up * 1.2f + o * 2.6f, top + o * 3.2f }, 0.7f, 0.04f, Shell * 1.2f, 7, Amber * 0.6f);
        }
        foreach (var p in _p.Guards())
            c.Lathe(new Transform3D(Basis.Identity, Up3(p, _p.Base(p) - 1f)), new[] { (1.9f, 0f), (1.9f, 2.3f), (1.7f, 2.5f), (0f, 2.5f) }, Rust, Sand, 14, false);
        foreach (var (a, b) in _p.AvenueRibs())
        {
            float ya = _p.Base(a), yb = _p.Base(b);
            var pts = new Vector3[9];
            for (int k = 0; k < 9; k++)
            {
                float f = k / 8f;
                // Inner points ride 4.5 m above the ground line plus a sine, 9.5 m at mid-span;
                // the two ends lose the extra 5.5 m and stand 1 m below ground.
                pts[k] = Up3(a.Lerp(b, f), Mathf.Lerp(ya, yb, f) - 1f + 5.5f + 5f * Mathf.Sin(f * Mathf.Pi) - 5.5f * (k == 0 || k == 8 ? 1f : 0f));
            }
            c.Pipe(pts, 0.6f, 0.45f, Bone * 0.9f, 8, Bone);
        }
        Flush("Gate");

        // the props of the chambers and the plateau
        int lights = 0;
        foreach (var it in _p.Things)
        {
            var at = Up3(it.P, it.Y);
            switch (it.Kind)
            {
                case ScorpionPlan.Thing.Eggs:
                    // 4 + floor(3R) eggs, e.g. R 1.5 gives 8, scattered within 0.8 R of the
                    // centre.
                    for (int k = 0, n = 4 + (int)(it.R * 3f); k < n; k++)
                    {
                        var off = new Vector2(R(-1f, 1f), R(-1f, 1f)) * it.R * 0.8f;
                        c.Ball(Up3(it.P + off, it.Y + 0.3f), new Vector3(0.5f, 0.7f, 0.5f) * R(0.8f, 1.2f), Egg * R(0.9f, 1.05f), 8);
                    }
                    break;
                case ScorpionPlan.Thing.Stalagmite:
                    c.Lathe(new Transform3D(Basis.Identity, at), new[] { (it.R, 0f), (it.R * 0.6f, it.H * 0.4f), (it.R * 0.25f, it.H * 0.8f), (0f, it.H) }, Rust, SandHi, 7, true, 0.1f, 3, it.Yaw);
                    break;
                case ScorpionPlan.Thing.Bones:
                    for (int k = 0; k < 4; k++)
                    {
                        var d = new Vector3(Mathf.Cos(it.Yaw + k * 1.3f), 0f, Mathf.Sin(it.Yaw + k * 1.3f)) * it.R * 0.8f;
                        var mid = at + Vector3.Up * 0.15f + new Vector3(R(-0.3f, 0.3f), 0f, R(-0.3f, 0.3f)) * it.R;
                        c.Tube(mid - d, mid + d, 0.08f, 0.07f, Bone, 6, true, null);
                        c.Ball(mid - d, 0.2f, Bone, 6);
                        c.Ball(mid + d, 0.2f, Bone, 6);
                    }
                    break;
                case ScorpionPlan.Thing.Husk:
                    c.Ball(at + Vector3.Up * 0.45f, new Vector3(it.R * 1.6f, 0.9f, it.R * 2.2f), Shell * 1.8f, 10, new Basis(Vector3.Up, it.Yaw), Rust);
                    break;
                case ScorpionPlan.Thing.Mother:
                    c.Ball(at, new Vector3(it.R * 2.4f, it.H * 0.8f, it.R * 2.4f), Sand * 0.8f, 12);
                    break;
                case ScorpionPlan.Thing.Pool:
                    g.Lathe(new Transform3D(Basis.Identity, at + Vector3.Up * 0.05f), new[] { (it.R, 0f), (0f, 0f) }, Amber * 0.7f, Amber, 16, false);
                    break;
                case ScorpionPlan.Thing.RibArch:
                {
                    // Cos runs the points from +leg to -leg while sine lifts them to H; the end
                    // points sink 1 m.
                    var leg = Flat(new Vector2(Mathf.Cos(it.Yaw), Mathf.Sin(it.Yaw))) * (it.R - 0.3f);
                    var pts = new Vector3[9];
                    for (int k = 0; k < 9; k++)
                    {
                        float f = k / 8f;
                        pts[k] = at + leg * Mathf.Cos(f * Mathf.Pi) + Vector3.Up * (it.H * Mathf.Sin(f * Mathf.Pi) - (k == 0 || k == 8 ? 1f : 0f));
                    }
                    c.Pipe(pts, 0.42f, 0.42f, Bone * 0.9f, 7, Bone);
                    break;
                }
                case ScorpionPlan.Thing.Vent:
                    c.Lathe(new Transform3D(Basis.Identity, at), new[] { (it.R, 0f), (it.R * 0.5f, it.H), (it.R * 0.35f, it.H) }, Rust, Shell * 1.5f, 9, false);
                    g.Lathe(new Transform3D(Basis.Identity, at + Vector3.Up * (it.H - 0.05f)), new[] { (it.R * 0.35f, 0f), (0f, 0f) }, Amber, null, 9, false);
                    break;
            }
            if (c.Count > 40000) Flush("Things");
            // The post-increment counts only pools and vents, so the first twelve of them get a
            // light (lights 0 to 11 pass).
            if ((it.Kind == ScorpionPlan.Thing.Pool || it.Kind == ScorpionPlan.Thing.Vent) && lights++ < 12)
                root.AddChild(new OmniLight3D { Position = at + Vector3.Up * 1.5f, LightColor = Amber, OmniRange = 9f, LightEnergy = 1.2f, ShadowEnabled = false });
        }
        Flush("Things");
        root.AddChild(new OmniLight3D { Position = Up3(Vector2.Zero, hall.Floor + 9f), LightColor = Amber, OmniRange = 40f, LightEnergy = 2f, ShadowEnabled = false });

        int i = 0;
        // Placed from the bug's current state so it stands right before any Tick.
        foreach (var b in _bugs)
        {
            b.M = new ScorpionModel(b.Kind, b.Size, i++ * 1.7f, b.Load, b.Brood);
            b.M.Root.Position = Up3(b.P, b.Y);
            b.M.Root.Rotation = new Vector3(0f, b.Yaw, 0f);
            root.AddChild(b.M.Root);
        }
    }

    private static Vector3 Flat(Vector2 d) => new(d.X, 0f, d.Y);

    /// <summary>Moves every scorpion and poses those near the eye (hub-local).</summary>
    public void Tick(double time, float dt, Vector3 eye)
    {
        // Wrapped so the float clock keeps precision: at 100000 s a float step is still under 0.01
        // s.
        float t = (float)(time % 100000.0);
        foreach (var b in _bugs)
        {
            // Every scorpion moves, seen or not, so rounds carry on out of sight; Move returns 0
            // during a pause.
            float spd = Move(b, dt);
            if (b.M == null) continue;
            var at = Up3(b.P, b.Y);
            var to = eye - at;
            float d2 = to.LengthSquared();
            // Distances are compared as squares: hidden beyond 350 m, and Visible is written only
            // when it changes.
            bool vis = d2 < 350f * 350f;
            if (b.M.Root.Visible != vis) b.M.Root.Visible = vis;
            if (!vis) continue;
            // soldiers bristle at 12 m, everyone else when the eye is all but on them
            bool threat = d2 < (b.Kind == ScorpionKind.Soldier ? 144f : 25f);
            // Only guards turn to face the eye, easing at dt * 3, about 5% a frame at 60 fps.
            if (threat && b.Guard) b.Yaw = Mathf.LerpAngle(b.Yaw, YawOf(new Vector2(to.X, to.Z)), Mathf.Min(1f, dt * 3f));
            b.M.Root.Position = at;
            b.M.Root.Rotation = new Vector3(0f, b.Yaw, 0f);
            // Posed only within 140 m; between 140 and 350 m a model keeps its last pose while it
            // moves.
            if (d2 < 140f * 140f)
            {
                b.M.Threat = threat ? 1f : 0f;
                b.M.Animate(t, dt, spd);
            }
        }
    }
}

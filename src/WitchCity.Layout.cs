/*
 * Lays out a castle from primitive solids and serves them to the game. The Plan methods draw from
 * the seeded generator _rp and from terrain heights to lay down boxes and cylinders, each tagged
 * with a Look and a number, and they also fill Towers, Lights, WolfSpots, Statues and the claimed
 * discs in _taken. BuildBodies turns Parts and Statues into static collision shapes, and Clearance
 * measures from a point to the nearest of the same solids within a height band. The static half
 * picks a site, answers whether a point belongs to it, and hooks a per-frame callback that builds
 * the castle and its bodies once, then builds the visuals when the camera first comes within 3200
 * and hides them beyond 3600.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace ZaltaNia;

public sealed partial class WitchCity
{
    // ------------------------------------------------------------- the plan

    private void PlanTowers()
    {
        // Runs twice, one tower per side: side flips the sign of the TowerB offset and of the
        // facing vector.
        foreach (var side in new float[] { 1, -1 })
        {
            var p = L(TowerA, side * TowerB);
            // Face dead-on the ward-west road from it.
            var dir = -_s * side;
            var t = new Tower { P = p, Ground = CourtY, Side = side,
                Yaw = Mathf.Atan2(dir.Y, dir.X) - 2.5f * Mathf.Pi };
            // The post, staves and spire below all reach to Top, so it must be set before any of
            // them is laid.
            t.Top = TowerLevel(t, 2) + 3.4f;
            Towers.Add(t);

            Cyl(p, 0.6f, Base, t.Top, Look.Post, 0);
            // A wide Look.Hidden cylinder fills the tower's footprint from Base up to 1.6 below
            // the court ground.
            Cyl(p, 4.5f, Base, t.Ground - 1.6f, Look.Hidden, 0);

            // Each stave is centred at radius 4.75 with depth 0.5, so it spans 4.5 to 5.0; its
            // width 10·tan(StaveAng/2) is the chord at radius 5, plus 0.06 so neighbouring staves
            // overlap instead of leaving slits.
            for (int st = 0; st < TurnSteps; st++)
            {
                float ang = t.Yaw + st * StaveAng;
                float prev = Base;
                for (int k = 0; k < 3; k++)
                {
                    // off is the stave's distance from the door stave of floor k, wrapped into
                    // 0..TurnSteps-1; adding TurnSteps before the second modulo keeps it
                    // non-negative when st is past the door, since C# % keeps the sign of the left
                    // operand.
                    int off = ((DoorStep(k) - st) % TurnSteps + TurnSteps) % TurnSteps;
                    // Staves at offsets 0, 1 or 31 from a door are cut: the piece rises from prev
                    // to the floor level px, and prev jumps to px + TowerDeck, leaving an opening
                    // TowerDeck tall; a stave at no door runs unbroken from Base to Top in the box
                    // after the loop.
                    if (off is 0 or 1 or 31)
                    {
                        float px = TowerLevel(t, k), top = px + TowerDeck;
                        Box(p + Dir(ang) * 4.75f, prev, px, 10f * Mathf.Tan(0.5f * StaveAng) + 0.06f, 0.5f, ang, Look.Stave, st);
                        prev = top;
                    }
                }
                Box(p + Dir(ang) * 4.75f, prev, t.Top, 10f * Mathf.Tan(0.5f * StaveAng) + 0.06f, 0.5f, ang, Look.Stave, st);
            }
            // Tread n tops out StepUp·(n+1) above Ground, so n = -1 is flush with it and the eight
            // negative treads reach below; steps is capped at TowerDoor2, so later treads up to
            // 107 stay at that height. Centred at 2.475 with depth 4.05, each spans radius 0.45 to
            // 4.5, from inside the post to the staves' inner face.
            for (int n = -8; n <= 107; n++)
            {
                float ang = StepAng(t, n);
                int steps = Math.Min(n, TowerDoor2);
                float top = t.Ground + (steps + 1) * StepUp;
                Box(p + Dir(ang) * 2.475f, top - 0.3f, top, 9f * Mathf.Tan(0.5f * StaveAng) + 0.14f,
                    4.05f, ang, Look.Tread_, n);
            }

            // Outer radius of the decks and rails on the two upper floors.
            float r2 = 7.6f;
            for (int k = 0; k < 3; k++)
            {
                float px = TowerLevel(t, k), fa = StepAng(t, DoorStep(k));
                // The landing before each door spans radius 4.45 to 5.35, and its width is the
                // chord of three staves, matching the three cut ones.
                Box(p + Dir(fa) * 4.9f, px - 0.4f, px, 10f * Mathf.Tan(1.5f * StaveAng) + 0.1f, 0.9f, fa, Look.Deck, 1);
                if (k == 0)
                {
                    for (int i = 1; i <= 20; i++)
                    {
                        var sp = p + Dir(fa) * (5.35f + (i - 0.5f) * 0.45f);
                        // Each step is 0.45 further out and StepUp lower; the stair stops after 20
                        // steps or once a step's top would sink more than 0.5 below the terrain
                        // there.
                        if (px - i * StepUp < G(sp) - 0.5f) break;
                        Box(sp, Base, px - i * StepUp, TowerDeck, 0.49f, fa, Look.Step, 300 + i);
                    }
                }
                else
                {
                    for (int i = 0; i < 24; i++)
                    {
                        float ai = i * Mathf.Tau / 24;
                        // Each of the 24 deck boxes sits at the mid radius 6.375 with depth 2.45,
                        // so the ring spans 5.15 to 7.6.
                        Box(p + Dir(ai) * ((5.15f + r2) * 0.5f), px - 0.4f, px, 2f * r2 * Mathf.Tan(Mathf.Pi / 24) + 0.05f, r2 - 5f - 0.15f, ai, Look.Deck, 0);
                    }
                    for (int i = 0; i < 48; i++)
                    {
                        float ai = i * Mathf.Tau / 48;
                        // On floor 1 the rail skips segments within 2.1/r2 + SegAng radians of the
                        // door (2.1/7.6 ≈ 0.28 rad); floor 2 is railed all round.
                        if (k != 1 || Mathf.Abs(Mathf.AngleDifference(ai, fa)) >= 2.1f / r2 + SegAng)
                            Box(p + Dir(ai) * (r2 - 0.12f), px, px + 1.1f, 2f * r2 * Mathf.Tan(SegAng) + 0.04f, 0.22f, ai, Look.Rail, 2);
                    }
                }
            }
            Cyl(p, 5.7f, t.Top, t.Top + 1.2f, Look.Spire, 0);
            Cyl(p, 3.1f, t.Top + 1.2f, t.Top + 7, Look.Spire, 1);

            Lights.Add((p, t.Top + 16, 7));
        }
    }

    private void PlanKeep()
    {
        var k = L(KeepA, 0);
        Cyl(k, KeepR + 1.2f, Base, TerraceY + 1.2f, Look.Keep, 0);                                 // plinth
        Cyl(k, KeepR, TerraceY + 1.2f, TerraceY + 52, Look.Keep, 1);                               // drum
        Cyl(k, 15.5f, TerraceY + 52, TerraceY + 86, Look.Keep, 2);                                 // upper horn
        Cyl(k, 10f, TerraceY + 86, TerraceY + PlotB, Look.Keep, 3);                                // shaft
        for (int i = 0; i < 7; i++)   // seven bastions
        {
            // i - 3 runs from -3 to 3, so the bastions fan over about ±1.56 rad around the
            // direction opposite _gAng, each 35 from the keep's centre.
            float ang = _gAng + Mathf.Pi + (i - 3) * 0.52f;
            var c = k + Dir(ang) * 35;
            // Each bastion draws radius then height from _rp, so adding a draw here shifts every
            // later random choice in the plan.
            Cyl(c, _rp.Range(6, 8.5f), G(c) - 4, TerraceY + _rp.Range(34, 78), Look.Bastion, 2000 + i);
        }
    }

    private void PlanGarden()
    {
        var g = L(PlotA, PlotB);
        // gb sets the bottoms of the pond and kerb; gy sets the pond level.
        Ground(g, 14, out var gb, out var gy);
        PondY = gy + 0.2f;
        Cyl(g, 13, gb - 2, PondY, Look.Pond, 0);
        for (int i = 0; i < 30; i++)
        {
            float ai = i * Mathf.Tau / 30;
            // Segments i = 0, 10 and 20 are left out, giving three gaps; the rest take the chord
            // width at radius 13.35, twice which is 26.7.
            if (i % 10 != 0)
                Box(g + Dir(ai) * 13.35f, gb - 2, PondY + 0.35f, 26.7f * Mathf.Tan(Mathf.Pi / 30) + 0.05f, 0.7f, ai, Look.Kerb, 1);
        }
        // The dais: two steps on the ice.
        Cyl(g, 4.6f, PondY, PondY + StepUp, Look.Dais, 0);
        // The upper step ends at PondY + 0.375 whatever StepUp is, so only the lower step's height
        // follows StepUp.
        Cyl(g, 4.1f, PondY + StepUp, PondY + 0.375f, Look.Dais, 0);
        float pedY = PondY + 0.375f;
        for (int i = 0; i < 6; i++)
            Cyl(g + Dir(i * Mathf.Tau / 6 + 0.52f) * 3.4f, 0.3f, pedY, pedY + 3.5f, Look.Column, 2);
        Cyl(g, 4.3f, pedY + 3.5f, pedY + 4, Look.Beam, 3);
        Cyl(g, 0.42f, pedY, pedY + 1, Look.Pedestal, 3);
        Lights.Add((g, pedY + 1.5f, 8));

        // Two square hedge rings, each side split by a gap.
        foreach (var (r, gap) in new[] { (19.5f, 2.2f), (26.5f, 2.8f) })
        {
            for (int s4 = 0; s4 < 4; s4++)
            {
                var fw = Dir(_gAng + s4 * Mathf.Pi * 0.5f);
                var nrm = new Vector2(-fw.Y, fw.X);
                foreach (var s in new float[] { 1, -1 })
                {
                    // Each half-side runs from gap out to r + 0.6 from the side's midpoint: for r
                    // = 19.5, gap = 2.2 the piece is 17.9 long, centred 11.15 along, leaving a 4.4
                    // opening mid-side.
                    float len = r + 0.6f - gap;
                    var c = g + fw * r + nrm * s * (gap + len * 0.5f);
                    // Each hedge piece is sunk 1.5 below the ground at its own centre, so on a
                    // slope the pieces step rather than follow it.
                    float y = G(c);
                    Box(c, y - 1.5f, y + 1.75f, len, 1.2f, Mathf.Atan2(fw.Y, fw.X), Look.Hedge, 0);
                }
            }
        }
        for (int i = 0; i < 16; i++)
        {
            var d = Dir(_gAng + (i + 0.5f) * Mathf.Tau / 16);
            // Dividing 23 by the larger of |d·_g| and |d·_s| places each tree where that larger
            // projection is exactly 23, so the ring follows the outline those two vectors set
            // rather than a circle.
            float rad = 23f / Mathf.Max(Mathf.Abs(d.Dot(_g)), Mathf.Abs(d.Dot(_s)));
            var tp = g + d * rad;
            float ty = G(tp);
            Cyl(tp, 0.32f, ty - 1, ty + 2.7f, Look.Trunk, i);
        }
        for (int i = 0; i < 4; i++)
        {
            float ang = _gAng + i * Mathf.Pi * 0.5f + Mathf.Pi / 4;
            // At 15.8 the benches sit between the kerb at 13.35 and the inner hedge at 19.5, on
            // the diagonals.
            var bp = g + Dir(ang) * 15.8f;
            float by = G(bp);
            Box(bp, by - 1, by + 0.55f, 2.4f, 0.7f, ang, Look.Bench, 0);
        }
    }

    private void PlanKennels()
    {
        var kneel = L(PlotA, -112);
        Ground(kneel, 30, out var kb, out var ky);
        // ky also sets every kennel and fence top below.
        YardY = ky;
        // Four stalls of width 6 fill x0..x1 (57 - 33 = 24), between the bar at zy and the front
        // at zi.
        const float x0 = 33, x1 = 57, w = 6;
        const float zy = -134, zi = -125;
        float top = ky + 3;
        BoxL(x0, x1, zy, zy + 0.7f, kb - 2, top, Look.Kennel, 0);   // south bar
        BoxL(x0, x0 + 0.7f, zy, zi, kb - 2, top, Look.Kennel, 0);   // west
        BoxL(x1 - 0.7f, x1, zy, zi, kb - 2, top, Look.Kennel, 0);
        for (int i = 0; i <= 4; i++)
        {
            float x = x0 + i * w;
            BoxL(x - 0.45f, x + 0.45f, zi - 0.9f, zi, kb - 2, top, Look.Kennel, 1);
            // Low partitions go only on the three inner posts; the end walls already close the
            // outer ones.
            if (i is > 0 and < 4)
                BoxL(x - 0.2f, x + 0.2f, zy, zi - 0.9f, kb - 2, ky + 1.7f, Look.Kennel, 2);
            // Stalls 1 and 2 (x 39 to 51) each get a bench with a wolf spot at its centre, yawed
            // toward _s with its own offset, and a Look.Hidden cylinder over the same place.
            if (i is 1 or 2)
            {
                BoxL(x + 1.6f, x + 4.4f, zy + 1.2f, zy + 4.2f, kb - 2, ky + 0.7f, Look.Bench, 1);
                WolfSpots.Add((L(x + 3, zy + 2.7f), ky + 0.7f, YawTo(_s) + (i == 1 ? 0.4f : -0.3f), 3));
                Cyl(L(x + 3, zy + 2.7f), 0.95f, ky + 0.7f, ky + 1.4f, Look.Hidden, 7);
            }
        }
        // A lintel from ky + 2.3 to the roof line; the roof then overhangs 0.6 on three sides and
        // 0.8 past zi at the front.
        BoxL(x0, x1, zi - 0.9f, zi, ky + 2.3f, top, Look.Kennel, 3);
        BoxL(x0 - 0.6f, x1 + 0.6f, zy - 0.6f, zi + 0.8f, top, top + 0.45f, Look.Kennel, 4);

        // The yard fence: six spans down each side, a front with its gate gap.
        const float lx = 27, rx = 63, lz = -99;
        for (int i = 0; i < 6; i++)
        {
            // The sides run from zi to lz in six spans of 26/6 ≈ 4.33, each its own piece so each
            // follows the ground at its centre.
            float z0 = zi + i * (lz - zi) / 6, z1 = zi + (i + 1) * (lz - zi) / 6;
            Rail(lx - 0.15f, lx + 0.15f, z0, z1);
            Rail(rx - 0.15f, rx + 0.15f, z0, z1);
        }
        for (int i = 0; i < 6; i++)
        {
            // The front at lz has six spans from 27 to 63; spans 2 and 3 are left out and the two
            // short pieces below refill 39–41 and 49–51, leaving a gate 8 wide. At zi only spans
            // wholly outside x0..x1 (27–33 and 57–63) are laid, so the fence meets the kennel
            // walls; the 0.01 lets equality at 33 and 57 pass.
            float x0i = lx + i * w, x1i = x0i + w;
            if (i is not 2 and not 3)
                Rail(x0i, x1i, lz - 0.15f, lz + 0.15f);
            if (x1i <= x0 + 0.01f || x0i >= x1 - 0.01f)
                Rail(x0i, x1i, zi - 0.15f, zi + 0.15f);
        }
        Rail(lx + 12, lx + 14, lz - 0.15f, lz + 0.15f);
        Rail(lx + 22, lx + 24, lz - 0.15f, lz + 0.15f);

        // The sleigh.
        var ray = L(82, -98);
        float rot = _gAng + 2.5f;
        var along = Dir(rot);
        // cross is along turned a quarter turn: the runners sit 0.78 either side of the centre
        // line, and the 1.8-wide boards run across it.
        var cross = new Vector2(-along.Y, along.X);
        Ground(ray, 2.5f, out var rb, out var ry);
        Box(ray + cross * 0.78f, rb - 0.5f, ry + 0.42f, 0.16f, 4.6f, rot, Look.Sleigh, 0);   // runners either side
        Box(ray - cross * 0.78f, rb - 0.5f, ry + 0.42f, 0.16f, 4.6f, rot, Look.Sleigh, 0);
        Box(ray - along * 0.1f, ry + 0.42f, ry + 1.3f, 1.8f, 3.6f, rot, Look.Sleigh, 1);
        Box(ray + along * 1.6f, ry + 1.3f, ry + 2, 1.8f, 0.4f, rot, Look.Sleigh, 2);
        Box(ray - along * 1.7f, ry + 1.3f, ry + 2.3f, 1.8f, 0.4f, rot, Look.Sleigh, 3);
        // The sleigh claims a disc of radius 4 in _taken, as each accepted spike and statue in
        // PlanWard does for its own.
        _taken.Add((ray, 4));

        void Rail(float ax0, float ax1, float az0, float az1)
        {
            var c = L((ax0 + ax1) * 0.5f, (az0 + az1) * 0.5f);
            // Sunk 1 below the ground at its centre but topped at the common ky + 1.35, so the
            // fence top stays level while its foot follows the terrain.
            BoxL(ax0, ax1, az0, az1, G(c) - 1, ky + 1.35f, Look.Fence, 0);
        }
    }

    /// <summary>True when a point is on the wolf-lane ring around the court.</summary>
    private bool OnLane(Vector2 p, float pad)
    {
        // pad is the half-width of the band around WolfLane counted as lane.
        return Mathf.Abs((p - L(CourtA, 0)).Length() - WolfLane) < pad;
    }

    private void PlanWard()
    {
        for (int i = 0; i < 260; i++)
        {
            // Every value for a candidate, including five per child, is drawn before the Free and
            // OnLane test, so the sequence later candidates see is the same whether or not this
            // one is accepted.
            float r = _rp.Range(0.9f, 2.2f);
            float h = _rp.Range(4, 14);
            float a = _rp.Range(0f, Mathf.Tau);
            // The square root of a uniform value spreads candidates evenly by area over the
            // radius-158 disc instead of crowding the centre.
            float rad = Mathf.Sqrt(_rp.Range(0f, 1f)) * 158;
            float lr = _rp.Range(0f, 1f), su = _rp.Range(-0.1f, 0.1f), sv = _rp.Range(-0.1f, 0.1f);
            // nKids is 2, 3 or 4.
            int nKids = 2 + (int)(_rp.NextU() % 3);
            var kid = new float[nKids * 5];
            for (int j = 0; j < kid.Length; j++) kid[j] = _rp.NextF();
            var p = Dir(a) * rad;
            if (!Free(p, r * 2.4f) || OnLane(p, r * 2.2f + 1.2f)) continue;
            _taken.Add((p, r * 2.4f));
            Spike(At(p, 0), h, r, new Vector3(su, 1, sv), lr, 0);
            for (int j = 0; j < nKids; j++)
            {
                // Per child the five values give its angle, radius factor, lean, distance out and
                // height factor; each child leans outward along its own angle by hist.
                float ai = kid[j * 5] * Mathf.Tau, hr = r * Mathf.Lerp(0.35f, 0.6f, kid[j * 5 + 1]);
                float hist = Mathf.Lerp(0.2f, 0.6f, kid[j * 5 + 2]);
                float kr = r * Mathf.Lerp(0.9f, 1.5f, kid[j * 5 + 3]);
                Spike(At(p + Dir(ai) * kr, 0), h * Mathf.Lerp(0.25f, 0.55f, kid[j * 5 + 4]), hr,
                    new Vector3(Mathf.Cos(ai) * hist, 1, Mathf.Sin(ai) * hist), kid[j * 5 + 1], 1);
            }
        }

        // Goblin statues, each turned roughly toward the gate.
        var stand = L(Wall, 0);
        for (int i = 0; i < 120; i++)
        {
            float a = _rp.Range(0f, Mathf.Tau), rad = Mathf.Sqrt(_rp.Range(0f, 1f)) * 156;
            float size = _rp.Range(0.9f, 1.2f), sway = _rp.Range(-0.6f, 0.6f);
            var p = Dir(a) * rad;
            // Statues keep 1.8 clear of the lane and claim a 1.3 disc each.
            if (!Free(p, 1.3f) || OnLane(p, 1.8f)) continue;
            _taken.Add((p, 1.3f));
            // sway turns the gate direction by up to 0.6 rad either way.
            AddStatue(p, 0, size, G(p), YawTo((stand - p).Normalized().Rotated(sway)));
        }
    }

    /// <summary>
    /// The model's primary and over solids are used, the under list dropped; each is scaled about
    /// the statue's origin and placed by its yaw and position. The iterator is lazy, so each
    /// enumeration calls DragonModel.Solids again.
    /// </summary>
    private static IEnumerable<(Transform3D Xf, Vector3 Size)> DragonBoxes(Statue st)
    {
        var prim = new List<(Transform3D, Vector3)>();
        var over = new List<(Transform3D, Vector3)>();
        var under = new List<(Transform3D, Vector3)>();
        DragonModel.Solids(prim, over, under);
        prim.AddRange(over);
        float sc = DragonScale(st);
        var root = new Transform3D(new Basis(Vector3.Up, st.Yaw), new Vector3(st.P.X, st.Y, st.P.Y));
        foreach (var (xf, size) in prim)
            yield return (root * new Transform3D(xf.Basis, xf.Origin * sc), size * sc);
    }

    private static float DragonScale(Statue st) => st.Size * 1.15f;

    // -------------------------------------------------------------- bodies

    public void BuildBodies(Node3D root)
    {
        // Layer 2 with an empty mask: others can hit these bodies, but they scan for nothing.
        var col = new StaticBody3D { Name = "WitchSolids", CollisionLayer = Layers.Props, CollisionMask = 0 };
        var at = col;
        root.AddChild(at);
        int n = 0;
        foreach (var part in Parts)
        {
            var pt = part;
            // n is incremented before the test, so the first body holds parts 1–399 and each later
            // body, made just before parts 400, 800 and so on, holds 400.
            if (++n % 400 == 0)   // one body per shell keeps the broadphase grid sane at this part count
            {
                at = new StaticBody3D { Name = "WitchSolids" + n, CollisionLayer = Layers.Props, CollisionMask = 0 };
                root.AddChild(at);
            }

            // Each shape is centred at the midpoint of Lo..Hi with height Hi - Lo; the 2D P maps
            // to X and Z.
            float cy = (pt.Lo + pt.Hi) * 0.5f;
            switch (pt.Shape)
            {
                case 0:
                    at.AddChild(new CollisionShape3D
                    {
                        Shape = new BoxShape3D { Size = new Vector3(pt.Sx, pt.Hi - pt.Lo, pt.Sz) },
                        Transform = new Transform3D(Face(pt.Ang), new Vector3(pt.P.X, cy, pt.P.Y))
                    });
                    break;
                case 1:
                    at.AddChild(new CollisionShape3D
                    {
                        Shape = new CylinderShape3D { Radius = pt.R, Height = pt.Hi - pt.Lo },
                        Position = new Vector3(pt.P.X, cy, pt.P.Y)
                    });
                    break;
                default:
                    // Convex parts get no transform, so their Pts must already be in the root's
                    // frame.
                    at.AddChild(new CollisionShape3D { Shape = new ConvexPolygonShape3D { Points = pt.Pts } });
                    break;
            }
        }
        var stat = new StaticBody3D { Name = "WitchStatues", CollisionLayer = Layers.Props, CollisionMask = 0 };
        at = stat;
        root.AddChild(at);
        foreach (var st in Statues)
            if (st.Kind == StatueKind.Goblin)
            {
                // The cylinder is bh + 0.5 tall, centred at Y + bh/2 - 0.25, so it spans 0.5 below
                // the base up to Y + bh.
                float bh = 1.32f * st.Size;
                at.AddChild(new CollisionShape3D
                {
                    Shape = new CylinderShape3D { Radius = 0.45f * st.Size, Height = bh + 0.5f },
                    Position = new Vector3(st.P.X, st.Y + bh * 0.5f - 0.25f, st.P.Y)
                });
            }
            else if (st.Kind == StatueKind.Dragon)
                foreach (var (xf, size) in DragonBoxes(st))
                    at.AddChild(new CollisionShape3D
                    { Shape = new BoxShape3D { Size = size }, Transform = xf });
    }

    /// <summary>How far off the castle's solids something stands, within the
    /// height band <paramref name="lo"/>..<paramref name="hi"/> above it;
    /// <paramref name="what"/> names the nearest solid.</summary>
    public float Clearance(Vector3 at, float lo, float hi, out string what)
    {
        // With nothing in the band the result stays float.MaxValue and what stays empty.
        float best = float.MaxValue;
        what = "";
        var p = new Vector2(at.X, at.Z);
        foreach (var pt in Parts)
        {
            // A part counts only if Lo..Hi overlaps at.Y + lo .. at.Y + hi; touching at an edge
            // does not count.
            if (pt.Hi <= at.Y + lo || pt.Lo >= at.Y + hi) continue;
            float d;
            if (pt.Shape == 0)
            {
                var off = p - pt.P;
                var fw = Dir(pt.Ang);
                var s = new Vector2(fw.Y, -fw.X);
                // q is how far the point lies past each half-extent along the side axis s and
                // forward axis fw; d is the excess length outside, or the smaller depth inside as
                // a negative. A 4 × 2 box with the point 3 along s and 0 along fw gives q = (1,
                // -1) and d = 1.
                var q = new Vector2(Mathf.Abs(off.Dot(s)) - pt.Sx * 0.5f, Mathf.Abs(off.Dot(fw)) - pt.Sz * 0.5f);
                d = new Vector2(Mathf.Max(q.X, 0), Mathf.Max(q.Y, 0)).Length() +
                    Mathf.Min(Mathf.Max(q.X, q.Y), 0);
            }
            else if (pt.Shape == 1)
            {
                // Cylinders measure horizontally only, negative inside the radius.
                d = (p - pt.P).Length() - pt.R;
            }
            else
            {
                d = float.MaxValue;
                // Other parts are sampled at lo, the middle and hi, each taken into the part's
                // unit frame by the inverse of Xf; samples with local y outside -0.1..1 are
                // ignored.
                var tin = pt.Xf.AffineInverse();
                for (int j = 0; j < 3; j++)
                {
                    var q = tin * (at + Vector3.Up * Mathf.Lerp(lo, hi, j * 0.5f));
                    if (q.Y is < -0.1f or > 1) continue;
                    float fs;
                    float y = q.Y;
                    // fs runs from 0.85 at y = -0.1 up to 1 at 0.12, narrows to 0.72 at 0.68 and
                    // closes to 0 at y = 1.
                    if (y < 0.12f) fs = Mathf.Lerp(0.85f, 1, (y + 0.1f) / 0.22f);
                    else if (y < 0.68f) fs = Mathf.Lerp(1, 0.72f, (y - 0.12f) / 0.56f);
                    else fs = Mathf.Lerp(0.72f, 0, (y - 0.68f) / 0.32f);
                    // Folding the angle into -π/6..π/6 makes rr the distance to a hexagon with
                    // corners at fs and flat sides at fs·cos(π/6): rr ≈ 0.866·fs mid-side, fs at a
                    // corner. The unit-space gap times pt.R gives world distance.
                    float ariseAng = Mathf.PosMod(Mathf.Atan2(q.Z, q.X), Mathf.Pi / 3) - Mathf.Pi * 0.5f / 3;
                    float rr = fs * Mathf.Cos(Mathf.Pi * 0.5f / 3) / Mathf.Cos(ariseAng);
                    d = Mathf.Min(d, (new Vector2(q.X, q.Z).Length() - rr) * pt.R);
                }

                if (d == float.MaxValue) continue;
            }

            if (d < best)
            {
                best = d;
                var t = pt.Look;
                // what takes the enum name of the closest part's Look so far.
                what = t.ToString();
            }
        }

        foreach (var st in Statues)
            if (st.Kind == StatueKind.Goblin)
            {
                // Goblins count as vertical cylinders of radius 0.45·Size and height 1.3·Size
                // above their base.
                if (st.Y >= at.Y + hi || st.Y + 1.3f * st.Size <= at.Y + lo) continue;
                float d = (p - st.P).Length() - 0.45f * st.Size;
                if (d < best)
                {
                    best = d;
                    what = "goblin statue";
                }
            }
            else if (st.Kind == StatueKind.Dragon)
            {
                // Dragons 9 or more away horizontally are skipped; nearer ones sample fixed
                // heights 0.38 to 1.42 above at, not lo and hi.
                if ((p - st.P).Length() >= 9) continue;
                foreach (var (xf, size) in DragonBoxes(st))
                {
                    var tin = xf.AffineInverse();
                    for (int j = 0; j < 5; j++)
                    {
                        var q = tin * (at + Vector3.Up * Mathf.Lerp(0.38f, 1.42f, j * 0.25f));   // five heights up the walker
                        var e = new Vector3(Mathf.Abs(q.X) - size.X * 0.5f, Mathf.Abs(q.Y) - size.Y * 0.5f,
                            Mathf.Abs(q.Z) - size.Z * 0.5f);
                        // The same box distance as above in three dimensions, in the box's own
                        // frame.
                        float d = new Vector3(Mathf.Max(e.X, 0), Mathf.Max(e.Y, 0), Mathf.Max(e.Z, 0)).Length()
                                  + Mathf.Min(Mathf.Max(e.X, Mathf.Max(e.Y, e.Z)), 0);
                        if (d < best)
                        {
                            best = d;
                            what = "dragon statue";
                        }
                    }
                }
            }

        return best;
    }

    // -------------------------------------------------------------- placement

    /// <summary>Picks the flattest dry, snowy site in the southern band of the
    /// map, relaxing the checks rung by rung when nothing passes.</summary>
    public static (Vector2 Site, Vector2 Axis) FindSite(TerrainGen gen)
    {
        // The axis is always (0, 1); back starts 0.8·HalfZ toward negative Z and is returned
        // unchanged if no candidate passes on any rung.
        var axis = new Vector2(0, 1);
        var back = new Vector2(0, -gen.HalfZ * 0.8f);
        float bestScore = float.MaxValue;
        // Rung 0 applies every check, rung 1 drops slope and road, rung 2 also drops snow and
        // river; a rung runs only if earlier ones accepted nothing.
        for (int rung = 0; rung < 3 && bestScore == float.MaxValue; rung++)
            for (float off = -0.92f; off <= -0.7f; off += 0.008f)
                for (float lat = -0.34f; lat <= 0.34f; lat += 0.02f)
                {
                    var c = new Vector2(lat * gen.HalfX, off * gen.HalfZ);
                    float lo = float.MaxValue, hi = float.MinValue;
                    bool reject = false;
                    // rq = 0 samples the centre once; rings 1..8 take 20 samples each at radius
                    // 23·rq, turned by rq radians so they don't align: 161 samples out to 184. The
                    // first failing sample stops the candidate.
                    for (int rq = 0; rq <= 8 && !reject; rq++)
                    for (int i = rq == 0 ? 1 : 20; i-- > 0 && !reject;)
                    {
                        var q = c + Dir(i * Mathf.Tau / (rq == 0 ? 1 : 20) + rq) * (rq * 23f);
                        float h = gen.Height(q.X, q.Y);
                        lo = Mathf.Min(lo, h);
                        hi = Mathf.Max(hi, h);
                        reject = !gen.InsideMap(q.X, q.Y) || h < 3;
                        if (!reject && rung < 2)
                        {
                            reject = gen.SnowAt(q.X, q.Y, h) < 0.6f ||
                                     gen.Rivers is { } rv && rv.Query(q.X, q.Y, out var rh) && rh.Dist < rh.HalfWidth + 5;
                        }

                        if (!reject && rung == 0)
                        {
                            // A rise of more than 1.3 over 3 units in x or z rejects, as does a
                            // road within 6.
                            reject = Mathf.Abs(gen.Height(q.X + 3, q.Y) - h) > 1.3f ||
                                     Mathf.Abs(gen.Height(q.X, q.Y + 3) - h) > 1.3f ||
                                     gen.Atlas is { } at && at.RoadDistance(q.X, q.Y) < 6;
                        }
                    }

                    // A height range of 4 at lat 0.1 scores 6, beating a range of 5 at lat 0.
                    float score = hi - lo + Mathf.Abs(lat) * 20;
                    if (!reject && score < bestScore) { bestScore = score; back = c; }
                }

        return (back, axis);
    }

    /// <summary>True inside the castle's circle or on the straight approach
    /// running out along the site's axis.</summary>
    public static bool Inside(TerrainGen gen, float x, float z)
    {
        var (back, axis) = gen.WitchSite;
        // Relative to the site: a ±230 square early-out, a circle of radius 190 (190² = 36100),
        // then with a unit axis d is the distance along it and the other product the sideways
        // offset, kept under 10 for 0 < d < 210.
        float ex = x - back.X, ez = z - back.Y;
        if (MathF.Abs(ex) > 230 || MathF.Abs(ez) > 230) return false;
        if (ex * ex + ez * ez < 36100) return true;
        float d = ex * axis.X + ez * axis.Y;
        return MathF.Abs(-ex * axis.Y + ez * axis.X) < 10 && d > 0 && d < 210;
    }

    /// <summary>Where an arriving player is placed: 192 m out along the site's axis.</summary>
    public static Vector3 Arrival(TerrainGen gen)
    {
        var (back, axis) = gen.WitchSite;
        // At 192 the point lies past the 190 circle but within the 210 approach.
        var ward = back + axis * 192;
        return new Vector3(ward.X, gen.Height(ward.X, ward.Y) + 1, ward.Y);
    }

    /// <summary>Hooks the castle's per-frame work onto the world's tree; the
    /// castle itself is built lazily on the first frame.</summary>
    public static void Attach(World w)
    {
        // Reset state here means only the latest World is served; Frame ignores any other.
        _w = w;
        _live = null;
        _solids = null;
        _looks = null;
        _wtStep = 0;
        _wtT = 0;
        var tree = w.GetTree();
        Action frame = () => Frame(w);

        tree.ProcessFrame += frame;
        w.TreeExiting += () =>
        {
            tree.ProcessFrame -= frame;
            // State is cleared only if no later Attach has replaced this world.
            if (_w == w)
            {
                _w = null;
                _live = null;
                _solids = null;
                _looks = null;
            }
        };
    }

    private static void Frame(World w)
    {
        // Without terrain nothing is built; building waits for a later frame.
        if (_w != w || !GodotObject.IsInstanceValid(w) || w.Gen is not { } gen) return;
        var (back, axis) = gen.WitchSite;
        if (_live == null)
        {
            // The castle works in site-relative coordinates: its height callback adds back, and
            // _solids is placed at back so its children line up with the terrain.
            _live = new WitchCity(gen.Seed, (x, z) => gen.Height(back.X + x, back.Y + z), axis);
            _solids = new Node3D
            {
                Name = "WitchCity",
                Position = new Vector3(back.X, 0, back.Y)
            };
            w.AddChild(_solids);
            // Bodies are built at once, even headless, before any visuals.
            _live.BuildBodies(_solids);
            Game.Log($"White Witch's castle at {back.X:0},{back.Y:0}: {_live.Parts.Count} solid parts, {_live.Statues.Count} statues, court at y {_live.CourtY:0.0}, terrace {_live.TerraceY:0.0}, wall-walk {_live.WallY:0.0}");
        }

        if (Game.IsHeadless || _solids is null) return;
        var cam = w.GetViewport()?.GetCamera3D();
        if (cam == null) return;
        var cp = cam.GlobalPosition - _solids.GlobalPosition;
        float app = new Vector2(cp.X, cp.Z).Length();
        if (_looks is null)
        {
            // Visuals are built the first time the camera comes within 3200; afterwards they show
            // within 3600 and hide beyond.
            if (app > 3200) return;
            ulong t0 = Time.GetTicksMsec();
            _looks = new Node3D { Name = "Looks" };
            _solids.AddChild(_looks);
            _live.BuildLooks(_looks);
            Game.Log($"White Witch's castle drawn in {Time.GetTicksMsec() - t0} ms (statues follow)");
        }
        bool detail = app < 3600;
        if (_looks.Visible != detail) _looks.Visible = detail;
        if (!detail) return;
        // The local player's position relative to the castle, or null if absent or freed; Tick
        // gets it with time in seconds, the frame delta and the camera position.
        Vector3? pp = w.Local is { } local && GodotObject.IsInstanceValid(local)
            ? local.GlobalPosition - _solids.GlobalPosition
            : null;
        _live.Tick(Time.GetTicksMsec() / 1000.0, (float)w.GetProcessDeltaTime(),
            cp, pp);
    }
}

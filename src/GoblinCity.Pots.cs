/*
 * Lays out one cauldron scene around a 2D ground point whose X and Y become world X and Z.
 * PotLooks stacks the scene in order: rubble ring, log pile with embers and flames, the iron crock
 * and its goo surface, animated bubbles, drips and a rim prop, then steam and light. A big pot
 * also gets a three-legged skull gate, posts with goblins and a seated guard ring; a small pot may
 * get one stirring goblin. Static spawns each goblin, adds it under _root and records it in _gobs,
 * and PotLooks relies on it for every goblin it places.
 */
using Godot;

namespace ZaltaNia;

public sealed partial class GoblinCity
{
    /// <summary>
    /// Builds one cauldron at ground point p with radius r; every size below scales by r, and big
    /// adds the gate and guards.
    /// </summary>
    void PotLooks(Vector2 p, float r, int gooI, bool big)
    {
        // The modulo wraps any index into the palette, so with five colours gooI 7 picks Goo[2].
        Color goo = Goo[gooI % Goo.Length];
        var at = At(p, 0f);
        float slabT = 0.28f * r;

        // Rubble skirt around the crock
        int peas = big ? 11 : 5 + Pick(3);
        // Stones are spaced evenly by angle before jitter; eleven stones sit about 0.57 rad apart.
        for (int k = 0; k < peas; k++)
        {
            float a = k * Mathf.Tau / peas + V(-0.1f, 0.1f);
            _c.Ball(At(p + Dir(a) * r * (big ? 1.35f : 0.98f), 0.08f * r),
                new Vector3(V(.4f, .6f), V(.34f, .5f), V(.4f, .6f)) * r * (big ? 0.8f : 1f),
                Stone * V(0.45f, 0.9f), seg: 7, rot: new Basis(Vector3.Up, V(0f, 3f)));
        }

        // Five fat billets laid like a lashed bundle, embers glowing underneath
        for (int k = 0; k < 5; k++)
        {
            // 1.26 rad is just over a fifth of a turn, so the five logs fan out almost evenly
            // around the pot.
            float a = k * 1.26f + V(-0.2f, 0.2f);
            // Each log reaches 1.25r out on one side and ends 0.5r past the centre, rising toward
            // the middle so the logs cross under the pot.
            _c.Tube(at + Flat(Dir(a), 0f) * r * 1.25f + Vector3.Up * 0.06f,
                at - Flat(Dir(a), 0f) * r * 0.5f + Vector3.Up * 0.16f * r,
                0.09f * r, 0.08f * r, Wood * V(0.4f, 0.9f), seg: 6, caps: true);
        }
        _gl.Ball(at + Vector3.Up * 0.1f * r, new Vector3(1.5f * r, 0.16f * r, 1.5f * r), new Color(1f, 0.28f, 0.04f, 1f));

        // Low goblin fire licking at the wood
        for (int k = 0; k < (big ? 7 : 4); k++)
        {
            // Flames ring the logs at 1.12r for a big pot or 0.82r for a small one, so they show
            // past the crock's widest point of 1.08r.
            float a = k * Mathf.Tau / (big ? 7 : 4) + V(-0.3f, 0.3f);
            Flame(at + Flat(Dir(a), 0f) * r * (big ? 1.12f : 0.82f) + Vector3.Up * 0.05f,
                  r * V(.3f, .48f));
        }

        // The crock: a lathed iron belly with a hoop around the rim.
        var basis = new Transform3D(Basis.Identity, at);
        // Profile pairs are radius then height above slabT: the belly swells to 1.08r, flares to a
        // 1.05r lip, then turns in to 0.86r, giving the mouth a thickness.
        _c.Lathe(basis, new[] {
            (0f, slabT), (0.55f * r, slabT + 0.03f * r), (0.98f * r, slabT + 0.3f * r),
            (1.08f * r, slabT + 0.62f * r), (0.97f * r, slabT + 0.92f * r),
            (1.05f * r, slabT + 1.05f * r), (0.93f * r, slabT + 1.03f * r), (0.86f * r, slabT + 0.88f * r) },
            Iron * 0.8f, top: new Color(0.2f, 0.13f, 0.1f), seg: big ? 22 : 14, smooth: true, wob: 0.015f, wobK: 4);
        // The hoop sits at slabT + 1.04r, right at the lathe's lip height, so it covers the seam.
        _c.Torus(new Transform3D(Basis.Identity, at + Vector3.Up * (slabT + 1.04f * r)), 1f * r, 0.055f * r,
                 Iron * 1.4f, big ? 22 : 14, 5);
        float lidY = slabT + 0.93f * r;                           // goo a handspan under the lip
        _gl.Ball(at + Vector3.Up * lidY, new Vector3(1.8f * r, 0.08f * r, 1.8f * r), goo * 0.8f, big ? 16 : 11);
        for (int k = 0; k < 2; k++)                               // iron handles standing out from the rim
        {
            // Adding k·π puts the two handles on opposite sides of the pot.
            float a = V(0f, Mathf.Tau) + k * Mathf.Pi;
            // The quarter turn about Right stands each ring upright; 0.66r up is the belly's
            // widest height, and 1.1r out keeps the ring just outside it.
            _c.Torus(new Transform3D(Face(a) * new Basis(Vector3.Right, Mathf.Pi / 2), at + Flat(Dir(a)) * 1.1f * r + Vector3.Up * (slabT + 0.66f * r)),
                     0.17f * r, 0.035f * r, Iron * 1.6f, seg: 8, round: 4);
        }

        // Goo boiling up out of the cauldron
        if (!_bubbleMesh.TryGetValue(gooI, out var bm))
        {
            // One glowing bubble mesh is built per goo index and reused; the cache is keyed by the
            // raw gooI, not the wrapped one.
            var bb = new Clay { Grain = 0 };
            bb.Ball(Vector3.Zero, 1f, goo, seg: 8);
            bb.Ball(new Vector3(0.18f, 0.22f, 0.1f), 0.3f, goo.Lerp(new Color(1, 1, 1, 1), 0.6f), seg: 5);
            // A small offset sphere lerped 60% toward white gives each bubble a highlight.
            _bubbleMesh[gooI] = bm = bb.Mesh(Clay.Glow);
        }
        for (int k = 0; k < (big ? 12 : 5); k++)
        {
            // The square root pushes radii outward, so bubbles spread over the disc instead of
            // crowding the centre; 0.25 becomes 0.5, which is 0.36r, and the 0.72r cap keeps them
            // inside the 0.86r mouth.
            float a = V(0f, Mathf.Tau), rr = Mathf.Sqrt(V(0f, 1f)) * 0.72f * r;
            var n = new MeshInstance3D { Mesh = bm };
            _root.AddChild(n);
            // Each bubble is stored with its node, its rest point on the goo surface, a size and
            // two further per-bubble values for later use.
            _bubbles.Add((n, at + Flat(Dir(a), 0f) * rr + Vector3.Up * lidY, r * V(0.12f, 0.26f),
                          V(0f, 6f), V(0.5f, 1.3f)));
        }
        // Counts down from one to three drips.
        for (int kk = Pick(3) + 1; kk > 0; kk--)                  // drips that spilt as it set
        {
            float ang = V(0f, Mathf.Tau);
            var dripAt = at + Flat(Dir(ang), 0f) * 1.06f * r + Vector3.Up * (slabT + 0.9f * r);
            // The drip hangs just under the rim at 1.06r, and the puddle below is laid 1.5r out
            // along the same angle.
            _gl.Ball(dripAt - Vector3.Up * 0.2f * r, new Vector3(0.16f * r, 0.6f * r, 0.12f * r), goo * 0.7f,
                     6, rot: Face(ang));
            // Congealed puddle on the ground below
            _c.Drape(p.X + Mathf.Cos(ang) * 1.5f * r, p.Y + Mathf.Sin(ang) * 1.5f * r, V(0.3f, 0.6f) * r, _h, goo * 0.22f, 0.04f, 10, 2,
                     wob: 0.3f, edge: goo * 0.12f, ph: V(0f, 6f));
        }

        // The thing left on the rim
        switch (Pick(5))
        {
            // Five rim props are chosen by Pick(5); the default branch takes the fifth.
            case 0: Stick(at + Vector3.Up * (lidY - 0.1f * r) + new Vector3(0.2f * r, 0, 0.1f * r),
                          at + Vector3.Up * (lidY + 0.7f * r) + new Vector3(0.7f * r, 0, 0.3f * r), 0.04f * r); break;
            case 1: _c.Ball(at + Vector3.Up * (lidY + 0.02f) + new Vector3(-0.3f * r, 0, 0.2f * r), 0.3f * r,
                            new Color(0.9f, 0.9f, 0.85f), 8);                                   // a little cow skull
                    _c.Ball(at + Vector3.Up * (lidY + 0.13f * r) + new Vector3(-0.3f * r, 0, 0.2f * r), 0.14f * r,
                            new Color(0.3f, 0.1f, 0.05f), 6); break;
            case 2: _c.Ball(at + Vector3.Up * (lidY + 0.2f * r) + new Vector3(.3f * r, 0, -.3f * r),
                            new Vector3(0.08f * r, 0.5f * r, 0.3f * r), new Color(0.4f, 0.46f, 0.5f), 7,
                            rot: new Basis(Vector3.Right, 0.4f)); break;                       // sword blade left in it
            case 3: _c.Tube(at + Vector3.Up * lidY + new Vector3(.1f * r, 0, .4f * r), at + Vector3.Up * (lidY + 1.1f * r) + new Vector3(.3f * r, 0, 1.25f * r),
                            0.035f * r, 0.03f * r, Wood, 5, true); break;                        // stirring branch
            default: Skull(at + Vector3.Up * (lidY + 0.08f * r) + new Vector3(.2f * r, 0, .25f * r), 0.4f * r, new Basis(Vector3.Right, -0.9f)); break;
        }

        // Vapour off the green
        Steam(at + Vector3.Up * (lidY + 0.25f * r), goo.Lerp(new Color(0.8f, 0.8f, 0.75f, 1f), 0.45f), r * 0.9f, 0.55f, big ? 16 : 8, 3.2f);

        // A big pot is always lit; small pots only get a light while _lights is below 12.
        if (big || _lights < 12)
            Light(at + Vector3.Up * (lidY + 0.9f * r), goo.Lerp(Fire, 0.5f), big ? 18f : (5f + 3f * r), big ? 3.2f : 1.5f);

        if (big)
        {
            // Skull gate and bindled black spire, leaning horn against hook
            var top = at + Vector3.Up * 8.2f;
            // Three legs 120° apart each get a post and a goblin.
            for (int k = 0; k < 3; k++)
            {
                var a = Dir(_gateAng + 0.6f + k * Mathf.Tau / 3);
                var foot = At(a * 4.6f, 0f);
                // Each leg starts half a unit underground, bows outward at mid-height and ends 0.3
                // past the top so the three legs overlap at the crown.
                _c.Pipe(new[] { foot - Vector3.Up * 0.5f, foot.Lerp(top, 0.5f) + Flat(a) * 0.35f, top + Flat(a) * -.3f + Vector3.Up * 0.6f },
                        0.24f, 0.13f, Wood * 0.8f, 8);
                var ap = At(a.Rotated(1.05f) * 3.25f, 0f);                  // a fat post behind the gate, a goblin on top
                // The post's crown height of 1.3 matches the 1.3 lift passed to Static, so the
                // goblin stands on top.
                _c.Lathe(new Transform3D(Basis.Identity, ap), new[] { (0.62f, -0.4f), (0.5f, 0.3f), (0.46f, 1.25f), (0f, 1.3f) },
                         Wood * 0.6f, Wood * 1.3f, 10, smooth: true, wob: 0.06f, wobK: 4);
                // The post sits 1.05 rad around from its leg, between two legs; adding π turns the
                // goblin to face inward.
                Static(a.Rotated(1.05f) * 3.25f, a.Rotated(1.05f).Angle() + Mathf.Pi, GoblinAct.Stir, GoblinCarry.Ladle, 1.2f, 1 + k, 1.3f);
            }
            _c.Torus(new Transform3D(Basis.Identity, top), 0.3f, 0.07f, Sack * 0.7f, 10, 5);       // the evil crowning thing
            _c.Tube(top, top - Vector3.Up * 2.2f, 0.02f, 0.02f, Iron * 2, 4, true);
            // Heads hang from 2.3 below the top, 0.2 apart, each turned 2.2 rad further so they
            // spiral round the chain.
            for (int k = 0; k < 5; k++)                                            // spiked heads hung along it
                Skull(top - Vector3.Up * (2.3f + k * 0.2f) + new Vector3(Mathf.Cos(k * 2.2f) * 0.22f, 0, Mathf.Sin(k * 2.2f) * 0.22f),
                      0.36f, Face(k * 2.2f), glowEyes: true);
            for (int k = 0; k < 7; k++)                                            // goblin guard with ale
            {
                // Seven guards 0.9 rad apart cover 5.4 rad, leaving a gap of roughly 0.9 rad in
                // the ring; k 0, 3 and 6 carry ale.
                float y = _gateAng + 0.25f + k * 0.9f;
                Static(Dir(y) * V(4.9f, 5.5f), y + Mathf.Pi, GoblinAct.Sit, k % 3 == 0 ? GoblinCarry.Jug : GoblinCarry.None,
                       V(.9f, 1.15f), Pick(5));
            }
        }
        else if (Chance(0.6f))                                                    // a goblin mixing at his own pot
        {
            float ang = V(0f, Mathf.Tau);
            // The stirrer stands 0.36 beyond the pot's 1.12r footprint, and the stone seat is
            // placed at the same point.
            var q = p + Dir(ang) * (r * 1.12f + 0.36f);
            _c.Ball(At(q, 0.02f), new Vector3(.6f, r * 0.9f, .6f), Stone * 0.9f, seg: 7);
            // A lift of 0.45r raises the goblin onto the stone block, whose height grows with r.
            Static(q, ang + Mathf.Pi, GoblinAct.Stir, GoblinCarry.Ladle, V(.9f, 1.12f), Pick(5), r * 0.45f);
        }
    }

    // A goblin that's just there: skin, hat, a tune — no stride.
    void Static(Vector2 p, float faceAng, GoblinAct act, GoblinCarry carry, float size,
                int hat, float up = 0f, float? y = null)
    {
        // The skin index is always within GoblinModel.Skins, and tune is a fraction in [0, 10).
        var m = new GoblinModel(_rand.Next(GoblinModel.Skins.Length), hat: hat, carry: carry, size: size,
            seed: (float)_rand.NextDouble() * 10f) { Act = act };
        _root.AddChild(m.Root);
        var fd = Dir(faceAng);
        // An explicit y sets absolute height; otherwise At(p, up) decides the height from p and
        // the lift.
        m.Root.Position = y.HasValue ? new Vector3(p.X, y.Value, p.Y) : At(p, up);
        // Godot models look down −Z, so this yaw turns that axis onto fd, with fd's Y mapped to
        // world Z.
        m.Root.Rotation = new Vector3(0, Mathf.Atan2(-fd.X, -fd.Y), 0);
        _gobs.Add(new Gob { M = m, Kind = 2, P = p });
    }
}

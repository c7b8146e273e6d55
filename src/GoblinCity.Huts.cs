/*
 * Generates the look of one goblin hut from its Hut record and hands every shape to the builders
 * _c and _gl. HutLooks swaps in a generator seeded from the hut itself, then lays down parts in a
 * fixed order: wall, footing stones, doorway, windows, patches, cap, trinkets, chimney, mushrooms
 * and lamp. Most later parts are placed from values computed earlier: mouth, fwd, side, height,
 * subW, subH and capXf. For a hall it ends by calling HallExtras, which stacks a second column and
 * cap on the first cap and builds the entrance, the treasure and the goblins.
 */
using Godot;

namespace ZaltaNia
{
    // Big, ridiculous goblin village: hut-size domes with patched walls, steaming pipes and fires.
    public sealed partial class GoblinCity
    {
        private void HutLooks(Hut h)
        {
            var sd = _rv;
            // The caller's _rv is kept in sd and put back on the last line. In between, every draw
            // comes from a Pcg seeded by hashing _seed, 500 plus the style, and X times ten
            // truncated (X 12.37 gives 123).
            _rv = new Pcg(Pcg.Hash(_seed, 500 + h.Style, (int) (h.P.X * 10)));
            float r = h.R, height = h.Hall ? 5.4f : V(2.3f, 3.2f);
            var foot = At(h.P);
            // A hall always takes cap colour 5. Other huts use Style/7 wrapped to the table, so
            // style 15 gives wall colour 15 mod length and cap colour 2.
            Color wall = WallCols[h.Style % WallCols.Length], cap = CapCols[h.Hall ? 5 : (h.Style / 7) % CapCols.Length];
            var ss = new Transform3D(Basis.Identity, foot);
            // The profile is (radius, height) pairs. It starts 1.6 below the foot point, bulges to
            // 1.07r at 30% of the height and narrows to .55r at 1.12 times the height, where the
            // cap is later set.
            _c.Lathe(ss,
                new[] { (r * .97f, -1.6f), (r, 0f), (r * 1.07f, height * .30f), (r * 1.03f, height * .7f), (r * .82f, height), (r*.55f, height*1.12f)},
                wall * .55f, wall * 1.05f, h.Hall ? 26 : 20, true, .03f, 5, V(0, 6));
            // One footing stone per .8 of circumference, truncated: r = 2 gives 12.57 / .8 = 15
            // stones.
            int pegs = (int) (2 * Mathf.Pi * r / .8f);
            float door = h.Hall ? 1.9f : 1.15f, doorH = h.Hall ? 2.9f : 1.75f;
            for (int p = 0; p < pegs; p++)
            {
                float a = p * 2 * Mathf.Pi / pegs + V(-.05f, .05f);
                // The wrapped angle gap to the yaw times r is the arc length from the door's
                // centre. Stones within .7 door widths are skipped, so a small hut leaves a gap of
                // about .8 on each side.
                if (Mathf.Abs(Mathf.Wrap(a - h.Yaw, -Mathf.Pi, Mathf.Pi)) * r < door * .7f) continue;
                var dir = Dir(a);
                _c.Ball(At(h.P + dir * r * 1.03f, V(.05f, .2f)), new Vector3(V(.6f, 1f), V(.45f, .75f), V(.6f, .95f)),
                    Stone * V(.75f, 1.15f), 7, new Basis(Vector3.Up, V(0, 3)));
            }
            // side is fwd turned a quarter turn in the ground plane; the plank door goes on +side
            // and the lamp arm on -side.
            var fwd = Dir(h.Yaw); var side = new Vector2(-fwd.Y, fwd.X);
            // The mouth centre sits just outside the wall face, at 46% of the door height.
            var mouth = ss.Origin + Flat(fwd) * (r * 1.03f) + Vector3.Up * (doorH * .46f);
            var face = Face(h.Yaw);
            _c.Ball(mouth, new Vector3(door, doorH, .7f), Dark, 12, face);                   // doorway recess behind
            // A hall always gets the inner glow, set .12 back and lowered inside the recess.
            if (Chance(.7f) || h.Hall) _gl.Ball(mouth - Flat(fwd) * .12f - Vector3.Up * doorH * .2f, new Vector3(door * .6f, doorH * .45f, .62f), new Color(.5f, .2f, .04f), 8, face);
            for (int tIdx = 0; tIdx <= 10; tIdx++)                                            // tusk arch
            {
                // Eleven stones sweep from -.25 to π+.25 radians, so both ends of the arch dip
                // slightly below the sill line. The ellipse is .6 door widths wide and .56 door
                // heights tall.
                float at = Mathf.Lerp(-.25f, Mathf.Pi + .25f, tIdx / 10f);
                var f = mouth + face * new Vector3(Mathf.Cos(at) * door * .6f, Mathf.Sin(at) * doorH * .56f, .12f);
                _c.Ball(f, new Vector3(V(.3f, .42f), V(.26f, .36f), V(.28f, .36f)) * (h.Hall ? 1.5f : 1f), Stone * V(.8f, 1.2f), 6, new Basis(Vector3.Up, V(0, 3)));
            }
            // Plank door leaning to one side.
            var door0 = mouth + Flat(side) * (door * .95f) + Flat(fwd) * .42f;
            // The door panel is turned 1.05 radians off the facing and pushed out to one side, so
            // it looks swung open.
            var dBasis = Face(h.Yaw + 1.05f);
            _c.Ball(door0, new Vector3(door * .95f, doorH * .93f, .1f), Wood * 1.1f, 12, dBasis);
            // The quarter turn about X stands the ring in the panel's plane. The second, smaller
            // ring is offset toward the panel's edge.
            _c.Torus(new Transform3D(dBasis * new Basis(Vector3.Right, Mathf.Pi / 2), door0 + dBasis * new Vector3(0, 0, .06f)), door * .36f, .03f, Iron * 1.5f, 12, 4);
            _c.Torus(new Transform3D(dBasis * new Basis(Vector3.Right, Mathf.Pi / 2), door0 + dBasis * new Vector3(door * .2f, -.1f, .08f)), .09f, .018f, Iron * 2f, 8, 4);
            // A hall always gets the larger skull over the doorway.
            if (Chance(.55f)||h.Hall) Skull(mouth + Vector3.Up * doorH * .66f + Flat(fwd) * .3f, h.Hall ? .8f : .42f, face, h.Hall);
            // Round lit windows with a crossbar.
            int chimneys = h.Hall ? 5 : 1 + Pick(3);
            // hair is the single glow colour shared by all of this hut's windows; chimneys is
            // their count.
            var hair = Chance(.3f) ? new Color(.5f, 1f, .35f) : new Color(1f, .68f, .22f);
            for (int i = 0; i < chimneys; i++)
            {
                // Even windows go to one side of the door and odd ones to the other, at least .75
                // radians away.
                float a = h.Yaw + (i % 2 == 0 ? 1 : -1) * V(.75f, 2.6f);
                // Windows sit between 42% and 62% up the wall and are 1.5 times larger on a hall.
                float w = V(.24f, .36f) * (h.Hall ? 1.5f : 1f), ch = height * V(.42f, .62f);
                var bb = Face(a); var top = ss.Origin + Flat(Dir(a)) * (r * 1.045f) + Vector3.Up * ch;
                _gl.Ball(top, new Vector3(w * 2, w * 2, .22f), hair, 10, bb);
                _c.Torus(new Transform3D(bb * new Basis(Vector3.Right, Mathf.Pi / 2), top + bb * new Vector3(0, 0, .07f)), w * 1.05f, .05f, Wood * .8f, 12, 5);
                // The crossbar runs vertically across the frame, just in front of the glow.
                _c.Tube(top + bb * new Vector3(V(-.05f, .05f), -w, .11f), top + bb * new Vector3(V(-.05f, .05f), w, .11f), .022f, .022f, Wood * .7f, 4, true);
            }
            // Patches nailed over the walls.
            for (int B = Pick(4)+2; B > 0; B--)
            {
                float a = V(0, 2 * Mathf.Pi);
                // Patches falling within one door width of arc are dropped, so fewer than the loop
                // count may appear.
                if (Mathf.Abs(Mathf.Wrap(a - h.Yaw, -Mathf.Pi, Mathf.Pi)) * r < door) continue;
                var ht = V(.5f, height * .8f); float w = V(.5f, .95f);
                _c.Ball(ss.Origin + Flat(Dir(a)) * (r * 1.06f) + Vector3.Up * ht, new Vector3(w, w * .2f, w * .75f), new Color(.7f, .42f, .14f) * V(.7f, 1.1f), 8, Face(a), Cream);
            }
            // The cap is 1.7 to 2.05 wall radii wide, and its height is 50% to 85% of that width.
            float subW = r * (h.Hall ? 1.7f : V(1.7f, 2.05f)), subH = subW * V(.5f, .85f);
            // The cap is tipped about a horizontal axis by a small angle, fixed at .04 for a hall.
            var tilt = new Vector3(V(-1, 1), 0, V(-1, 1)); var sk = new Basis(tilt.Normalized(), h.Hall ? .04f : V(.03f, .13f));
            var capXf = new Transform3D(sk, ss.Origin + Vector3.Up * height);
            bool drag = Chance(.22f);
            // The segment count grows with cap width: subW 4 gives 16 to 26.
            Cap(capXf, subW, subH, r * .82f, cap, (int) (subW * V(4, 6.5f)), drag, true);
            // Trinkets dangling from the cap rim.
            int necklace = (int) (subW * 2.2f);
            // The trinket count scales with cap width: subW 4 gives 8.
            for (int B = 0; B < necklace; B++)
            {
                float a = V(0, 2 * Mathf.Pi), up = V(.35f, 1f);
                // Hang points lie on a ring at .86 of the cap width in the cap's own frame, so
                // they follow its tilt.
                var sp = capXf * new Vector3(Mathf.Cos(a) * subW * .86f, 0, Mathf.Sin(a) * subW * .86f);
                var pos = sp - Vector3.Up * up;
                // Any trinket whose end would hang lower than 1.9 above _h at that spot is
                // skipped, so nothing hangs over the doorway path or the ground.
                if (pos.Y < _h(pos.X, pos.Z) + 1.9f) continue;
                _c.Tube(sp, pos, .008f, .008f, Dark * 2, 3, false);
                // Six trinket kinds; the default branch covers 5.
                switch (Pick(6))
                {
                    case 0: Stick(pos, pos - new Vector3(.03f, .3f, .02f), .022f); break;
                    case 1: Skull(pos - Vector3.Up * .12f, .24f, Face(a)); break;
                    case 2:
                        _gl.Ball(pos - Vector3.Up * .1f, new Vector3(.16f, .22f, .16f), new Color(.7f, 1f, .35f), 7);
                        _c.Torus(pos - Vector3.Up * .00f, .05f, .012f, Iron * 2f, 6, 3);
                        break;
                    case 3: _c.Ball(pos - Vector3.Up * .16f, new Vector3(.06f, .3f, .12f), new Color(.5f, .56f, .58f), 7); break;
                    case 4: for (int t = 0; t < 4; t++) _c.Ball(pos - Vector3.Up * (.05f + t * .07f) + new Vector3(V(-.03f, .03f), 0, V(-.03f, .03f)), .085f, new Color(.82f, .78f, .6f), 5); break;
                    default: _c.Ball(pos - Vector3.Up * .2f, new Vector3(.14f, .42f, .03f), Rag * V(.7f, 1.5f), 6, Face(a)); break;
                }
            }
            // Smoking chimney pipe off the cap.
            float ca = h.Yaw + Mathf.Pi + V(-1.2f, 1.2f), lean = .95f;
            // The pipe starts on the cap's slope at a .95 radian lean, roughly behind the door, at
            // yaw+π ±1.2. Its height follows the same .1·width + height rule HallExtras uses for
            // capTop.
            var ws = capXf * new Vector3(subW * Mathf.Cos(lean) * Mathf.Cos(ca), .1f * subW + subH * Mathf.Sin(lean) - .2f, subW * Mathf.Cos(lean) * Mathf.Sin(ca));
            var chMid = ws + new Vector3(Mathf.Cos(ca) *.35f, .9f, Mathf.Sin(ca) * .35f);
            var chTop = chMid + new Vector3(V(-.25f, .25f), V(.7f, 1.3f), V(-.25f, .25f));
            float pr = h.Hall ? .4f : .2f;
            // Three points make a bent pipe: out and up .9, then a jittered rise to the top.
            _c.Pipe(new[] { ws, chMid, chTop }, pr, pr * .8f, new Color(.24f, .16f, .12f), 8);
            _c.Torus(new Transform3D(Basis.Identity, chTop), pr * .9f, pr * .25f, new Color(.2f, .13f, .1f), 8, 4);
            if (Chance(.6f) || h.Hall) Steam(chTop + Vector3.Up * .2f, new Color(.34f, .33f, .3f), pr * 4, .7f, 8, 4.5f);
            // Edible shroom patch growing over one side.
            for (int t = Pick(4); t > 0; t--)
            {
                float a = V(0, 2 * Mathf.Pi);
                // Mushrooms keep 1.3 door widths of arc clear of the entrance.
                if (Mathf.Abs(Mathf.Wrap(a - h.Yaw, -Mathf.Pi, Mathf.Pi)) * r < door * 1.3f) continue;
                float sh = V(.25f, .7f);
                // Taller mushrooms are set further out from the wall, by .6 of their height.
                Shroom(At(h.P + Dir(a) * (r * 1.05f + sh * .6f)), V(.5f, 1.4f), sh * .24f, sh,
                    CapCols[Pick(CapCols.Length)], Chance(.3f), -1);
            }
            // A lamp hung on a crooked wooden arm.
            var arm0 = mouth + Flat(side) * (-door * .85f) + Vector3.Up * doorH * .45f;
            // The arm rises from beside the door on the side away from the plank door, reaching .7
            // forward.
            var arm1 = arm0 + Flat(fwd) * .7f + Vector3.Up * .25f;
            // The lamp hangs .32 below the arm's tip, and a thin cord tube joins them.
            var lampAt = arm1 - Vector3.Up * .32f;
            _c.Pipe(new[] { arm0 - Flat(fwd) * .2f, arm0 + Flat(fwd) * .4f + Vector3.Up * .3f, arm1 }, .035f, .025f, Wood, 5);
            _c.Tube(arm1, lampAt + Vector3.Up * .12f, .008f, .008f, Dark * 2, 3, false);
            var flic = Chance(.5f) ? new Color(.7f, 1f, .35f) : new Color(1f, .6f, .2f);
            _gl.Ball(lampAt, new Vector3(.2f, .26f, .2f), flic, 8);
            _c.Torus(lampAt + Vector3.Up * .12f, .06f, .016f, Iron * 2f, 7, 3);
            _c.Torus(lampAt - Vector3.Up * .12f, .07f, .016f, Iron * 2f, 7, 3);
            // Only a hall is sure to get a real light, placed .3 in front of the lamp.
            if (h.Hall || Chance(.3f)) Light(lampAt + Flat(fwd) * .3f, flic, 6f, 1.4f);
            // Runs last, and receives the wall height and the cap width and height as hw, cr and
            // ch.
            if (h.Hall) HallExtras(h, ss.Origin, height, subW, subH, capXf);
            // Restoring sd lets the caller continue its own sequence as if this hut drew nothing.
            _rv = sd;
        }

        // The hall: a column with lit windows under a second cap, tusks and fire bowls at the entrance,
        // a coin idol with loot sacks, and its keepers.
        private void HallExtras(Hut h, Vector3 foot, float hw, float cr, float ch, Transform3D capXf)
        {
            var fwd = Dir(h.Yaw); var side = new Vector2(-fwd.Y, fwd.X);
            // Same height rule as the chimney base, lowered .5 so the column sinks into the first
            // cap.
            var capTop = capXf * new Vector3(0, .1f * cr + ch - .5f, 0);
            // A fixed-size column about 2 wide and 2.8 tall, with no per-hut variation.
            _c.Lathe(new Transform3D(Basis.Identity, capTop),                                // chimney column under the hall cap
                new[] { (2f, -.6f), (1.9f, .6f), (1.75f, 1.8f), (1.3f, 2.5f), (.9f, 2.8f) },
                WallCols[1] * .6f, WallCols[1], 18, true, .03f, 5);
            for (int a = 0; a < 4; a++)
            {
                // Four windows at quarter turns, offset .4 radians from the door.
                float ang = h.Yaw + a * Mathf.Pi * .5f + .4f; var bh = Face(ang);
                // At 1.86 out and 1.1 up, the windows sit on the column's surface, where its
                // radius runs from 1.9 to 1.75.
                var at = capTop + Flat(Dir(ang)) * 1.86f + Vector3.Up * 1.1f;
                _gl.Ball(at, new Vector3(.6f, .6f, .2f), new Color(.6f, 1f, .35f), 9, bh);
                _c.Torus(new Transform3D(bh * new Basis(Vector3.Right, Mathf.Pi / 2), at + bh * new Vector3(0, 0, .06f)), .32f, .05f, Wood * .8f, 10, 4);
            }
            // The second cap sits 2.5 above capTop, near the column's top, tipped .08 radians
            // about X.
            Cap(new Transform3D(new Basis(Vector3.Right, .08f), capTop + Vector3.Up * 2.5f), 3.9f, 3.2f, 1.3f, CapCols[1], 20, true, true);
            Light(capTop + Vector3.Up * 1.2f + Flat(fwd) * 2.6f, new Color(.6f, 1f, .35f), 10, 1.6f);
            // Giant tusks flank the entrance, fire bowls further out.
            for (int side_ = -1; side_ <= 1; side_ += 2)
            {
                // side_ of -1 and +1 mirrors each tusk and fire bowl across the doorway.
                var bp = foot + Flat(fwd) * (h.R + .7f) + Flat(side) * (side_ * 2);
                // Each base is dropped to the height _h gives at that point.
                bp.Y = _h(bp.X, bp.Z);
                // The tusk starts .5 underground, bows outward and then curls its tip .9 back
                // toward the doorway. Its radius tapers from .36 to .05.
                _c.Pipe(new[]
                {
                    bp - Vector3.Up * .5f, bp + Vector3.Up * 2f + Flat(side) * (side_ * .5f),
                    bp + Vector3.Up * 3.6f + Flat(side) * (side_ * .1f),
                    bp + Vector3.Up * 4.6f - Flat(side) * (side_ * .9f)
                }, .36f, .05f, Bone * .9f, 9, Bone);
                var gp = foot + Flat(fwd) * (h.R + 2.6f) + Flat(side) * (side_ * 3.4f);
                gp.Y = _h(gp.X, gp.Z);
                FireBowl(gp, 1.5f);
            }
            // Coin idol: the gold pile at the center.
            var idolg = h.P + fwd * (h.R + 2.2f);
            // idolg is a ground-plane point 2.2 beyond the wall; At lifts it to the ground.
            var idol = At(idolg);
            _c.Ball(idol + Vector3.Up * .25f, new Vector3(2.6f, .9f, 2.4f), Gold * .85f, 12);
            GoblinModel.Coins(_c, idol + Vector3.Up * .66f, 1f, 60, 99);
            GoblinModel.Coins(_c, idol + Flat(fwd) * 1.3f + Vector3.Up * .03f, .8f, 30, 5);
            for (int t = 0; t < 7; t++)
            {
                // Seven sacks at .9 radian steps span 5.4 radians, nearly a full ring around the
                // pile.
                float a1 = t * .9f; GoblinModel.Bag(_c, idol + Flat(Dir(a1)) * V(.9f, 1.5f) + Vector3.Up * V(0, .25f), V(.6f, .95f), Sack * V(.8f, 1.1f), V(-.5f, .5f), a1);
            }
            _gl.Ball(idol + new Vector3(.3f, .72f, .2f), .09f, new Color(.9f, .1f, .2f), 6);
            _gl.Ball(idol + new Vector3(-.4f, .7f, -.1f), .08f, new Color(.2f, .9f, .5f), 6);
            _gl.Ball(idol + new Vector3(0, .74f, -.4f), .07f, new Color(.3f, .5f, 1f), 6);
            Shroom(idol - Flat(fwd) * .35f, .75f, .3f, .75f, CapCols[2], false, 5);
            // The greedy trio.
            Static(idolg - fwd * .35f, h.Yaw, GoblinAct.Sit, GoblinCarry.None, 1.75f, 5, .98f);
            Static(idolg + side * 2.1f + fwd * .6f, h.Yaw, GoblinAct.Stand, GoblinCarry.Spear, 1.25f, 1, 0f);
            Static(idolg - side * 2.1f + fwd * .6f, h.Yaw, GoblinAct.Stand, GoblinCarry.Spear, 1.25f, 1, 0f);
        }

        /// <summary>
        /// Builds a post, a bowl, embers, a flame and a light, all measured up from at by tall.
        /// </summary>
        private void FireBowl(Vector3 at, float tall)
        {
            // The post starts .3 below at and has a slight kink at mid-height.
            _c.Pipe(new[] { at - Vector3.Up * .3f, at + new Vector3(.06f, tall * .5f, .04f), at + Vector3.Up * tall }, .09f, .07f, Wood, 6);
            // The profile flares out to .4 and then turns back in to .1, forming the bowl's inner
            // lip.
            _c.Lathe(new Transform3D(Basis.Identity, at + Vector3.Up * tall),
                new[] { (.08f, 0f), (.3f, .1f), (.4f, .3f), (.34f, .28f), (.1f, .12f) }, Iron, Iron * 1.6f, 10, true, 0f, 3);
            // A flattened glowing disc of embers sits .27 above the post top, just under the
            // flame.
            _gl.Ball(at + Vector3.Up * (tall + .27f), new Vector3(.6f, .12f, .6f), new Color(1f, .35f, .05f), 8);
            Flame(at + Vector3.Up * (tall + .25f), .42f);
            Light(at + Vector3.Up * (tall + .8f), Fire, 9, 2f);
        }
    }
}

/*
 * Builds the goblin town's decoration as merged meshes and drives its animation each frame.
 * BuildLooks is the entry point: the other Looks methods add geometry to the shared _c and _gl
 * Clay builders, and Flush or FlushTall turns whatever has piled up into one MeshInstance3D and
 * then starts empty builders, so each named mesh holds only what was added since the previous
 * flush. Tall pieces go under a separate Skyline node. Walkers fills _gobs using the _root set by
 * BuildLooks, so BuildLooks must run before Tick moves those goblins and animates the flame,
 * bubble and light lists. Signpost also needs _root and flushes its own mesh.
 */
using Godot;
namespace ZaltaNia;

public sealed partial class GoblinCity
{
    void WallLooks()
    {
        // pole remembers where the previous stake's rope is tied, so each stake is roped to the
        // one before it; a gate position clears haspole, so no rope ever spans a gateway.
        Vector3 pole = default;
        bool haspole = false;
        int nMerlon = 0;
        foreach (var (g, t) in WallRing(0.62f))
        {
            // The counter also advances on skipped gate positions, so the decoration pattern stays
            // tied to ring position: positions 4, 13, 22… carry a skull or rag.
            nMerlon++;
            if (InGate(g)) { haspole = false; continue; }
            Vector2 o = g + Dir(t) * V(-0.15f, 0.15f);
            Vector3 fr = At(o), j = new Vector3(V(-.25f, .25f), 0, V(-.25f, .25f)) + Flat(Dir(t)) * .25f;
            float arm = V(DoorHigh, 3.9f);
            float th = V(.2f, .3f);
            Vector3 hand = fr + Vector3.Up * arm + j;
            Color wc = Wood * V(.55f, 1.15f);
            _c.Tube(fr - Vector3.Up * .6f, hand, th, th * .85f, wc, 7, false, wc * 1.2f);
            // A short spike continues along the stake's own direction and narrows to a 0.01 tip.
            _c.Tube(hand, hand + (hand - fr).Normalized() * .6f, th * .85f, .01f, wc * 1.5f, 7);
            // The rope is tied 55% of the way up each stake.
            Vector3 bnd = fr.Lerp(hand, .55f);
            if (haspole) _c.Tube(pole, bnd, .04f, .04f, Sack * .5f, 4);
            pole = bnd; haspole = true;
            if (nMerlon % 9 == 4)
            {
                if (Chance(.5f)) Skull(hand + (hand - fr).Normalized() * .4f, .34f, Face(t), Chance(.2f));
                else _c.Ball(hand - Vector3.Up * .4f + Flat(Dir(t)) * .3f, new(.3f, .9f, .04f), Rag * V(.8f, 1.8f), 6, Face(t + 1.5707964f));
            }
        }
        // Two gates, at side = 1 and side = -1 times HalfLong along _g.
        for (int e = 0; e < 2; e++)
        {
            float side = e == 0 ? 1 : -1;
            Vector2 ce = _g * (side * HalfLong);
            Vector3[] tip = new Vector3[2];
            for (int i = 0; i < 2; i++)
            {
                float o = i == 0 ? 1 : -1;
                Vector3 fr = At(ce + _s * (o * 3.9f));
                // dr takes the opposite sign of the post's offset o, so the two tips, pushed 2.5
                // along dr, bend toward each other over the gateway.
                Vector3 dr = -Flat(_s) * o;
                tip[i] = fr + Vector3.Up * 6.4f + dr * 2.5f;
                _c.Pipe(new[] { fr - Vector3.Up * .6f, fr + Vector3.Up * 2.6f - dr * .7f, fr + Vector3.Up * 5f + dr * .4f, tip[i] }, .55f, .06f, Bone * .85f, 10, Bone * 1.05f);
                Vector3 fl = At(ce + _s * (o * 5.7f) + _g * (side * 2.2f));
                FireBowl(fl, 1.8f);
                for (int j = 0; j < 2; j++)
                {
                    Vector3 fp = At(ce + _s * (o * (4.7f + j * 1.6f)) + _g * (side * (4f + j * 2.5f)));
                    Vector3 fh = fp + new Vector3(V(-.3f, .3f), V(2f, 2.8f), V(-.3f, .3f));
                    _c.Tube(fp - Vector3.Up * .3f, fh, .05f, .035f, Wood * .8f, 5, true);
                    Skull(fh + Vector3.Up * .1f, .36f, Face(Mathf.Atan2(_g.Y * side, _g.X * side)), j == 0);
                }
                Static(ce + _s * (o * 2.4f) + _g * (side * 1.5f), Mathf.Atan2(_g.Y * side, _g.X * side), GoblinAct.Stand, GoblinCarry.Spear, 1.2f, 1);
            }
            // The board hangs 1.3 below the midpoint of the two tips, on ropes tied 1 to either
            // side of it and 0.75 above it.
            Vector3 mid = (tip[0] + tip[1]) * .5f - Vector3.Up * 1.3f;
            _c.Tube(tip[0], mid + Flat(_s) * 1 + Vector3.Up * .75f, .03f, .03f, Sack * .5f, 4, true);
            _c.Tube(tip[1], mid - Flat(_s) * 1 + Vector3.Up * .75f, .03f, .03f, Sack * .5f, 4, true);
            var sg = Face(Mathf.Atan2(_g.Y * side, _g.X * side));
            _c.Ball(mid, new(3.3f, 1.9f, .16f), Wood * 1.15f, 14, sg);
            // The 0.575 squash is about the board's 1.9/3.3 proportion, so the frame follows the
            // oval board.
            _c.Torus(new Transform3D(sg * new Basis(Vector3.Right, 1.5707964f) * Basis.FromScale(new(1, 1, .575f)), mid), 1.62f, .07f, Wood * .6f, 18, 4);
            // One label per face, offset 0.1 to either side of the board; the back label is turned
            // by π so it reads correctly from behind, and the two are tilted slightly in opposite
            // directions.
            foreach (float bk in new[] { 1.0f, -1.0f })
            {
                var lbl = new Label3D { Text = "GOBLIN\nCITY", FontSize = 96, PixelSize = .0052f, OutlineSize = 14, Modulate = new(.82f, .12f, .08f), OutlineModulate = new(.05f, .03f, .02f), LineSpacing = -18 };
                _root.AddChild(lbl);
                lbl.Position = mid + sg * new Vector3(0, 0, .1f * bk);
                lbl.Basis = sg * new Basis(Vector3.Up, bk > 0 ? 0 : Mathf.Pi) * new Basis(Vector3.Back, .04f * bk);
            }
        }
        for (int wI = 0; wI < Watch.Length; wI++)
        {
            Vector3 fr = At(Watch[wI]), ldr = fr + Vector3.Up * 7.2f;
            _c.Pipe(new[] { fr - Vector3.Up * .6f, fr + new Vector3(.25f, GateHalf, .15f), ldr }, .46f, .36f, Cream * .75f, 10, Cream);
            for (int i = 0; i < 13; i++)
            {
                // Thirteen steps wind around the pole at 0.85 rad apart, rising 0.5 each, from 0.5
                // up to 6.5.
                float a = i * .85f, h = .5f + i * .5f;
                _c.Ball(fr + new Vector3(Mathf.Cos(a) * .62f, h, Mathf.Sin(a) * .62f), new(.8f, .14f, .6f), new(.7f, .42f, .14f), 7, Face(a), Cream);
            }
            float boxW = 2.3f, boxH = .75f;
            // Colour index (wI*3+1) cycles through CapCols; the first flag alternates by tower
            // parity.
            Cap(new(Basis.Identity, ldr), boxW, boxH, .34f, CapCols[(wI * 3 + 1) % CapCols.Length], 12, wI % 2 == 0, true);
            Vector2 fw = Watch[wI].Normalized();
            // The guard stands 0.9 outward along the tower's direction at height 7.2 + 0.1*2.3 +
            // 0.75*0.86 ≈ 8.08.
            Static(Watch[wI] + fw * .9f, fw.Angle(), GoblinAct.Stand, GoblinCarry.Spear, 1.1f, 1, 7.2f + .1f * boxW + boxH * .86f);
            _c.Lathe(new Transform3D(Basis.Identity, ldr + new Vector3(-fw.X * .5f, .1f * boxW + boxH - .05f, -fw.Y * .5f)),
                new (float, float)[] { (.1f, 0), (.28f, .1f), (.26f, .12f), (.08f, .04f) }, Iron, Iron * 1.6f, 8);
            // The flame sits 0.07 above the lamp bowl's base height.
            Flame(ldr + new Vector3(-fw.X * .5f, .1f * boxW + boxH + .02f, -fw.Y * .5f), .28f);
        }
    }

    void GroundLooks()
    {
        // Every fourth stone falls in a strip along _g, the rest on a random lane ring; Lanes
        // entries pair a radius with a spread.
        for (int i = 0; i < 1300; i++)
        {
            Vector2 p;
            if (i % 4 == 0) p = _g * V(-HalfLong - 12, HalfLong + 22) + _s * V(-2.6f, 2.6f);
            else { var (rg, dv) = Lanes[Pick(Lanes.Length)]; p = Ov(Dir(V(0, Mathf.Tau)) * (rg + V(-dv, dv))); }
            float s = V(.18f, .5f);
            // Each stone is sunk by 5% of its size.
            _c.Ball(At(p, -s * .05f), new(s, s * .3f, s * V(.7f, 1.2f)), Stone * V(.45f, .95f), 6, new Basis(Vector3.Up, V(0, 3f)));
        }
        for (int i = 0; i < 110; i++)
        {
            var (rg, dv) = Lanes[Pick(Lanes.Length)];
            // Every fifth puddle uses the strip; 30% are acid-coloured.
            Vector2 p = i % 5 == 0 ? _g * V(-HalfLong, HalfLong) + _s * V(-2, 2) : Ov(Dir(V(0, Mathf.Tau)) * (rg + V(-dv, dv)));
            bool acid = Chance(.3f);
            _c.Drape(p.X, p.Y, V(.5f, 1.4f), _h, acid ? Slime * .6f : new(.12f, .1f, .07f), .035f, 12, 2, .28f, acid ? Slime * .35f : new(.17f, .13f, .09f), V(0, 6));
        }
    }

    public void BuildLooks(Node3D root)
    {
        // Adds a mesh only when something was recorded, but always resets both builders, the
        // second one with Grain = 0.
        void Flush(string name)
        {
            if (_c.Count + _gl.Count > 0)
            {
                root.AddChild(new MeshInstance3D { Name = name, Mesh = Clay.Both(_c, _gl), ExtraCullMargin = 2 });
            }
            _c = new Clay();
            _gl = new Clay { Grain = 0 };
        }
        void FlushTall(string name)
        {
            if (_c.Count + _gl.Count > 0)
            {
                Skyline.AddChild(new MeshInstance3D { Name = name, Mesh = Clay.Both(_c, _gl), ExtraCullMargin = 2 });
            }
            _c = new Clay();
            _gl = new Clay { Grain = 0 };
        }
        _root = root;
        // Skyline starts at root's position but is parented to root's parent, or to root when
        // there is none.
        Skyline = new Node3D { Name = "GoblinSkyline", Position = root.Position };
        (root.GetParent() ?? root).AddChild(Skyline);
        // Each tower becomes its own mesh.
        for (int ti = 0; ti < Towers.Count; ti++) { TowerLooks(ti); FlushTall("Tower"); }
        BridgeLooks(); FlushTall("Bridges");
        foreach (var h in Huts) { HutLooks(h); Flush("Hut"); }
        // Every pot goes into one mesh; only the first gets the true flag.
        for (int i = 0; i < Pots.Count; i++) PotLooks(Pots[i].Item1, Pots[i].Item2, Pots[i].Item3, i == 0);
        Flush("Pots");
        foreach (var (p, yaw, sz) in Stems)
        {
            Shroom(At(p), sz, yaw, yaw * V(3.2f, 4.6f) + sz * .12f, CapCols[Pick(CapCols.Length)], Chance(.35f), -1);
            // A stem larger than 9 is flushed at once as "Giant" under Skyline, together with any
            // smaller stems added since the last flush; the rest wait for "Mushrooms".
            if (sz > 9) FlushTall("Giant");
        }
        Flush("Mushrooms");
        foreach (var w in Wells)
        {
            Vector3 c = At(w);
            // Twelve stones ring the well at radius 0.95; a second course sits higher and turned
            // 0.26 rad to stagger the joints.
            for (int i = 0; i < 12; i++)
            {
                float a = i * Mathf.Tau / 12;
                _c.Ball(c + new Vector3(Mathf.Cos(a) * .95f, .3f, Mathf.Sin(a) * .95f), new(.55f, .75f, .5f), Stone * V(.7f, 1.1f), 7, new Basis(Vector3.Up, -a));
                _c.Ball(c + new Vector3(Mathf.Cos(a + .26f) * .95f, .72f, Mathf.Sin(a + .26f) * .95f), new(.5f, .4f, .45f), Stone * V(.7f, 1.1f), 7, new Basis(Vector3.Up, -a));
            }
            _gl.Ball(c + Vector3.Up * .5f, new Vector3(1.6f, .05f, 1.6f), Slime * .35f, 10);
            _c.Pipe(new[] { c + new Vector3(-1.05f, -.3f, 0), c + new Vector3(-1.1f, 1.5f, 0), c + new Vector3(-.2f, 2.4f, 0.05f), c + new Vector3(.1f, 2.3f, 0) }, .08f, .04f, Wood, 6);
            _c.Tube(c + new Vector3(.1f, 2.3f, 0), c + new Vector3(.1f, 1.2f, 0), .012f, .012f, Sack * .5f, 3, true);
            _c.Lathe(new Transform3D(Basis.Identity, c + new Vector3(.1f, .95f, 0)),
                new (float, float)[] { (0, 0), (.14f, 0), (.18f, .26f), (.16f, .26f), (.12f, .04f) }, Wood * .8f, Wood * 1.2f, 9);
        }
        foreach (var w in Barrels)
        {
            float s = V(.85f, 1.05f);
            GoblinModel.Barrel(_c, new Transform3D(new Basis(Vector3.Up, V(0, 6)) * Basis.FromScale(new Vector3(s, s, s)), At(w)));
            // 40% of barrels get a goo top; of the rest, half get a second barrel lying on its
            // side, so about 30% overall.
            if (Chance(.4f)) _gl.Ball(At(w, .95f * s), new Vector3(.66f * s, .04f, .66f * s), Goo[Pick(Goo.Length)] * .7f, 8);
            else if (Chance(.5f))
                GoblinModel.Barrel(_c, new Transform3D(new Basis(Vector3.Up, V(0, 6)) * new Basis(Vector3.Back, 1.5707964f) * Basis.FromScale(new Vector3(s * .8f, s * .8f, s * .8f)), At(w + new Vector2(.9f, .2f), .36f)));
        }
        // Wells and barrels share the "Wells" mesh.
        Flush("Wells");
        WallLooks(); Flush("Wall");
        GroundLooks(); Flush("Ground");
        // Weights for litter tags 0–18, totalling 104.
        int[] dens = { 7, 6, 8, 7, 8, 9, 5, 7, 4, 6, 4, 2, 3, 3, 5, 4, 5, 3, 8 };
        int total = 0; foreach (int v in dens) total += v;
        // 800 attempts rather than 800 items, since Find can fail; a flush every 60 attempts
        // splits the litter into several meshes.
        for (int guard = 0; guard < 800; guard++)
        {
            int k = Pick(total), tag = 0;
            // Walks the weights: for k = 15, 15−7 = 8 moves to tag 1, 8−6 = 2 moves to tag 2, and
            // 2 < 8 stops, so tag 2.
            while (k >= dens[tag]) { k -= dens[tag]; tag++; }
            // m, handed to both Find and Take, is 0.5 for tags 5 and 7, 1.3 for tags 3, 8, 13 and
            // 14, and 0.9 otherwise.
            float m = tag is 7 or 5 ? .5f : (tag is 14 or 3 or 8 or 13 ? 1.3f : .9f);
            if (Find(ref _rv, m, out var p, 6, 67.5f)) { Take(p, m); Litter(tag, p); }
            if (guard % 60 == 59) Flush("Litter");
        }
        Flush("Litter");
        for (int i = 0; i < 20; i++)
        {
            // Vents lie on a spiral: angle 2.4 per step, radius from 6 up to 6 + 19*3.1 = 64.9.
            Vector2 p = Ov(Dir(i * 2.4f) * (6 + i * 3.1f));
            Steam(At(p, 2.5f), new(.42f, .5f, .16f), 7, .25f, 5, 9);
        }
        Walkers();
    }

    void Walkers()
    {
        // Loads are handed out in order, so the mix repeats every 18 goblins.
        var loads = new GoblinCarry[]
        {
            GoblinCarry.MoneyBag, GoblinCarry.MoneyBag, GoblinCarry.MoneyBag,
            GoblinCarry.BigSack, GoblinCarry.BigSack, GoblinCarry.PotInHands,
            GoblinCarry.Basket, GoblinCarry.FishStick, GoblinCarry.Torch,
            GoblinCarry.Barrel, GoblinCarry.BoneClub, GoblinCarry.Buckets,
            GoblinCarry.Barrow, GoblinCarry.Barrow, GoblinCarry.GoldPot,
            GoblinCarry.BigMushroom, GoblinCarry.Jug, GoblinCarry.None,
        };
        int li = 0;
        // bucket[ti] is read for every lane, so it needs an entry for each one.
        int[] bucket = { 9, 14, 16, 16, 14, 10 };
        float R(float a, float b) => a + (float)_rand.NextDouble() * (b - a);
        Gob Make(int kind)
        {
            var carry = loads[li++ % loads.Length];
            // Heavy loads walk at 0.6–0.9 instead of 0.9–1.6.
            bool heavy = carry is GoblinCarry.BigSack or GoblinCarry.Barrel or GoblinCarry.Barrow or GoblinCarry.Buckets;
            var m = new GoblinModel(_rand.Next(GoblinModel.Skins.Length), _rand.Next(5), carry, R(.85f, 1.25f), R(0, 10));
            _root.AddChild(m.Root);
            var g = new Gob { M = m, Kind = kind, Speed = heavy ? R(.6f, .9f) : R(.9f, 1.6f), Ph = R(0, 6), Wob = R(.2f, .7f), WobF = _rand.Next(3, 7), NextPause = R(3, 30), Dir = _rand.Next(2) == 0 ? 1 : -1 };
            _gobs.Add(g);
            return g;
        }
        for (int ti = 0; ti < Lanes.Length; ti++) for (int i = 0; i < bucket[ti]; i++)
        {
            var g = Make(0); g.Lane = Lanes[ti].Item1;
            // Sway is capped at 75% of the lane's spread.
            g.Wob = Mathf.Min(g.Wob, Lanes[ti].Item2 * .75f); g.Ang = R(0, 6.2831855f);
        }
        for (int i = 0; i < 20; i++)
        {
            var g = Make(1);
            // Kind 1 walks along _g; every third one runs 6–20 past HalfLong, the others turn back
            // 3–10 short of it.
            g.Lo = -HalfLong + R(3, 10); g.Hi = i % 3 == 0 ? HalfLong + R(6, 20) : HalfLong - R(3, 10);
            g.Along = R(g.Lo, g.Hi);
            // Side alternates sign, 0.6 to 1.9 off the middle.
            g.Side = (i % 2 == 0 ? 1 : -1) * R(.6f, 1.9f);
        }
        // one goblin strolls along each rope bridge that is long enough
        foreach (var (_, _, fl, fr_, to_) in Bridges)
        {
            if ((to_ - fr_).Length() >= 9)
            {
                var g = Make(3); g.From = fr_; g.To = to_; g.Up = LevelY(fl);
                // Kind 3 keeps 1.2 from each end, so a bridge of length 9 leaves 6.6 of travel.
                g.Hi = (to_ - fr_).Length() - 1.2f; g.Lo = 1.2f;
                g.Along = R(g.Lo, g.Hi);
                g.Side = R(-.45f, .45f);
            }
        }
    }

    public void Signpost(Vector2 p)
    {
        // toC points from p toward the origin; the board, arrow and skull all face along it.
        Vector2 toC = (-p).Normalized();
        Vector3 bs = At(p), fr = bs + new Vector3(.15f, 3f, .1f);
        float ang = Mathf.Atan2(toC.Y, toC.X);
        Basis face = Face(ang + 1.5707964f);
        _c.Pipe(new[] { bs - Vector3.Up * .5f, bs + new Vector3(-.1f, 1.5f, .05f), fr }, .11f, .08f, Wood * .8f, 7);
        Vector3 ctr = fr + Vector3.Up * .35f;
        _c.Ball(ctr, new(2.5f, 1.5f, .14f), Wood * 1.15f, 14, face);
        Vector3 l = ctr - Flat(toC) * 1.5f + Vector3.Up, rt = ctr + Flat(toC) * 1.3f + Vector3.Up;
        Stick(l, rt, .06f);
        _c.Tube(rt, rt + Flat(toC) * .7f, .2f, .01f, Bone, 7, true);
        Skull(fr - Vector3.Up * .75f + Flat(toC) * .05f, .34f, Face(ang + 1.5707964f), true);
        foreach (float k in new[] { 1.0f, -1.0f })
        {
            // Distance rounds down to tens: a length of 137 reads "130 paces".
            var lbl = new Label3D { Text = $"GOBLIN CITY\n{(int)(p.Length() / 10) * 10} paces", FontSize = 72, PixelSize = .0045f, OutlineSize = 12, Modulate = new(.82f, .12f, .08f), OutlineModulate = new(.05f, .03f, .02f) };
            _root.AddChild(lbl);
            lbl.Position = ctr + face * new Vector3(0, 0, .09f * k);
            lbl.Basis = face * new Basis(Vector3.Up, k > 0 ? 0 : Mathf.Pi);
        }
        // Whatever the builders hold goes into this one mesh, and they are then reset.
        _root.AddChild(new MeshInstance3D { Name = "Signpost", Mesh = Clay.Both(_c, _gl) });
        _c = new Clay(); _gl = new Clay { Grain = 0 };
    }

    // --- animation ------------------------------------------------------------
    public void Tick(double now, float dt, Vector3? eye)
    {
        // Wrapping at 100000 keeps the float time precise, at the cost of a phase jump when it
        // wraps.
        float t = (float)(now % 100000.0);
        foreach (var (nd, at, s, ph, sp) in _flames)
        {
            float g = t * sp + ph;
            nd.Scale = new(s * (.85f + .2f * Mathf.Sin(g * 1.3f)), s * (.8f + .35f * Mathf.Sin(g) * Mathf.Sin(g * .37f + 1)), s * (.85f + .2f * Mathf.Cos(g * 1.7f)));
            nd.Rotation = new(.12f * Mathf.Sin(g * .9f), g * .4f, .12f * Mathf.Cos(g * 1.1f));
        }
        foreach (var (nd, at, h, ph, sp) in _bubbles)
        {
            // Each bubble cycle lasts 2: in the first half u rises from 0 to 1 and the bubble
            // grows and lifts; in the second half u is 0 and the scale drops to 0.001. At k = 0.5
            // the scale is 0.5h and the offset is −0.1h.
            float k = (t * sp + ph) % 2f, u = k < 1 ? k : 0;
            nd.Position = at + Vector3.Up * (u * h * .3f - h * .25f);
            nd.Scale = Vector3.One * Mathf.Max(.001f, h * u);
        }
        foreach (var (lt, e, ph) in _flicker)
            lt.LightEnergy = e * (.82f + .18f * Mathf.Sin(t * 9 + ph) * Mathf.Sin(t * 3.1f + ph * 2));
        foreach (Gob g in _gobs)
        {
            float spd = 0;
            // Without an eye, d2 is 0, so every goblin is visible and animated.
            float d2 = eye.HasValue ? (g.M.Root.Position - eye.Value).LengthSquared() : 0;
            // 100*121 = 110², so animation runs within 110 and visibility within 190.
            bool wa = d2 < 100f * 121f;
            bool near = d2 < 190f * 190f;
            if (g.M.Root.Visible != near) g.M.Root.Visible = near;
            // Kind 2 goblins are never moved here; they only get Animate.
            if (g.Kind != 2)
            {
                // A pause lasts 2–7 time units, and the next one begins 6–36 after it ends.
                if (now > g.NextPause) { g.Pause = now + 2 + _rand.NextDouble() * 5; g.NextPause = g.Pause + 6 + _rand.NextDouble() * 30; }
                bool stopped = now < g.Pause;
                spd = stopped ? 0 : g.Speed;
                Vector2 prev = g.P;
                if (g.Kind == 0)
                {
                    float ar = Ov(new Vector2(-Mathf.Sin(g.Ang), Mathf.Cos(g.Ang))).Length();
                    // Dividing by g.Lane*ar turns the walking speed into an angle step, ar being
                    // the tangent's length after Ov.
                    g.Ang += g.Dir * spd / (g.Lane * ar) * dt;
                    g.P = Ov(Dir(g.Ang) * (g.Lane + g.Wob * Mathf.Sin(g.Ang * g.WobF + g.Ph)));
                }
                else if (g.Kind == 3)
                {
                    g.Along += g.Dir * spd * dt;
                    // Reversing at Lo and Hi makes the goblin pace back and forth.
                    if (g.Along > g.Hi) g.Dir = -1; else if (g.Along < g.Lo) g.Dir = 1;
                    Vector2 axis = (g.To - g.From).Normalized();
                    g.P = g.From + axis * g.Along + new Vector2(-axis.Y, axis.X) * g.Side;
                }
                else
                {
                    g.Along += g.Dir * spd * dt;
                    if (g.Along > g.Hi) g.Dir = -1; else if (g.Along < g.Lo) g.Dir = 1;
                    // nd is 0 where |Along| ≥ 10.5 and 1 where it is ≤ 5, so near the middle
                    // walkers swing 6.4 further out: Side 0.8 at Along 0 gives an offset of 7.2.
                    float nd = Mathf.SmoothStep(10.5f, 5f, Mathf.Abs(g.Along));
                    g.P = _g * g.Along + _s * (Mathf.Sign(g.Side) * (Mathf.Abs(g.Side) + nd * 6.4f));
                }
                Vector2 d = g.P - prev;
                // Turning follows only real movement, at rate dt*8 capped at 1, so stopped goblins
                // keep their heading.
                if (!stopped && d.LengthSquared() > 1e-8f)
                    g.Yaw = Mathf.LerpAngle(g.Yaw, Mathf.Atan2(-d.X, -d.Y), Mathf.Min(1, dt * 8));
                g.M.Act = stopped ? GoblinAct.Stand : GoblinAct.Walk;
                // Bridge walkers stay at the fixed height Up; the others use At.
                g.M.Root.Position = g.Kind == 3 ? new Vector3(g.P.X, g.Up, g.P.Y) : At(g.P);
                g.M.Root.Rotation = new Vector3(0, g.Yaw, 0);
            }
            if (wa) g.M.Animate(t, dt, spd);
        }
    }

}

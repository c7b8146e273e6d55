/*
 * Builds the decorative geometry for goblin towers and the bridges between them. TowerLooks
 * handles one tower: it swaps in a generator seeded from the tower index, draws either a hollow
 * shaft with a spiral stair (HollowLooks) or stacked drums (StackLooks), decks every level, then
 * adds the cap, slime drips and smokestack, and for Kind 0 the chief's hall (ChiefLooks). Every
 * random draw from V, Chance and Pick made between the swap and the restore comes from that
 * per-tower stream. BridgeLooks walks Bridges on its own and builds stringers, planks, railings
 * and hanging lamps from each span's endpoints and level.
 */
using Godot;

namespace ZaltaNia;

public sealed partial class GoblinCity
{
    // ---- tower interiors ---------------------------------------------------
    private void TowerLooks(int idx)
    {
        var t = Towers[idx];
        var save = _rv;
        _rv = new Pcg(Pcg.Hash(_seed, 700 + idx, 3));
        // The chief tower (Kind 0) always takes CapCols[5], so CapCols needs at least six entries;
        // other towers use (idx*3+1) mod length, e.g. idx 2 with six colours gives 7 % 6 = 1.
        var cap = CapCols[t.Kind == 0 ? 5 : (idx * 3 + 1) % CapCols.Length];
        if (t.Hollow) HollowLooks(t); else StackLooks(t);
        for (int l = 0; l < t.Levels; l++) DeckLooks(t, l);
        // ---- mushroom cap -----------------------------------------------
        float R = t.Cap, cy = R * 0.62f;
        // The cap frame sits on the tower axis at Top, and the cap's height cy is 0.62 of its
        // radius R.
        var capXf = new Transform3D(Basis.Identity, Up3(t.P, t.Top));
        Cap(capXf, R, cy, t.R * 0.98f, cap, (int)(R * 3.2f), t.Kind == 0 || Chance(0.4f), true);
        // glowing slime dripping over the rim
        for (int i = 0; i < (int)(R * 1.6f); i++)
        {
            // One drip per 1/1.6 units of radius (R = 5 gives 8 drips), each hanging between 0.8
            // and 3.6 units below the rim.
            float a = V(0, Mathf.Tau), dep = V(0.8f, 3.6f);
            // The strand starts on a ring at 0.9 R in cap-local space and is transformed to world
            // space before the straight drop.
            var top = capXf * new Vector3(Mathf.Cos(a) * R * 0.9f, 0.02f, Mathf.Sin(a) * R * 0.9f);
            var bot = top - Vector3.Up * dep;
            _c.Tube(top, bot, 0.012f, 0.012f, Dark * 2f, 3, false);
            // The glowing blob sits 0.16 below the strand end and is orange 30% of the time,
            // otherwise green.
            _gl.Ball(bot - Vector3.Up * 0.16f, new Vector3(0.3f, 0.4f, 0.3f),
                     Chance(0.3f) ? new Color(1f, 0.6f, 0.2f) : new Color(0.7f, 1f, 0.35f), 7);
            if (Chance(0.5f)) _gl.Ball(top.Lerp(bot, 0.5f), new Vector3(0.18f, 0.24f, 0.18f), Goo[Pick(Goo.Length)], 6);
        }
        // ---- oily smokestack out the cap's shoulder ----------------------
        float a1 = t.Yaw + Mathf.Pi + V(-1f, 1f), th = 0.9f;
        // The chief's stack is thicker; its angle a1 is roughly opposite t.Yaw, jittered by up to
        // one radian.
        float sk = t.Kind == 0 ? 0.6f : 0.35f;
        // The base uses the cap's elliptical profile at elevation th = 0.9 rad (radius R·cos th,
        // height 0.1R + cy·sin th), lowered 0.3 so the pipe starts inside the cap surface.
        var b0 = capXf * new Vector3(R * Mathf.Cos(th) * Mathf.Cos(a1), 0.1f * R + cy * Mathf.Sin(th) - 0.3f,
                                     R * Mathf.Cos(th) * Mathf.Sin(a1));
        // The stack first leans 0.5 outward while rising 1.6, then takes a random jog up to b3,
        // where the rim torus and the steam sit.
        var b2 = b0 + new Vector3(Mathf.Cos(a1) * 0.5f, 1.6f, Mathf.Sin(a1) * 0.5f);
        var b3 = b2 + new Vector3(V(-0.4f, 0.4f), V(1.2f, 2.2f), V(-0.4f, 0.4f));
        _c.Pipe(new[] { b0, b2, b3 }, sk, sk * 0.8f, new Color(0.24f, 0.16f, 0.12f), 8);
        _c.Torus(new Transform3D(Basis.Identity, b3), sk * .9f, sk * .25f, new Color(0.2f, 0.13f, 0.1f), 8, 4);
        Steam(b3 + Vector3.Up * 0.3f, new Color(0.34f, 0.33f, 0.3f), sk * 4, .8f, 8, 5);
        // ChiefLooks gets the cap frame and dimensions so its hall can be seated on top of this
        // cap.
        if (t.Kind == 0) ChiefLooks(t, capXf, R, cy);
        _rv = save;
    }

    /// <summary>
    /// Draws a hollow tower: a stair sheet with holes at each step's gaps, base rubble, a central
    /// column, plank steps with lamps, door landings per level and wall portholes.
    /// </summary>
    void HollowLooks(Tower t)
    {
        // Spiral staircase: one sheet around the shaft, with each step's
        // gaps left open.
        float minY = t.Ground - 3f;
        // Row heights for the sheet are collected from minY, Top and every gap boundary of every
        // step column; a gap's lower bound is only kept if it lies above minY.
        var edges = new System.Collections.Generic.List<float> { minY, t.Top };
        var gaps = new System.Collections.Generic.List<(float a, float b)>[StairN];
        for (int j = 0; j < StairN; j++)
        {
            gaps[j] = Gaps(t, j);
            foreach (var iv in gaps[j]) { if (iv.a > minY) edges.Add(iv.a); edges.Add(iv.b); }
        }
        edges.Sort();
        var rows = new System.Collections.Generic.List<float>();
        foreach (float e in edges)
        {
            // Boundaries closer than 0.04 to the previous row are dropped, and longer intervals
            // are split into pieces no taller than 1.5, e.g. prev 0 and e 4 give n = 3 and rows
            // 1.33, 2.67, 4.
            if (rows.Count == 0) { rows.Add(e); continue; }
            float prev = rows[^1];
            if (e - prev < 0.04f) continue;
            int n = Mathf.CeilToInt((e - prev) / 1.5f);
            for (int i = 1; i <= n; i++) rows.Add(prev + (e - prev) * i / n);
        }
        var lowCol = Cream * .5f;
        var highCol = Cream * .92f;
        // StairN columns by rows.Count-1 bands; the first callback gives each cell's inner point,
        // outer point and colour, the second decides whether it is filled.
        _c.Sheet(StairN, rows.Count - 1, (j, v) =>
        {
            float ang = StepAng(t, j);
            float y = rows[v];
            var dir = Dir(ang);
            float r = 0.45f + t.R + 0.95f;
            // Each column's band runs radially from r - half to r + half; with R = 3 and StairN =
            // 24, half ≈ 0.99 and r = 4.4, so 3.41 to 5.39.
            float half = 2f * t.R * Mathf.Tan(Mathf.Pi / StairN) + 0.2f;
            return (At(t.P + dir * (r - half), y), At(t.P + dir * (r + half), y), Color.Color8(86, 66, 46));
        }, (j, v) =>
        {
            bool open = false;
            // A row counts as open when it lies within 0.12 of a gap interval of its column, so
            // rows on gap edges are left out too.
            foreach (var (a, b) in gaps[j]) if (rows[v] > a - 0.12f && rows[v] < b + 0.12f) { open = true; break; }
            return !open;
        });
        // ---- rubble ring around the base, kept clear of the doorway
        {
            // About one rubble stone per unit of circumference at radius R + 0.9, e.g. R = 3 gives
            // 24.
            int n = (int)((float)(Mathf.Tau * (t.R + 0.9f) / 1f));
            for (int i = 0; i < n; i++)
            {
                float a = i * Mathf.Tau / n + V(-0.05f, 0.05f);
                // The wrapped angular distance from the door yaw times R approximates arc length,
                // so stones within about 2 units either side of the door are skipped.
                if (Mathf.Abs(Mathf.Wrap(a - t.Yaw, -Mathf.Pi, Mathf.Pi)) * t.R < 2.0f) continue;
                _c.Ball(At(t.P + Dir(a) * (t.R + 0.95f), V(0.05f, 0.25f)),
                         new Vector3(V(0.8f, 1.4f), V(0.6f, 1f), V(0.8f, 1.3f)),
                         Stone * V(.75f, 1.15f), 7, Basis.FromEuler(new Vector3(0, V(0, 3f), 0)));
            }
        }
        var doorP = t.P + Dir(t.Yaw) * t.R;
        DoorDress(t, t.Yaw, _h(doorP.X, doorP.Y), Skin(t, t.Ground, 0) + 0.05f, t.Kind == 0);
        _c.Tube(Up3(t.P, minY), Up3(t.P, t.Top), 0.55f, 0.5f, Cream * .5f, 10, false, Cream * .8f);
        // ---- the way up: one plank per step, with a hanging lamp every
        //      13 steps.
        int zone = DoorStep(t, t.Levels - 1);
        for (int u = -(StairN / 5); u <= zone + 3; u++)
        {
            float ang = StepAng(t, u);
            // For StairN = 24 the first step is u = -4, placed at Ground - 3·StepUp.
            float yt = t.Ground + (Mathf.Min(u, zone) + 1) * StepUp;
            float Ro = t.R - 0.95f, Rin = 0.45f + t.R - 0.5f;
            float yEnd = 2 * (t.R - 0.5f) * Mathf.Tan(Mathf.Pi / StairN) + 0.2f;
            var nose = Shelf * V(.75f, 1.15f);
            // A Pill lathe scaled to width yEnd, thickness 0.3 and depth Ro, centred at Rin/2 out
            // from the axis along the step angle.
            _c.Lathe(new Transform3D(Face(ang) * Basis.FromScale(new Vector3(yEnd, 0.30f, Ro)),
                                     Up3(t.P + Dir(ang) * (Rin * 0.5f), yt)),
                      Pill, nose * .6f, nose.Lerp(Cream, .35f), 8, true, 0f, 3, 0f);
            // Lamp colour alternates on u/13; C# integer division truncates toward zero, so
            // negative u up to -12 gives 0.
            if (Mod(u) % 13 == 0)
            {
                var gp = Up3(t.P + Dir(ang) * 0.72f, yt + 2.3f);
                _gl.Ball(gp, new Vector3(0.3f, 0.4f, 0.3f), (u / 13) % 2 == 0 ? new Color(0.7f, 1f, 0.35f) : new Color(1f, 0.6f, 0.2f), 8);
                _c.Torus(gp + Vector3.Up * .18f, .09f, .02f, Iron * 2, 7, 3);
            }
        }
        // landing lantern on the entry level
        Light(Up3(t.P + Dir(t.Yaw) * 1.6f, t.Ground + 2.6f), new Color(1f, 0.62f, 0.25f), 9, 1.3f);
        // door dressing + landing shelf at each level's door
        for (int l = 0; l < t.Levels; l++)
        {
            // Each level's door and landing shelf sits at the angle of that level's DoorStep, at
            // the level's height from LevelY.
            float a = StepAng(t, DoorStep(t, l));
            float yy = LevelY(l);
            DoorDress(t, a, yy, Skin(t, yy, 0f) + 0.02f, false);
            _c.Lathe(new Transform3D(Face(a) * Basis.FromScale(new Vector3(2f * t.R * Mathf.Tan(3 * Mathf.Pi / StairN) + 0.1f, 0.40f, 1.5f)),
                                     Up3(t.P + Dir(a) * (t.R - 0.2f), yy + 0.005f)),
                      Pill, Shelf * .5f, Cream * .9f, 10, true, 0f, 3, 0f);
        }
        // True where the shaft wall stands at this angle and height: clear of the stave's stair and door gaps.
        bool InFootprint(float ang, float y)
        {
            int j = Mod(Mathf.RoundToInt(Mathf.Wrap(ang - t.Yaw, 0f, Mathf.Tau) / (t.Turn * StaveAng)) - 3);
            foreach (var (a, b) in gaps[j]) if (y > a - 0.6f && y < b + 0.6f) return false;
            return true;
        }
        // ---- glowing portholes and shelf scraps up the shaft ----
        var gc = Chance(0.35f) ? new Color(0.5f, 1f, 0.35f) : new Color(1f, 0.68f, 0.22f);
        // The count is the number of attempts, not items: candidates that fail InFootprint are
        // skipped without retry, so fewer may appear.
        for (int i = 0; i < (int)((t.Top - t.Ground) * 0.9f); i++)
        {
            float a = V(0, Mathf.Tau), yv = V(t.Ground + 1.8f, t.Top - 1.2f), r = V(0.32f, 0.5f);
            if (!InFootprint(a, yv)) continue;
            var fb = Face(a);
            var p = Up3(t.P + Dir(a) * (Skin(t, yv, 0f) + 0.02f), yv);
            // 60% become a ringed glowing porthole, the rest a flattened shelf scrap.
            if (Chance(0.6f))
            {
                _gl.Ball(p, new Vector3(r * 2, r * 2, 0.3f), gc, 10, fb);
                _c.Torus(new Transform3D(fb * new Basis(Vector3.Right, Mathf.Pi / 2), p + fb * new Vector3(0, 0, 0.1f)),
                          r * 1.05f, 0.06f, Wood * .8f, 12, 5);
            }
            else
            {
                float rr = V(0.9f, 1.8f);
                _c.Ball(p, new Vector3(rr, rr * 0.2f, rr * .8f), Shelf * V(.7f, 1.1f), 8, fb, Cream);
            }
        }
    }

    /// <summary>
    /// Draws a stacked tower as Levels + 1 drums: Levels = 2 gives baseY→L0, L0→L1 and L1→Top, each
    /// with its own wall colour, rings and doors.
    /// </summary>
    void StackLooks(Tower t)
    {
        float baseY = t.Ground - 1.6f;
        for (int l = 0; l <= t.Levels; l++)
        {
            float ty = l < t.Levels ? LevelY(l) : t.Top;
            float by = l == 0 ? baseY : LevelY(l - 1);
            float h = ty - by;
            // Colours cycle through WallCols starting at t.Style, so neighbouring drums differ.
            var col = WallCols[(t.Style + l) % WallCols.Length];
            float R = t.R;
            // flared plinth/drum/crown silhouette — reads as built, not a cylinder
            _c.Lathe(new Transform3D(Basis.Identity, Up3(t.P, by)),
                new[] { (R * .99f, 0f), (R * 1.07f, h * .3f), (R * 1.04f, h * .7f), (R * .97f, h) },
                col * .55f, col * 1.05f, 22, true, 0.025f, 5, V(0, 6f));
            // Local helper capturing R and t: a dark opening, a dim glow inside, and an arch of 11
            // stones from -0.25 to π+0.25 rad around it.
            void Door(float a, float y)
            {
                var fb = Face(a);
                var p = Up3(t.P + Dir(a) * (R * 1.03f), y + 0.9f);
                _c.Ball(p, new Vector3(1.3f, 2.0f, .7f), Dark, 12, fb);
                _gl.Ball(p - Flat(Dir(a), 0) * 0.12f - Vector3.Up * 0.35f, new Vector3(.8f, .9f, .62f),
                          new Color(0.5f, 0.2f, 0.04f), 8, fb);
                for (int i = 0; i <= 10; i++)
                {
                    float sa = Mathf.Lerp(-0.25f, Mathf.Pi + 0.25f, i / 10f);
                    _c.Ball(p + fb * new Vector3(Mathf.Cos(sa) * .78f, Mathf.Sin(sa) * 1.1f, .12f),
                             new Vector3(V(.3f, .42f), V(.26f, .36f), V(.28f, .36f)),
                             Stone * V(.8f, 1.2f), 6, Basis.FromEuler(new Vector3(0, V(0, 3f), 0)));
                }
            }
            // scrap rings welded into the walls as decoration
            var gc = Chance(0.3f) ? new Color(0.5f, 1f, 0.35f) : new Color(1f, 0.68f, 0.22f);
            for (int i = 0; i < 3 + Pick(3); i++)
            {
                float a = V(0, Mathf.Tau), rr = V(.26f, .42f), yy = by + (l == 0 ? V(2f, h - 2.6f) : V(3.6f, h - 2.4f));
                if (l > 0 && yy < by + 3.2f) continue;
                var fb = Face(a);
                var p = Up3(t.P + Dir(a) * (R * 1.05f), yy);
                _gl.Ball(p, new Vector3(rr * 2, rr * 2, .24f), gc, 10, fb);
                _c.Torus(new Transform3D(fb * new Basis(Vector3.Right, Mathf.Pi / 2), p + fb * new Vector3(0, 0, .08f)),
                          rr * 1.05f, .05f, Wood * .8f, 12, 5);
            }
            // The ground door faces t.Yaw at the height _h returns at the door point.
            if (l == 0) { var p = t.P + Dir(t.Yaw) * R; Door(t.Yaw, _h(p.X, p.Y)); }
            else
            {
                bool placed = false;
                // Upper drums get a door at the angle of every span on the level below; if there
                // is none, one door is placed at Yaw + 1.3·l rad, e.g. 2.6 rad for l = 2.
                foreach (var (ls, a) in t.Spans) if (ls == l - 1) { Door(a, LevelY(ls)); placed = true; }
                if (!placed) Door(t.Yaw + l * 1.3f, LevelY(l - 1));
            }
        }
    }

    /// <summary>
    /// Builds the chief's hall on the cap: a walled drum with five portholes, a second cap, bone
    /// arches, fire bowls, a treasure pile, a seated figure, two spear guards and a light.
    /// </summary>
    void ChiefLooks(Tower t, Transform3D capXf, float cr, float ch)
    {
        var dir = Dir(t.Yaw); var side = new Vector2(-dir.Y, dir.X);
        // The hall's base height 0.1·cr + ch - 0.6 reuses the cap's dimensions from TowerLooks.
        var cent = capXf * new Vector3(0, 0.1f * cr + ch - 0.6f, 0);
        _c.Lathe(new Transform3D(Basis.Identity, cent),
            new[] { (3.0f, -0.8f), (2.9f, 0.9f), (2.6f, 2.8f), (2.0f, 3.8f), (1.3f, 4.2f) },
            WallCols[1] * .6f, WallCols[1], 20, true, 0.03f, 5, 0f);
        // Five portholes 72° apart, offset 0.4 rad from the yaw, at radius 2.82 and 1.6 above the
        // base.
        for (int b = 0; b < 5; b++)
        {
            float a = t.Yaw + b * Mathf.Tau / 5 + 0.4f;
            var fb = Face(a);
            var p = cent + Flat(Dir(a), 0) * 2.82f + Vector3.Up * 1.6f;
            _gl.Ball(p, new Vector3(0.9f, 0.9f, .25f), new Color(0.6f, 1f, 0.35f), 9, fb);
            _c.Torus(new Transform3D(fb * new Basis(Vector3.Right, Mathf.Pi / 2), p + fb * new Vector3(0, 0, .08f)),
                      0.48f, 0.07f, Wood * .8f, 10, 4);
        }
        Cap(new Transform3D(new Basis(Vector3.Right, 0.08f), cent + Vector3.Up * 3.8f),
             5.8f, 4.6f, 1.9f, CapCols[1], 26, true, true);
        var c = At(t.P, 0);
        // s = -1 and +1 mirror the bone arch and fire bowl to either side of the door axis.
        for (int s = -1; s <= 1; s += 2)
        {
            var bs = At(t.P + dir * (t.R + 1.4f) + side * (s * 2.6f), 0);
            _c.Pipe(new[] { bs - Vector3.Up * 0.5f, bs + Vector3.Up * 2.6f + Flat(side, 0) * (s * 0.6f),
                             bs + Vector3.Up * 4.8f + Flat(side, 0) * (s * 0.1f), bs + Vector3.Up * 6.2f - Flat(side, 0) * (s * 1.2f) },
                     0.46f, 0.05f, Bone * .9f, 9, Bone);
            FireBowl(At(t.P + dir * (t.R + 3f) + side * (s * 4.2f), 0), 1.7f);
        }
        // The treasure spot is 2.3 beyond the tower radius along the door direction; throne,
        // guards and light are all placed relative to it.
        var pp = t.P + dir * (t.R + 2.3f) + side * 0f;
        var cb = At(pp, 0);
        _c.Ball(cb + Vector3.Up * 0.25f, new Vector3(2.6f, 0.9f, 2.4f), Gold * .85f, 12);
        GoblinModel.Coins(_c, cb + Vector3.Up * 0.66f, 1.0f, 60, 99);
        GoblinModel.Coins(_c, cb + Flat(dir, 0) * 1.3f + Vector3.Up * 0.03f, 0.8f, 30, 5);
        // Bags sit at angles i·0.9 rad, which covers 0 to 5.4 rad rather than an even ring.
        for (int i = 0; i < 7; i++)
        {
            float a = i * 0.9f;
            GoblinModel.Bag(_c, cb + Flat(Dir(a), 0) * V(0.9f, 1.5f) + Vector3.Up * V(0f, 0.25f), V(0.6f, 0.95f),
                             Sack * V(.8f, 1.1f), V(-.5f, .5f), a);
        }
        _gl.Ball(cb + new Vector3(0.3f, 0.72f, 0.2f), 0.09f, new Color(0.9f, 0.1f, 0.2f), 6);
        _gl.Ball(cb + new Vector3(-0.4f, 0.7f, -0.1f), 0.08f, new Color(0.2f, 0.9f, 0.5f), 6);
        _gl.Ball(cb + new Vector3(0, 0.74f, -0.4f), 0.07f, new Color(0.3f, 0.5f, 1f), 6);
        Shroom(cb - Flat(dir, 0) * 0.35f, 0.75f, 0.3f, 0.75f, CapCols[2], false, 5);
        // The seated figure sits slightly behind the pile facing t.Yaw, and the guards stand 3.4
        // to either side.
        Static(pp - dir * 0.35f, t.Yaw, GoblinAct.Sit, GoblinCarry.None, 1.75f, 5, .98f);
        Static(pp + side * 3.4f + dir * 0.4f, t.Yaw, GoblinAct.Stand, GoblinCarry.Spear, 1.25f, 1, 0f);
        Static(pp - side * 3.4f + dir * 0.4f, t.Yaw, GoblinAct.Stand, GoblinCarry.Spear, 1.25f, 1, 0f);
        Light(c + Flat(dir, 0) * (t.R + 2f) + Vector3.Up * 3f, Fire, 14f, 2.2f);
    }

    // ---- bridges -------------------------------------------------------------
    void BridgeLooks()
    {
        // Each bridge supplies a level index and 2D endpoints; the deck height comes from LevelY
        // of that level.
        foreach (var (_, _, lv, from, to) in Bridges)
        {
            var dir = to - from; dir = dir.Normalized();
            var side = new Vector2(-dir.Y, dir.X);
            float span = (to - from).Length(); float y = LevelY(lv);
            // two stringers under the deck
            foreach (float s2 in new float[] { -0.7f, 0.7f })
                _c.Tube(Up3(from + side * s2 - dir * 0.4f, y - 0.36f), Up3(to + side * s2 + dir * 0.4f, y - 0.36f),
                         0.1f, 0.1f, Wood * .6f, 6, true);
            // ---- planks laid across the stringers
            {
                // Planks at most 0.42 apart, n+1 in all (span 5 gives n = 12, 13 planks); each
                // plank's centre is lowered by its radius less 0.012, so its top sits just above
                // y.
                int n = Mathf.CeilToInt(span / 0.42f);
                for (int i = 0; i <= n; i++)
                {
                    var q = from + dir * (span * i / n) + side * V(-0.06f, 0.06f);
                    float th = V(0.125f, 0.14f);
                    _c.Tube(Up3(q - side * 1.08f, y - th + 0.012f), Up3(q + side * 1.08f, y - th + 0.012f),
                             th, th * 0.92f, Wood * V(.6f, 1.2f), 6, true);
                }
            }
            // two rails: posts + a sagging rope
            int posts = Mathf.Max(2, Mathf.RoundToInt(span / 2.6f));
            foreach (float s in new float[] { -1f, 1f })
            {
                // prev is only read once i > 0, by which time it holds the previous post top.
                Vector3 prev = default;
                for (int i = 0; i <= posts; i++)
                {
                    var b = from + dir * (span * i / posts) + side * (s * 1f);
                    var base_ = Up3(b, y - 0.3f);
                    var p = Up3(b + side * (s * V(0.05f, 0.18f)), y + V(1.05f, 1.25f));
                    _c.Tube(base_, p, 0.06f, 0.045f, Wood * V(.7f, 1.1f), 5, true);
                    if (i > 0)
                    {
                        // The rope sags 0.2 at mid-span; a second straight line runs 0.55 lower
                        // between the same posts.
                        var mid = (prev + p) * 0.5f - Vector3.Up * 0.2f;
                        _c.Pipe(new[] { prev, mid, p }, 0.024f, 0.024f, Sack * .55f, 4);
                        _c.Tube(prev - Vector3.Up * 0.55f, p - Vector3.Up * 0.55f, 0.02f, 0.02f, Sack * .5f, 4, false);
                        if (Chance(0.3f))
                        {
                            _c.Ball(mid - Vector3.Up * 0.3f, new Vector3(.05f, .55f, .2f), Rag * V(.7f, 1.7f),
                                     6, Face(Mathf.Atan2(dir.Y, dir.X)));
                        }
                    }
                    // Every third post, starting with i = 1, hangs a lamp 0.7 to 1.3 below its
                    // base; posts with i divisible by 3 may instead carry a skull turned across
                    // the bridge.
                    if (i % 3 == 1)
                    {
                        var lp = base_ - Vector3.Up * V(0.7f, 1.3f);
                        _c.Tube(base_, lp + Vector3.Up * .12f, 0.008f, 0.008f, Dark * 2f, 3, false);
                        _gl.Ball(lp, new Vector3(.22f, .3f, .22f),
                                  Chance(.5f) ? new Color(0.7f, 1f, 0.35f) : new Color(1f, 0.6f, 0.2f), 7);
                    }
                    else if (i % 3 == 0 && Chance(0.4f))
                        Skull(p + Vector3.Up * 0.13f, 0.24f, Face(Mathf.Atan2(dir.Y * s, dir.X * s) + Mathf.Pi / 2), false);
                    prev = p;
                }
            }
        }
    }
}

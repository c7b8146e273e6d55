/*
 * Raises every atlas town as a tree of Node3D under one root. Build walks each town's lots, gives
 * each lot a transform from its position and yaw, and hands it to BuildLot with a Kit that
 * collects geometry, shapes, lights and door specs. Lanterns, signs and decks share one Kit per
 * town, attached after the lot loop. Every other lot gets its own Kit, attached at once, and its
 * door specs become keyed doors. Special sends lot kinds with their own compositions to helpers
 * such as StreetLamp, Stall and Fountain, which build through As, Sub, Sway, Spin and Light on the
 * Kit. Each Build call first frees the previous root and clears residents, spin state and doors.
 */
using System;
using System.Collections.Generic;
using Godot;
using Array = Godot.Collections.Array;

namespace ZaltaNia
{
    // Town exteriors: every atlas town is raised lot by lot as props, lamps
    // and doors under one root node.
    public static partial class Towns
    {
        /// <summary>
        /// Rebuilds all towns from scratch. Geometry is rendered only when the caller asks for it
        /// and the game is not headless.
        /// </summary>
        public static void Build(World w, TerrainGen gen, bool render)
        {
            // The validity check skips QueueFree when the old root is already gone. QueueFree
            // defers deletion, so the old root lingers until the frame ends.
            if (_root != null && GodotObject.IsInstanceValid(_root)) _root.QueueFree();
            _root = null;
            ClearLife(); // the dead town's residents go with its walls (DESIGN §3)
            _spinRest.Clear();
            // Old state is cleared before this early return, so a null atlas leaves no towns,
            // _root stays null and nothing is added to w.
            if (gen.Atlas == null) return;
            ulong t0 = Godot.Time.GetTicksMsec();
            // Headless runs force rendering off whatever the caller passed.
            render = render && !Game.IsHeadless;
            _root = new Node3D { Name = "Towns" };
            int built = 0;
            Doors.Clear();
            // Starts at -1 and is incremented at the top of the loop, so the first town is index 0
            // in the door keys.
            int tin = -1;
            foreach (Town town in gen.Atlas.Towns)
            {
                tin++;
                Look look = LookOf(town.Kind);
                var tn = new Node3D { Name = town.Name.Replace(" ", "") };
                // One shared Kit per town gathers all of its street-lining props, so they are
                // attached as a single "Shared" node.
                var shared = new Kit(render) { Look = look };
                foreach (Lot L in town.Lots)
                {
                    var frame = new Transform3D(new Basis(Vector3.Up, L.Yaw), new Vector3(L.Pos.X, L.Y, L.Pos.Y));
                    // Lanterns, signs and decks line the streets: their props
                    // are mounted once per town, further calls are appends
                    // under the same frame.
                    if (L.Kind == LotKind.Lantern || L.Kind == LotKind.Sign || L.Kind == LotKind.Deck)
                    {
                        // The shared Kit's Frame is overwritten before each call, so every
                        // lantern, sign or deck lands at its own lot.
                        shared.Frame = frame;
                        BuildLot(shared, town, L, look);
                        continue;
                    }
                    var k = new Kit(render) { Frame = frame, Look = look };
                    BuildLot(k, town, L, look);
                    k.AddTo(tn, L.Kind.ToString());
                    // each door the lot laid out, keyed by town, lot and door index
                    for (int d = 0; d < k.DoorSpecs.Count; d++)
                    {
                        var (dr, fz, hh, par) = k.DoorSpecs[d];
                        // Door key is town index × 100000 + lot index × 10 + door index. Town 2,
                        // lot 37, door 1 gives 200000 + 370 + 1 = 200371. Keys stay distinct while
                        // a lot has under ten doors and a town under 10000 lots.
                        AddDoor(tn, tin * 100000 + town.Lots.IndexOf(L) * 10 + d, dr, fz, hh, par, look, render);
                    }
                    // Counts only lots with their own Kit, so the logged building total leaves out
                    // lanterns, signs and decks.
                    built++;
                }
                // Added once per town after every lot, even when no lot used it.
                shared.AddTo(tn, "Shared");
                _root.AddChild(tn);
            }
            // The root joins the world only after every town is built.
            w.AddChild(_root);
            // Only the exact value "open" opens the doors. The keys are copied to a list first, so
            // SetDoor can change Doors without breaking the enumeration.
            if (System.Environment.GetEnvironmentVariable("ZALTANIA_DOORS") == "open")
                foreach (var k in new List<int>(Doors.Keys)) SetDoor(k, true);
            // The elapsed time is the tick difference in milliseconds since t0.
            Game.Log($"Towns: {built} buildings in {gen.Atlas.Towns.Length} towns raised in {Godot.Time.GetTicksMsec() - t0} ms");
        }

        // ---- special lots -----------------------------------------------

        // the lot kinds with their own compositions
        private static bool Special(Kit k, Town town, Lot lot, Look look, Pcg rng)
        {
            // Returns true when the composition here is the whole lot. It returns false for
            // Lighthouse, Pier, ClockTower, Well, Church and every kind not listed, which get only
            // extras here.
            var st = StyleOf(town.Kind);
            // Lot width runs along local x and depth along local z. Bunting uses d as the rope
            // height instead.
            float w = lot.W, d = lot.D;
            switch (lot.Kind)
            {
                case LotKind.Paving:
                    // Props need the open square (their origin stone), not the bed.
                    if (town.Kind != TownKind.Desert) k.As("cobble", () => k.BoxUV(Vector3.Zero, new Vector3(w - 0.6f, 0.04f, d - 0.6f), look.Stone, false, 0));
                    return true;
                case LotKind.Lantern:
                    StreetLamp(k, town, look, rng);
                    return true;
                case LotKind.Bunting:
                    // A lantern string (Tall 1) keeps its beam low at 0.3. Washing and bunting
                    // ropes sit at height d.
                    k.As("wood", () => k.Beam(new Vector3(-w * 0.5f, lot.Tall==1?0.3f:d, 0), new Vector3(w * 0.5f, lot.Tall==1?0.3f:d, 0), 0.03f, 0.03f, look.Trim, false));
                    if (lot.Tall == 1) LanternString(k, new Vector3(-w * 0.5f, d, 0), new Vector3(w * 0.5f, d, 0), rng);
                    else if (lot.Tall == 2) Washing(k, new Vector3(-w * 0.5f, d, 0), new Vector3(w * 0.5f, d, 0), rng);
                    else k.Bunting(new Vector3(-w * 0.5f, d, 0), new Vector3(w * 0.5f, d, 0), st.Cloths, 0.7f, town.Kind == TownKind.Summit ? 0.42f : 0.34f);
                    return true;
                case LotKind.Stall:
                    Stall(k, town, look, st, rng, w, d);
                    return true;
                case LotKind.Fountain:
                    Fountain(k, town, look, st, rng);
                    return true;
                case LotKind.Gate:
                    Gate(k, town, look, st, rng, w);
                    return true;
                case LotKind.Mill:
                    Mill(k, town, lot, look, st, rng);
                    return true;
                case LotKind.Smithy:
                    Smithy(k, town, look, st, rng, w, d);
                    return true;
                case LotKind.Stable:
                    Stable(k, town, look, st, rng, w, d);
                    return true;
                case LotKind.Ship:
                {
                    // The hull goes in a sub-kit so Sway can rock it as one piece.
                    var ss = k.Sub();
                    ss.PropRange = 1100f;
                    // Tall 2 or more picks the large hull. Scale follows depth, so d = 40 gives
                    // 1.4.
                    ss.PropAll(lot.Tall >= 2 ? "dutch_ship_large_01" : "dutch_ship_medium",
                        Vector3.Zero, 0f, d, null, d * 0.035f);
                    // Rocks about the z axis with amplitude 0.014 and rate 0.5. The random phase
                    // from 0 to 6 keeps ships in a harbour from rocking in step.
                    k.Sway(ss, Transform3D.Identity, Vector3.Back, 0.014f, 0.5f, "Ship", rng.Range(0f, 6f));
                    // The collision box is w × 4 × 0.8d, raised 0.5, and put into world space
                    // through k.Frame.
                    k.Shapes.Add(((Shape3D)new BoxShape3D { Size = new Vector3(w, 4, d * 0.8f) }, k.Frame * new Transform3D(Basis.Identity, new Vector3(0, 0.5f, 0))));
                    k.Light(new Vector3(0, 4.5f, d * 0.38f), 12f, 1.3f);
                    return true;
                }
                case LotKind.Boat:
                    Boat(k, look, rng, lot.Tall == 1);
                    return true;
                case LotKind.Crane:
                    Crane(k, look, st, rng);
                    return true;
                case LotKind.MineHead:
                    MineHead(k, town, look, st, rng);
                    return true;
                case LotKind.Corral:
                    Corral(k, look, rng, w, d);
                    return true;
                case LotKind.Bathhouse:
                    Bathhouse(k, town, look, st, rng, w, d);
                    return true;
                case LotKind.Cart:
                    Cart(k, look, rng, lot.Trade);
                    return true;
                case LotKind.Yard:
                    Yard(k, town, look, st, rng, w, d, lot.Trade);
                    return true;
                case LotKind.Rail:
                    // A run of track down the lot's depth: sleepers across, two iron rails along.
                    k.As("wood", () => { for (float z = 0.45f - d * 0.5f; z < d * 0.5f; z += 0.9f) k.Box(new Vector3(0, 0.06f, z), new Vector3(2.4f, 0.12f, 0.24f), look.Trim, false); });
                    k.As("iron", () => { foreach (float x in new[] { -0.72f, 0.72f }) k.Box(new Vector3(x, 0.17f, 0), new Vector3(0.08f, 0.1f, d), Iron, false); });
                    return true;
                case LotKind.Quay:
                    Quay(k, look, rng, w, d);
                    return true;
                case LotKind.Windmill:
                    if (town.Kind == TownKind.Desert) WindPump(k, look, rng);
                    else TowerMill(k, look, st, rng);
                    return true;
                case LotKind.Barn:
                case LotKind.Warehouse:
                    Barn(k, town, lot, look, st, rng);
                    return true;
                case LotKind.Lighthouse:
                {   // the guiding beam: a soft column of white light above the revolving lamp
                    // Force is set before the triangles and reset after, so only the beam geometry
                    // takes the "beam" material.
                    var beam = k.Sub();
                    beam.Force = "beam";
                    foreach (float s in new[] { -1f, 1f })
                    {
                        // Two opposite cones (s = -1 and 1) start 1.2 from the axis. Each widens
                        // to a hexagon of radius 4.5 centred 46 out and 1.5 lower.
                        Vector3 a = new Vector3(0, 0, s * 1.2f), c = new Vector3(0, -1.5f, s * 46f);
                        for (int i = 0; i < 6; i++)   // a thin cone standing from the light (DESIGN §13.1.2)
                        {
                            float a0 = i * Mathf.Tau / 6f, a1 = (i + 1) * Mathf.Tau / 6f;
                            beam.Tri(a, c + new Vector3(Mathf.Cos(a0) * 4.5f, Mathf.Sin(a0) * 4.5f, 0),
                                c + new Vector3(Mathf.Cos(a1) * 4.5f, Mathf.Sin(a1) * 4.5f, 0), Colors.White, false);
                        }
                    }
                    beam.Force = null;
                    // The pivot is at 25.6, the lamp's height, so both cones sweep round it at
                    // rate 0.5. The light of range 46 matches the cone length.
                    k.Spin(beam, new Transform3D(Basis.Identity, new Vector3(0, 25.6f, 0)), Vector3.Up, 0.5f, "Beam");
                    k.Light(new Vector3(0, 25.6f, 0), 46f, 3.2f, new Color(1f, 0.92f, 0.72f));
                    return false;
                }
                case LotKind.Pier:
                    // Lights run every 22 from 90 past the near end to within 6 of the far end,
                    // placed at -z - 0.55. With d = 200, z takes -10, 12, 34, 56 and 78, giving
                    // five lights. A pier shorter than 96 gets none.
                    for (float z = -d * 0.5f + 90; z <= d * 0.5f - 6; z += 22) k.Light(new Vector3(w * 0.5f - 0.3f, 2.78f, -z - 0.55f), 10f, 1.5f);
                    k.As("wood", () => k.Beam(new Vector3(0, 0, -d * 0.5f + 4f), new Vector3(0, 0, d * 0.5f - 4f), 0.16f, 0.16f, look.Trim));
                    // barrels, crates and buoys stacked along one edge of the pier
                    for (int i = 0; i < 9; i++)
                        Thing(k, i % 3 == 0 ? "barrel" : i % 3 == 1 ? "crate" : "buoy",
                            new Vector3((float)rng.Range(-w * 0.5f + 0.9f, -w * 0.5f + 1.8f), 0, (float)rng.Range(-d * 0.5f + 60, d * 0.5f - 8)),
                            rng.Range(0f, 6f), look);
                    return false;
                case LotKind.ClockTower:
                {
                    // Lake towns get the taller tower, and the light sits 1.3 above h.
                    float h = town.Kind == TownKind.Lake ? 13f : 11f;
                    for (int i = 0; i < 4; i++)
                    {
                        // Four dials at quarter turns, each pushed 1.93 out from the centre along
                        // its own facing.
                        Basis turn = new Basis(Vector3.Up, i * Mathf.Pi * 0.5f);
                        Vector3 o = turn * new Vector3(0, 0, -1.93f);
                        k.As("paint", () => k.BoxUV(o, new Vector3(0.56f, 0.56f, 0.06f), Colors.White, false, 0, 0, turn));
                        k.As("iron", () => k.BoxUV(new Vector3(0, 0.05f, 0), new Vector3(0.06f, 0.06f, 0.035f), Iron, false, 0, 0, turn));
                    }
                    k.Light(new Vector3(0, h + 1.3f, 0), 22f, 2f);
                    break;
                }
                case LotKind.Well:
                    // Two posts, a stone lid, a sloped arm up to 2.7 and a crank box, all in one
                    // wood pass.
                    k.As("wood", () => { k.Beam(new Vector3(-0.75f, 0, -0.62f), new Vector3(-0.75f, 1.1f, -0.62f), 0.09f, 0.09f, look.Trim); k.Beam(new Vector3(0.75f, 0, -0.62f), new Vector3(0.75f, 1.1f, -0.62f), 0.09f, 0.09f, look.Trim); k.Box(new Vector3(0, 0.6f, 0), new Vector3(1.6f, 0.14f, 1.4f), look.Stone * 0.8f, false, 0); k.Beam(new Vector3(0, 0.72f, 0), new Vector3(0, 2.7f, -0.62f), 0.06f, 0.06f, look.Trim); k.Box(new Vector3(0, 2.7f, -0.26f), new Vector3(0.2f, 0.1f, 0.7f), look.Trim, false, 0.28f); });
                    // The roof takes the snow material when the look is snowy, shingle otherwise.
                    k.Gable(2.6f, 3.0f, 2.2f, 0.9f, 0.2f, look.Roof, look.Snow ? "snow" : "shingle", look.Trim, "wood", look.Trim);
                    k.As("rope", () => k.Cyl(new Vector3(0, 2.1f, 0.62f), 0.36f, 0.05f, 0.02f, new Color(0.55f, 0.42f, 0.26f)));
                    Thing(k, "bucket", new Vector3(0.2f, 0.72f, 0), 0f, look);
                    break;
                case LotKind.Church:
                    // The light hangs 1.5 beyond the lot's front edge at z = -d/2.
                    k.Light(new Vector3(0, 3.0f, -d * 0.5f - 1.5f), 12f, 1.6f);
                    break;
            }
            return false;
        }

        // ---- scatter compositions ---------------------------------------

        // one streetlamp: a log pole in the hill, lake and desert towns, a
        // stone-footed iron post elsewhere, with a cage holding the flame
        // that sways in the wind
        private static void StreetLamp(Kit k, Town town, Look look, Pcg rng)
        {
            // Summit, Lake and Desert towns use the wooden pole. Every other kind gets the
            // stone-footed iron post.
            bool wood = town.Kind == TownKind.Summit || town.Kind == TownKind.Lake || town.Kind == TownKind.Desert;
            Color grey = Iron;
            if (wood)   // log pole with a short bracket arm out to the cage
                k.As("wood", () => { k.Pole(Vector3.Zero, new Vector3(0, 3.3f, 0), 0.09f, look.Trim, 8, false, 0.75f); k.Beam(new Vector3(0, 3.1f, 0.1f), new Vector3(0, 3.1f, -0.75f), 0.07f, 0.07f, look.Trim, false); k.Beam(new Vector3(0, 2.55f, 0), new Vector3(0, 3.05f, -0.5f), 0.05f, 0.05f, look.Trim, false); });
            else
            {
                k.As("masonry", () => { k.Cyl(new Vector3(0, 0.2f, 0), 0.28f, 0.2f, 0.4f, look.Stone, false, 8, false, null); });
                k.As("iron", () => { k.Pole(new Vector3(0, 0.4f, 0), new Vector3(0, 3.5f, 0), 0.06f, grey, 8, false, 0.7f); k.Beam(new Vector3(0, 3.45f, 0.05f), new Vector3(0, 3.6f, -0.4f), 0.04f, 0.04f, grey, false); k.Beam(new Vector3(0, 3.6f, -0.4f), new Vector3(0, 3.45f, -0.72f), 0.04f, 0.04f, grey, false); k.Beam(new Vector3(0, 3.0f, 0), new Vector3(0, 3.42f, -0.3f), 0.03f, 0.03f, grey, false); });
            }
            // the cage and its glow hang together from the bracket, so the
            // wind swings them as one
            var cs = k.Sub();
            cs.Force = "iron";
            cs.Beam(Vector3.Zero, new Vector3(0, -0.14f, 0), 0.02f, 0.02f, grey, false);
            cs.Cyl(new Vector3(0, -0.2f, 0), 0.20f, 0.04f, 0.14f, grey, false, 6, false, null);
            cs.Box(new Vector3(0, -0.66f, 0), new Vector3(0.24f, 0.04f, 0.24f), grey, false, 0);
            foreach (var (bx, bz) in new[] { (-0.1f, -0.1f), (0.1f, -0.1f), (-0.1f, 0.1f), (0.1f, 0.1f) })
                cs.Box(new Vector3(bx, -0.46f, bz), new Vector3(0.02f, 0.4f, 0.02f), grey, false, 0);
            cs.Force = null;
            // The glow sits 0.46 below the pivot, so it ends up at 3.06 - 0.46 = 2.60 on wood and
            // 3.44 - 0.46 = 2.98 on iron. These match the light heights below.
            cs.Glow(new Vector3(0, -0.46f, 0), new Vector3(0.17f, 0.34f, 0.17f), 0);
            k.Sway(cs, new Transform3D(Basis.Identity, new Vector3(0, wood ? 3.06f : 3.44f, -0.72f)),
                Vector3.Right, 0.06f, rng.Range(1.1f, 1.6f), "Lamp", rng.Range(0f, 6f));
            // The cylinder is 3.3 tall and centred at 1.65, so its base rests on the ground.
            k.Shapes.Add(((Shape3D)new CylinderShape3D { Radius = 0.12f, Height = 3.3f }, k.Frame * new Transform3D(Basis.Identity, new Vector3(0, 1.65f, 0))));
            k.Light(new Vector3(0, wood ? 2.6f : 2.98f, -0.72f), 12f, 1.9f);
        }

        // a point a fraction t along a rope from a to b that droops by sag at its middle
        static Vector3 Droop(Vector3 a, Vector3 b, float sag, float t) => a.Lerp(b, t) - new Vector3(0f, sag * 4f * t * (1f - t), 0f);

        // a point a fraction t along a rope hung at height h between posts at p and q, drooping 3% of the span
        static Vector3 Eye(Vector3 p, Vector3 q, float h, float t) =>
            Droop(new Vector3(p.X, h, p.Z), new Vector3(q.X, h, q.Z), 0.03f * (q - p).Length(), t);

        // that rope as a line of points, about n segments
        static Vector3[] RopePoints(Vector3 p, Vector3 q, float h, float n)
        {
            int m = Mathf.Max(2, Mathf.CeilToInt(n));
            var pts = new Vector3[m + 1];
            for (int i = 0; i <= m; i++) pts[i] = Eye(p, q, h, (float)i / m);
            return pts;
        }

        // a string of lanterns hung on a rope between two posts, every third
        // one lit
        private static void LanternString(Kit k, Vector3 p, Vector3 q, Pcg rng)
        {
            float span = (q - p).Length();
            // Two posts rise to 3.2. The rope is the point strip RopePoints gives for p, q, height 3.2
            // and span / 2.4.
            k.As("rope", () => { k.Beam(p, new Vector3(p.X, 3.2f, p.Z), 0.03f, 0.03f, Iron, false); k.Beam(q, new Vector3(q.X, 3.2f, q.Z), 0.03f, 0.03f, Iron, false); k.PolyStrip(RopePoints(p, q, 3.2f, span / 2.4f), new Color(0.3f, 0.24f, 0.16f), 0.026f, 6); });
            // At least three lanterns. A span of 11 gives round(5) = 5, placed at t = 0.1, 0.3,
            // 0.5, 0.7 and 0.9, so none sits on a post.
            int n = Mathf.Max(3, Mathf.RoundToInt(span / 2.2f));
            for (int i = 0; i < n; i++)
            {
                Vector3 l = Eye(p, q, 3.2f, (i + 0.5f) / n);
                k.Glow(l - new Vector3(0, 0.22f, 0), new Vector3(0.2f, 0.28f, 0.2f), 0);
                k.As("iron", () => k.BoxUV(l, new Vector3(0.22f, 0.1f, 0.22f), Iron, true, 0.5f));
                // i % 3 == 1 lights the second, fifth, eighth lantern and so on. With five
                // lanterns, i = 1 and 4 are lit.
                if (i % 3 == 1) k.Light(l - new Vector3(0, 0.4f, 0), 7f, 1.1f, new Color(1, 0.6f, 0.3f));
            }
        }

        // washing hung on a line between the posts: a rope and sheets of
        // linen that flap in the wind
        private static void Washing(Kit k, Vector3 p, Vector3 q, Pcg rng)
        {
            k.As("rope", () => k.Beam(p, q, 0.02f, 0.02f, new Color(0.55f, 0.42f, 0.26f), false));
            var linen = new[] { new Color(0.92f, 0.9f, 0.84f), new Color(0.86f, 0.84f, 0.78f), new Color(0.56f, 0.2f, 0.18f), new Color(0.3f, 0.4f, 0.56f), new Color(0.8f, 0.7f, 0.4f), new Color(0.9f, 0.9f, 0.88f) };
            float len = (q - p).Length();
            // Every sheet starts near t = 0.08 along the line, shifted by half its jitter.
            float t = 0.08f;
            k.As("flag", () =>
            {
                for (int i = 0; i < 3; i++)
                {
                    var c = linen[i]; var th = rng.Range(-0.1f, 0.1f);
                    // The end fraction is t plus the smaller of 0.45 × len and len - 1, over len.
                    // The third sheet adds its jitter to 0.45. With len 10 and no jitter, a sheet
                    // ends at 0.08 + 4.5 / 10 = 0.53.
                    Vector3 sp = Eye(p, q, 3.15f, t + th * 0.5f), sq = Eye(p, q, 3.15f, t + Mathf.Min(len * (0.45f + (i == 2 ? th : 0)), q.DistanceTo(p) - 1f) / q.DistanceTo(p));
                    // The two lower corners are pushed by th × 0.3 in y and z, so jitter tilts
                    // each sheet a little.
                    k.Cloth(sp, sp + new Vector3(0, th * 0.3f, th * 0.3f), sq + new Vector3(0, th * 0.3f, th * 0.3f), sq, c, c, 5, 0.08f, false, -0.1f);
                }
            });
        }

        // market stall: four posts, a counter and back shelves under a
        // sloping canvas awning, produce heaped on the counter
        private static void Stall(Kit k, Town town, Look look, Style st, Pcg rng, float w, float d)
        {
            var cloth = st.Cloths[rng.Range(0, st.Cloths.Length)];
            Color cream = new Color(0.9f, 0.87f, 0.78f);
            // Front posts at -hd stand 2.05 (bh) and back posts at +hd stand 2.65 (th), which
            // gives the awning its slope.
            float hw = w * 0.5f, hd = d * 0.5f, bh = 2.05f, th = 2.65f;
            k.As("wood", () =>
            {
                foreach (var (px, pz, h) in new[] { (-hw, -hd, bh), (hw, -hd, bh), (-hw, hd, th), (hw, hd, th) })
                    k.Beam(new Vector3(px, 0, pz), new Vector3(px, h, pz), 0.09f, 0.09f, look.Trim, false);
                // The counter top and its front board sit at the -hd side. The two back shelves at
                // 1.1 and 1.7 sit at +hd.
                k.Box(new Vector3(0, 0.86f, -hd + 0.3f), new Vector3(w, 0.08f, 0.75f), look.Floor, true, 0);
                k.Box(new Vector3(0, 0.43f, -hd + 0.05f), new Vector3(w, 0.86f, 0.05f), look.Floor * 0.85f, false, 0);
                k.Box(new Vector3(0, 1.1f, hd - 0.2f), new Vector3(w - 0.2f, 0.06f, 0.4f), look.Floor, false, 0);
                k.Box(new Vector3(0, 1.7f, hd - 0.15f), new Vector3(w - 0.2f, 0.06f, 0.3f), look.Floor, false, 0);
            });
            // the awning slopes from the back posts over the counter, with a
            // valance hanging at its front edge
            k.Cloth(new Vector3(-hw - 0.25f, th + 0.05f, hd + 0.2f), new Vector3(hw + 0.25f, th + 0.05f, hd + 0.2f),
                new Vector3(hw + 0.25f, bh + 0.05f, -hd - 0.45f), new Vector3(-hw - 0.25f, bh + 0.05f, -hd - 0.45f), cloth, cream, 6, 0.1f);
            // The valance drops 0.25 from the awning's low front edge and uses no sag, unlike the
            // awning's 0.1.
            k.Cloth(new Vector3(-hw - 0.25f, bh + 0.05f, -hd - 0.45f), new Vector3(hw + 0.25f, bh + 0.05f, -hd - 0.45f),
                new Vector3(hw + 0.25f, bh - 0.2f, -hd - 0.45f), new Vector3(-hw - 0.25f, bh - 0.2f, -hd - 0.45f), cloth, cream, 6, 0);
            k.As("cloth", () =>
            {
                // One produce tray per 0.62 step. For w = 3, cx runs -1.15, -0.53, 0.09 and 0.71,
                // giving four trays of seven jittered boxes each.
                for (float cx = -hw + 0.35f; cx <= hw - 0.3f; cx += 0.62f)
                {
                    Color c2 = Produce[rng.Range(0, Produce.Length)];
                    k.Box(new Vector3(cx, 0.94f, -hd + 0.3f), new Vector3(0.5f, 0.08f, 0.55f), look.Trim, false, 0);
                    for (int i = 0; i < 7; i++) k.Box(new Vector3(cx + rng.Range(-0.17f, 0.17f), 1.0f + rng.Range(0, 0.09f), -hd + 0.3f + rng.Range(-0.19f, 0.19f)), new Vector3(0.12f, 0.11f, 0.12f), Shade(c2, rng, 0.15f), false, rng.Range(0f, 1.5f));
                }
            });
            // Jugs and vases stand on the lower back shelf, whose top is near 1.13.
            for (float x = -hw + 0.4f; x <= hw - 0.3f; x += 0.7f) Thing(k, rng.NextF() < 0.5f ? "jug" : "vase", new Vector3(x, 1.13f, hd - 0.2f), rng.Range(0f, 6f), look);
            Thing(k, rng.NextF() < 0.5f ? "basket" : "crate", new Vector3(hw + 0.6f, 0, (float)rng.Range(-0.4f, 0.4f)), rng.Range(0f, 6f), look);
            Thing(k, rng.NextF() < 0.5f ? "sack" : "barrel", new Vector3(-hw - 0.55f, 0, (float)rng.Range(-0.4f, 0.4f)), rng.Range(0f, 6f), look);
            k.Glow(new Vector3(0, bh - 0.25f, -hd + 0.1f), new Vector3(0.14f, 0.2f, 0.14f), 0);
            // Half the stalls get a real light. All of them keep the glow under the awning.
            if (rng.NextF() < 0.5f) k.Light(new Vector3(0, bh - 0.4f, -hd + 0.1f), 6f, 1.1f);
        }

        // fountain: basin, stem and upper plate, water (a dry bed in the
        // desert), a statue on top and benches around
        private static void Fountain(Kit k, Town town, Look look, Style st, Pcg rng)
        {
            bool dry = town.Kind == TownKind.Desert;
            Color sand = st.Stone;
            k.As(dry ? "adobe" : "masonry", () =>
            {
                // The base disc has radius 4.1, and twenty beams form a rim ring at radius 3.1.
                k.Cyl(new Vector3(0, 0.12f, 0), 4.1f, 4.1f, 0.24f, sand * 0.9f, true, 20, false);
                for (int i = 0; i < 20; i++)
                {
                    float a0 = i * Mathf.Tau / 20, a1 = (i + 1) * Mathf.Tau / 20;
                    k.Beam(new Vector3(Mathf.Cos(a0) * 3.1f, 0.6f, Mathf.Sin(a0) * 3.1f), new Vector3(Mathf.Cos(a1) * 3.1f, 0.6f, Mathf.Sin(a1) * 3.1f), 0.5f, 0.75f, Shade(sand, rng, 0.06f), true);
                }
                k.Cyl(new Vector3(0, 1.1f, 0), 0.55f, 0.4f, 2.2f, sand, true, 10);
                // The upper plate flares out to 1.35 at height 2.3, above a stem 2.2 tall.
                k.Cyl(new Vector3(0, 2.3f, 0), 0.5f, 1.35f, 0.3f, sand, false, 14);
                k.Cyl(new Vector3(0, 2.75f, 0), 0.3f, 0.24f, 0.7f, sand, false, 10);
            });
            if (dry)
            {
                k.As("adobe", () => k.Cyl(new Vector3(0, 0.3f, 0), 2.9f, 2.9f, 0.12f, new Color(0.78f, 0.66f, 0.48f), false, 20));
                Thing(k, "pot", new Vector3(1.6f, 0.36f, 0.6f), 1, look);
            }
            else
            {
                k.As("water", () =>
                {
                    // Water surfaces sit just above the basin floor (radius 2.9) and on the upper
                    // plate (radius 1.25).
                    k.Cyl(new Vector3(0, 0.72f, 0), 2.9f, 2.9f, 0.04f, Colors.White, false, 20);
                    k.Cyl(new Vector3(0, 2.44f, 0), 1.25f, 1.25f, 0.03f, Colors.White, false, 14);
                    for (int i = 0; i < 6; i++)
                    {
                        // Six streams, offset by 0.3 rad, fall from radius 1.3 at 2.4 out to 1.55
                        // at 0.74, landing on the lower water.
                        float ang = i * Mathf.Tau / 6 + 0.3f;
                        Vector3 a = new Vector3(Mathf.Cos(ang) * 1.3f, 2.4f, Mathf.Sin(ang) * 1.3f), b = new Vector3(Mathf.Cos(ang) * 1.55f, 0.74f, Mathf.Sin(ang) * 1.55f);
                        k.Beam(a, b, 0.16f, 0.03f, Colors.White, false);
                    }
                });
                k.Smoke(new Vector3(0, 0.9f, 0), 0.8f); // the rising thread of the plume
            }
            // North towns get the whale, every other town the horse. It stands at 3.1 at scale
            // 1.5.
            string statue = town.Kind == TownKind.North ? "bronze_whale_statue" : "horse_statue_01";  // a statue stands above the basin
            k.PropAll(statue, new Vector3(0, 3.1f, 0), rng.Range(0f, 6f), 1.5f);
            // Benches stand at radius 5.2, outside the 4.1 basin. Each bench's yaw is taken from
            // its angle on the circle.
            foreach (float a in new[] { 0.8f, 2.4f, 3.9f, 5.5f }) Thing(k, "bench", new Vector3(Mathf.Cos(a) * 5.2f, 0, Mathf.Sin(a) * 5.2f), -a + Mathf.Pi / 2, look);
            k.Light(new Vector3(0, 3.4f, 0), 13f, 1.2f);
        }
    }
}

// The frozen city: statues turned to cold stone, and the witch with her staff and crown.
using System;
using Godot;

namespace ZaltaNia
{
    public sealed partial class WitchCity
    {
        // --- Statues ---------------------------------------------------------------------------------------------
        // Statues are re-lit with a cold stone shader that keeps the mesh's own diffuse map for brightness and
        // frosts every upward-facing surface.

        // Materials are cached by texture instance, vertex-colour use and cutout, so shared textures share one.
        private static Material StoneFor(Material m)
        {
            var sm = m as BaseMaterial3D;
            var tex = sm?.AlbedoTexture;
            bool vc = sm?.VertexColorUseAsAlbedo == true;
            bool cut = sm != null && sm.Transparency != BaseMaterial3D.TransparencyEnum.Disabled;
            var key = ((tex?.GetInstanceId() ?? 0), vc, cut);
            if (_stoneMats.TryGetValue(key, out var mine) && GodotObject.IsInstanceValid(mine)) return mine;
            _stoneShader ??= new Shader { Code = StoneCode };
            mine = new ShaderMaterial { Shader = _stoneShader };
            if (tex != null) mine.SetShaderParameter("tex", tex);
            mine.SetShaderParameter("has_tex", tex != null);
            mine.SetShaderParameter("vcol", vc);
            mine.SetShaderParameter("cut", cut);
            _stoneMats[key] = mine;
            return mine;
        }

        // Overrides every surface of every mesh under the node with its stone material.
        private static void Petrify(Node root)
        {
            foreach (var n in root.FindChildren("*", "MeshInstance3D", true, false))
                if (n is MeshInstance3D mi && mi.Mesh != null)
                    for (int s = 0; s < mi.Mesh.GetSurfaceCount(); s++)
                        mi.SetSurfaceOverrideMaterial(s, StoneFor(mi.GetActiveMaterial(s)));
        }

        private void MakeStatue(Statue st)
        {
            // The holder carries the statue's yaw, so the figure, the dragon and the snow cap turn
            // with it. The ice block further down is added to _root instead and ignores this
            // rotation.
            var holder = new Node3D { Name = "Statue", Position = Up3(st.P, st.Y), Rotation = new Vector3(0, st.Yaw, 0) };
            _root.AddChild(holder);
            st.Node = holder;
            // Seeding with st.Style makes every choice below repeatable for the same style. Each R
            // call consumes the next value in turn, so adding, removing or reordering calls
            // changes every pick after it.
            var R = new Random(st.Style);
            float f(float a, float b) => a + (float)R.NextDouble() * (b - a);
            // What a goblin statue may be holding.
            var holds = new[] { GoblinCarry.None, GoblinCarry.None, GoblinCarry.None,
                                GoblinCarry.MoneyBag, GoblinCarry.PotInHands, GoblinCarry.GoldPot, GoblinCarry.Jug, GoblinCarry.MoneyBag };
            // Kind 2 builds a dragon and returns early. Kind 0 is a petrified goblin. Any other
            // kind is a goblin left in its own colours inside an ice block.
            if (st.Kind == 2)
            {
                // A dragon, posed folded and then turned to stone.
                var led = new DragonModel(R.Next(3));
                // DragonScale sizes the dragon through this extra node, so the model's own root
                // keeps its unit scale.
                var big = new Node3D { Scale = Vector3.One * DragonScale(st) };
                holder.AddChild(big); big.AddChild(led.Root);
                led.SnapFolded();
                // Thirty steps of 0.05 seconds each let the folded pose settle before the
                // materials are replaced. Petrify only swaps materials, so the pose has to be
                // final first.
                for (int i = 0; i < 30; i++) led.Animate(0.05f, 0, true); // let the folded pose settle
                Petrify(holder);
                return;
            }
            // Three of the eight entries in holds are None and two are MoneyBag. An empty-handed
            // goblin therefore comes up 3 times in 8, and a money bag 2 times in 8.
            var creature = new GoblinModel(R.Next(GoblinModel.Skins.Length), R.Next(6),
                holds[R.Next(holds.Length)], st.Size, f(0f, 10f))
            { Act = st.Kind == 0 && R.Next(3) == 0 ? GoblinAct.Hatchet : GoblinAct.Stand };
            holder.AddChild(creature.Root);
            // A random phase between 0 and 20 means statues of the same style can still freeze at
            // different points of the idle cycle.
            float ph = f(0f, 20f);
            // A few short steps to settle the pose at a random phase.
            for (int i = 0; i < 4; i++) creature.Animate(ph + i * 0.05f, 0.05f, 0.8f);

            if (st.Kind == 0)
            {
                Petrify(holder);
                // The snow cap is added only when st.Y is within 0.3 of G at the statue's point. A
                // statue set at 0.5 above that value gets no cap.
                if (Mathf.Abs(st.Y - G(st.P)) < 0.3f)
                {
                    // A cap of snow under statues that stand on the ground.
                    var cap = new Clay { Grain = 0.03f };
                    // The ball sits at the holder's origin, which is the statue's feet. It is 1.3
                    // wide and 0.22 tall, so it shows as a low mound around the base.
                    cap.Ball(new Vector3(0, 0, 0), new Vector3(1.3f, 0.22f, 1.3f), Snow, 8);
                    holder.AddChild(new MeshInstance3D { Mesh = cap.Mesh() });
                }
                return;
            }
            // The ice block around the figure: four clear slabs with rime edges and a snow lid.
            var gold = new Clay { Grain = 0.02f };
            // The clear slabs go into gold and everything frosted goes into silk, so the block can
            // use two materials on one mesh.
            var silk = new Clay { Grain = 0.03f };
            {
                // Across and along the gate's direction.
                var across = Flat(new Vector2(Dir(_gAng).Y, -Dir(_gAng).X));
                var along = Flat(Dir(_gAng));
                // The slabs start 0.12 below the statue's own height, so the block's bottom edge
                // sinks slightly into whatever the statue stands on.
                var feet = Up3(st.P, st.Y - 0.12f);
                // Half-extents of 0.8 give a block 1.6 by 1.6 across and 2.3 tall, centred on the
                // statue and squared to the gate rather than to the statue's yaw.
                var ha = across * 0.8f;
                var hb = along * 0.8f;
                var up = Vector3.Up * 2.3f;
                var ice = new Color(0.62f, 0.86f, 1f);
                // Each entry is a slab's two bottom corners plus its outward normal. The corners
                // are ordered so that walking from p0 to p1 runs along the slab's face.
                foreach (var q in new[] {
                    (hb - ha, hb + ha, along),
                    (-hb + ha, -hb - ha, -along),
                    (ha + hb, ha - hb, across),       // one end either side
                    (-ha - hb, -ha + hb, -across)
                })
                {
                    var (p0, p1, far) = q;
                    // Each slab is shaded from ice * 0.8 at its base to full ice at its top.
                    Quad(gold, feet + p0, feet + p1, feet + p1 + up, feet + p0 + up, far, ice * 0.8f, ice);
                    // The rime strips are 0.07 wide, stepped in from each end of the slab along p0
                    // to p1.
                    var ins = (p1 - p0).Normalized() * 0.07f;
                    // Every rime quad is pushed 0.004 outward along far. This keeps it just in
                    // front of the clear slab instead of in the same plane, where the two would
                    // flicker against each other.
                    Quad(silk, feet + p0 + far * 0.004f, feet + p0 + ins + far * 0.004f, feet + p0 + ins + up + far * 0.004f, feet + p0 + up + far * 0.004f, far, Rime);
                    Quad(silk, feet + p1 - ins + far * 0.004f, feet + p1 + far * 0.004f, feet + p1 + up + far * 0.004f, feet + p1 - ins + up + far * 0.004f, far, Rime);
                    // This strip runs along the top edge, from 0.07 below the lid height up to it.
                    Quad(silk, feet + p0 + up - Vector3.Up * 0.07f + far * 0.004f, feet + p1 + up - Vector3.Up * 0.07f + far * 0.004f, feet + p1 + up + far * 0.004f, feet + p0 + up + far * 0.004f, far, Rime);
                }
                // The covering lid of snow.
                Quad(silk, feet + up - ha - hb, feet + up + ha - hb, feet + up + ha + hb, feet + up - ha + hb, Vector3.Up, Snow);
            }
            var block = new ArrayMesh();
            // Adding both Clay sets to one ArrayMesh gives the block one surface per material
            // under a single MeshInstance3D.
            gold.AddTo(block, ClearMat);
            silk.AddTo(block, Clay.Mat);
            // No shadow: the block would otherwise shade the figure inside it.
            var bm = new MeshInstance3D { Mesh = block, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
            _root.AddChild(bm);
            // The block is kept on the statue so it can be reached apart from the figure's holder.
            st.Block = bm;
        }

        // Height of the terrace floor at a point: up to three raised steps, each smaller than the last.
        private float TerraceFloor(float x, float z)
        {
            // Each step s starts 0.45 further into negative x and is 0.45 narrower in z on each
            // side. For x = -97.5 and z = 5, steps 0 and 1 pass but step 2 needs x ≤ -97.7, so the
            // result is TerraceY + 2 * StepUp.
            int steps = 0;
            for (int s = 0; s < 3; s++)
                if (x <= -96.8f - s * 0.45f && x >= -105.9f && Mathf.Abs(z) <= 6f - s * 0.45f)
                    steps++;
            return TerraceY + steps * StepUp;
        }

        // --- The White Witch -------------------------------------------------------------------------------------
        // One figure on a real body, with her own dress, cloak, staff, crown and hair built around it.

        private void MakeWitch()
        {
            // The witch starts at the first Round entry, already marked as arrived and turned to
            // face _g.
            _wAt = new Vector2(Round[0].Item1, Round[0].Item2);
            _wYaw = YawTo(_g);
            _wArrived = true;
            var node = new Node3D
            {
                Name = "WhiteWitch", Position = Up3(L(_wAt.X, _wAt.Y), TerraceY),
                Rotation = new Vector3(0, _wYaw, 0), Scale = Vector3.One * Tall
            };
            _root.AddChild(node);
            _witchNode = node;
            // A few Appearance fields are overridden on top of the default before the body is
            // created.
            var look = Appearance.Default;
            look.Body = 7;
            look.Cape = 1;
            look.Height = 10;
            look.Build = 4;
            look.Jaw = 4;
            look.Nose = 4;
            var body = RealBody.TryCreate(look, false);
            // If no body can be created, the default eye height of 1.66 is used. In that case sy
            // is exactly 1 and all clothing is built at its authored size.
            var eye = new Vector3(0f, 1.66f, -0.08f);
            if (body != null)
            {
                node.AddChild(body.Root);
                _witch = body;
                eye = body.EyeInRoot();
            }
            // Every garment is modelled for an eye at 1.66 and scaled in y by sy. An eye at 1.58,
            // for example, gives sy ≈ 0.952, so the clothes shrink with the body.
            float sy = eye.Y / 1.66f;
            var white = new Color(0.9f, 0.92f, 0.96f);
            var shade = new Color(0.6f, 0.66f, 0.8f);
            var fur = new Color(0.96f, 0.96f, 0.94f);
            var hair = new Color(0.93f, 0.88f, 0.7f);

            // Skirt.
            var gown = new Clay { Grain = 0.035f };
            var glow = new Clay { Grain = 0f };
            // The first lathe ring is only the hem band, from height 0 to 0.07, in Royal. The
            // second continues from that same (0.54, 0.07) point up to the waist at 1.1, so the
            // two meet without a gap.
            gown.Lathe(new Transform3D(Basis.FromScale(new Vector3(1f, 1f, 0.9f)), new Vector3(0f, 0f, 0.03f)),
                new[] { (0.56f, 0f), (0.54f, 0.07f) }, Royal, RoyalHi, 22, true, 0.04f, 7, 0f);
            gown.Lathe(new Transform3D(Basis.FromScale(new Vector3(1f, 1f, 0.9f)), new Vector3(0f, 0f, 0.03f)),
                new[] { (0.54f, 0.07f), (0.46f, 0.25f), (0.31f, 0.72f), (0.205f, 1.02f), (0.185f, 1.1f) },
                shade, white, 22, true, 0.04f, 7, 0f);
            gown.Sheet(1, 6, SkirtHem, null);
            // The Skirt node is placed at the waist height, 1.1 * sy, and the mesh is shifted down
            // by the same amount. Any rotation given to _skirt therefore pivots at the waist
            // rather than at the feet.
            var skirt = new Node3D { Name = "Skirt", Position = new Vector3(0f, 1.1f * sy, 0f) };
            skirt.AddChild(new MeshInstance3D { Mesh = gown.Mesh(), Position = new Vector3(0f, -1.1f * sy, 0f), Scale = new Vector3(0.96f, sy, 0.96f) });
            _dress = new Node3D { Name = "Dress" };
            node.AddChild(_dress);
            _dress.AddChild(skirt);
            _skirt = skirt;

            // The lap of the skirt draped over the seat, shown once she sits.
            float seat = TerraceY + 0.5625f + 0.7f;
            float dais = seat - 0.7f;
            // These are coordinates in _root's space, not relative to the witch, which is why the
            // lap is added to _root below. Moving the throne would mean moving these numbers with
            // it.
            var line = new[]
            {
                (-102.52f, seat + 0.34f, 0.3f), (SitHips, seat + 0.37f, 0.35f), (-101.85f, seat + 0.36f, 0.37f),
                (-101.54f, seat + 0.33f, 0.38f), (-101.37f, seat + 0.18f, 0.4f), (-101.29f, dais + 0.42f, 0.45f),
                (-101.16f, dais + 0.11f, 0.55f), (-100.96f, dais + 0.012f, 0.62f)
            };
            var lap = new Clay { Grain = 0.035f };
            // Eight cells run across the drape and line.Length - 1 cells run along it, one row
            // between each pair of consecutive points.
            lap.Sheet(8, line.Length - 1, (u, v) => LapCell(line, white, shade, u, v), null);
            _lap = new Node3D { Name = "Lap", Visible = false };
            _lap.AddChild(new MeshInstance3D { Mesh = lap.Mesh() });
            _root.AddChild(_lap);

            // Bodice, belt, brooch and fur collar.
            var bodiceMesh = new ArrayMesh();
            var bodice = new Clay { Grain = 0.03f };
            bodice.Lathe(new Transform3D(Basis.FromScale(new Vector3(1f, 1f, 0.74f)), new Vector3(0f, 0f, 0.015f)),
                new[] { (0.185f, 1.06f), (0.175f, 1.14f), (0.195f, 1.3f), (0.205f, 1.4f) }, Royal, RoyalHi, 14, true, 0f, 3, 0f);
            bodice.Torus(new Transform3D(Basis.FromScale(new Vector3(1f, 1f, 0.78f)), new Vector3(0f, 1.085f, 0.015f)), 0.19f, 0.02f, Silver, 16, 4);
            glow.Ball(new Vector3(0f, 1.085f, -0.15f), new Vector3(0.05f, 0.06f, 0.03f), Witchlight, 6);
            var collar = new Clay { Grain = 0.1f };
            collar.Ball(new Vector3(0f, 1.425f, 0.03f), new Vector3(0.5f, 0.1f, 0.33f), fur * 0.94f, 16);
            // The collar has 44 tufts in two rings of 22. Tuft z sits at angle z * 2π / 22. From z
            // = 22 onward the ring is turned by 0.14, raised by 0.035 and pulled in to 0.9 of the
            // radius, so the second layer fills the gaps in the first.
            for (int z = 0; z < 44; z++)
            {
                float a = z * 6.2831855f / 22f + (z >= 22 ? 0.14f : 0f);
                float lift = z >= 22 ? 0.035f : 0f;
                float k = z >= 22 ? 0.9f : 1f;
                // The small sine terms on height and colour vary each tuft a little, without
                // drawing anything from a random source.
                collar.Ball(new Vector3(Mathf.Cos(a) * 0.235f * k, 1.405f + lift + 0.012f * Mathf.Sin(z * 2.3f), Mathf.Sin(a) * 0.17f * k + 0.03f),
                    new Vector3(0.105f, 0.085f, 0.105f), fur * (0.9f + 0.1f * Mathf.Sin(z * 1.7f)), 10);
            }
            collar.AddTo(bodiceMesh, Clay.Mat);
            bodice.AddTo(bodiceMesh, Clay.Mat);
            glow.AddTo(bodiceMesh, Clay.Glow);
            _dress.AddChild(new MeshInstance3D { Name = "Bodice", Mesh = bodiceMesh, Scale = new Vector3(0.96f, sy, 0.96f) });

            // Cloak with a fur hem.
            var cloak = new Clay { Grain = 0.04f };
            cloak.Sheet(14, 9, CloakPanel, null);
            for (int t = 0; t <= 30; t++)
            {
                // The hem sweeps from -0.3 to π + 0.3. Because sin is clamped at zero, the ends
                // stay at radius 0.62, while the middle (a = π/2) reaches 0.62 + 0.42 = 1.04.
                float a = Mathf.Lerp(-0.3f, 3.4415927f, t / 30f);
                float s = Mathf.Max(0f, Mathf.Sin(a));
                float rad = 0.62f + 0.42f * s * s;
                // The hem is placed at -1.39 below a cloak node set at 1.45 * sy. Both are scaled
                // by sy, so the fur ends about 0.06 * sy above her feet.
                cloak.Ball(new Vector3(Mathf.Cos(a) * rad, -1.39f, Mathf.Sin(a) * rad * 0.9f), new Vector3(0.15f, 0.11f, 0.15f),
                    fur * (0.92f + 0.08f * Mathf.Sin(t * 1.9f)), 10);
            }
            _cloak = new Node3D { Name = "Cloak", Position = new Vector3(0f, 1.45f * sy, 0.05f) };
            _cloak.AddChild(new MeshInstance3D { Mesh = cloak.Mesh(), Scale = new Vector3(0.96f, sy, 0.96f) });
            _dress.AddChild(_cloak);

            // Staff: iron shaft, silver bands, four silver prongs around a glowing crystal.
            var staff = new Clay { Grain = 0.02f };
            var head = new Clay { Grain = 0f };
            staff.Tube(Vector3.Zero, new Vector3(0f, StaffLen, 0f), 0.026f, 0.022f, Iron * 2.2f, 7, true, Iron * 3f);
            // Four silver bands are set along the shaft at fixed heights.
            foreach (float y in new[] { 0.02f, 1.12f, 1.44f, 2.3f })
                staff.Torus(new Transform3D(Basis.Identity, new Vector3(0f, y, 0f)), 0.03f, 0.011f, Silver, 8, 4);
            for (int b = 0; b < 4; b++)
            {
                // The prongs are 90° apart and turned 0.4 off the axes.
                float a = b * 3.1415927f * 0.5f + 0.4f;
                var dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                // Each prong has two tubes. The first runs out to radius 0.09 at the crystal's
                // height. The second turns back in to 0.045 at 2.61 and tapers almost to a point,
                // so the four prongs close over the crystal.
                staff.Tube(new Vector3(0f, 2.31f, 0f), new Vector3(0f, StaffLen + 0.1f, 0f) + dir * 0.09f, 0.014f, 0.011f, Silver, 4, false, null);
                staff.Tube(new Vector3(0f, StaffLen + 0.1f, 0f) + dir * 0.09f, new Vector3(0f, 2.61f, 0f) + dir * 0.045f, 0.011f, 0.002f, Silver, 4, false, null);
            }
            var staffMesh = new ArrayMesh();
            staff.AddTo(staffMesh, Clay.Mat);
            _staff = new Node3D { Name = "Staff", Position = StaffAt };
            _staff.AddChild(new MeshInstance3D { Mesh = staffMesh });
            head.Lathe(Transform3D.Identity, new[] { (0f, -0.1f), (0.062f, 0f), (0.05f, 0.1f), (0f, 0.3f) }, Witchlight, ColdPale, 6, false, 0f, 3, 0f);
            // The crystal is placed at StaffLen + 0.1, the same height where the prongs bulge out
            // widest.
            _staffHead = new Node3D { Position = new Vector3(0f, StaffLen + 0.1f, 0f) };
            _staffHead.AddChild(new MeshInstance3D { Mesh = head.Mesh(Clay.Glow), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off });
            _staff.AddChild(_staffHead);
            // The light sits on the staff node, so it moves with the staff. Shadows are off for
            // this light.
            _staffLight = new OmniLight3D
            {
                Position = new Vector3(0f, 2.55f, 0f), LightColor = Witchlight, OmniRange = 9f, LightEnergy = 1.4f, ShadowEnabled = false
            };
            _staff.AddChild(_staffLight);
            node.AddChild(_staff);

            // Beam from the staff head, hidden until cast.
            var beam = new Clay { Grain = 0f };
            beam.Lathe(Transform3D.Identity, new[] { (0.05f, 0f), (0.16f, 0.5f), (0.1f, 0.9f), (0f, 1f) }, Witchlight, ColdPale, 8, true, 0f, 3, 0f);
            // The beam is parented to the staff 0.2 above the crystal, so it follows wherever the
            // staff points.
            _beam = new Node3D { Position = new Vector3(0f, StaffLen + 0.3f, 0f), Visible = false };
            _beam.AddChild(new MeshInstance3D { Mesh = beam.Mesh(Clay.Glow), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off });
            _staff.AddChild(_beam);

            // Ring on the ground around her, hidden until cast.
            var ring = new Clay { Grain = 0f };
            // The profile rises from radius 0.9 to 1.0 and drops back at 1.03, making a thin
            // raised band 0.012 high. Because it is under node, it is scaled by Tall together with
            // the witch.
            ring.Lathe(Transform3D.Identity, new[] { (0.9f, 0f), (1f, 0.012f), (1.03f, 0f) }, ColdPale, Witchlight, 40, true, 0f, 3, 0f);
            _ring = new Node3D { Position = new Vector3(0f, 0.03f, 0f), Visible = false };
            _ring.AddChild(new MeshInstance3D { Mesh = ring.Mesh(Clay.Glow), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off });
            node.AddChild(_ring);

            // Snow flurry above her, off until needed.
            _flurry = new CpuParticles3D
            {
                Position = new Vector3(0f, 3.4f, 0f), Emitting = false, Amount = 140, Lifetime = 2.6f,
                Direction = Vector3.Down, Spread = 80f, Gravity = new Vector3(0f, -1.2f, 0f),
                InitialVelocityMin = 0.6f, InitialVelocityMax = 2.4f,
                EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere, EmissionSphereRadius = 1.6f, LocalCoords = false,
                Mesh = new SphereMesh
                {
                    Radius = 0.011f, Height = 0.022f, RadialSegments = 4, Rings = 2,
                    Material = new StandardMaterial3D
                    {
                        ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, AlbedoColor = new Color(1.5f, 1.7f, 2f)
                    }
                }
            };
            node.AddChild(_flurry);

            // The crown and hair need the head bone, so nothing after this point is built without
            // a body.
            if (body == null) return;
            // One short animation step poses the body before the pelvis bone is read. _pelvis0
            // keeps that first value alongside the working _pelvis.
            body.Animate(node.GlobalPosition, 0f, 0f, true, 0.016f);
            _pelvis0 = _pelvis = body.BoneAt("Bip01 Pelvis");

            // Crown and hair ride on the head bone.
            var headNode = body.Rider("Bip01 Head", Vector3.Zero);
            // If the head bone cannot be found, the witch is left without crown or hair.
            if (headNode != null)
            {
                var crown = new Clay { Grain = 0.02f };
                var jewel = new Clay { Grain = 0f };
                var locks = new Clay { Grain = 0.05f };
                var brow = eye + new Vector3(0f, 0.118f, 0.085f);
                crown.Torus(new Transform3D(Basis.Identity, brow), 0.098f, 0.013f, Silver, 12, 4);
                for (int s = 0; s < 11; s++)
                {
                    // The angle starts at -π/2, so shard 0 lies at z = -0.098, on the same side as
                    // the jewel. For that shard, front = 0.5 + 0.5 * cos 0 = 1, giving the full
                    // height of 0.21. The opposite shards drop toward 0.06.
                    float a = s * 6.2831855f / 11f - 1.5707964f;
                    float front = 0.5f + 0.5f * Mathf.Cos(a + 1.5707964f);
                    // The lean vector tips each shard outward by a quarter of its rise, so the
                    // spikes fan away from the head.
                    Shard(crown, brow + new Vector3(Mathf.Cos(a) * 0.098f, 0f, Mathf.Sin(a) * 0.098f), 0.06f + 0.15f * front, 0.015f,
                        new Vector3(Mathf.Cos(a) * 0.25f, 1f, Mathf.Sin(a) * 0.25f), Ice, IceHi, 6);
                }
                jewel.Ball(brow + new Vector3(0f, 0.022f, -0.102f), 0.03f, Witchlight, 6);
                var crownMesh = new ArrayMesh();
                crown.AddTo(crownMesh, IceMat);
                jewel.AddTo(crownMesh, Clay.Glow);
                headNode.AddChild(new MeshInstance3D { Name = "Crown", Mesh = crownMesh });
                // The hair starts 0.15 behind and 0.06 above the eye point and is attached to the
                // head bone, so it follows the head's turns.
                _veil = new Node3D { Name = "Hair", Position = eye + new Vector3(0f, 0.06f, 0.15f) };
                locks.Sheet(4, 6, (u, v) => HairCell(hair, white, u, v), null);
                _veil.AddChild(new MeshInstance3D { Mesh = locks.Mesh() });
                headNode.AddChild(_veil);
            }
        }
    }
}

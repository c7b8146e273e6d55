/*
 * Builds a preview scene of scorpion models, or of a generated colony, and shows it through a grid
 * of fixed cameras. Build sets up the sky, ambient light and sun and passes the night factor to
 * ScorpionModel. It then lays a three-column grid over the window, and the local View function
 * adds one captioned SubViewport camera per cell. A spec starting with "scorpion" makes a sand
 * floor and a line-up animated each frame from one shared start time. Any other spec goes to
 * ColonyBench, which meshes the terrain, builds the city and ticks it each frame.
 */
using System.Threading.Tasks;
using Godot;

namespace ZaltaNia
{
    /// <summary>
    /// WYSIWYG bench for the hand-built scorpions and their home — the same people that are
    /// standing around this island. Run with --main=scorpion (a line-up in every job and every
    /// threat) or --main=colony (the mount, the great hall, the full ring from outside and the
    /// same square from above). Arguments are plain vectors the screenshotter lets through.
    /// </summary>
    public static class ScorpionStudio
    {
        /// <summary>
        /// Two gentle waves summed, so heights stay within ±0.22 (0.12 + 0.10); at x = 0, z = 0 it
        /// gives 0.10·cos(1) ≈ 0.054.
        /// </summary>
        static float Sand(float x, float z) => 0.12f * Mathf.Sin(x * 0.5f)
            + 0.10f * Mathf.Cos(z * 0.4f + 1f);

        /// <summary>
        /// Places a point on the Sand surface at (x, z), raised by up, so models, props and cameras
        /// all follow the same floor the mesh is draped from.
        /// </summary>
        internal static Vector3 Uq(float x, float z, float up = 0f) => new(x, Sand(x, z) + up, z);

        public static void Build(SceneTree tree, string spec)
        {
            // Only the presence of the variable is tested; any value turns night on.
            var night = System.Environment.GetEnvironmentVariable("ZALTANIA_GOBLINS_NIGHT") != null;
            var root = tree.Root;
            var scene = new Node3D { Name = "ScorpionStudio" }; root.AddChild(scene);
            // Flat colour background and flat ambient light; at night both darken and ambient
            // energy drops from 0.55 to 0.22.
            scene.AddChild(new WorldEnvironment
            {
                Environment = new Godot.Environment
                {
                    BackgroundMode = Godot.Environment.BGMode.Color,
                    BackgroundColor = night ? new Color(0.02f, 0.03f, 0.06f) : new Color(0.55f, 0.68f, 0.84f),
                    AmbientLightSource = Godot.Environment.AmbientSource.Color,
                    AmbientLightColor = night ? new Color(0.25f, 0.30f, 0.50f) : new Color(0.9f, 0.86f, 0.78f),
                    AmbientLightEnergy = night ? 0.22f : 0.55f,
                    TonemapMode = Godot.Environment.ToneMapper.Aces, TonemapWhite = 6f,
                },
            });
            // The sun is pitched 46° down and turned 40°; at night it is almost off (0.05) and
            // casts no shadows.
            var sun = new DirectionalLight3D
            {
                Rotation = new Vector3(Mathf.DegToRad(-46f), Mathf.DegToRad(-40f), 0),
                LightEnergy = night ? 0.05f : 1.30f, ShadowEnabled = !night,
                DirectionalShadowMaxDistance = 400f,
            };
            scene.AddChild(sun);
            // Set before any model in this method is created, as 1 for night and 0 for day.
            ScorpionModel.SetNight(night ? 1f : 0f);

            // Each View call adds one cell, so six preset views fill two rows of three; the
            // scorpion single-view branch switches to one column so its camera fills the window.
            var grid = new GridContainer { Columns = 3 };
            grid.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            grid.AddThemeConstantOverride("h_separation", 2);
            grid.AddThemeConstantOverride("v_separation", 2);
            var layer = new CanvasLayer(); root.AddChild(layer); layer.AddChild(grid);

            // Every call makes its own SubViewport with its own current camera, so several cameras
            // render the one scene side by side.
            void View(string name, Vector3 from, Vector3 at, float fov)
            {
                // Stretch makes the sub-viewport follow its cell's size, and ExpandFill shares the
                // grid space evenly among cells.
                var vpc = new SubViewportContainer
                {
                    Stretch = true, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                    SizeFlagsVertical = Control.SizeFlags.ExpandFill,
                };
                var vp = new SubViewport
                {
                    RenderTargetUpdateMode = SubViewport.UpdateMode.Always, Msaa3D = Viewport.Msaa.Msaa4X,
                };
                vpc.AddChild(vp);
                var cam = new Camera3D { Fov = fov, Near = 0.05f, Far = 1500f, Current = true };
                vp.AddChild(cam);
                // The camera is placed and aimed once here and not moved afterwards.
                cam.LookAtFromPosition(from, at, Vector3.Up);
                var label = Ui.Lbl(name, 16, new Color(1f, 1f, 0.6f), HorizontalAlignment.Left);
                label.Position = new Vector2(8, 4);
                vpc.AddChild(label);
                grid.AddChild(vpc);
            }

            // Only the text between the first and a possible second colon is used, split on
            // commas; "scorpion:3,2,5,0,1,0,40" gives seven numbers: eye xyz, target xyz, field of
            // view. Without a colon the array is empty and the preset views are used.
            var parts = spec.Contains(':') ? spec.Split(':')[1].Split(',') : System.Array.Empty<string>();
            // Start time in seconds; the scorpion animation clock counts from here.
            var t0 = Time.GetTicksMsec() / 1000.0;
            // The invariant culture makes "1.5" parse the same under any locale; a part that is
            // not a number throws.
            float Arg(int i) => float.Parse(parts[i],
                System.Globalization.CultureInfo.InvariantCulture);

            if (spec.StartsWith("scorpion"))
            {
                // Keeps each model with the speed and threat level that are re-applied to it every
                // frame.
                var all = new System.Collections.Generic.List<(ScorpionModel m, float speed, float threat)>();
                ScorpionModel Add(ScorpionKind k, float size, float x, float z, float yaw,
                    float speed, float threat, ScorpionLoad load = ScorpionLoad.None, bool brood = false)
                {
                    // The third argument grows by 1.7 for each model, in the order they are added:
                    // 0 for the first, 1.7 for the second, 3.4 for the third.
                    var m = new ScorpionModel(k, size, all.Count * 1.7f, load, brood);
                    scene.AddChild(m.Root);
                    m.Root.Position = Uq(x, z);
                    m.Root.Rotation = new Vector3(0, yaw, 0);
                    all.Add((m, speed, threat));
                    return m;
                }
                // The floor is draped from the same Sand function as Uq, so the models stand on
                // the visible ground.
                var floor = new Clay { Grain = 0.04f };
                floor.Drape(0, 0, 40f, Sand, new Color(0.74f, 0.6f, 0.4f), 0f);
                scene.AddChild(new MeshInstance3D { Mesh = floor.Mesh() });

                // Speed 0 stands and 2.2 walks; only the soldier at x = 11 gets threat 1, which
                // the third preset view looks at, and the queen stands far off at (-30, 60) with a
                // view of her own.
                Add(ScorpionKind.Worker, 1.7f, 0f, 0f, 0.5f, 0f, 0f);
                Add(ScorpionKind.Worker, 1.7f, 5f, 0f, 0.5f, 2.2f, 0f, ScorpionLoad.Egg);
                Add(ScorpionKind.Soldier, 2.6f, 11f, 0f, 0.5f, 0f, 1.0f);
                Add(ScorpionKind.Pale, 1.4f, 0f, 7f, 0.5f, 0f, 0f, brood: true);
                Add(ScorpionKind.Soldier, 2.6f, 6f, 7f, 0.5f, 2.2f, 0f, ScorpionLoad.Lizard);
                Add(ScorpionKind.Queen, 9.0f, -30f, 60f, 0.5f, 0f, 0f);
                Add(ScorpionKind.Worker, 1.7f, 12f, 7f, 2.2f, 2.2f, 0f, ScorpionLoad.Bone);
                // A capsule of height 1.8 lifted 0.9 has its bottom at the sand, a human-sized
                // post for scale next to the first worker.
                scene.AddChild(new MeshInstance3D
                {
                    Mesh = new CapsuleMesh { Radius = 0.25f, Height = 1.8f }, Position = Uq(2.6f, 0f, 0.9f),
                });

                // Six numbers replace the presets with one camera: eye, then target, both in
                // absolute coordinates, with an optional seventh for field of view (default 50);
                // the caption is the whole spec.
                if (parts.Length >= 6)
                {
                    grid.Columns = 1;
                    View(spec, new Vector3(Arg(0), Arg(1), Arg(2)),
                        new Vector3(Arg(3), Arg(4), Arg(5)), parts.Length > 6 ? Arg(6) : 50f);
                }
                else
                {
                    View("worker, standing (the post is a man)", Uq(2.6f, -3.6f, 1.5f), Uq(0.6f, 0f, 0.5f), 42f);
                    View("worker with an egg, walking", Uq(7.4f, -3.2f, 1.2f), Uq(5f, 0f, 0.5f), 42f);
                    View("soldier, threatening", Uq(14.5f, -4.5f, 1.6f), Uq(11f, 0f, 1.1f), 42f);
                    View("from above", Uq(5.5f, 3.5f, 13f), Uq(5.5f, 3.4f, 0f), 60f);
                    View("mother with her young / soldier with a lizard", Uq(3f, 3.2f, 1.6f), Uq(3f, 7f, 0.6f), 55f);
                    View("the queen", Uq(-17f, 46f, 5f), Uq(-30f, 60f, 2.5f), 50f);
                }

                // The handler hangs on the SceneTree rather than on a node and is not removed
                // here, so it returns early once the scene is freed or leaves the tree.
                tree.ProcessFrame += () =>
                {
                    if (!GodotObject.IsInstanceValid(scene) || !scene.IsInsideTree()) return;
                    // The step never falls below 0.05: a 0.016 s frame still passes 0.05.
                    var dt = Mathf.Max((float)scene.GetProcessDeltaTime(), 0.05f);
                    // Seconds since t0, so every model runs on one shared clock.
                    var t = (float)(Time.GetTicksMsec() / 1000.0 - t0);
                    foreach (var (m, speed, threat) in all)
                    {
                        // Threat is assigned before Animate on every frame, for every model.
                        m.Threat = threat; m.Animate(t, dt, speed);
                    }
                };
                // Returning here keeps the scorpion bench from also building the colony.
                return;
            }

            // Every spec not starting with "scorpion" lands here: "colony", "colony2" or anything
            // else.
            ColonyBench(tree, scene, spec, parts, View, t0);
        }

        static void ColonyBench(SceneTree tree, Node3D scene, string spec, string[] parts,
            System.Action<string, Vector3, Vector3, float> View, double t0)
        {
            // Built with the same numbers as the ServerConfig defaults for seed and map size.
            var gen = new TerrainGen(1337, 17600);
            var p = gen.Scorpions;
            var c = p.C;
            // Bench coordinates have their origin at p.C; Local shifts them into terrain
            // coordinates, so H(0, 0) is the ground height at p.C. To lifts a bench point to that
            // ground plus up.
            Vector2 Local(float x, float z) => new(c.X + x, c.Y + z);
            float H(float x, float z) => gen.Height(Local(x, z).X, Local(x, z).Y);
            Vector3 To(Vector2 l, float up) => new(l.X, H(l.X, l.Y) + up, l.Y);
            float Arg(int i) => float.Parse(parts[i], System.Globalization.CultureInfo.InvariantCulture);

            // 301 × 301 vertices, one every 2 units, cover a 600 × 600 square centred on p.C.
            var vs = new Vector3[301 * 301];
            var ns = new Vector3[vs.Length];
            var cs = new Color[vs.Length];
            // Rows run in parallel; row j writes only indices j·301 to j·301 + 300, so no two rows
            // touch the same slot. This relies on gen.Height and gen.ColorAt being callable from
            // several threads.
            Parallel.For(0, 301, j =>
            {
                for (var i = 0; i <= 300; i++)
                {
                    // For example, i = 0 gives x = -300, i = 150 gives 0 and i = 300 gives 300.
                    var xx = (i - 150) * 2f; var zz = (j - 150) * 2f;
                    var y = H(xx, zz);
                    // The normal comes from height differences 0.7 either side, with 1.4 as the
                    // vertical span; flat ground gives (0, 1, 0). Its Y is handed to ColorAt as a
                    // slope measure.
                    var n = new Vector3(H(xx - 0.7f, zz) - H(xx + 0.7f, zz), 1.4f,
                        H(xx, zz - 0.7f) - H(xx, zz + 0.7f)).Normalized();
                    vs[j * 301 + i] = new Vector3(xx, y, zz); ns[j * 301 + i] = n;
                    cs[j * 301 + i] = gen.ColorAt(Local(xx, zz).X, Local(xx, zz).Y, y, n.Y);
                }
            });
            // 300 × 300 quads, two triangles each, three indices per triangle: 540,000 indices.
            var idx = new int[300 * 300 * 6];
            int q = 0;
            for (var j = 0; j < 300; j++)
                for (var i = 0; i < 300; i++)
                {
                    // a is a quad's corner; a + 1 is its neighbour in the row, and a + 301 and a +
                    // 302 are the two corners one row further.
                    var a = j * 301 + i;
                    idx[q++] = a; idx[q++] = a + 1; idx[q++] = a + 301 + 1;
                    idx[q++] = a; idx[q++] = a + 301 + 1; idx[q++] = a + 301;
                }
            var arrays = new Godot.Collections.Array();
            // Resize to Max so every slot the engine expects exists; the unused ones stay empty.
            arrays.Resize((int)Mesh.ArrayType.Max);
            arrays[(int)Mesh.ArrayType.Vertex] = vs;
            arrays[(int)Mesh.ArrayType.Normal] = ns;
            arrays[(int)Mesh.ArrayType.Color] = cs;
            arrays[(int)Mesh.ArrayType.Index] = idx;
            var mesh = new ArrayMesh();
            mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
            mesh.SurfaceSetMaterial(0, Clay.Mat);
            scene.AddChild(new MeshInstance3D { Mesh = mesh });

            // The city gets H, so it sits on the same ground as the mesh in bench coordinates.
            var city = new ScorpionCity(p, H);
            var cityContent = new Node3D(); scene.AddChild(cityContent);
            // Times BuildBodies followed by BuildLooks together and logs the total in
            // milliseconds.
            var s0 = (ulong)Time.GetTicksMsec();
            city.BuildBodies(cityContent);
            city.BuildLooks(cityContent);
            Game.Log($"colony built in {Time.GetTicksMsec() - s0} ms: {city.Count} scorpions at home");

            // Camera positions below are multiples of p.G and p.S from the centre; heights come
            // from y0 or from the ground through To.
            var y0 = p.Y0;
            var D = p.G;
            var S = p.S;
            var eye = new Vector3(0f, y0 + 60f, 0f);
            // Unlike the scorpion bench, the Y values here count from y0; the eye given also
            // becomes the point passed to city.Tick.
            if (parts.Length >= 6)
            {
                eye = new Vector3(Arg(0), y0 + Arg(1), Arg(2));
                View(spec, eye, new Vector3(Arg(3), y0 + Arg(4), Arg(5)), parts.Length > 6 ? Arg(6) : 60f);
            }
            else if (spec.StartsWith("colony2"))
            {
                // The inside, eye level: the hall, a brood chamber, a tunnel, the far door
                // from outside the ring.
                var bro = p.Chambers[1];
                // The preset views need at least eight chambers and one tunnel.
                var hall = p.Chambers[7];
                View("in a brood chamber",
                     To(bro.P + new Vector2(bro.FloorR - 1f, 0), 1.7f),
                     To(bro.P - new Vector2(2, 0), 0.8f), 75f);
                // Looks from 8 units along the first tunnel to 22 units along it; the second
                // output of At is discarded.
                var tun = p.Tunnels[0];
                View("in a tunnel",
                     To(tun.At(8f, out _), 1.7f), To(tun.At(22f, out _), 1.4f), 75f);
                // 26 units out along the diagonal between D and S, aimed at the centre 2 above
                // ground.
                View("on the gallery, looking down at the queen", To((D + S).Normalized() * 26f, 1.7f),
                     To(Vector2.Zero, 2f), 75f);
                // 46 units beyond the hall's radius, on the line from the centre through the hall,
                // looking back to 14 beyond it.
                View("a ramp mouth from outside", To(hall.P + hall.P.Normalized() * (hall.R + 46f), 1.7f),
                     To(hall.P + hall.P.Normalized() * (hall.R + 14f), 0.5f), 60f);
                View("among the domes, eye level", To(D * 62f + S * 34f, 1.7f),
                     To(p.Chambers[1].P, 6f), 70f);
                View("the ring of stings from outside", To(D * 215f + S * 40f, 1.7f),
                     To(Vector2.Zero, 14f), 60f);
                // Each preset branch also chooses the point handed to city.Tick.
                eye = To(D * 30f, 2f);
            }
            else
            {
                // The front door square, the avenue down the middle, out and away — from the
                // air and from a man's eye.
                View("from the air", new Vector3(D.X * 260 + S.X * 120, y0 + 150, D.Y * 260 + S.Y * 120),
                     new Vector3(0f, y0, 0f), 55f);
                View("the avenue and the great door, eye level", To(D * 78f, 1.7f), To(Vector2.Zero, 9f), 70f);
                View("down the avenue", To(D * 40f, 1.7f), To(Vector2.Zero, 3f), 75f);
                View("in the great hall", To(D * 21f + S * 3f, 1.7f), To(-D * 2f, 4.5f), 80f);
                View("from the west at dusk height", new Vector3(-D.X * 300, y0 + 26, -D.Y * 300),
                     new Vector3(0f, y0 + 12f, 0f), 45f);
                // The tiny z offset keeps the view direction from being parallel to the up vector,
                // which LookAt cannot aim along.
                View("straight down", new Vector3(0, y0 + 420, 1.0f), new Vector3(0f, y0, 0f), 52f);
                eye = To(D * 21f, 2f);
            }

            // The eye is copied once and the handler uses the copy each frame.
            var fixedEye = eye;
            tree.ProcessFrame += () =>
            {
                if (!GodotObject.IsInstanceValid(scene) || !scene.IsInsideTree()) return;
                var dt = Mathf.Max((float)scene.GetProcessDeltaTime(), 0.05f);
                // Seconds since engine start; t0 is not subtracted in this handler.
                var t = Time.GetTicksMsec() / 1000.0;
                // With ZALTANIA_COLONY_NOEYE set, the point passed is 900 above the bench origin
                // instead of the chosen eye.
                city.Tick(t, dt, System.Environment.GetEnvironmentVariable(
                    "ZALTANIA_COLONY_NOEYE") != null ? new Vector3(0, 900f, 0) : fixedEye);
            };
        }
    }
}

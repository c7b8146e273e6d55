/*
 * Builds a throwaway 3D stage under the tree root, places body rigs on it according to the
 * ZALTANIA_WIZARD variable, and shows the stage through a grid of camera cells. Start defers
 * Build, which runs later in the same frame, outside the caller. Build reads the spec, adds sky,
 * light and ground, then one of three branches creates the dolls with One and the camera cells
 * with Framed. An optional shot replaces every cell with a single camera. A ProcessFrame handler
 * then animates each doll every frame from a made-up position, because the dolls themselves never
 * move.
 */
using Godot;
using System.Collections.Generic;
using System.Globalization;

namespace ZaltaNia;

/// <summary>
/// THE WIZARD MIRROR: an empty studio where the body rigs can be seen
/// from several sides at once, each view a cell of a 3-wide grid.
///
/// ZALTANIA_WIZARD aims it:
///   one[:chin[:robe[:pose[:pitch]]]]   one rig in one pose, from six framings
///   poses[:chin[:robe]]                one in each of nine poses
///   anything else                      every chin side by side, each in a robe
/// Any of these may end in ;x,y,z,ax,ay,az[,fov], which replaces all
/// framings with one camera at the given place looking at the given point.
/// </summary>
public static class WizardStudio
{
    /// <summary>
    /// Read on every access and never cached; it is null when the variable is unset, which Build
    /// treats as "lineup".
    /// </summary>
    public static string Spec
        => System.Environment.GetEnvironmentVariable("ZALTANIA_WIZARD");

    public static void Start(SceneTree tree) =>
        Callable.From(() => Build(tree)).CallDeferred();

    /// <summary>One rig kept alive, so an animation can be played on it.</summary>
    private sealed class Doll
    {
        public WizardBody Body;
        public Node3D Pivot;
        /// <summary>
        /// Never applied to any node; it is advanced each frame by Speed and by falling, then
        /// handed to Animate in place of a real position.
        /// </summary>
        public Vector3 Fake;
        /// <summary>
        /// Speed is how fast Fake moves along -Z; Pitch is passed to Animate unchanged each frame;
        /// Crouch is 0, or 1 for the "crouch" pose.
        /// </summary>
        public float Speed, Pitch, Crouch;
        /// <summary>
        /// Only the "air" pose sets this to false, which makes Fake sink by 3 units per second of
        /// dt on every pass.
        /// </summary>
        public bool Floor = true;
    }

    private static void Build(SceneTree tree)
    {
        // An unset variable becomes "lineup", which matches neither "one" nor "poses", so it falls
        // to the last branch.
        string spec = Spec ?? "lineup";
        string shot = null;
        // Only the first two ';' pieces are used; "one:2;0,1,-3,0,1,0" gives spec "one:2" and shot
        // "0,1,-3,0,1,0".
        if (spec.Contains(';'))
        {
            shot = spec.Split(';')[1];
            spec = spec.Split(';')[0];
        }
        string[] a = spec.Split(':');

        Window root = tree.Root;
        var scene = new Node3D { Name = "WizardStudio" };
        root.AddChild(scene);

        var env = new Godot.Environment
        {
            BackgroundMode = Godot.Environment.BGMode.Color,
            BackgroundColor = new Color(0.50f, 0.60f, 0.72f),
            AmbientLightSource = Godot.Environment.AmbientSource.Color,
            AmbientLightColor = new Color(0.80f, 0.86f, 1f),
            AmbientLightEnergy = 0.6f,
            TonemapMode = Godot.Environment.ToneMapper.Aces,
            TonemapWhite = 6f,
        };
        scene.AddChild(new WorldEnvironment { Environment = env });

        scene.AddChild(new DirectionalLight3D
        {
            Rotation = new Vector3(Mathf.DegToRad(-48f), Mathf.DegToRad(145f), 0f),
            LightEnergy = 1.25f,
            ShadowEnabled = true,
        });

        // The plane lies at y=0 around the origin, so rigs placed at y=0 stand on it.
        scene.AddChild(new MeshInstance3D
        {
            Mesh = new PlaneMesh { Size = new Vector2(60f, 60f) },
            MaterialOverride = PropMeshes.Lit(new Color(0.30f, 0.38f, 0.22f)),
        });

        // With three columns, the six framings each branch adds make two rows of three.
        var grid = new GridContainer { Columns = 3 };
        grid.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        grid.AddThemeConstantOverride("h_separation", 2);
        grid.AddThemeConstantOverride("v_separation", 2);
        var ui = new CanvasLayer();
        root.AddChild(ui);
        ui.AddChild(grid);

        // The SubViewport has no world of its own, so its camera renders the same scene added
        // under the root. Stretch sizes it to its cell. Each cell is appended to the grid, so
        // cells fill left to right in call order.
        void Framed(string name, Vector3 from, Vector3 at, float fov)
        {
            var cell = new SubViewportContainer
            {
                Stretch = true,
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            };
            var vp = new SubViewport
            {
                RenderTargetUpdateMode = SubViewport.UpdateMode.Always,
                Msaa3D = Viewport.Msaa.Msaa4X,
            };
            cell.AddChild(vp);
            // Current applies only inside this SubViewport, so every cell keeps its own camera.
            var cam = new Camera3D { Fov = fov, Near = 0.03f, Far = 200f, Current = true };
            vp.AddChild(cam);
            cam.LookAtFromPosition(from, at, Vector3.Up);
            Label lbl = Ui.Lbl(name, 16, new Color(1f, 1f, 0.6f));
            lbl.Position = new Vector2(8f, 4f);
            cell.AddChild(lbl);
            grid.AddChild(cell);
        }

        List<Doll> dolls = new();

        // Chin and robe are cast to byte. When TryCreate fails, the method logs, returns null and
        // adds no doll. A pose not in the switch, "idle" included, leaves the doll still, on the
        // floor and empty-handed.
        Doll One(int chin, int robe, string pose, Vector3 at, float pitch = 0f)
        {
            Appearance look = Appearance.Default;
            look.Body = (byte)chin;
            look.Shirt = (byte)robe;
            var body = Wizard.TryCreate(look);
            if (body == null) { Game.Log("WIZ: no body files beside the game"); return null; }

            var node = new Node3D { Position = at };
            scene.AddChild(node);
            node.AddChild(body.Root);
            var d = new Doll { Body = body, Pitch = pitch, Pivot = new Node3D { Name = "Held" } };
            node.AddChild(d.Pivot);

            ItemId hand = ItemId.None;
            switch (pose)
            {
                case "walk": d.Speed = 3.2f; break;
                case "sprint": d.Speed = 7.9f; body.Sprinting = true; break;
                case "crouch": d.Crouch = 1f; break;
                case "rifle": hand = ItemId.Wolfram; break;
                case "pistol": hand = ItemId.Wren; break;
                case "tool": hand = ItemId.Hatchet; break;
                case "ride":
                    body.Riding = true;
                    // The rig is lifted 0.55; the "one" branch adds the same seat height so its
                    // framings stay centred on the seated body.
                    body.Root.Position = new Vector3(0f, 0.55f, 0f);
                    break;
                case "air": d.Floor = false; break;
                // running with the gun raised, so the aim and the run can
                // be looked at in the shape they share
                case "runrifle": hand = ItemId.Wolfram; d.Speed = 7.9f; body.Sprinting = true; break;
            }
            // GunDef.Of decides the case: a gun gets a gun model and sets Armed and Gun, anything
            // else gets a HeldItems model and goes in Tool.
            if (hand != ItemId.None)
            {
                GunDef g = GunDef.Of(hand);
                d.Pivot.AddChild(g != null ? Guns.BuildModel(g) : HeldItems.Build(hand));
                body.Armed = g != null;
                body.Gun = g != null ? hand : ItemId.None;
                body.Tool = g == null ? hand : ItemId.None;
            }
            dolls.Add(d);
            return d;
        }

        // A missing or non-numeric token gives the default; for "one:3", I(1,0) is 3 and I(2,2) is
        // 2.
        int I(int i, int def) => a.Length > i && int.TryParse(a[i], out int v) ? v : def;

        if (a[0] == "one")
        {
            // One body shape, so its own silhouette can be judged on its
            // own. The optional 4th token is the pose to feed it, the 5th
            // its pitch.
            string pose = a.Length > 3 ? a[3] : "idle";
            // float.Parse throws on anything that is not a number, an empty fifth token included.
            float pitch = a.Length > 4 ? float.Parse(a[4], CultureInfo.InvariantCulture) : 0f;
            One(I(1, 0), I(2, 2), pose, Vector3.Zero, pitch);
            float seat = pose == "ride" ? 0.55f : 0f;
            var body = new Vector3(0, 0.95f + seat, 0);
            var head = new Vector3(0, 1.63f + seat, -0.03f);
            Framed("front", body + new Vector3(0, 0.25f, -3.6f), body, 34f);
            Framed("his left side", body + new Vector3(3.6f, 0.25f, 0), body, 34f);
            Framed("back", body + new Vector3(0.6f, 0.4f, 3.6f), body, 34f);
            Framed("the hood, level", head + new Vector3(0.12f, 0, -0.95f), head, 30f);
            Framed("the hood, from below", head + new Vector3(-0.25f, -0.55f, -0.75f), head, 30f);
            Framed("three quarter, from above",
                body + new Vector3(-1.9f, 1.5f, -2.4f), body + new Vector3(0, 0.2f, 0), 34f);
        }
        else if (a[0] == "poses")
        {
            string[] poses = { "idle", "walk", "sprint", "crouch", "rifle", "pistol", "tool", "ride", "air" };
            for (int i = 0; i < poses.Length; i++)
                One(I(1, 8), I(2, 2), poses[i], new Vector3((i - 4) * 1.15f, 0f, 0f));
            // -2.30 is the middle of the first five (-4.6 to 0); 2.90 is about the middle of the
            // last four (1.15 to 4.6, exactly 2.875).
            Framed("front, left five", new Vector3(-2.30f, 1.30f, -4.6f), new Vector3(-2.30f, 0.95f, 0f), 40f);
            Framed("front, right four", new Vector3(2.90f, 1.30f, -4.6f), new Vector3(2.90f, 0.95f, 0f), 40f);
            Framed("from their left", new Vector3(9f, 1.6f, -2.2f), new Vector3(0, 0.9f, 0), 30f);
            Framed("back, left five", new Vector3(-2.30f, 1.30f, 4.6f), new Vector3(-2.30f, 0.95f, 0f), 40f);
            Framed("back, right four", new Vector3(2.90f, 1.30f, 4.6f), new Vector3(2.90f, 0.95f, 0f), 40f);
            Framed("from above", new Vector3(0, 6.5f, -4.5f), new Vector3(0, 0.8f, 0f), 44f);
        }
        else
        {
            for (int i = 0; i < Wizard.ChinNames.Length; i++)
                One(i, i % 6, "idle", new Vector3((i - 4.5f) * 0.95f, 0f, 0f));
            // With ten chins, chins 0-4 stand from -4.275 to -0.475, centred at -2.375, where
            // these cameras aim; the labels assume ten.
            Framed("front, chins 0-4", new Vector3(-2.38f, 1.25f, -4.3f), new Vector3(-2.38f, 0.95f, 0f), 40f);
            Framed("front, chins 5-9", new Vector3(2.38f, 1.25f, -4.3f), new Vector3(2.38f, 0.95f, 0f), 40f);
            Framed("back", new Vector3(0, 1.6f, 7.5f), new Vector3(0, 0.95f, 0f), 44f);
            Framed("hoods 0-4", new Vector3(-2.38f, 1.5f, -2.35f), new Vector3(-2.38f, 1.6f, 0), 34f);
            Framed("hoods 5-9", new Vector3(2.38f, 1.5f, -2.35f), new Vector3(2.38f, 1.6f, 0), 34f);
            Framed("from above", new Vector3(0, 5.5f, -5.5f), new Vector3(0, 0.9f, 0f), 44f);
        }

        // ONE CELL BLOWN UP to the full screen, so a single framing can be
        // looked at closely instead of being a small pane in the grid.
        // Spec control:
        //   <spec>;cx,cy,cz,ax,ay,az[,fov]   frames that camera
        if (shot != null)
        {
            // Fewer than six values makes V throw; the seventh value, the fov, is optional and
            // defaults to 40.
            string[] o = shot.Split(',');
            float V(int i) => float.Parse(o[i], CultureInfo.InvariantCulture);
            // RemoveChild takes effect at once, so the new cell becomes the grid's only child and
            // fills the screen; QueueFree frees the old cells later, and the dolls stay.
            foreach (Node c in grid.GetChildren())
            { grid.RemoveChild(c); c.QueueFree(); }
            grid.Columns = 1;
            // The cell is labelled with the spec text from before the ';'.
            Framed(spec,
                new Vector3(V(0), V(1), V(2)),
                new Vector3(V(3), V(4), V(5)),
                o.Length > 6 ? V(6) : 40f);
        }

        // The handler stays attached to the tree for good. Once the scene is freed or leaves the
        // tree, it returns early on every frame.
        tree.ProcessFrame += () =>
        {
            if (!GodotObject.IsInstanceValid(scene) || !scene.IsInsideTree()) return;
            // At 144 fps the real 0.0069 becomes 1/60, and a 0.2 hitch becomes 0.05.
            float dt = Mathf.Clamp((float)scene.GetProcessDeltaTime(), 1f / 60f, 1f / 20f);
            // a few passes per frame, so the animation settles quicker
            for (int pass = 0; pass < 3; pass++)
                foreach (var d in dolls)
                {
                    // a fake position that moves as the doll would, so the
                    // body animates as if it were walking or falling
                    d.Fake += new Vector3(0f, d.Floor ? 0f : -3f * dt,
                        -d.Speed * dt);
                    // All three passes use the same dt, so each frame plays three frames' worth of
                    // animation; walking at dt 1/60 moves Fake about 0.053 per pass, 0.16 per
                    // frame.
                    d.Body.Animate(d.Fake, d.Pitch, d.Crouch, d.Floor, dt);
                    // The held model follows GunHold whenever the body reports one; otherwise it
                    // keeps its last transform.
                    if (d.Body.GunHold.HasValue) d.Pivot.Transform = d.Body.GunHold.Value;
                }
        };
    }
}

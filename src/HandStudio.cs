/*
 * Builds a bare scene from environment variables, then shows a character rig holding one item
 * through six small camera windows laid out in a grid. Start defers Build, and Build reads the
 * colon-separated spec, adds a backdrop and two lights, and builds the item model and either the
 * first-person arms or the third-person body. A per-frame tick places the item in the hands. In
 * third person, the tick also animates the body with a fixed step and copies its gun hold onto a
 * pivot. Optional variables switch on mesh logging, debug spheres, a bow draw and element, or hide
 * the item.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using Godot;

namespace ZaltaNia;

// env ZALTANIA_HANDS = item:a:b:body:hand for the first-person arms, or "tp:item:sprint:aim:body:hand"
// for the third person body. Either is rendered alone, with no world, in six views at the given pose,
// body and aim, so weapon and tool grips can be checked by eye.
public static class HandStudio
{
    /// <summary>
    /// Returns null when the variable is unset, which Build treats as an empty spec.
    /// </summary>
    public static string Spec => Environment.GetEnvironmentVariable("ZALTANIA_HANDS");

    /// <summary>
    /// CallDeferred makes Build run at idle time rather than inside the caller, so the nodes are
    /// added to the root outside the caller's own frame work.
    /// </summary>
    public static void Start(SceneTree tree) => Callable.From(() => Build(tree)).CallDeferred();

    static void Build(SceneTree tree)
    {
        // Splitting an empty string still gives one empty field, so spec[0] always exists. For
        // example, "tp:Pickaxe:1:0.2:2:R" gives third person, a Pickaxe, sprint 1, aim 0.2, body 2
        // and a close view of the right hand.
        var spec = (Spec ?? "").Split(':');
        bool tp = spec[0] == "tp";
        // The item is always read from the second field, whatever the first holds. The parse
        // ignores case, and an unknown or missing name falls back to Wolfram.
        var item = spec.Length > 1 && Enum.TryParse(spec[1], true, out ItemId hi) ? hi : ItemId.Wolfram;
        // float.Parse throws on an empty or non-numeric field, so a given field must hold a
        // number. In first person p2 and p3 go to Guns.ViewPose; in third person p2 above 0.5
        // means sprinting and p3 goes to Animate.
        float p2 = spec.Length > 2 ? float.Parse(spec[2], CultureInfo.InvariantCulture) : 0;
        float p3 = spec.Length > 3 ? float.Parse(spec[3], CultureInfo.InvariantCulture) : 0;
        // The body number is cast to a byte below, so it should stay within 0 to 255.
        int body = spec.Length > 4 ? int.Parse(spec[4]) : 0;
        var root = tree.Root;
        var scene = new Node3D { Name = "HandStudio" };
        root.AddChild(scene);
        scene.AddChild(new WorldEnvironment { Environment = new Godot.Environment
        {
            BackgroundMode = Godot.Environment.BGMode.Color, BackgroundColor = new Color(0.36f, 0.4f, 0.44f),
            AmbientLightSource = Godot.Environment.AmbientSource.Color, AmbientLightColor = new Color(0.85f, 0.9f, 1f),
            AmbientLightEnergy = 0.7f, TonemapMode = Godot.Environment.ToneMapper.Aces, TonemapWhite = 6f
        } });
        scene.AddChild(new DirectionalLight3D { LightEnergy = 1.2f, ShadowEnabled = false,
            Rotation = new Vector3(Mathf.DegToRad(-50), Mathf.DegToRad(-30), 0) });
        scene.AddChild(new DirectionalLight3D { LightEnergy = 0.45f, ShadowEnabled = false,
            Rotation = new Vector3(Mathf.DegToRad(20), Mathf.DegToRad(150), 0) });
        var look = Appearance.Default;
        look.Body = (byte)body;
        look.Cape = 1;
        var gun = GunDef.Of(item);
        // Only these three items count as tools; the flag changes both the first-person pose and
        // how PlaceItem holds the item.
        bool tool = item == ItemId.Hatchet || item == ItemId.Pickaxe || item == ItemId.Hammer;
        var bow = BowDef.Of(item);
        // The draw stays 0 when the variable is unset or is not a number.
        float bowDraw = float.TryParse(Environment.GetEnvironmentVariable("ZALTANIA_BOW_DRAW"),
            NumberStyles.Float, CultureInfo.InvariantCulture, out float bd) ? bd : 0;
        var bowElement = Enum.TryParse(Environment.GetEnvironmentVariable("ZALTANIA_BOW_ELEMENT") ?? "",
            true, out BowElement be) ? be : BowElement.None;
        // A gun definition wins over a bow, and anything else is built as a plain held item.
        var model = gun != null ? Guns.BuildModel(gun) : bow != null ? Bows.BuildModel(bow, bowElement) : HeldItems.Build(item);
        var rig = tp ? RealBody.TryCreate(look) : Wizard.FirstPerson(look);
        // On failure the backdrop and lights stay in the scene, but no views are ever created.
        if (rig is null) { Game.Log("HANDS: no character files"); return; }
        // the small views see the meshes from unusual angles, so a wide cull margin keeps them from being culled
        foreach (var m in rig.Root.FindChildren("*", "MeshInstance3D", true, false))
            ((MeshInstance3D)m).ExtraCullMargin = 4f;
        // Any value, even an empty one, turns on the mesh dump.
        if (Environment.GetEnvironmentVariable("ZALTANIA_HANDS_LOG") != null)
        {
            foreach (var node in rig.Root.FindChildren("*", "MeshInstance3D", true, false))
            {
                var m = (MeshInstance3D)node;
                Game.Log($"HANDS mesh {m.Name} class {m.Mesh.GetClass()} surfaces {m.Mesh.GetSurfaceCount()} skin binds {m.Skin?.GetBindCount()} skeleton '{m.Skeleton}' blendshapes {(m.Mesh as ArrayMesh)?.GetBlendShapeCount()}");
                for (int s = 0; s < m.Mesh.GetSurfaceCount(); s++)
                {
                    var arrays = m.Mesh.SurfaceGetArrays(s);
                    int verts = arrays[(int)Mesh.ArrayType.Vertex].AsVector3Array().Length;
                    // The bones array holds a fixed number of influences per vertex, so its length
                    // divided by the vertex count gives that number. For example, 4000 entries
                    // over 1000 vertices gives 4.
                    int bones = arrays[(int)Mesh.ArrayType.Bones].VariantType != Variant.Type.Nil
                        ? arrays[(int)Mesh.ArrayType.Bones].AsInt32Array().Length : 0;
                    int ix = arrays[(int)Mesh.ArrayType.Index].VariantType != Variant.Type.Nil
                        ? arrays[(int)Mesh.ArrayType.Index].AsInt32Array().Length : 0;
                    Game.Log($"HANDS   surface {s}: verts {verts} bones/vert {(verts > 0 ? bones / verts : 0)} indices {ix} format {(m.Mesh as ArrayMesh)?.SurfaceGetFormat(s)} prim {(m.Mesh as ArrayMesh)?.SurfaceGetPrimitiveType(s)} mat {m.Mesh.SurfaceGetMaterial(s)?.ResourceName}");
                }
                if (m.Skin != null)
                    for (int b = 0; b < Math.Min(3, m.Skin.GetBindCount()); b++)
                        Game.Log($"HANDS   bind {b}: bone {m.Skin.GetBindBone(b)} name '{m.Skin.GetBindName(b)}'");
            }
            Game.Log("HANDS " + rig.DebugRest());
            Game.Log(rig.DumpBones());
        }
        // With three columns, the six views form two rows.
        var grid = new GridContainer { Columns = 3 };
        grid.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        grid.AddThemeConstantOverride("h_separation", 2);
        grid.AddThemeConstantOverride("v_separation", 2);
        var layer = new CanvasLayer();
        root.AddChild(layer);
        layer.AddChild(grid);
        // a little window that renders the scene from a pose, each with its own camera
        void Looker(string name, Vector3 from, Vector3 at, float fov, Vector3? up = null)
        {
            // Stretch makes the SubViewport take the container's size as the grid resizes it.
            var c = new SubViewportContainer { Stretch = true, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, SizeFlagsVertical = Control.SizeFlags.ExpandFill };
            // Always updating keeps each view rendering every frame, so the animated third-person
            // pose stays live.
            var v = new SubViewport { RenderTargetUpdateMode = SubViewport.UpdateMode.Always };
            v.Msaa3D = Viewport.Msaa.Msaa4X;
            c.AddChild(v);
            // The near plane of 0.02 lets the close cameras sit a few centimetres from a hand
            // without clipping it.
            var cam = new Camera3D { Fov = fov, Near = 0.02f, Far = 50, Current = true };
            v.AddChild(cam);
            // The up vector must not be parallel to the view direction. Views looking straight up
            // or down pass Vector3.Forward for that reason.
            cam.LookAtFromPosition(from, at, up ?? Vector3.Up);
            var label = Ui.Lbl(name, 16, new Color(1f, 1f, 0.6f), HorizontalAlignment.Left);
            label.Position = new Vector2(8, 4);
            // The label is added after the viewport, so it draws on top of the picture.
            c.AddChild(label);
            grid.AddChild(c);
        }
        // how the item is placed in the hands: as a gun, as a bow, or as any other item
        Action hold;
        // Each choice captures rig and model and is run every frame through tick, so the grip is
        // reapplied after any change to the rig.
        if (gun != null)
            hold = () => FpArms.PlaceGun(rig, model, item);
        else if (bow != null)
            hold = () => FpArms.PlaceBow(rig, model, bow, bowDraw);
        else
            hold = () => FpArms.PlaceItem(rig, model, tool);
        Action tick;
        if (!tp)
        {
            // The arms and the item share one parent at the origin, and the "your eyes" camera
            // looks down -Z from that same origin.
            var view = new Node3D { Name = "View" };
            scene.AddChild(view);
            view.AddChild(model);
            view.AddChild(rig.Root);
            Vector3 pos, rot;
            if (gun != null) Guns.ViewPose(item, p2, p3, out pos, out rot);
            else if (bow != null) { Bows.ViewPose(bow, bowDraw > 0 ? 1f : 0f, out pos, out rot); Bows.Pose(model, bow, bowDraw, true); }
            else { pos = new Vector3(0.3f, tool ? -0.32f : -0.3f, -0.5f); rot = tool ? new Vector3(-0.35f, 0.25f, -0.2f) : new Vector3(0.1f, 0.3f, -0.1f); }
            model.Position = pos;
            model.Rotation = rot;
            // a longarm reaches its muzzle forward of its hand, so its views follow that
            var anchor = model.Position + model.Basis * new Vector3(0, 0, gun != null && GunModels.Long(item) ? -0.15f : 0f);
            // This is the distance from the anchor to each of the five outside cameras.
            float vd = 0.95f;
            // a sixth part puts the camera close on a hand: L for a gun's support hand, anything else for its grip
            string org = spec.Length > 5 ? spec[5] : "";
            if (org != "")
            {
                // For a non-gun item the letter makes no difference: the close view always centres
                // 0.02 above the model's origin.
                var mark = gun != null ? (org == "L" ? GunModels.SupportOf(item).C : GunModels.GripOf(item).C) : new Vector3(0, 0.02f, 0);
                anchor = model.Position + model.Basis * mark;
                vd = 0.42f;
            }
            // six well spread views, so the item and the hand can be told apart
            Looker("your eyes", Vector3.Zero, new Vector3(0, 0, -1), 90);
            Looker("from the left", anchor + new Vector3(-vd, 0.12f, 0.05f), anchor, 34);
            Looker("from the right", anchor + new Vector3(vd, 0.12f, 0.05f), anchor, 34);
            Looker("from above", anchor + new Vector3(0, vd, 0.02f), anchor, 34, Vector3.Forward);
            Looker("from below", anchor + new Vector3(0, -vd, 0.02f), anchor, 34, Vector3.Forward);
            Looker("from the front", anchor + new Vector3(0.15f, 0.1f, -vd), anchor, 34);
        }
        // In first person the tick only reapplies the grip; third person replaces it below.
        tick = hold;
        // the third person body holding the item; when sprinting it runs forward from a fake position
        if (tp)
        {
            scene.AddChild(rig.Root);
            var pivot = new Node3D { Name = "GunPivot" };
            scene.AddChild(pivot);
            pivot.AddChild(model);
            rig.Armed = gun != null;
            rig.Gun = gun != null ? item : ItemId.None;
            // Every non-gun item, bows included, is given to the rig as its tool.
            rig.Tool = gun == null ? item : ItemId.None;
            rig.Sprinting = p2 > 0.5f;
            rig.BowDraw = bowDraw;
            if (bow != null) Bows.Pose(model, bow, bowDraw, true);
            var fake = Vector3.Zero;
            // This fixed point is the camera target unless a hand is chosen and found.
            var eye = new Vector3(0, 1.28f, -0.22f);
            tick = () =>
            {
                const float dt = 1f / 60f;
                // Sprinting moves the fake position 7.9/60, about 0.13, along -Z each tick, so the
                // body runs in place while the rig sees forward motion.
                fake += new Vector3(0, 0, -(p2 > 0.5f ? 7.9f : 0f) * dt);
                // The step is fixed at 1/60 second, whatever the real frame time.
                rig.Animate(fake, p3, 0, true, dt);
                // The pivot keeps its last transform on any tick where the rig reports no hold.
                if (rig.GunHold.HasValue) pivot.Transform = rig.GunHold.Value;
            };
            string org = spec.Length > 5 ? spec[5] : "";
            if (org != "")
            {
                // Forty ticks, about two-thirds of a second of simulated time, let the pose settle
                // before the hand position is read. The cameras are placed once from that reading
                // and do not follow the hand afterward.
                for (int warm = 0; warm < 40; warm++) tick();
                // the cameras go on one hand: the right for R, otherwise the left
                var eye2 = rig.HandWorld(org == "R");
                if (eye2.HasValue) eye = eye2.Value;
                float d = 0.45f;
                Looker("front", eye + new Vector3(0, 0.05f, -d), eye, 34);
                Looker("his right side", eye + new Vector3(d, 0.05f, 0), eye, 34);
                Looker("his left side", eye + new Vector3(-d, 0.05f, 0), eye, 34);
                Looker("from above", eye + new Vector3(0, d, -0.02f), eye, 34, Vector3.Forward);
                Looker("from below", eye + new Vector3(0, -d, -0.02f), eye, 34, Vector3.Forward);
                Looker("from behind", eye + new Vector3(0, 0.12f, d), eye, 34);
            }
            else
            {
                // This camera aims at a point one unit up instead of the eye, so it frames more of
                // the body.
                Looker("front", eye + new Vector3(0, 0.1f, -2.3f), new Vector3(0, 1, 0), 34);
                Looker("his right side", eye + new Vector3(1.5f, 0.1f, 0), eye, 34);
                Looker("his left side", eye + new Vector3(-1.5f, 0.1f, 0), eye, 34);
                Looker("front right, close", eye + new Vector3(0.75f, 0.25f, -0.85f), eye, 30);
                Looker("front left, close", eye + new Vector3(-0.75f, 0.25f, -0.85f), eye, 30);
                Looker("from above", eye + new Vector3(0, 1.3f, -0.05f), eye, 30, Vector3.Forward);
            }
        }
        // a sphere drawn where the code thinks a mark is: where the item means to be held, and where it went
        bool marks = Environment.GetEnvironmentVariable("ZALTANIA_HANDS_MARKS") != null;
        var markRoot = new Node3D();
        scene.AddChild(markRoot);
        MeshInstance3D markNode(Color col, float size)
        {
            var m = new MeshInstance3D { Mesh = new SphereMesh { Radius = size, Height = size * 2, RadialSegments = 8, Rings = 4 } };
            // Unshaded spheres with no depth test stay visible even inside the body or the item.
            m.MaterialOverride = new StandardMaterial3D { AlbedoColor = col, ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, NoDepthTest = true };
            markRoot.AddChild(m);
            return m;
        }
        // Hiding the model leaves the hold running, so the hand pose is unchanged.
        if (Environment.GetEnvironmentVariable("ZALTANIA_HANDS_NOGUN") != null) model.Visible = false;
        tree.ProcessFrame += () =>
        {
            // Once the scene is freed or leaves the tree, the handler stays subscribed but does
            // nothing.
            if (!GodotObject.IsInstanceValid(scene) || !scene.IsInsideTree()) return;
            // DebugMarks is set to a fresh empty list before each tick and read just after it.
            if (marks) RealBody.DebugMarks = new List<(Vector3, Vector3, Vector3)>();
            tick();
            // Spheres are made only while markRoot is empty, so they come from the first frame
            // whose list had entries and stay where they were put.
            if (marks && markRoot.GetChildCount() == 0)
                foreach (var (holdAt, head, muzzle) in RealBody.DebugMarks)
                {
                    markNode(new Color(1, 0.1f, 0.1f), 0.006f).GlobalPosition = holdAt;
                    markNode(new Color(0.2f, 0.4f, 1f), 0.005f).GlobalPosition = head;
                    markNode(new Color(0.1f, 1, 0.2f), 0.005f).GlobalPosition = muzzle;
                }
        };
    }
}

/*
 * Builds the character screen as one vertical stack: a 3D preview in its own SubViewport, a row of
 * view buttons, chin and robe pickers, then Save, Random and Back. All state lives in locals
 * captured by lambdas: the look being edited, the current avatar, the spin, yaw, face and camT
 * flags, which a per-frame tick reads to turn the stand and dolly the camera. A picker step
 * changes the look and rebuilds only the avatar, while Random rebuilds the whole screen in the
 * same slot of its parent. The tick is hooked to the scene tree's ProcessFrame and unhooked when
 * the root leaves the tree; environment variables can preset the view and the look.
 */
using Godot;

namespace ZaltaNia;

/// <summary>
/// Character creation screen — the same figure the game uses, shown big in 3D
/// on a turntable so the player can preview it as they tweak the form.
/// </summary>
public static class CharacterUi
{
    public static Control Build(System.Action closed)
    {
        var look = ClientSettings.Character;
        var root = new VBoxContainer();
        root.AddThemeConstantOverride("separation", 8);
        root.AddChild(Ui.Lbl("Character", 30, null, HorizontalAlignment.Left));

        // The figure on a turntable, with a world and a bit of light so it
        // reads as a person, not a sticker.
        var stack = new SubViewportContainer { Stretch = true, CustomMinimumSize = new Vector2(480, 330) };
        // OwnWorld3D keeps this figure and its lights apart from any other 3D world, and the
        // Always update mode redraws the viewport every frame so the turning shows.
        var vp = new SubViewport { OwnWorld3D = true, TransparentBg = false, Msaa3D = Viewport.Msaa.Msaa4X, RenderTargetUpdateMode = SubViewport.UpdateMode.Always };
        stack.AddChild(vp);
        var env = new Godot.Environment
        {
            BackgroundMode = Godot.Environment.BGMode.Color,
            BackgroundColor = new Color(0.075f, 0.11f, 0.09f),
            AmbientLightSource = Godot.Environment.AmbientSource.Color,
            AmbientLightColor = new Color(0.8f, 0.86f, 1.0f),
            AmbientLightEnergy = 0.55f,
            TonemapMode = Godot.Environment.ToneMapper.Aces,
            TonemapWhite = 6f,
        };
        vp.AddChild(new WorldEnvironment { Environment = env });
        var key = new DirectionalLight3D { Rotation = new Vector3(Mathf.DegToRad(-35), Mathf.DegToRad(-150), 0), LightEnergy = 1.25f, ShadowEnabled = false };
        vp.AddChild(key);
        var fill = new DirectionalLight3D { Rotation = new Vector3(Mathf.DegToRad(-10), Mathf.DegToRad(40), 0), LightEnergy = 0.35f, LightColor = new Color(0.7f, 0.8f, 1.0f) };
        vp.AddChild(fill);
        var cam = new Camera3D { Fov = 30, Near = 0.05f, Far = 50f };
        vp.AddChild(cam);
        // The hex, so the figure has a floor to stand on rather than floating.
        vp.AddChild(new MeshInstance3D
        {
            Mesh = new CylinderMesh { TopRadius = 0.85f, BottomRadius = 0.90f, Height = 0.06f, RadialSegments = 24 },
            Position = new Vector3(0, -0.03f, 0),
            MaterialOverride = PropMeshes.Lit(new Color(0.13f, 0.19f, 0.15f), false, 0.95f),
        });
        var turntable = new Node3D();
        vp.AddChild(turntable);
        // Falls back to a plain Avatar whenever Wizard.TryCreate yields null; the same rule is
        // repeated in reload and in the ZALTANIA_PERSON block.
        IBody avatar = Wizard.TryCreate(look) ?? (IBody)new Avatar(look);
        turntable.AddChild(avatar.Root);
        // A changed look has to be rebuilt on the turntable to show it.
        System.Action reload = () =>
        {
            // QueueFree is deferred, so the old figure stays until the frame ends while the new
            // one is already attached.
            avatar.Root.QueueFree();
            avatar = Wizard.TryCreate(look) ?? (IBody)new Avatar(look);
            turntable.AddChild(avatar.Root);
        };
        bool spin = true;              // a turntable turns until you take over
        float yaw = 0.5f;              // a little off-front from the start
        // The camera dollies between the whole body (pulled back, front-on)
        // and a close view of the hood.
        float camT = 0f;
        bool face = false;
        var cam3 = cam;
        // Only "face", "back", "front" and "walk" change anything; an unset variable gives an
        // empty string and keeps the spinning full-body default.
        string shot = System.Environment.GetEnvironmentVariable("ZALTANIA_CHAR_VIEW") ?? "";
        if (shot == "face") { face = true; spin = false; yaw = 0.35f; }
        // ZALTANIA_PERSON=body:shirt picks a specific chin and robe.
        string person = System.Environment.GetEnvironmentVariable("ZALTANIA_PERSON") ?? "";
        if (person.Length > 0) {
            var parts = person.Split(':');
            // Each part must be a whole number from 0 to 255, or byte.Parse throws while the
            // screen is being built.
            look.Body = byte.Parse(parts[0]);
            if (parts.Length > 1) look.Shirt = byte.Parse(parts[1]);
            avatar.Root.QueueFree();
            avatar = Wizard.TryCreate(look) ?? (IBody)new Avatar(look);
            turntable.AddChild(avatar.Root);
        }
        // These presets run after the person block, so they only set yaw and spin and leave the
        // chosen chin and robe alone.
        if (shot == "back") { spin = false; yaw = 2.6f; }
        if (shot == "front" || shot == "walk") { spin = false; yaw = 0.45f; }
        // A fake walk in place, to show the pace. The avatar poses on the world
        // position, so it is fed a moving position rather than actually moved.
        Vector3 fakePos = Vector3.Zero;

        SceneTree tree = (SceneTree)Engine.GetMainLoop();
        System.Action tick = () =>
        {
            // Skips frames where root has been freed or detached, since the handler is attached to
            // the tree, not to root.
            if (!GodotObject.IsInstanceValid(root) || !root.IsInsideTree()) return;
            float dt = (float)root.GetProcessDeltaTime();
            // At 0.55 radians a second the figure makes a full turn in about 11.4 seconds.
            if (spin) yaw += dt * 0.55f;
            turntable.Rotation = new Vector3(0, yaw, 0);
            // camT moves toward 1 in face view and toward 0 otherwise, at 3 units a second, so the
            // dolly takes about a third of a second.
            camT = Mathf.MoveToward(camT, face ? 1f : 0f, dt * 3f);
            // Smoothstep eases both ends of the dolly: camT 0.25 gives z 0.156 and camT 0.5 gives
            // z 0.5.
            float z = camT * camT * (3f - 2f * camT);
            cam3.Position = new Vector3(0, 1.02f, -4.30f).Lerp(new Vector3(0, 1.6f, -1.25f), z);
            cam3.LookAt(new Vector3(0, 0.95f, 0).Lerp(new Vector3(0, 1.63f, 0), z), Vector3.Up);
            // Walk mode advances fakePos 5.5 units a second along -Z, while the figure itself
            // stays on the turntable.
            if (shot == "walk") fakePos += new Vector3(0, 0, -5.5f) * dt;
            avatar.Animate(fakePos, 0f, 0f, true, dt);
        };
        tree.ProcessFrame += tick;
        // Removing the root, as Random does, raises TreeExiting, so each screen leaves only its
        // own tick attached.
        root.TreeExiting += () => tree.ProcessFrame -= tick;
        root.AddChild(stack);

        // Two ways to look at the character, both buttons so the player
        // actually discovers them.
        var looks = new HBoxContainer();
        looks.AddThemeConstantOverride("separation", 8);
        // Declared before assignment so the click lambda can capture the button and rename it.
        Button faceBtn = null;
        faceBtn = Ui.Btn("Zoom on hood", () => { face = !face; faceBtn.Text = face ? "Show whole body" : "Zoom on hood"; }, 15, 170, 32);
        looks.AddChild(faceBtn);
        Button spinBtn = null;
        spinBtn = Ui.Btn("Stop turning", () => { spin = !spin; spinBtn.Text = spin ? "Stop turning" : "Turn"; }, 15, 130, 32);
        looks.AddChild(spinBtn);
        // Front and back, so the figure can be checked without waiting for it
        // to come round.
        looks.AddChild(Ui.Btn("Turn around", () => yaw += Mathf.Pi, 15, 130, 32));
        root.AddChild(looks);

        var rows = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        rows.AddThemeConstantOverride("separation", 6);
        root.AddChild(rows);
        // No skin row: the chin and the robe are the two rows offered.
        rows.AddChild(Ui.Spacer(2));
        void pick(string label, string[] names, System.Func<int> get, System.Action<int> set)
        {
            var row = new HBoxContainer();
            row.AddThemeConstantOverride("separation", 6);
            var capLbl = Ui.Lbl(label, 15, Ui.Muted, HorizontalAlignment.Left);
            capLbl.CustomMinimumSize = new Vector2(150, 0);
            row.AddChild(capLbl);
            // The clamp keeps the first label in range even if the stored value lies outside the
            // name list.
            var val = Ui.Lbl(names[Mathf.Clamp(get(), 0, names.Length - 1)], 15, null, HorizontalAlignment.Center);
            val.CustomMinimumSize = new Vector2(170, 0);
            // Picking a robe repaints the avatar right away, so the colour is
            // there to judge rather than imagined.
            System.Action<int> step = (int d) =>
            {
                // The double modulo wraps both ways: with 4 names, index 0 stepped by -1 gives -1
                // % 4 = -1, then (-1 + 4) % 4 = 3.
                int next = ((get() + d) % names.Length + names.Length) % names.Length;
                set(next);
                val.Text = names[next];
                reload();
            };
            row.AddChild(Ui.Btn("<", () => step(-1), 16, 38, 30));
            row.AddChild(val);
            row.AddChild(Ui.Btn(">", () => step(1), 16, 38, 30));
            rows.AddChild(row);
        }
        pick("Chin", Wizard.ChinNames, () => Wizard.ChinOf(look), v => look.Body = (byte)v);
        pick("Robe", Wizard.RobeNames, () => Wizard.RobeOf(look), v => look.Shirt = (byte)v);

        rows.AddChild(Ui.Spacer(2));
        var bottom = new HBoxContainer();
        bottom.AddThemeConstantOverride("separation", 8);
        // Writes the edited look into settings, marks the character as made and persists it before
        // calling closed.
        bottom.AddChild(Ui.Btn("Save", () => { ClientSettings.Character = look; ClientSettings.CharacterMade = true; ClientSettings.Save(); closed(); }, 18, 150, 40));
        // Shuffle the whole look.
        bottom.AddChild(Ui.Btn("Random", () =>
        {
            var g = new RandomNumberGenerator();
            g.Randomize();
            look = Appearance.Random(g);
            // Must be set before Build runs again, because the new screen reads
            // ClientSettings.Character as its starting look.
            ClientSettings.Character = look;
            // The creator repaints by being rebuilt.
            var parent = (Control)root.GetParent();
            // The index is taken first so the rebuilt screen lands in the same place among its
            // siblings.
            int at = root.GetIndex();
            parent.RemoveChild(root);
            root.QueueFree();
            var fresh = Build(closed);
            parent.AddChild(fresh);
            parent.MoveChild(fresh, at);
        }, 18, 120, 40));
        // Back only calls closed; unlike Save, it never marks the character made and never calls
        // ClientSettings.Save.
        bottom.AddChild(Ui.Btn("Back", closed, 18, 100, 40));
        root.AddChild(bottom);

        return root;
    }
}

/*
 * Builds a preview scene for a character's animation, and the first argument decides how it is
 * shown. Strip and fit place bodies whose pose is forced from a sampled clip every frame and look
 * at them through a grid of camera panels. Film and live drive the body through Script, which
 * turns a move name and a time into a Cue of speed, height and actions. Film steps one body
 * through the script sixty times a second and saves numbered images. Live steps many bodies to
 * different times in a single frame and leaves them standing there.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Godot;

namespace ZaltaNia;

/// <summary>
/// `ZALTANIA ANIM ...`:
///
///   ZALTANIA ANIM strip [move] [n] [from] [to]
///      The strip. The body from the front and the side, n frames of the clip between two times,
///      in one picture. You teach a move by saying where it begins and where it ends; you could
///      not before, because you could not see them.
///   ZALTANIA ANIM fit   [move] [time]        Front, sides, back, three quarter, hands, one frame.
///   ZALTANIA ANIM film  [move] [seconds] [fps] [n]
///      The body going through the script the game moves him through, one picture a frame into
///      ZALTANIA_ANIM_FRAMES. The script lives in AnimStudio.Script, shared with live, so what
///      is filmed and what is stood still are driven the same way.
///   ZALTANIA ANIM live  [move|rifle|pistol|tool] [n] [from] [to] [pace]
///      The body driven by the script, stood still at chosen times in one game step.
///
/// With ZALTANIA_ANIM_PLAIN set, the bare body is shown instead of the dressed one.
/// </summary>
public static class AnimStudio
{
    /// <summary>
    /// a[0] picks the mode and is read directly, so it must be present. Later entries are read by
    /// position, and any missing or unreadable number falls back to its default.
    /// </summary>
    public static void Build(SceneTree tree, string[] a)
    {
        var scene = new Node3D { Name = "AnimStudio" };
        tree.Root.AddChild(scene);
        scene.AddChild(new WorldEnvironment
        {
            Environment = new Godot.Environment
            {
                BackgroundMode = Godot.Environment.BGMode.Color,
                BackgroundColor = new Color(0.5f, 0.6f, 0.72f),
                AmbientLightSource = Godot.Environment.AmbientSource.Color,
                AmbientLightColor = new Color(0.8f, 0.86f, 1f),
                AmbientLightEnergy = 0.6f, TonemapMode = Godot.Environment.ToneMapper.Aces, TonemapWhite = 6f,
            },
        });
        scene.AddChild(new DirectionalLight3D { Rotation = new Vector3(Mathf.DegToRad(-48), Mathf.DegToRad(145), 0), LightEnergy = 1.25f, ShadowEnabled = true });
        // An 80 m ground plane. Film mode removes it again and lays its own checkered yard.
        scene.AddChild(new MeshInstance3D { Mesh = new PlaneMesh { Size = new Vector2(80, 80) }, MaterialOverride = PropMeshes.Lit(new Color(0.3f, 0.38f, 0.22f), false, 0.95f) });

        // One column stacks the strip's front and side panels. Fit switches to three columns for
        // its six views.
        var grid = new GridContainer { Columns = 1 };
        grid.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        grid.AddThemeConstantOverride("h_separation", 2);
        grid.AddThemeConstantOverride("v_separation", 2);
        var ui = new CanvasLayer();
        tree.Root.AddChild(ui);
        ui.AddChild(grid);

        // Only whether the variable is set matters, not what it holds.
        bool plain = System.Environment.GetEnvironmentVariable("ZALTANIA_ANIM_PLAIN") != null;

        // Each panel is its own SubViewport and camera looking into the shared scene, added to the
        // grid in call order, so the order of Panel calls is the order on screen. The orthographic
        // far plane of 30 m keeps the row of bodies 40 m further along z out of the front view,
        // whose camera stands 20 m before the first row.
        void Panel(string name, Vector3 from, Vector3 at, float fov, bool ortho = false, float size = 3f)
        {
            var box = new SubViewportContainer { Stretch = true, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, SizeFlagsVertical = Control.SizeFlags.ExpandFill };
            var view = new SubViewport { RenderTargetUpdateMode = SubViewport.UpdateMode.Always, Msaa3D = Viewport.Msaa.Msaa4X };
            box.AddChild(view);
            var camera = new Camera3D { Fov = fov, Near = 0.03f, Far = ortho ? 30f : 200f, Current = true };
            if (ortho) { camera.Projection = Camera3D.ProjectionType.Orthogonal; camera.Size = size; }
            view.AddChild(camera);
            camera.LookAtFromPosition(from, at, Vector3.Up);
            var label = Ui.Lbl(name, 16, new Color(1f, 1f, 0.6f));
            label.Position = new Vector2(8, 4);
            box.AddChild(label);
            grid.AddChild(box);
        }

        // Each doll keeps the wrapper that is animated, the inner body whose pose is forced, and
        // the clip time it is frozen at.
        var dolls = new List<(IBody Body, RealBody Real, float Time)>();

        // In plain mode the bare body is both what is animated and what is posed. Otherwise the
        // dressed wrapper is animated and its Inner is posed. A missing body is logged and that
        // doll left out, so panels can come up empty while the tool keeps running.
        void Doll(Vector3 at, float yaw, float time)
        {
            var app = Appearance.Default;
            app.Body = 8;
            app.Shirt = 2;
            IBody body;
            RealBody real;
            if (plain)
            {
                var plainApp = Appearance.Default;
                plainApp.Body = 0;
                plainApp.Cape = 1;
                real = RealBody.TryCreate(plainApp);
                body = real;
            }
            else
            {
                var wizard = Wizard.TryCreate(app);
                body = wizard;
                real = wizard?.Inner;
            }
            if (body == null || real == null)
            {
                Game.Log("ANIM: no body files beside the game");
                return;
            }
            var holder = new Node3D { Position = at, Rotation = new Vector3(0, yaw, 0) };
            scene.AddChild(holder);
            holder.AddChild(body.Root);
            dolls.Add((body, real, time));
        }

        // Reads argument i as an invariant-culture number, so "0.5" works on any locale. "0,5"
        // falls back to def, and so does a missing argument.
        float Ask(int i, float def)
        {
            return a.Length > i && float.TryParse(a[i], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) ? x : def;
        }

        AnimClip clip;
        if (a[0] == "film")
        {
            // Film lays its own larger checkered ground, so the plain one is taken away first.
            foreach (var n in scene.GetChildren()) if (n is MeshInstance3D) n.QueueFree();
            Film(tree, scene, a, plain);
            return;
        }
        if (a[0] == "live")
        {
            Live(tree, scene, a, Panel, plain);
            return;
        }
        string what = a.Length > 1 ? a[1] : "Walk_Loop";
        clip = AnimClips.Get(what);
        // An unknown move lists every name AnimClips knows and ends the program.
        if (clip == null) { Game.Log("ANIM: no move called " + what + ". There are: " + string.Join(" ", AnimClips.All.Keys)); tree.Quit(0); return; }
        if (a[0] == "strip")
        {
            // The cast truncates, so "3.9" gives three frames.
            int steps = (int)Ask(2, 8);
            float from = Ask(3, 0);
            // For a looping clip the last frame stops one step short of the end, because the end
            // pose is the start pose again. With 8 frames of a 1 s loop, the times run 0, 0.125
            // and on to 0.875.
            float to = Ask(4, clip.Loop ? clip.Length * (steps - 1) / steps : clip.Length);
            const float gap = 1.25f;
            // Centres the row on x = 0: 8 frames 1.25 m apart run from x = 4.375 to -4.375.
            float start = (steps - 1) * gap * 0.5f;
            for (int i = 0; i < steps; i++)
            {
                // A single frame has no span to spread over, and dividing by steps - 1 would be by
                // zero, so it takes from.
                float t = steps > 1 ? Mathf.Lerp(from, to, i / (float)(steps - 1)) : from;
                Doll(new Vector3(start - i * gap, 0, 0), 0f, t);
                // The twin 40 m along z is turned a quarter turn, so the second camera sees the
                // same pose side-on.
                Doll(new Vector3(start - i * gap, 0, 40f), Mathf.Pi / 2f, t);
            }
            // The orthographic view size is the row width over 3.5, never under 2.3 m. With 8
            // frames the row is 10.4 m wide, giving a view of about 2.97 m.
            float width = steps * gap + 0.4f;
            Panel($"{what}: front, {from:0.00} s to {to:0.00} s", new Vector3(0, 0.95f, -20f), new Vector3(0, 0.95f, 0f), 30f, true, Mathf.Max(2.3f, width / 3.5f));
            Panel("from the side", new Vector3(0, 0.95f, 20f), new Vector3(0, 0.95f, 40f), 30f, true, Mathf.Max(2.3f, width / 3.5f));
        }
        else
        {
            // Fit places one doll at the origin and six views around a point 0.95 m up.
            grid.Columns = 3;
            Doll(Vector3.Zero, 0f, Ask(2, 0f));
            var c = new Vector3(0, 0.95f, 0);
            Panel("front", c + new Vector3(0, 0.25f, -3.6f), c, 34);
            Panel("his left side", c + new Vector3(3.6f, 0.25f, 0), c, 34);
            Panel("back", c + new Vector3(0.6f, 0.4f, 3.6f), c, 34);
            Panel("his right side", c + new Vector3(-3.6f, 0.25f, 0), c, 34);
            Panel("three quarter, from above", c + new Vector3(-1.9f, 1.5f, -2.4f), c + new Vector3(0, 0.2f, 0), 34);
            Panel("hands", c + new Vector3(0.9f, 0.3f, -1.5f), c + new Vector3(0, 0.1f, 0), 30);
        }
        // One pose is refilled and handed to each doll in turn before the next doll is sampled, so
        // each body animates with the pose of its own time.
        var pose = new AnimPose();
        tree.ProcessFrame += () =>
        {
            // Once the scene is freed or out of the tree, this returns at once, though the handler
            // stays attached.
            if (!GodotObject.IsInstanceValid(scene) || !scene.IsInsideTree()) return;
            foreach (var (body, real, t) in dolls)
            {
                clip.Sample(t, pose);
                real.Forced = pose;
                // The body gets no movement, stays on the floor, and takes a 1/60 s step, so the
                // forced pose alone decides how he stands.
                body.Animate(Vector3.Zero, 0, 0, true, 1 / 60f);
            }
        };
    }

    /// <summary>
    /// Where the script has the body at a time in a move: how fast it goes, how high it is, and
    /// what it is doing. Shared by Film and Live, so what is filmed and what is stood still are
    /// driven the same way. n is the pace for run, jump and the rest, and the heading in degrees
    /// for strafe.
    /// </summary>
    private struct Cue
    {
        /// <summary>
        /// Vel is sideways and forward speed in metres a second, and Film and Live send forward
        /// along -Z. Y is height above ground in metres, Crouch runs from 0 to 1, and Roll is
        /// seconds into a roll. Mantle, Mount and Dismount are progress from 0 to 1, with -1 for
        /// not under way.
        /// </summary>
        public Vector2 Vel;
        public float Y, Crouch, Roll, Pitch, Mantle, Mount, Dismount;
        /// <summary>
        /// Floor is false while he is in the air or climbing.
        /// </summary>
        public bool Floor, Slide, Sprint, Ride;
    }

    /// <summary>
    /// The cue depends only on move, time and n and nothing is kept between calls, so Film and Live
    /// can ask for any time in any order and get the same cue. Moves with no case, rifle, pistol
    /// and tool among them, take the default and walk at pace n.
    /// </summary>
    private static Cue Script(string what, float t, float n)
    {
        // A jump taking off at t0: up for 0.26 s to 0.845 m, then falling back to the ground.
        float Jump(float t0)
        {
            // At u = 0.26 the rise gives 6.5 × 0.26 − 12.5 × 0.0676 = 0.845, meeting the top. The
            // fall then reaches 0 when 15.5(u − 0.26)² = 0.845, about 0.23 s later, so he lands
            // about 0.49 s after take-off.
            float u = t - t0;
            if (u <= 0) return 0;
            const float up = 0.26f, top = 0.845f;
            return u < up ? 6.5f * u - 12.5f * u * u : Mathf.Max(0, top - 15.5f * (u - up) * (u - up));
        }

        // Every cue built here sets Mantle, Mount and Dismount to -1 unless the move uses them.
        // The saddle lift in Film and Live treats any value from 0 up as under way, so the default
        // 0 would count as started.
        var cue = new Cue { Floor = true, Mantle = -1, Mount = -1, Dismount = -1 };
        switch (what)
        {
            // Show is one long run: stand to 1.2 s, then walk and jog with a jump at 3.6 s, and
            // roll at 5 s. Then he sprints, strafes right and left, walks back, stands, crouches,
            // creeps and stands again. From 15 s he sprints into a slide between 16 s and 17.1 s,
            // then jogs on.
            case "show":
                if (t < 1.2f) break;
                if (t < 2.6f)
                    cue = new Cue { Vel = new Vector2(0f, 1.6f), Floor = true, Mantle = -1, Mount = -1, Dismount = -1 };
                else if (t < 5f)
                    cue = new Cue { Vel = new Vector2(0f, 5.2f), Y = Jump(3.6f), Floor = t <= 3.6f || Jump(3.6f) <= 0, Mantle = -1, Mount = -1, Dismount = -1 };
                else if (t < 5.75f)
                {
                    float u = t - 5f, s = u / 0.75f;
                    // Roll is held at 0.001 or more, so at u = 0 it is still above the 0 the roll
                    // case gives outside a roll.
                    cue = new Cue { Vel = new Vector2(0f, Mathf.Lerp(9.4f, 4.6f, s * s)), Y = 0, Crouch = Mathf.Min(1, u * 7f), Roll = Mathf.Max(0.001f, u), Floor = true, Mantle = -1, Mount = -1, Dismount = -1 };
                }
                else if (t < 7.2f)
                    cue = new Cue { Vel = new Vector2(0f, 7.9f), Sprint = true, Crouch = Mathf.Max(0, 1 - (t - 5.75f) * 7f), Floor = true, Mantle = -1, Mount = -1, Dismount = -1 };
                else if (t < 8.4f) cue = new Cue { Vel = new Vector2(5.2f, 0), Floor = true, Mantle = -1, Mount = -1, Dismount = -1 };
                else if (t < 9.6f) cue = new Cue { Vel = new Vector2(-5.2f, 0), Floor = true, Mantle = -1, Mount = -1, Dismount = -1 };
                else if (t < 10.8f) cue = new Cue { Vel = new Vector2(0f, -3.7f), Floor = true, Mantle = -1, Mount = -1, Dismount = -1 };
                else if (t < 11.6f) break;
                else if (t < 12.4f)
                    cue = new Cue { Crouch = Mathf.Min(1, (t - 11.6f) * 7f), Floor = true, Mantle = -1, Mount = -1, Dismount = -1 };
                else if (t < 14f)
                    cue = new Cue { Crouch = 1, Floor = true, Mantle = -1, Mount = -1, Dismount = -1, Vel = new Vector2(0f, 2.4f) };
                else if (t < 15f)
                    cue = new Cue { Crouch = Mathf.Max(0, 1 - (t - 14f) * 7f), Floor = true, Mantle = -1, Mount = -1, Dismount = -1 };
                else
                {
                    // A sprint from 15 s, replaced by the slide while it lasts and by a jog once
                    // it has ended.
                    cue = new Cue { Vel = new Vector2(0f, 7.9f), Sprint = true, Slide = t > 16f && t < 17.1f, Floor = true, Mantle = -1, Mount = -1, Dismount = -1 };
                    if (cue.Slide) cue = new Cue { Vel = new Vector2(0f, Mathf.Max(2.6f, 9.6f - (t - 16f) * 6f)), Slide = true, Crouch = 1, Floor = true, Mantle = -1, Mount = -1, Dismount = -1 };
                    else if (t >= 17.1f) cue = new Cue { Vel = new Vector2(0f, 5.2f), Floor = true, Mantle = -1, Mount = -1, Dismount = -1 };
                }
                break;
            case "run":
                // An n of 0 gives the 5.2 m/s jog. Anything over 6 m/s counts as sprinting, so n =
                // 7 sprints and n = 6 does not.
                cue = new Cue { Vel = new Vector2(0f, n > 0 ? n : 5.2f), Sprint = (n > 0 ? n : 5.2f) > 6f, Floor = true, Mantle = -1, Mount = -1, Dismount = -1 };
                break;
            case "strafe":
                // n is a heading in degrees: 0 is straight ahead and 90 is fully to +X, at the jog
                // speed. For example, n = 45 gives about 3.68 m/s on each axis.
                cue = new Cue { Vel = new Vector2(Mathf.Sin(Mathf.DegToRad(n)) * 5.2f, Mathf.Cos(Mathf.DegToRad(n)) * 5.2f), Floor = true, Mantle = -1, Mount = -1, Dismount = -1 };
                break;
            case "stop":
                // He jogs, brakes at 62 m/s² from 0.6 s, and stands still from about 0.684 s.
                cue = new Cue { Vel = new Vector2(0, t < 0.6f ? 5.2f : Mathf.Max(0, 5.2f - (t - 0.6f) * 62f)), Floor = true, Mantle = -1, Mount = -1, Dismount = -1 };
                break;
            case "jump":
                // An n below 0 jumps on the spot, 0 jumps at a jog, and anything else jumps at
                // that speed. He takes off at 0.4 s and is back on the floor once the jump curve
                // reaches 0.
                cue = new Cue { Vel = new Vector2(0f, n >= 0 ? (n > 0 ? n : 5.2f) : 0f), Y = Jump(0.4f), Floor = t <= 0.4f || Jump(0.4f) <= 0, Mantle = -1, Mount = -1, Dismount = -1 };
                break;
            case "fall":
                // He stands 6 m up until 0.3 s, then drops and lands at about 0.92 s, when 15.5(t
                // − 0.3)² reaches 6.
                cue = new Cue { Vel = new Vector2(0f, 3f), Y = t < 0.3f ? 6f : Mathf.Max(0, 6f - 15.5f * (t - 0.3f) * (t - 0.3f)), Floor = t < 0.3f || 6f - 15.5f * (t - 0.3f) * (t - 0.3f) <= 0, Mantle = -1, Mount = -1, Dismount = -1 };
                break;
            case "roll":
            {
                // The roll starts at 0.4 s and lasts 0.75 s, slowing from 9.4 to 4.6 m/s along s².
                // He is fully crouched within 1/7 s and rises out of the crouch over 1/7 s after.
                // Before 0.4 s the crouch is multiplied to zero.
                float u = t - 0.4f;
                bool live = u > 0 && u < 0.75f;
                float s = live ? u / 0.75f : 0;
                cue = new Cue {
                    Vel = new Vector2(0f, live ? Mathf.Lerp(9.4f, 4.6f, s * s) : 5.2f),
                    Crouch = live ? Mathf.Min(1, u * 7f) : Mathf.Max(0, 1 - Mathf.Max(0, u - 0.75f) * 7f) * (u > 0 ? 1f : 0f),
                    Roll = live ? u : 0f,
                    Floor = true, Mantle = -1, Mount = -1, Dismount = -1,
                };
                break;
            }
            case "slide":
                // He sprints to 0.4 s, then slides to 1.5 s, losing 6 m/s each second from 9.6.
                // The 2.6 floor is not reached in those 1.1 s, so the slide ends at 3.0 m/s before
                // he jogs on.
                cue = new Cue { Vel = new Vector2(0f, t <= 0.4f ? 7.9f : (t > 0.4f && t < 1.5f) ? Mathf.Max(2.6f, 9.6f - (t - 0.4f) * 6f) : 5.2f), Slide = t > 0.4f && t < 1.5f, Sprint = t <= 0.4f, Crouch = t > 0.4f && t < 1.5f ? 1f : 0f, Floor = true, Mantle = -1, Mount = -1, Dismount = -1 };
                break;
            case "crouch":
                // He sinks from 0.3 s and is fully down 1/7 s later.
                cue = new Cue { Crouch = Mathf.Clamp((t - 0.3f) * 7f, 0f, 1f), Floor = true, Mantle = -1, Mount = -1, Dismount = -1 };
                break;
            case "creep":
                cue = new Cue { Crouch = 1, Vel = new Vector2(0f, 2.4f), Floor = true, Mantle = -1, Mount = -1, Dismount = -1 };
                break;
            case "ride":
                cue = new Cue { Ride = true, Floor = true, Mantle = -1, Mount = -1, Dismount = -1 };
                break;
            case "mount":
                // Mount runs from 0 to 1 between 0.3 s and 1.45 s, so at 0.875 s it is 0.5. Ride
                // turns on at 0.3 s and stays on.
                cue = new Cue { Ride = t >= 0.3f, Mount = t >= 0.3f && t < 1.45f ? (t - 0.3f) / 1.15f : -1, Floor = true, Mantle = -1, Dismount = -1 };
                break;
            case "dismount":
                // He rides until 0.3 s, then Dismount runs from 0 to 1 over 0.9 s and ends at 1.2
                // s.
                cue = new Cue { Ride = t < 0.3f, Dismount = t >= 0.3f && t < 1.2f ? (t - 0.3f) / 0.9f : -1, Floor = true, Mantle = -1, Mount = -1 };
                break;
            case "climb":
                // He walks in, climbs a metre between 0.3 s and 0.72 s, and walks on from up there.
                cue = new Cue { Vel = new Vector2(0f, t < 0.3f ? 5.2f : t < 0.72f ? 2f : 5.2f), Y = t < 0.3f ? 0f : Mathf.Min(1f, (t - 0.3f) / 0.42f), Mantle = t >= 0.3f && t < 0.72f ? (t - 0.3f) / 0.42f : -1, Floor = !(t >= 0.3f && t < 0.72f), Mount = -1, Dismount = -1 };
                break;
            default:
                // Same speed rule as jump, with no height.
                cue = new Cue { Vel = new Vector2(0f, n >= 0 ? (n > 0 ? n : 5.2f) : 0f), Floor = true, Mantle = -1, Mount = -1, Dismount = -1 };
                break;
        }
        return cue;
    }

    /// Shown, a cue at a time: the body driven by Script a game step at a time up to each chosen
    /// time, and stood still there, with the same cue Film drives it by.
    /// `ZALTANIA ANIM live &lt;move&gt; [n] [from] [to] [pace]`; a move of rifle, pistol or tool puts that in his hand.
    private static void Live(
        SceneTree tree, Node3D scene, string[] a,
        Action<string, Vector3, Vector3, float, bool, float> view, bool plain)
    {
        // Rifle, pistol and tool have no case in Script, so they walk at pace n with the item in
        // hand.
        string what = a.Length > 1 ? a[1] : "run";
        // An empty argument keeps its default, so a later argument can be given while an earlier
        // one is left blank.
        float Ask(int i, float def) => a.Length > i && a[i] != "" ? float.TryParse(a[i], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) ? x : def : def;
        var steps = (int)Ask(2, 8);
        float from = Ask(3, 0.5f), to = Ask(4, 1.4f);
        float n = Ask(5, 0f);  // run pace, strafe heading

        const float gap = 1.3f;
        float start = (steps - 1) * gap * 0.5f;
        // Until is the script time each doll is stepped to and left at.
        var dolls = new List<(IBody Body, RealBody Real, Node3D Holder, Node3D HeldNode, float Until)>();

        void Doll(Vector3 at, float yaw, float until)
        {
            var app = Appearance.Default;
            app.Body = 8;
            app.Shirt = 2;
            IBody body;
            RealBody real;
            if (plain)
            {
                var pa = Appearance.Default;
                pa.Body = 0;
                pa.Cape = 1;
                real = RealBody.TryCreate(pa);
                body = real;
            }
            else
            {
                var wizard = Wizard.TryCreate(app);
                body = wizard;
                real = wizard?.Inner;
            }
            // A missing body is dropped without a log, unlike in Build.
            if (body == null || real == null) return;
            var holder = new Node3D { Position = at, Rotation = new Vector3(0f, yaw, 0f) };
            scene.AddChild(holder);
            holder.AddChild(body.Root);
            // Held sits beside the body under the holder and takes the body's GunHold as its
            // transform each step, so the item follows the hand.
            var held = new Node3D { Name = "Held" };
            holder.AddChild(held);
            // If the item has a GunDef, it is built as a gun and the body is armed. Otherwise it
            // is built as a held item and set as the body's tool.
            var gun = what == "rifle" ? ItemId.Wolfram : what == "pistol" ? ItemId.Wren : what == "tool" ? ItemId.Hatchet : ItemId.None;
            if (gun != ItemId.None)
            {
                var d = GunDef.Of(gun);
                held.AddChild(d != null ? Guns.BuildModel(d) : HeldItems.Build(gun));
                body.Armed = d != null;
                body.Gun = d != null ? gun : ItemId.None;
                body.Tool = d == null ? gun : ItemId.None;
            }
            dolls.Add((body, real, holder, held, until));
        }
        for (int i = 0; i < steps; i++)
        {
            float t = steps > 1 ? Mathf.Lerp(from, to, i / (float)(steps - 1)) : from;
            Doll(new Vector3(start - i * gap, 0, 0), 0f, t);
            Doll(new Vector3(start - i * gap, 0, 40f), Mathf.Pi / 2f, t);
        }
        float width = steps * gap + 0.4f;
        // View is Build's Panel passed as a delegate, so its optional arguments must all be given
        // here.
        view($"the game driving the body: {what}, {from:0.00} s to {to:0.00} s, front", new Vector3(0, 1.15f, -20f), new Vector3(0, 1.15f, 0f), 30f, true, Mathf.Max(2.9f, width / 3.5f));
        view("from the side", new Vector3(0, 1.15f, 20f), new Vector3(0, 1.15f, 40f), 30f, true, Mathf.Max(2.9f, width / 3.5f));
        // All stepping happens in the first frame the scene is live. Done then stops later frames
        // from stepping again, so the bodies stay at their chosen times.
        bool done = false;
        tree.ProcessFrame += () =>
        {
            if (done || !GodotObject.IsInstanceValid(scene) || !scene.IsInsideTree()) return;
            done = true;
            const float fps = 60f;
            foreach (var (body, real, holder, held, until) in dolls)
            {
                // Each doll is stepped from t = 0 on its own, starting from where it was placed.
                var start0 = holder.Position;
                var ground = Vector3.Zero;
                // the body is given how far the script has carried it, turned the way it stands,
                // while the holder itself stays where it was put and only rises.
                var basis = holder.GlobalBasis;
                // The small allowance lets the last step through when the summed sixtieths land a
                // hair past until. For until = 0.5 that gives 31 steps, t = 0 to 0.5.
                for (float t = 0; t <= until + 1e-4f; t += 1 / fps)
                {
                    var cue = Script(what, t, n);
                    // Vel is turned by the holder's facing, so the side-on twin is carried along
                    // its own heading, with forward going to its local -Z.
                    ground += basis * new Vector3(cue.Vel.X, 0, -cue.Vel.Y) / fps;
                    // Height is taken from the cue, not summed, so ground.Y is this step's jump or
                    // climb height.
                    ground.Y = cue.Y;
                    // the saddle lifts the body by 0.55 m, eased in on mounting and out on dismounting.
                    float ride = cue.Mount >= 0 ? 0.55f * Mathf.SmoothStep(0, 1, Mathf.Clamp((cue.Mount - 0.25f) / 0.6f, 0, 1)) : cue.Dismount >= 0 ? 0.55f * (1 - Mathf.SmoothStep(0, 1, Mathf.Clamp((cue.Dismount - 0.2f) / 0.8f, 0, 1))) : cue.Ride ? 0.55f : 0f;
                    holder.Position = start0 + new Vector3(0, cue.Y + ride, 0);
                    real.Mounting = cue.Mount;
                    real.Dismounting = cue.Dismount;
                    body.Riding = cue.Ride;
                    body.Sprinting = cue.Sprint;
                    real.RollT = cue.Roll;
                    // The holder's world yaw, so the side-on twin rolls along its own heading.
                    real.RollYaw = holder.GlobalRotation.Y;
                    real.Sliding = cue.Slide;
                    real.Mantle = cue.Mantle;
                    body.Animate(ground, cue.Pitch, cue.Crouch, cue.Floor, 1 / fps);
                    // Read after Animate, so the item matches the hand at this step.
                    if (body.GunHold is { } hold) held.Transform = hold;
                }
            }
        };
    }

    /// <summary>
    /// Saves one PNG per captured frame into ZALTANIA_ANIM_FRAMES, or the working folder if it is
    /// unset. The program ends once the script time reaches secs.
    /// </summary>
    private static void Film(SceneTree tree, Node3D scene, string[] a, bool plain)
    {
        string what = a.Length > 1 ? a[1] : "show";
        float Ask(int i, float def) => a.Length > i && a[i] != "" ? float.TryParse(a[i], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) ? x : def : def;
        var secs = Ask(2, 6f);
        // fps is the capture rate only, and the script still runs in 1/60 s steps.
        var fps = Ask(3, 20f);
        float n = Ask(4, 0f);

        string outDir = System.Environment.GetEnvironmentVariable("ZALTANIA_ANIM_FRAMES") ?? ".";
        System.IO.Directory.CreateDirectory(outDir);
        int frame = -2;        // two frames are let settle before any is kept
        float t = 0f;          // the yard's own clock, stepped in sixtieths of a second
        // How far the script has carried him from the start, in metres.
        var ground = Vector3.Zero;
        IBody body;
        RealBody real;

        // A yard to tell the speeds by.
        var image = Image.CreateEmpty(64, 64, false, Image.Format.Rgb8);
        // The checks are 32 pixels wide. With the texture repeated 100 times over 400 m, each
        // check is 2 m, so speed can be read from the ground passing.
        for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
        {
            bool two = ((x / 32) + (y / 32)) % 2 == 0;
            image.SetPixel(x, y, two ? new Color(0.25f, 0.34f, 0.19f) : new Color(0.33f, 0.43f, 0.25f));
        }
        // Nearest filtering keeps the check edges sharp.
        var grass = new StandardMaterial3D { AlbedoTexture = ImageTexture.CreateFromImage(image), Uv1Scale = new Vector3(100, 100, 1), TextureFilter = BaseMaterial3D.TextureFilterEnum.Nearest, Roughness = 1f };
        scene.AddChild(new MeshInstance3D { Mesh = new PlaneMesh { Size = new Vector2(400, 400) }, MaterialOverride = grass });

        var app = Appearance.Default;
        app.Body = 8;   // the body the other views use, so a strip next to these rhymes with them
        app.Shirt = 2;
        if (plain)
        {
            var pa = Appearance.Default;
            pa.Body = 0;
            pa.Cape = 1;
            real = RealBody.TryCreate(pa);
            body = real;  // nothing overlays it in this wear
        }
        else
        {
            var wizard = Wizard.TryCreate(app);
            body = wizard;
            real = wizard?.Inner;
        }
        // With no body there is nothing to film, so the program ends.
        if (body == null || real == null) { tree.Quit(); return; }
        var stand = new Node3D();
        scene.AddChild(stand);
        stand.AddChild(body.Root);
        var held = new Node3D();
        stand.AddChild(held);

        // held in hand for rifle, pistol and tool, from the game's own builds of them
        var gun = what == "rifle" ? ItemId.Wolfram : what == "pistol" ? ItemId.Wren : what == "tool" ? ItemId.Hatchet : ItemId.None;
        if (gun != ItemId.None)
        {
            var d = GunDef.Of(gun);
            held.AddChild(d != null ? Guns.BuildModel(d) : HeldItems.Build(gun));
            body.Armed = d != null;
            body.Gun = d != null ? gun : ItemId.None;
            body.Tool = d == null ? gun : ItemId.None;
        }

        // the camera written by hand: behind him and a little above, made to follow him, so he
        // stays in the middle of what is filmed and the yard moves under him.
        var cam = new Camera3D { Fov = 38, Near = 0.05f, Far = 300, Current = true };
        scene.AddChild(cam);
        // The offset lies 3.6 m toward -X, 1.9 m up and 4.6 m toward -Z, the way forward speed
        // carries him.
        var camOff = new Vector3(-3.6f, 1.9f, -4.6f);
        var eye = camOff;
        cam.LookAtFromPosition(eye + new Vector3(0, 0, 0), new Vector3(0, 1.0f, 0), Vector3.Up);
        // Script steps per captured image. At 20 fps there are 3, so each image covers 0.05 s of
        // script, and at 60 fps or more there is 1.
        int sub = Mathf.Max(1, Mathf.RoundToInt(60f / fps));

        tree.ProcessFrame += () =>
        {
            if (!GodotObject.IsInstanceValid(scene) || !scene.IsInsideTree()) return;
            // The first two frames are not kept, so what is kept is a body taking the pose.
            if (frame >= 0)
                tree.Root.GetTexture().GetImage().SavePng(System.IO.Path.Combine(outDir, $"f{frame:0000}.png"));
            // Frames -2 and -1 still step the script, so the first saved image is already 2 × sub
            // steps into the move.
            frame++;
            // This is checked after the save, so the frame on which time runs out still writes its
            // image before quitting.
            if (t >= secs) { tree.Quit(); return; }
            for (int i = 0; i < sub; i++)
            {
                var cue = Script(what, t, n);
                // Unlike Live there is no turning here: forward speed always carries him toward
                // -Z.
                ground += new Vector3(cue.Vel.X, 0, -cue.Vel.Y) * (1f / 60f);
                float ride = cue.Mount >= 0 ? 0.55f * Mathf.SmoothStep(0, 1, Mathf.Clamp((cue.Mount - 0.25f) / 0.6f, 0, 1)) : cue.Dismount >= 0 ? 0.55f * (1 - Mathf.SmoothStep(0, 1, Mathf.Clamp((cue.Dismount - 0.2f) / 0.8f, 0, 1))) : cue.Ride ? 0.55f : 0f;
                // Unlike Live, the stand itself moves, so Animate is given its world position.
                stand.Position = ground + new Vector3(0, cue.Y + ride, 0);
                body.Riding = cue.Ride;
                body.Sprinting = cue.Sprint;
                real.RollT = cue.Roll;
                real.RollYaw = stand.GlobalRotation.Y;
                real.Sliding = cue.Slide;
                real.Mantle = cue.Mantle;
                real.Mounting = cue.Mount;
                real.Dismounting = cue.Dismount;
                body.Animate(stand.GlobalPosition, cue.Pitch, cue.Crouch, cue.Floor, 1f / 60f);
                if (body.GunHold is { } hold) held.Transform = hold;
                t += 1f / 60f;
            }
            // The eye closes a fifth of the gap to its place each image, so the camera lags when
            // he speeds up and catches up when he slows.
            eye = eye.Lerp(ground + camOff, 0.2f);
            cam.LookAtFromPosition(eye, new Vector3(ground.X, 1.0f, ground.Z), Vector3.Up);
        };
    }
}

/*
 * Draws a first-person body for the local player inside its own transparent SubViewport, laid over
 * the screen, and poses it for guns, bows, carried items, swimming and reins. Every Show, Swim and
 * Reins call first goes through Ensure, which builds or reuses one shared body for the current
 * player and robe and parents it under ViewRoot. ViewRoot creates the viewport on first use or
 * when the camera changes. Once per process frame it also syncs the viewport's size, field of view
 * and held lighting with the main camera. All state is static, so only one set of arms exists at a
 * time.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using Godot;

namespace ZaltaNia;

public static class FpArms
{
    private static RealBody _rig;
    private static Player _owner;
    private static string _look = "";

    /// <summary>
    /// ViewRoot is scaled by this factor, and ViewToWorld applies the same scale, so positions
    /// under ViewRoot map into the world through the main camera.
    /// </summary>
    public const float ViewScale = 0.3f;
    private static SubViewport _port;
    private static Camera3D _portCam;
    private static Node3D _portRoot;
    private static DirectionalLight3D _portSun;
    private static Godot.Environment _portEnv;
    private static CanvasLayer _portLayer;
    /// <summary>
    /// MaxValue marks "not yet synced". Resetting it when the viewport is rebuilt forces the size
    /// and lighting sync within the same call.
    /// </summary>
    private static ulong _portFrame = ulong.MaxValue;

    /// Where each hand holding the reins is, in view space.
    public static Vector3 ReinRight, ReinLeft;
    /// <summary>
    /// Set to false at the start of every Reins call and to true only once a rein pose has been
    /// applied.
    /// </summary>
    public static bool ReinsShown;

    /// <summary>
    /// Setting ZALTANIA_FPARMS to 0 turns off every Show, Swim and Reins path. The variable is
    /// read once, when the type initialises.
    /// </summary>
    private static readonly bool _off = System.Environment.GetEnvironmentVariable("ZALTANIA_FPARMS") == "0";
    private static readonly bool _armLog = System.Environment.GetEnvironmentVariable("ZALTANIA_ARM_LOG") != null;

    /// For the on screen log: coordinates of the hands of the in view body.
    public static string DebugHand()
    {
        if (_rig == null) return "-";
        Vector3 r = _rig.BoneInView("Bip01 R Hand"), l = _rig.BoneInView("Bip01 L Hand");
        Vector3 tip = _rig.BoneInView("Bip01 L Finger12");
        return $"R {r.X:0.0000},{r.Y:0.0000},{r.Z:0.0000} L {l.X:0.0000},{l.Y:0.0000},{l.Z:0.0000} Lf {tip.X:0.0000},{tip.Y:0.0000},{tip.Z:0.0000}";
    }

    /// What the arms and the hand held things are parented to: a transparent viewport of their own,
    /// with its own camera and light, drawn over the game view so they never clip into the world.
    public static Node3D ViewRoot(Camera3D cam)
    {
        // The viewport is rebuilt when the root or the viewport has been freed, or when the
        // viewport hangs under a different camera.
        if (_portRoot == null || !GodotObject.IsInstanceValid(_portRoot)
            || _port == null || !GodotObject.IsInstanceValid(_port) || _port.GetParent() != cam)
        {
            if (_port != null && GodotObject.IsInstanceValid(_port)) _port.QueueFree();
            if (_portLayer != null && GodotObject.IsInstanceValid(_portLayer)) _portLayer.QueueFree();
            // OwnWorld3D keeps the arms out of the game world, so terrain cannot hide them.
            // TransparentBg lets the game view show through around them.
            _port = new SubViewport { Name = "HeldView", OwnWorld3D = true,
                TransparentBg = true, HandleInputLocally = false, GuiDisableInput = true,
                RenderTargetUpdateMode = SubViewport.UpdateMode.Always };
            cam.AddChild(_port);

            _portEnv = new Godot.Environment { BackgroundMode = Godot.Environment.BGMode.ClearColor,
                AmbientLightSource = Godot.Environment.AmbientSource.Color,
                TonemapMode = Godot.Environment.ToneMapper.Aces, TonemapWhite = 6f };
            _portCam = new Camera3D { Name = "Eye", Near = 0.015f, Far = 30f, Current = true,
                Environment = _portEnv };
            _port.AddChild(_portCam);

            _portSun = new DirectionalLight3D { ShadowEnabled = false };
            _port.AddChild(_portSun);

            _portRoot = new Node3D { Name = "ViewRoot", Scale = Vector3.One * ViewScale };
            _port.AddChild(_portRoot);

            // The viewport texture is drawn full screen on canvas layer -10 and blended with
            // premultiplied alpha.
            var layer = new CanvasLayer { Name = "HeldLayer", Layer = -10 };
            cam.AddChild(layer);
            _portLayer = layer;
            var rect = new TextureRect { Texture = _port.GetTexture(), MouseFilter = Control.MouseFilterEnum.Ignore,
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.Scale,
                Material = new CanvasItemMaterial { BlendMode = CanvasItemMaterial.BlendModeEnum.PremultAlpha } };
            rect.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            layer.AddChild(rect);
            _portFrame = ulong.MaxValue;
        }
        ulong fr = Engine.GetProcessFrames();
        if (fr != _portFrame && _port != null && _portCam != null)
        {
            _portFrame = fr;
            var vp = cam.GetViewport();
            // The window size is used when the camera's viewport is a window; otherwise its
            // visible rect is used. A zero dimension leaves the previous size unchanged.
            Vector2I sz = (vp is Window w) ? w.Size : (Vector2I)vp.GetVisibleRect().Size;
            if (sz.X > 0 && sz.Y > 0 && _port.Size != sz) _port.Size = sz;
            _port.Msaa3D = vp.Msaa3D;
            _portCam.Fov = cam.Fov; _portCam.KeepAspect = cam.KeepAspect;
            // When Sky.HeldLight returns false, the previous sun, ambient and exposure settings
            // stay.
            if (_portSun != null && _portEnv != null && Sky.HeldLight(out Basis sunDir, out Color sunCol,
                    out float sunE, out Color amb, out float ambE, out float expo))
            {
                // The sun basis arrives in world terms. Multiplying by the inverse of the camera's
                // orthonormalised basis makes it relative to the camera, matching the port camera,
                // which keeps its own fixed axes.
                _portSun.Basis = cam.GlobalTransform.Basis.Orthonormalized().Inverse() * sunDir;
                _portSun.LightColor = sunCol; _portSun.LightEnergy = sunE;
                _portEnv.AmbientLightColor = amb; _portEnv.AmbientLightEnergy = ambE;
                _portEnv.TonemapExposure = expo;
            }
        }
        return _portRoot;
    }

    public static Transform3D ViewToWorld(Camera3D cam)
        => cam.GlobalTransform * new Transform3D(Basis.Identity.Scaled(Vector3.One * ViewScale), Vector3.Zero);

    public static void Hide()
    {
        // Only hides the body; it stays parented so the next Show can reuse it.
        if (_rig != null && GodotObject.IsInstanceValid(_rig.Root)) _rig.Root.Visible = false;
    }

    /// Show the carried gun held at the view camera.
    public static bool ShowGun(Camera3D cam, Player p, Node3D vm, ItemId gun)
    {
        // Returns false without touching the rig when the arms are disabled, the model is
        // unavailable, the look is missing or the mount node is hidden.
        if (_off || !HumanModel.Available || !p.LookData.HasValue || !vm.Visible) return false;
        if (!Ensure(cam, p)) return false;
        PlaceGun(_rig, vm, gun);
        return true;
    }

    /// The arms for this body, with the gun where the weapon mount transform put it.
    public static void PlaceGun(RealBody rig, Node3D vm, ItemId gun)
    {
        rig.Root.Visible = true;
        // Offsetting the root by minus the eye position puts the body's eye at the view origin,
        // where the port camera sits.
        rig.Root.Position = -rig.EyeInRoot();
        rig.GunInView(vm.Transform, gun);
    }

    /// Show the carried bow drawn by the current amount.
    public static bool ShowBow(Camera3D cam, Player p, Node3D vm, BowDef bow, float draw)
    {
        if (_off || !HumanModel.Available || !p.LookData.HasValue || !vm.Visible) return false;
        if (!Ensure(cam, p)) return false;
        PlaceBow(_rig, vm, bow, draw);
        return true;
    }

    /// The arms for an archer, with the bow where the weapon mount transform put it.
    public static void PlaceBow(RealBody rig, Node3D vm, BowDef bow, float draw)
    {
        rig.Root.Visible = true;
        rig.Root.Position = -rig.EyeInRoot();
        rig.BowInView(vm.Transform, bow, draw);
    }

    /// Show the arms holding whatever is carried at the view camera.
    public static bool ShowItem(Camera3D cam, Player p, Node3D vm, bool tool)
    {
        if (_off || !HumanModel.Available || !p.LookData.HasValue || !vm.Visible) return false;
        if (!Ensure(cam, p)) return false;
        PlaceItem(_rig, vm, tool);
        return true;
    }

    public static void PlaceItem(RealBody rig, Node3D vm, bool tool)
    {
        rig.Root.Visible = true;
        rig.Root.Position = -rig.EyeInRoot();
        rig.ItemInView(vm.Transform, tool);
    }

    private static float _swim, _stroke, _phase, _t;
    public static void Swim(Camera3D cam, Player p, float dt)
    {
        // Swimming counts only when the player is not mounted, the camera is not TopLevel, the
        // player is not looking back, and MoveSim reports swimming.
        bool on = !p.Mounted && !cam.TopLevel && !p.LookingBack && MoveSim.Swimming(p.State.Pos, p.State.Has(MoveFlags.OnFloor), out _, out _);
        var horiz = new Vector2(p.State.Vel.X, p.State.Vel.Z);
        float speed = horiz.Length();
        // ZALTANIA_FORCE_SWIM, parsed with the invariant culture, forces swimming on and uses
        // its value as the speed.
        if (float.TryParse(System.Environment.GetEnvironmentVariable("ZALTANIA_FORCE_SWIM"),
                NumberStyles.Float, CultureInfo.InvariantCulture, out float forced))
        { on = true; speed = forced; }
        // _swim eases toward 0 or 1 at 3 per second, so a full fade takes about a third of a
        // second. The arms stay posed while fading out until the value drops to 0.01.
        _swim = Mathf.MoveToward(_swim, on ? 1f : 0f, dt * 3f);
        if (_swim <= 0.01f || _off || !HumanModel.Available || !p.LookData.HasValue) return;
        if (!Ensure(cam, p)) return;
        // The target stroke strength runs from 0 at speed 0.5 to 1 at speed 1.9. Speed 1.2, for
        // instance, gives 0.5, and the value eases toward its target at 2.2 per second.
        _stroke = Mathf.MoveToward(_stroke, Mathf.Clamp((speed - 0.5f) / 1.4f, 0f, 1f), dt * 2.2f);
        // The phase advances at 2.3 + 1.1 * speed radians per second. At speed 1 that is 3.4, or
        // one stroke about every 1.85 seconds.
        _phase += dt * (2.3f + speed * 1.1f);
        // _t is shared by Swim, Reins and Stroke's idle bob, and both Swim and Reins advance it.
        _t += dt;

        _rig.Root.Visible = true;
        _rig.Root.Position = -_rig.EyeInRoot() + new Vector3(0f, -0.20f, -0.16f);
        // The hands run half a cycle apart through the π offset.
        Vector3 ls = Stroke(1f, _phase + Mathf.Pi), rs = Stroke(-1f, _phase);
        _rig.PoseFirstPerson(ls, rs, 0.15f);
    }

    /// On a mount the hands hold the reins out in front of the view, bobbing with the gait.
    public static void Reins(Camera3D cam, Player p, float dt)
    {
        ReinsShown = false;
        if (!p.Mounted || cam.TopLevel || p.LookingBack || _off || !HumanModel.Available || !p.LookData.HasValue) return;
        if (!Ensure(cam, p)) return;
        _t += dt;
        // Horizontal speed 18.96 gives gait 1. The bob amplitude then runs from 0.006 at rest to
        // 0.018, with the two hands moving in opposite directions.
        float gait = new Vector2(p.State.Vel.X, p.State.Vel.Z).Length() / 18.96f;
        float bob = Mathf.Sin(_t * 3.2f) * (0.006f + 0.012f * gait);

        ReinRight = new Vector3(0.15f, -0.34f + bob, -0.5f);
        ReinLeft = new Vector3(-0.15f, -0.34f - bob, -0.5f);
        _rig.Root.Visible = true;
        _rig.Root.Position = -_rig.EyeInRoot() + new Vector3(0f, -0.20f, -0.16f);
        _rig.PoseFirstPerson(ReinRight, ReinLeft, 1f);
        ReinsShown = true;
    }

    /// One hand of the breast stroke in view space. An idle tucked pose that paddles slowly
    /// is blended toward the stroke cycle as speed picks up: a glide forward, a pull under
    /// the chest and a recovery back out to the glide.
    private static Vector3 Stroke(float side, float phase)
    {
        // The two sides turn through the idle bob in opposite senses.
        float bob = _t * 3.1f * side;
        var tuck = new Vector3(side * (0.34f + Mathf.Sin(bob) * 0.10f), -0.46f, -0.44f + Mathf.Cos(bob) * 0.06f);

        // cyc is the phase wrapped into 0..1. For example, phase 7.0 wraps to 0.717 rad, which
        // gives about 0.114.
        float cyc = Mathf.PosMod(phase, Mathf.Pi * 2f) / (Mathf.Pi * 2f);
        var glideFwd = new Vector3(side * 0.13f, -0.20f, -0.74f);
        var underChest = new Vector3(side * 0.24f, -0.80f, -0.22f);
        Vector3 s;
        if (cyc < 0.55f)
        {
            // The first 55 percent of the cycle moves from the glide to under the chest with a
            // smoothstep ease. At cyc 0.275, t is 0.5 and the eased value is also 0.5.
            float t = cyc / 0.55f; t = t * t * (3f - 2f * t);
            s = glideFwd.Lerp(underChest, t);
        }
        else
        {
            float t = (cyc - 0.55f) / 0.45f;
            var recFwd = new Vector3(side * 0.62f, -0.5f, -0.4f);
            // Recovery is a quadratic Bézier from under the chest, through the outward point,
            // ending at glideFwd when t reaches 1. This is where the next cycle begins, so the
            // path never jumps.
            s = underChest.Lerp(recFwd, t).Lerp(recFwd.Lerp(glideFwd, t), t);
        }
        // A smoothstep of _stroke blends the tucked idle pose into the stroke.
        Vector3 strokePos = tuck.Lerp(s, _stroke * _stroke * (3f - 2f * _stroke));
        // As _swim fades, each hand slides to a low resting point beside the body.
        return new Vector3(side * ViewScale, -0.95f, -0.20f).Lerp(strokePos, _swim);
    }

    /// A view body for the player's current robe, rebuilt when the player or the robe changes.
    private static bool Ensure(Camera3D cam, Player p)
    {
        // Callers check LookData.HasValue before calling, so the null-forgiving access relies on
        // that.
        Appearance data = p.LookData!.Value;
        string look = $"wizard/{Wizard.RobeOf(data)}";
        // The body is rebuilt when it is missing or freed, belongs to another player, or the robe
        // key changed. The old root is queued for freeing.
        if (_rig == null || !GodotObject.IsInstanceValid(_rig.Root) || _owner != p || _look != look)
        {
            if (_rig != null && GodotObject.IsInstanceValid(_rig.Root)) _rig.Root.QueueFree();
            _rig = Wizard.FirstPerson(data);
            _owner = p; _look = look;
            // _rig stays null, so the next call attempts the build again.
            if (_rig == null) return false;
            // Every mesh in the body has shadow casting turned off and gets an extra cull margin
            // of 4.
            foreach (MeshInstance3D m in _rig.Root.FindChildren("*", "MeshInstance3D"))
	            { m.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off; m.ExtraCullMargin = 4f; }
        }
        Node3D root = ViewRoot(cam);
        // This reparents the body when ViewRoot has built a new viewport since the body was last
        // attached.
        if (_rig.Root.GetParent() != root)
        {
            _rig.Root.GetParent()?.RemoveChild(_rig.Root);
            root.AddChild(_rig.Root);
        }
        return true;
    }
}

/*
 * Builds a jointed figure from scaled spheres, tapered cylinders and boxes, then poses it every
 * frame. Build creates a tree of pivot nodes under Root: the hips carry the two leg pivots and the
 * spine, and the spine carries the arms, the head and the optional cape. Each body part's shapes
 * are merged into one ArrayMesh by Ball, Tube and Block, then Part attaches that mesh to its pivot
 * and records it in _meshes so SetShadowsOnly can switch every part at once. Animate works out
 * horizontal speed from successive world positions and turns it, with crouch, riding and airborne
 * state, into rotations and offsets on those pivots. The constructor runs Build, so every pivot
 * exists before Animate is first called.
 */
using Godot;

namespace ZaltaNia;

/// <summary>A rigged figure built from segmented primitives, themed by an Appearance.</summary>
public sealed class Avatar : IBody
{
    /// <summary>
    /// The caller places Root in the scene, and its scale carries height and build down to every
    /// joint below it.
    /// </summary>
    public Node3D Root { get; } = new() { Name = "Avatar" };
    /// <summary>
    /// Holds every MeshInstance3D made through Part, so shadow mode can be changed for the whole
    /// body in one loop.
    /// </summary>
    private readonly System.Collections.Generic.List<MeshInstance3D> _meshes = new();

    /// <summary>
    /// Each node is a pivot: rotating it moves its own meshes and all child joints, so a shin
    /// follows its thigh and a forearm follows its upper arm.
    /// </summary>
    private Node3D _hips, _spine, _head;
    private Node3D _legL, _legR, _shinL, _shinR;
    private Node3D _armL, _armR, _foreL, _foreR;
    private Node3D _cape, _capeLow;
    /// <summary>
    /// _phase is the stride angle in radians, _amp is walk strength from 0 to 1, _capeSwing is
    /// smoothed cape lift from 0 to 1, and _t is total animated time.
    /// </summary>
    private float _phase, _amp, _capeSwing, _t;
    /// <summary>
    /// Animate stores the previous position here, and speed is zero until a second call supplies
    /// one.
    /// </summary>
    private Vector3 _lastPos;
    private bool _hasLast;
    /// <summary>
    /// Static materials are shared by every Avatar; their base colour is white, and each shape's
    /// own colour is passed separately to PropMeshes.Append.
    /// </summary>
    private static StandardMaterial3D _plain, _cloth, _capeMat;

    public bool Riding { get; set; }
    public bool Armed { get; set; }
    public ItemId Gun { get; set; } = ItemId.None;
    public ItemId Tool { get; set; } = ItemId.None;
    public bool Sprinting { get; set; }

    public Transform3D? GunHold => null;
    /// <summary>
    /// Created on first access, then reused by every caller of these internal properties.
    /// </summary>
    internal static StandardMaterial3D Plain => _plain ??= PropMeshes.Lit(new Color(1, 1, 1, 1), roughness: 0.8f);
    internal static StandardMaterial3D Cloth => _cloth ??= PropMeshes.Lit(new Color(1, 1, 1, 1), roughness: 1f);
    internal static StandardMaterial3D CapeMaterial => _capeMat ??= CapeMat();
    /// <summary>
    /// Culling is disabled so both faces of the thin cape are drawn.
    /// </summary>
    private static StandardMaterial3D CapeMat() { var m = PropMeshes.Lit(new Color(1, 1, 1, 1), roughness: 1f); m.CullMode = BaseMaterial3D.CullModeEnum.Disabled; return m; }

    /// <summary>
    /// Build must run here because Animate and SetShadowsOnly assume the joints and meshes already
    /// exist.
    /// </summary>
    public Avatar(Appearance a) { Build(a); }

    /// <summary>Toggle between a visible body and a shadow-only presence for first person.</summary>
    public void SetShadowsOnly(bool shadowsOnly)
    {
        // ShadowsOnly hides the meshes from the camera but still lets them cast shadows, and On
        // draws them normally.
        foreach (var m in _meshes)
            m.CastShadow = shadowsOnly ? GeometryInstance3D.ShadowCastingSetting.ShadowsOnly : GeometryInstance3D.ShadowCastingSetting.On;
    }

    /// <summary>
    /// Meshes are built in the joint's local space, so the joint's origin is where the part pivots.
    /// </summary>
    private MeshInstance3D Part(Node3D parent, ArrayMesh mesh)
    {
        var mi = new MeshInstance3D { Mesh = mesh };
        parent.AddChild(mi);
        _meshes.Add(mi);
        return mi;
    }

    /// <summary>
    /// Without euler and scale the basis stays identity, so At(pos) is a plain translation.
    /// </summary>
    private static Transform3D At(Vector3 pos, Vector3? scale = null, Vector3? euler = null)
    {
        var b = euler.HasValue ? Basis.FromEuler(euler.Value) : Basis.Identity;
        if (scale.HasValue) b = b.Scaled(scale.Value);
        return new Transform3D(b, pos);
    }

    /// <summary>
    /// Uses a unit sphere, so scale is the full diameter on each axis. Rings are half the segments
    /// but never below 4: seg 6 gives 4 rings and seg 12 gives 6.
    /// </summary>
    internal static void Ball(ArrayMesh m, Vector3 pos, Vector3 scale, Color c, Material mat, int seg = 10, Vector3? euler = null)
        => PropMeshes.Append(m, new SphereMesh { Radius = 0.5f, Height = 1f, RadialSegments = seg, Rings = Mathf.Max(4, seg / 2) },
                             At(pos, scale, euler), c, mat);

    /// <summary>
    /// top is the upper end, and the centre is shifted down by half the length so the tube hangs
    /// from its joint. With top at zero and len 0.46, the tube spans y 0 to -0.46. squashZ flattens
    /// only its depth.
    /// </summary>
    private static void Tube(ArrayMesh m, Vector3 top, float len, float rTop, float rBottom, Color c, Material mat, float squashZ = 1f)
        => PropMeshes.Append(m,
            new CylinderMesh { TopRadius = rTop, BottomRadius = rBottom, Height = len, RadialSegments = 8, Rings = 1 },
            At(top + new Vector3(0, -len * 0.5f, 0), new Vector3(1, 1, squashZ)), c, mat);

    /// <summary>
    /// The box is centred on pos, and size gives the full extents.
    /// </summary>
    internal static void Block(ArrayMesh m, Vector3 pos, Vector3 size, Color c, Material mat, Vector3? euler = null)
        => PropMeshes.Append(m, new BoxMesh { Size = size }, At(pos, null, euler), c, mat);

    private void Build(Appearance a)
    {
        // The Appearance fields must be valid indices into these tables.
        Color skin = Appearance.SkinTones[a.Skin], skinDark = skin.Darkened(0.14f);
        Color hair = Appearance.HairColours[a.HairColour];
        Color shirt = Appearance.ClothColours[a.Shirt], pants = Appearance.ClothColours[a.Pants];
        Color boots = new(0.16f, 0.12f, 0.09f);
        // Body 1 selects the narrower shoulders and wider hips, and every other value uses the
        // male proportions.
        bool female = a.Body == 1;

        float shoulders = female ? 0.185f : 0.215f;
        float hipW = female ? 0.115f : 0.100f;             // hip half-width

        // Both sliders are centred on 5. Height 5 gives h 1.0 and Height 10 gives 1.03. Build 5
        // gives b 1.13 and Build 10 gives 1.13 × 1.06 ≈ 1.198. Depth gets a further 4%.
        float h = 1.0f + (a.Height - 5) * 0.006f, b = 1.13f * (1f + (a.Build - 5) * 0.012f);
        Root.Scale = new Vector3(b, h, b * 1.04f);

        // 0.93 is the standing hip height, and Animate rewrites Position every frame from this
        // same base.
        _hips = new Node3D { Name = "Hips", Position = new Vector3(0, 0.93f, 0) };
        Root.AddChild(_hips);
        // Pelvis: hips, belt and a plain buckle.
        {
            var pel = new ArrayMesh();
            // Pelvis width follows hip width: a male hipW of 0.100 gives 0.37.
            Ball(pel, new Vector3(0, 0.02f, 0), new Vector3(hipW * 2 + 0.17f, 0.24f, 0.25f), pants, Cloth);
            Block(pel, new Vector3(0, 0.12f, 0), new Vector3(hipW * 2 + 0.15f, 0.045f, 0.235f), new Color(0.20f, 0.14f, 0.09f), Cloth);
            Block(pel, new Vector3(0, 0.12f, -0.12f), new Vector3(0.05f, 0.05f, 0.02f), new Color(0.70f, 0.62f, 0.36f), Plain);
            Part(_hips, pel);
        }

        // Leg parents to _hips, so this must come after the hips exist; side -1 puts the leg at
        // negative x and +1 at positive x.
        _legL = Leg(-1, out _shinL, a, hipW);
        _legR = Leg(1, out _shinR, a, hipW);

        // Arms, head and cape all parent to the spine, so it is created before them.
        _spine = new Node3D { Name = "Spine", Position = new Vector3(0, 0.1f, 0) };
        _hips.AddChild(_spine);
        // Torso: the upper body is one jacket, shaped for a woman's frame where needed.
        {
            var tor = new ArrayMesh();
            // The lower torso's top radius, shoulders × 0.83, equals the chest segment's bottom
            // radius, and the chest top, shoulders × 0.97, equals the collar's bottom, so the
            // three cylinders meet without steps.
            PropMeshes.Append(tor,
                new CylinderMesh { TopRadius = shoulders * 0.83f, BottomRadius = hipW + 0.075f, Height = 0.26f, RadialSegments = 10, Rings = 1 },
                At(new Vector3(0, 0.15f, 0), new Vector3(1, 1, 0.62f)), shirt, Cloth);
            // For Body 1 the chest sits slightly forward (-Z) and is deeper, 0.70 against 0.64.
            PropMeshes.Append(tor,
                new CylinderMesh { TopRadius = shoulders * 0.97f, BottomRadius = shoulders * 0.83f, Height = 0.20f, RadialSegments = 10, Rings = 1 },
                At(new Vector3(0, 0.38f, female ? -0.012f : 0), new Vector3(1, 1, female ? 0.70f : 0.64f)), shirt, Cloth);
            // Collar.
            PropMeshes.Append(tor,
                new CylinderMesh { TopRadius = 0.075f, BottomRadius = shoulders * 0.97f, Height = 0.075f, RadialSegments = 10, Rings = 1 },
                At(new Vector3(0, 0.515f, 0), new Vector3(1, 1, 0.62f)), shirt, Cloth);
            // Shoulder pad over the arm socket.
            Ball(tor, new Vector3(-shoulders, 0.455f, 0), new Vector3(0.15f, 0.14f, 0.16f), shirt, Cloth, 8);
            // The shoulder pads sit at ±shoulders, y 0.455, the same height at which Arm places
            // each arm pivot.
            Ball(tor, new Vector3(shoulders, 0.455f, 0), new Vector3(0.15f, 0.14f, 0.16f), shirt, Cloth, 8);
            // Placket down the front.
            Block(tor, new Vector3(0, 0.46f, -0.118f), new Vector3(0.012f, 0.13f, 0.01f), shirt.Darkened(0.35f), Cloth);
            // Neck, short and skin-coloured.
            Tube(tor, new Vector3(0, 0.60f, 0), 0.09f, 0.047f, 0.052f, skin, Plain);
            Part(_spine, tor);
        }

        // Each arm pivot goes 0.035 outside the shoulder pad centre, so the sleeve starts at the
        // pad's edge.
        _armL = Arm(-1, out _foreL, a, shoulders);
        _armR = Arm(1, out _foreR, a, shoulders);

        // Head faces -Z (the body's forward), so every feature goes on that side.
        _head = new Node3D { Name = "Head", Position = new Vector3(0, 0.585f, 0), Scale = new Vector3(0.98f, 1.08f, 1.04f) };
        _spine.AddChild(_head);
        BuildHead(a, skin, skinDark, hair);

        // The cape hangs from the upper back.
        if (a.Cape == 0)
        {
            // Cape.Build receives the shared _meshes list and returns the upper cape joint, with
            // the lower one through out; for any other Cape value _cape stays null and Animate
            // skips the cape.
            _cape = Cape.Build(out _capeLow, _meshes, collar: true);
            // Positive Z is behind the body, since the figure faces -Z.
            _cape.Position = new Vector3(0, 0.50f, 0.105f);
            _spine.AddChild(_cape);
        }
    }

    private void BuildHead(Appearance a, Color skin, Color skinDark, Color hair)
    {
        // Both features scale linearly: Jaw 5 gives 1.0 and Jaw 0 gives 0.86, while Nose 5 gives
        // 1.0 and Nose 0 gives 0.70.
        float jaw = 0.86f + a.Jaw * 0.028f;
        float nose = 0.70f + a.Nose * 0.06f;
        var hm = new ArrayMesh();
        // Skull: a couple of overlapping blobs give a head that is wider than it is tall.
        Ball(hm, new Vector3(0, 0.147f, 0.004f), new Vector3(0.186f, 0.215f, 0.208f), skin, Plain, 12);
        // Only the two lower blobs are multiplied by jaw, so the slider widens the lower face and
        // leaves the crown unchanged.
        Ball(hm, new Vector3(0, 0.083f, -0.012f), new Vector3(0.158f * jaw, 0.145f, 0.172f), skin, Plain, 12);
        Ball(hm, new Vector3(0, 0.037f, -0.045f), new Vector3(0.085f * jaw, 0.060f, 0.075f), skin, Plain, 8);
        // The darker side lumps are mirrored at x ±0.094.
        Ball(hm, new Vector3(-0.094f, 0.130f, 0.008f), new Vector3(0.028f, 0.058f, 0.042f), skinDark, Plain, 6);
        Ball(hm, new Vector3(0.094f, 0.130f, 0.008f), new Vector3(0.028f, 0.058f, 0.042f), skinDark, Plain, 6);
        // nose is skin plus a small shadow under it; nose size scales both
        Block(hm, new Vector3(0, 0.129f, -0.103f), new Vector3(0.022f * nose, 0.056f, 0.030f * nose),
              skin, Plain, new Vector3(-0.32f, 0, 0));
        // As the nose grows, its shadow moves forward: nose 1.3 moves it a further 0.0024 toward
        // -Z.
        Ball(hm, new Vector3(0, 0.101f, -0.112f - 0.008f * (nose - 1f)), new Vector3(0.036f * nose, 0.028f, 0.034f * nose),
             skinDark, Plain, 6);

        // Eyes: a bright white ball, a colour iris, a black pupil, and an upper-lid shadow.
        var eye = Appearance.EyeColours[a.Eyes];
        // s takes -1 then 1, mirroring every eye layer and brow across x.
        for (int s = -1; s <= 1; s += 2)
        {
            float x = s * 0.038f;
            // The layers step toward -Z (-0.088, -0.097, -0.1005), so iris and pupil sit just in
            // front of the white.
            Ball(hm, new Vector3(x, 0.151f, -0.088f), new Vector3(0.036f, 0.022f, 0.020f), new Color(0.96f, 0.95f, 0.93f), Plain, 8);
            Ball(hm, new Vector3(x, 0.151f, -0.097f), new Vector3(0.018f, 0.019f, 0.008f), eye, Plain, 8);
            Ball(hm, new Vector3(x, 0.151f, -0.1005f), new Vector3(0.008f, 0.009f, 0.004f), new Color(0.03f, 0.03f, 0.03f), Plain, 6);
            Block(hm, new Vector3(x, 0.1640f, -0.094f), new Vector3(0.040f, 0.007f, 0.012f), skinDark, Plain);
            // Brows 1 gives a thick brow (0.012), Brows 2 a thin one (0.005), and any other value
            // 0.008. Each brow is rolled by s × -0.10 rad, mirrored per side.
            float browY = a.Brows == 1 ? 0.012f : a.Brows == 2 ? 0.005f : 0.008f;
            Block(hm, new Vector3(x * 1.05f, 0.1780f, -0.097f), new Vector3(0.044f, browY, 0.012f),
                  hair.Darkened(0.15f), Plain, new Vector3(0, 0, s * -0.10f));
        }
        // Mouth, a thin slightly-dark line.
        Block(hm, new Vector3(0, 0.069f, -0.094f), new Vector3(0.046f * (0.9f + 0.1f * jaw), 0.008f, 0.012f),
              new Color(0.55f, 0.27f, 0.25f).Lerp(skin, 0.35f), Plain);
        // The second, darker strip sits just below and behind the lip line.
        Block(hm, new Vector3(0, 0.061f, -0.091f), new Vector3(0.034f, 0.006f, 0.012f), skinDark, Plain);

        // Beard and moustaches sit on the face above the jaw.
        var beardCol = skin.Lerp(hair, 0.35f);
        // Beard 1 uses a skin-and-hair blend and the others use pure hair; any value without a
        // case adds nothing.
        switch (a.Beard)
        {
            case 1: Ball(hm, new Vector3(0, 0.069f, -0.024f), new Vector3(0.163f * jaw, 0.118f, 0.160f), beardCol, Plain); break;
            case 2: Block(hm, new Vector3(0, 0.081f, -0.100f), new Vector3(0.056f, 0.012f, 0.014f), hair, Plain); break;
            case 3: // goatee
                Block(hm, new Vector3(0, 0.081f, -0.100f), new Vector3(0.052f, 0.011f, 0.014f), hair, Plain);
                Ball(hm, new Vector3(0, 0.035f, -0.058f), new Vector3(0.062f, 0.062f, 0.058f), hair, Plain, 8);
                break;
            case 4: // full beard and moustache
                Ball(hm, new Vector3(0, 0.057f, -0.026f), new Vector3(0.172f * jaw, 0.135f, 0.172f), hair, Plain);
                Block(hm, new Vector3(0, 0.081f, -0.102f), new Vector3(0.06f, 0.014f, 0.014f), hair, Plain);
                break;
        }

        // A Hair value without a case adds nothing over the skull.
        switch (a.Hair)
        {
            case 0: // Buzz cut, close to the scalp.
                Ball(hm, new Vector3(0, 0.185f, 0.018f), new Vector3(0.198f, 0.165f, 0.215f), hair, Plain, 10);
                Block(hm, new Vector3(0, 0.220f, -0.070f), new Vector3(0.150f, 0.040f, 0.060f), hair, Plain, new Vector3(0.45f, 0, 0));
                break;
            case 1: // Bald, the skull alone.
                // Blends the hair colour 35% toward skin, and case 4 below blends it 50%.
                Ball(hm, new Vector3(0, 0.175f, 0.014f), new Vector3(0.191f, 0.172f, 0.208f), hair.Lerp(Appearance.SkinTones[a.Skin], 0.35f), Plain);
                break;
            case 2: // Messy, heaped and tousled.
                Ball(hm, new Vector3(0, 0.193f, 0.030f), new Vector3(0.200f, 0.170f, 0.235f), hair, Plain, 10);
                Ball(hm, new Vector3(0, 0.220f, -0.040f), new Vector3(0.160f, 0.085f, 0.13f), hair.Lightened(0.06f), Plain, 8, new Vector3(-0.3f, 0, 0));
                break;
            case 3: // Bob, the crown plus a slab on either side of the face.
                Ball(hm, new Vector3(0, 0.185f, 0.022f), new Vector3(0.205f, 0.175f, 0.225f), hair, Plain);
                Ball(hm, new Vector3(0, 0.065f, 0.060f), new Vector3(0.215f, 0.30f, 0.13f), hair, Plain);
                Block(hm, new Vector3(-0.092f, 0.085f, 0), new Vector3(0.030f, 0.20f, 0.090f), hair, Plain);
                Block(hm, new Vector3(0.092f, 0.085f, 0), new Vector3(0.030f, 0.20f, 0.090f), hair, Plain);
                break;
            case 4: // A stubbled scalp with a bristle ridge running back.
                Block(hm, new Vector3(0, 0.253f, 0.020f), new Vector3(0.040f, 0.070f, 0.200f), hair, Plain);
                Ball(hm, new Vector3(0, 0.170f, 0.014f), new Vector3(0.190f, 0.168f, 0.207f), hair.Lerp(Appearance.SkinTones[a.Skin], 0.5f), Plain);
                break;
            case 6: // A long tail.
                Ball(hm, new Vector3(0, 0.185f, 0.022f), new Vector3(0.200f, 0.168f, 0.222f), hair, Plain);
                Ball(hm, new Vector3(0, 0.165f, 0.125f), new Vector3(0.060f, 0.06f, 0.06f), hair, Plain, 8);
                Ball(hm, new Vector3(0, 0.075f, 0.150f), new Vector3(0.055f, 0.200f, 0.060f), hair, Plain, 8, new Vector3(-0.25f, 0, 0));
                break;
        }

        Part(_head, hm);
    }

    /// <summary>Poses the limbs, head and cape from ground speed, look pitch, crouch and whether the body is airborne.</summary>
    public void Animate(Vector3 worldPos, float pitch, float crouch, bool onFloor, float dt)
    {
        // A zero or negative dt returns before speed divides by it, leaving the previous pose in
        // place.
        if (dt <= 0) return;
        float speed = 0;
        // Y is zeroed so falling or climbing adds no walk speed, and speed is capped at 12. Moving
        // 0.1 in 1/60 s gives 6.
        if (_hasLast) { var v = worldPos - _lastPos; v.Y = 0; speed = Mathf.Min(v.Length() / dt, 12f); }
        _lastPos = worldPos; _hasLast = true;

        _t += dt;
        // A speed of 6.5 or more reaches full stride, and airborne the target is 0. MoveToward at
        // 5 per second takes 0.2 s to go from 0 to 1.
        float target = onFloor ? Mathf.Clamp(speed / 6.5f, 0f, 1f) : 0f;
        _amp = Mathf.MoveToward(_amp, target, dt * 5f);
        // The stride only advances above 0.3 speed. At speed 6 it turns at 4.5 + 6.9 = 11.4 rad/s.
        _phase += dt * (4.5f + speed * 1.15f) * (speed > 0.3f ? 1f : 0f);
        float s = Mathf.Sin(_phase), c = Mathf.Cos(_phase);
        float swing = 0.75f * _amp;
        float air = onFloor ? 0 : 1;
        // Riding overrides crouch with a fixed seated value of 0.55.
        float seat = Riding ? 0.55f : crouch;

        // The legs swing in opposite phase, and airborne each gets a different fixed tuck so the
        // jump pose is not symmetric.
        _legL.Rotation = new Vector3(s * swing + 0.9f * seat + 0.25f * air, 0, 0);
        _legR.Rotation = new Vector3(-s * swing + 0.9f * seat + 0.10f * air, 0, 0);
        // Each knee bends only during half of the cycle (left while cos < 0, right while cos > 0);
        // the sign is negated so the shin folds backward.
        _shinL.Rotation = new Vector3(-(Mathf.Max(0, -c) * 1.0f * _amp + 1.7f * seat + 0.5f * air), 0, 0);
        _shinR.Rotation = new Vector3(-(Mathf.Max(0, c) * 1.0f * _amp + 1.7f * seat + 0.3f * air), 0, 0);

        // The hips drop 0.33 per unit of seat and bob up to 0.025 twice per stride through |cos|.
        _hips.Position = new Vector3(0, 0.93f - 0.33f * seat + Mathf.Abs(c) * 0.025f * _amp, 0);
        _spine.Rotation = new Vector3(-0.10f * _amp - 0.25f * seat, s * 0.06f * _amp, 0);

        float idle = Mathf.Sin(_t * 1.6f) * 0.015f;
        // Each arm swings opposite its own leg (left leg +s, left arm -s). The Z roll spreads the
        // arms and adds 0.5 rad outward while airborne.
        _armL.Rotation = new Vector3(-s * swing * 0.85f, 0, -0.07f - idle - 0.5f * air);
        _armR.Rotation = new Vector3(s * swing * 0.85f, 0, 0.07f + idle + 0.5f * air);
        // Elbow bend grows with stride, plus up to 0.3 × _amp extra during each arm's own half of
        // the cycle.
        _foreL.Rotation = new Vector3(0.18f + 0.75f * _amp + Mathf.Max(0, -s) * 0.3f * _amp, 0, 0);
        _foreR.Rotation = new Vector3(0.18f + 0.75f * _amp + Mathf.Max(0, s) * 0.3f * _amp, 0, 0);

        // Look pitch is clamped to ±0.7 rad before walk and seat tilt are added.
        _head.Rotation = new Vector3(Mathf.Clamp(pitch, -0.7f, 0.7f) + 0.1f * _amp + 0.2f * seat, 0, 0);

        if (_cape != null && _capeLow != null)
        {
            float want = Mathf.Clamp(speed / 7f, 0f, 1f);
            // The blend factor is clamped to 1, so a long frame snaps to the target instead of
            // overshooting.
            _capeSwing = Mathf.Lerp(_capeSwing, want, Mathf.Clamp(dt * 4f, 0f, 1f));
            float flutter = Mathf.Sin(_t * 6.5f) * 0.05f * _capeSwing + Mathf.Sin(_t * 1.3f) * 0.012f;
            // The cape's angle combines speed lift, flutter, stride and seat, and the lower part
            // takes 1.6× the flutter and more of the seat.
            _cape.Rotation = new Vector3(-(0.06f + 0.50f * _capeSwing + flutter + 0.10f * _amp + 0.25f * seat), 0, 0);
            _capeLow.Rotation = new Vector3(-(0.05f + 0.35f * _capeSwing + flutter * 1.6f + 0.4f * seat), 0, 0);
        }
    }

    /// <summary>
    /// Returns the hip pivot and gives back the knee pivot through shin, with side mirroring the x
    /// offset.
    /// </summary>
    private Node3D Leg(float side, out Node3D shin, Appearance a, float hipW)
    {
        Color pants = Appearance.ClothColours[a.Pants], boots = new(0.16f, 0.12f, 0.09f);
        var hip = new Node3D { Position = new Vector3(side * hipW, 0, 0) };
        _hips.AddChild(hip);
        {   // Thigh: one tapered trouser segment from the hip to the knee.
            var th = new ArrayMesh();
            Tube(th, Vector3.Zero, 0.46f, 0.092f, 0.070f, pants, Cloth);
            Part(hip, th);
        }
        // The knee sits at -0.45, just inside the thigh's end at -0.46, so the two segments
        // overlap at the joint.
        shin = new Node3D { Position = new Vector3(0, -0.45f, 0) };
        hip.AddChild(shin);
        {
            var sh = new ArrayMesh();
            Ball(sh, new Vector3(0, 0, -0.005f), new Vector3(0.14f, 0.13f, 0.15f), pants, Cloth, 8);  // knee cap
            Tube(sh, Vector3.Zero, 0.40f, 0.068f, 0.052f, pants, Cloth);                              // shin
            Tube(sh, new Vector3(0, -0.26f, 0), 0.17f, 0.062f, 0.066f, boots, Cloth);                 // boot, slightly proud of the ankle
            // The foot's centre is moved toward -Z, so it points the way the body faces.
            Block(sh, new Vector3(0, -0.445f, -0.050f), new Vector3(0.115f, 0.085f, 0.27f), boots, Cloth);           // foot
            Block(sh, new Vector3(0, -0.478f, -0.050f), new Vector3(0.125f, 0.020f, 0.28f), boots.Darkened(0.4f), Cloth); // sole
            Part(shin, sh);
        }
        return hip;
    }

    private Node3D Arm(float side, out Node3D fore, Appearance a, float shoulders)
    {
        Color sleeve = Appearance.ClothColours[a.Shirt];
        // Returns the shoulder pivot and gives back the elbow pivot through fore.
        var up = new Node3D { Position = new Vector3(side * (shoulders + 0.035f), 0.455f, 0) };
        _spine.AddChild(up);
        {   // Upper arm: one sleeved tube, full-length sleeve.
            var m = new ArrayMesh();
            Tube(m, Vector3.Zero, 0.30f, 0.058f, 0.046f, sleeve, Cloth);
            Part(up, m);
        }
        // The elbow sits at -0.29, inside the 0.30 upper arm, so the cuff overlaps the sleeve.
        fore = new Node3D { Position = new Vector3(0, -0.29f, 0) };
        up.AddChild(fore);
        {
            var fm = new ArrayMesh();
            Tube(fm, Vector3.Zero, 0.045f, 0.050f, 0.050f, sleeve.Darkened(0.2f), Cloth);    // cuff
            Tube(fm, new Vector3(0, -0.03f, 0), 0.235f, 0.043f, 0.034f, Appearance.SkinTones[a.Skin], Plain); // slightly tapered
            Ball(fm, new Vector3(0, -0.31f, 0), new Vector3(0.070f, 0.105f, 0.085f), Appearance.SkinTones[a.Skin], Plain, 8); // hand
            // Thumb, a small block curled toward the body.
            Block(fm, new Vector3(side * -0.03f, -0.30f, -0.03f), new Vector3(0.022f, 0.06f, 0.026f),
                  Appearance.SkinTones[a.Skin].Darkened(0.14f), Plain, new Vector3(0.3f, 0, 0));
            Part(fore, fm);
        }
        return up;
    }
}

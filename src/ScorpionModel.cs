/*
 * Builds one scorpion as a tree of Godot nodes and animates it every frame. The constructor picks
 * the palette for the kind, then hangs a shell under a body node, followed by a six-node tail
 * chain, two arms ending in a hand and thumb, eight legs, and an optional load and brood. Every
 * mesh is built once per kind and part number through a static cache. All shell surfaces share one
 * static chitin material whose emission SetNight scales, so a single call lights every scorpion.
 * After construction, Animate eases the threat level, advances a gait phase and calls Pose, which
 * rewrites the positions and rotations of the nodes the constructor made.
 */
using System.Collections.Generic;
using Godot;

namespace ZaltaNia;

/// <summary>
/// One scorpion, built from Clay balls, tubes, pipes and lathes. Four kinds share the rig:
/// soldier, worker, queen and pale. They differ in paint, claw size and bulk.
/// </summary>
public sealed class ScorpionModel
{
    /// <summary>
    /// Per-kind colours and proportions. The constructor and mesh builders scale sizes by ClawSize
    /// and Fat, so a queen's Fat of 1.75 pushes the tail back, widens the plates and spreads the
    /// hips.
    /// </summary>
    struct Paint
    {
        public Color Shell, Band, Leg, Claw, Sting, Belly, Joint;
        public float ClawSize, Fat; // relative to a worker
    }
    /// <summary>
    /// Any value not matched by the first three arms falls to the last one, so Worker and any other
    /// kind get the brown palette.
    /// </summary>
    static Paint Of(ScorpionKind k) => k switch
    {
        ScorpionKind.Soldier => new Paint
        { Shell = new Color(0.055f, 0.055f, 0.07f), Band = new Color(0.10f, 0.09f, 0.10f), Leg = new Color(0.16f, 0.10f, 0.07f),
          Claw = new Color(0.20f, 0.035f, 0.03f), Sting = new Color(0.40f, 0.07f, 0.03f), Belly = new Color(0.20f, 0.15f, 0.12f),
          Joint = new Color(0.34f, 0.13f, 0.06f), ClawSize = 1.50f, Fat = 1.08f },
        ScorpionKind.Queen => new Paint
        { Shell = new Color(0.13f, 0.05f, 0.15f), Band = new Color(0.80f, 0.56f, 0.14f), Leg = new Color(0.22f, 0.10f, 0.20f),
          Claw = new Color(0.20f, 0.06f, 0.22f), Sting = new Color(0.90f, 0.60f, 0.12f), Belly = new Color(0.72f, 0.62f, 0.48f),
          Joint = new Color(0.78f, 0.52f, 0.12f), ClawSize = 1.25f, Fat = 1.75f },
        ScorpionKind.Pale => new Paint
        { Shell = new Color(0.86f, 0.83f, 0.72f), Band = new Color(0.78f, 0.74f, 0.62f), Leg = new Color(0.90f, 0.88f, 0.80f),
          Claw = new Color(0.84f, 0.78f, 0.64f), Sting = new Color(0.60f, 0.50f, 0.38f), Belly = new Color(0.92f, 0.90f, 0.84f),
          Joint = new Color(0.74f, 0.68f, 0.56f), ClawSize = 0.90f, Fat = 0.92f },
        _ => new Paint
        { Shell = new Color(0.58f, 0.38f, 0.15f), Band = new Color(0.36f, 0.21f, 0.08f), Leg = new Color(0.74f, 0.56f, 0.27f),
          Claw = new Color(0.50f, 0.25f, 0.07f), Sting = new Color(0.14f, 0.06f, 0.03f), Belly = new Color(0.78f, 0.66f, 0.42f),
          Joint = new Color(0.40f, 0.22f, 0.08f), ClawSize = 1.0f, Fat = 1.0f }
    };

    // Tail: five tube joints above the body, each curving a notch over, then the sting segment.
    static readonly float[] TailLen = { 0.24f, 0.25f, 0.26f, 0.27f, 0.29f };
    /// <summary>
    /// There are six entries, one per tail node: five joints, then the sting. Pose uses each as
    /// that node's pitch relative to its parent, so the curls add up along the chain.
    /// </summary>
    private static readonly float[] Curl = { 0.98f, 0.72f, 0.66f, 0.62f, 0.58f, 0.75f };
    // Legs: four pairs off the lower sides, hips spread fore-to-aft.
    static readonly float[] LegZ = { -0.37f, -0.25f, -0.12f, 0.02f };
    /// <summary>
    /// Indexed by leg pair, front to back, like LegZ and LegLong. This is each hip's base yaw in
    /// Pose: front pairs turn one way, rear pairs the other, mirrored per side by sx.
    /// </summary>
    static readonly float[] LegFan = { 0.72f, 0.24f, -0.26f, -0.8f };
    /// <summary>
    /// Scales a leg's knee, ankle and foot offsets, so the rear pair reaches 1.2 times as far as
    /// the second pair.
    /// </summary>
    static readonly float[] LegLong = { 0.92f, 1.0f, 1.08f, 1.2f };

    /// <summary>Body height above the sand while standing still, the same for every kind.</summary>
    const float Stand = 0.17f;

    /// <summary>
    /// Built on first read and then kept. Every cached mesh's shell surface uses it, so a change to
    /// it reaches all scorpions at once.
    /// </summary>
    static StandardMaterial3D _chitin;
    public static StandardMaterial3D Chitin
    {
        get
        {
            if (_chitin != null) return _chitin;
            // Emission energy starts at zero, so the teal emission stays dark until SetNight
            // raises it. Culling is disabled so both faces of every surface draw.
            var m = new StandardMaterial3D
            {
                VertexColorUseAsAlbedo = true, Roughness = 0.30f, Metallic = 0.12f,
                MetallicSpecular = 0.75f, CullMode = BaseMaterial3D.CullModeEnum.Disabled,
                EmissionEnabled = true, Emission = new Color(0.08f, 0.55f, 0.5f), EmissionEnergyMultiplier = 0
            };
            _chitin = m;
            return m;
        }
    }
    /// <summary>
    /// Night is clamped to 0..1, so the energy never exceeds 0.09; for example, 0.5 gives 0.045.
    /// Because the material is static, this changes every scorpion, not one.
    /// </summary>
    public static void SetNight(float night) => Chitin.EmissionEnergyMultiplier = 0.09f * Mathf.Clamp(night, 0, 1);

    /// <summary>
    /// Part numbers: 0 is the shell, 1 to 6 the tail, 10 the upper arm, 11 the forearm, 12 and 13
    /// the hands, 14 and 15 the thumbs, 20 to 27 the legs, 40 plus the load value for loads, and 60
    /// for brood.
    /// </summary>
    static readonly Dictionary<(ScorpionKind, int part), ArrayMesh> _cache = new();
    static ArrayMesh Part(ScorpionKind kind, int part, System.Action<Clay, Clay, Paint> make)
    {
        // On a hit the make delegate never runs, so a delegate must depend only on the kind and
        // part number. That is why each side's hand, thumb and leg get their own number, while
        // both upper arms share 10 and both forearms share 11.
        if (_cache.TryGetValue((kind, part), out var m)) return m;
        // Two builders: the grained one becomes the chitin surface and the grain-free one the
        // Clay.Glow surface. Both land in one ArrayMesh, so eyes and glowing loads sit in the same
        // mesh instance as the shell.
        var clay = new Clay { Grain = 0.06f };
        var glow = new Clay { Grain = 0 };
        make(clay, glow, Of(kind));
        m = new ArrayMesh();
        clay.AddTo(m, Chitin);
        glow.AddTo(m, Clay.Glow);
        _cache[(kind, part)] = m;
        return m;
    }

    /// <summary>A lathe whose own frame runs +Y is re-aimed to run along its local +Z.</summary>
    static Transform3D AlongZ(Vector3 at) =>
        new(new Basis(Vector3.Right, Mathf.Pi / 2), at);

    public Node3D Root { get; } = new() { Name = "Scorpion" };
    /// <summary>
    /// Root carries only the uniform size scale. Pose moves and tilts _body, so everything hung on
    /// it bobs and pitches with it.
    /// </summary>
    readonly Node3D _body = new() { Name = "Body" };
    /// <summary>
    /// The constructor fills every slot and Pose rotates them each frame. Index 0 of the side
    /// arrays is the -X side.
    /// </summary>
    readonly Node3D[] _tail = new Node3D[6], _leg = new Node3D[8], _arm = new Node3D[2],
        _fore = new Node3D[2], _hand = new Node3D[2], _thumb = new Node3D[2];

    /// <summary>
    /// Size is applied only as Root's scale, so cached meshes are shared by scorpions of any size.
    /// The seed offsets every sine in Pose and the starting gait phase, so scorpions with different
    /// seeds sway out of step.
    /// </summary>
    public ScorpionModel(ScorpionKind kind, float size, float seed = 0, ScorpionLoad load = ScorpionLoad.None, bool brood = false)
    {
        Kind = kind; Size = size; _seed = seed; _phase = seed * 3.1f;
        Root.Scale = new Vector3(size, size, size);
        Root.AddChild(_body);
        _body.Position = new Vector3(0, Stand, 0);
        _body.AddChild(new MeshInstance3D { Name = "Shell", Mesh = Part(kind, 0, BodyMesh) });

        // ---- Tail: the scorpion signature ---------------------------------------------------
        var the = Of(kind);
        // Each tail node is parented to the previous one, so a node's rotation carries every node
        // after it and the curl accumulates toward the sting.
        Node3D tailParent = _body;
        // The tail base moves back with bulk: a queen with Fat 1.75 starts at z = 0.50 + 0.75 ×
        // 0.35 ≈ 0.76.
        var tailStart = new Vector3(0, 0.07f, 0.50f + (the.Fat - 1f) * 0.35f);
        for (int t = 0; t < 6; t++)
        {
            // part is declared inside the loop, so each lambda captures its own value, and part -
            // 1 equals t, which picks the joint's length and taper.
            int part = 1 + t;
            _tail[t] = new Node3D { Position = tailStart };
            tailParent.AddChild(_tail[t]);
            _tail[t].AddChild(new MeshInstance3D
            { Mesh = t < 5 ? Part(kind, part, (c, g, p) => TailJoint(c, p, part - 1)) : Part(kind, part, Sting) });
            tailParent = _tail[t];
            // The next node sits at the end of this joint along its local Z, where TailJoint
            // places its knob. After the sting (t = 5) there is no next node.
            tailStart = new Vector3(0, 0, t < 5 ? TailLen[t] : 0);
        }

        // ---- Arms + chelate claws: the scorpion's two reaches --------------------------------
        for (int side = 0; side < 2; side++)
        {
            // side_ mirrors positions (side 0 is -X). slot is a per-iteration copy for the lambdas
            // below, which run only on a cache miss.
            float side_ = side == 0 ? -1 : 1;
            int slot = side;
            _arm[side] = new Node3D { Position = new Vector3(side_ * 0.13f, 0.03f, -0.44f) };
            _body.AddChild(_arm[side]);
            _arm[side].AddChild(new MeshInstance3D
            { Mesh = Part(kind, 10, (c, g, p) =>
                {
                    // The straight tube along -Z needs no mirroring, so both sides share part 10.
                    c.Tube(Vector3.Zero, new Vector3(0, 0, -0.30f), 0.05f, 0.06f, p.Claw * 0.9f, 7, true, p.Claw);
                })});
            // The forearm pivots at the upper arm tube's end, -0.30 along Z, and the hand pivots
            // at the forearm's end, -0.27.
            _fore[side] = new Node3D { Position = new Vector3(0, 0, -0.30f) };
            _arm[side].AddChild(_fore[side]);
            _fore[side].AddChild(new MeshInstance3D
            { Mesh = Part(kind, 11, (c, g, p) => { c.Ball(Vector3.Zero, 0.135f, p.Joint, 7); c.Tube(Vector3.Zero, new Vector3(0, 0, -0.27f), 0.058f, 0.07f, p.Claw, 7, true); }) });
            _hand[side] = new Node3D { Position = new Vector3(0, 0, -0.27f) };
            _fore[side].AddChild(_hand[side]);
            _hand[side].AddChild(new MeshInstance3D
            { Mesh = Part(kind, 12 + side, (c, g, p) => Hand(c, p, slot == 0 ? -1 : 1)) });
            float cs = the.ClawSize;
            // The thumb hinge sits on the opposite X sign from its arm and moves out with claw
            // size. A soldier's 1.5 puts it at x = ±0.075, z = -0.30.
            _thumb[side] = new Node3D { Position = new Vector3(-side_ * 0.05f * cs, 0, -0.20f * cs) };
            _hand[side].AddChild(_thumb[side]);
            _thumb[side].AddChild(new MeshInstance3D
            { Mesh = Part(kind, 14 + side, (c, g, p) => Finger(c, p, slot == 0 ? 1 : -1, 0.92f)) });
        }

        // ---- Legs: four pairs, hinged at the body, each with its knee ------------------------
        for (int i = 0; i < 8; i++)
        {
            // Within a pair, i runs -X leg first, so even i is always the -X side.
            int pair = i / 2, side = i % 2;
            float sx = side == 0 ? -1 : 1;
            // Hips widen by 40% of Fat's excess: the queen's 1.75 gives 0.17 × 1.3 = 0.221 from
            // the centre line.
            _leg[i] = new Node3D { Position = new Vector3(sx * Stand * Mathf.Lerp(1, the.Fat, 0.4f), 0, LegZ[pair]) };
            _body.AddChild(_leg[i]);
            _leg[i].AddChild(new MeshInstance3D
            { Mesh = Part(kind, 20 + i, (c, g, p) => Leg(c, p, sx, LegLong[pair])) });
        }

        // ---- Load: something carried in front of the claws; brood: young riding on the back ----
        if (load != ScorpionLoad.None)
        {
            var carry = new MeshInstance3D
            { Name = "Load", Mesh = Part(ScorpionKind.Worker, 40 + (byte)load, (c, g, p) => Load(c, g, load)) };
            _body.AddChild(carry);
            carry.Position = new Vector3(0, 0.06f, -0.98f);
        }
        if (brood) _body.AddChild(new MeshInstance3D
        { Name = "Brood", Mesh = Part(ScorpionKind.Worker, 60, Brood) });

        // Applies the rest pose at zero threat once, so a model shown before its first Animate is
        // already posed instead of having every joint at zero rotation.
        Pose(0, 0);
    }

    // ======================================================================================
    /// <summary>The shell: a front-chest mass, a segmented back with a dorsal band over each plate,
    /// the pale belly wall, the pedipalps and eyes, and a crest of spines on the queen.</summary>
    static void BodyMesh(Clay c, Clay g, Paint p)
    {
        // Fat scales plate widths fully, but spacing and heights only partly through Lerp; for
        // example, segment spacing takes 0.6 of the excess.
        float f = p.Fat;
        // Prosoma: the war-chest. A heavier ball forward, then underside wall.
        c.Ball(new Vector3(0, 0.03f, -0.31f), new Vector3(0.46f, 0.24f, 0.44f), p.Shell, 12, null, p.Shell * 1.25f);
        c.Ball(new Vector3(0, 0.13f, -0.30f), new Vector3(0.10f, 0.05f, 0.34f), p.Band, 8);
        // Mesosoma + metasoma run in one crown from forefoot to sting so the back reads as one spine.
        const int Segs = 7;
        // Width profile of the seven plates, widest in the middle and narrowing to 0.74 at the
        // rear.
        float[] w = { 1.00f, 1.07f, 1.12f, 1.12f, 1.05f, 0.92f, 0.74f };
        for (int s = 0; s < Segs; s++)
        {
            // For a worker, plate centres run -0.10, -0.008, … up to 0.452 at s = 6. Stand is
            // reused here as each plate's Z radius.
            float z = -0.10f + s * 0.092f * Mathf.Lerp(1, f, 0.6f);
            float half = 0.47f * w[s] * f;
            // Odd plates blend 55% toward the band colour, so the plates alternate in tone.
            c.Ball(new Vector3(0, 0.035f + 0.02f * (f - 1), z), new Vector3(half, 0.27f * Mathf.Lerp(1, f, 0.7f), Stand),
                   s % 2 == 0 ? p.Shell : p.Shell.Lerp(p.Band, 0.55f), 12, null, p.Shell * 1.20f);
            // The dorsal band: a solid worked ridge running along the centre so the top is never a
            // plain dome.
            c.Ball(new Vector3(0, 0.035f + 0.02f * (f - 1), z + 0.062f),
                   new Vector3(half * 0.985f, 0.262f * Mathf.Lerp(1, f, 0.7f), 0.035f), p.Band, 12);
        }
        // Belly wall: pale and flat.
        c.Ball(new Vector3(0, -0.035f, 0.10f * f), new Vector3(0.36f * f, 0.11f, 0.8f * Mathf.Lerp(1, f, 0.6f)),
               p.Belly, 10);
        // Pedipalps: a short pair of clawless pincers forward with a fang each, then the eyes.
        foreach (float side in new[] { -1f, 1f })
        {
            c.Ball(new Vector3(side * 0.055f, 0, -0.52f), new Vector3(0.085f, 0.075f, 0.13f), p.Claw, 7);
            c.Tube(new Vector3(side * 0.055f, -0.01f, -0.56f), new Vector3(side * 0.03f, -0.04f, -0.61f),
                   0.020f, 0.004f, p.Sting, 5, true);
            // The eye and the row of three side eyes go into g, so they are drawn with the glow
            // material rather than chitin.
            g.Ball(new Vector3(side * 0.035f, 0.145f, -0.36f), 0.036f, new Color(0.02f, 0.02f, 0.02f), 6);
            for (int t = 0; t < 3; t++) g.Ball(new Vector3(side * (0.15f + t * 0.012f), 0.070f,
                -0.46f + t * 0.030f), 0.020f, new Color(0.02f, 0.02f, 0.02f), 5);
        }
        // Queen: a crest of spines along the back.
        if (f > 1.5f)
            for (int t = 0; t < 9; t++)
            {
                // Only Fat above 1.5 gets the crest, which among the four palettes is only the
                // queen's 1.75. Nine spines run from z -0.34 to 0.70, their base and tip heights
                // following sin(t × 0.4).
                float z = -0.34f + t * 0.13f;
                c.Tube(new Vector3(0, 0.11f + 0.05f*Mathf.Sin(t * 0.4f), z), new Vector3(0, 0.27f + 0.06f*Mathf.Sin(t * 0.4f), z + 0.05f), 0.028f, 0.003f, p.Band, 5, true);
            }
    }

    /// <summary>One tail segment: a lathed, tapering tube and a knob at the joint.</summary>
    static void TailJoint(Clay c, Paint p, int i)
    {
        // Radius tapers from 0.072 at joint 0 to 0.058 at joint 4 and thickens by 35% of Fat's
        // excess; joint 2 on a worker is 0.065.
        float rad = Mathf.Lerp(0.072f, 0.058f, i / 4f) * Mathf.Lerp(1f, p.Fat, 0.35f);
        float len = TailLen[i];
        // The pairs close to zero radius at both ends and bulge to 1.14 × rad at 82% of len, so
        // each joint swells just before its knob.
        c.Lathe(AlongZ(Vector3.Zero), new[]
        { (0f, -0.01f), (rad * 0.72f, 0f), (rad * 0.90f, len * 0.25f), (rad * 1.14f, len * 0.82f),
          (rad * 0.98f, len * 0.97f), (0f, len) }, p.Shell.Lerp(p.Band, 0.3f), p.Shell * 1.15f);
        // The knob sits at len, the point where the next tail node is placed, so it covers the
        // seam when that node rotates.
        c.Ball(new Vector3(0, 0, len), rad * 1.5f, p.Joint, 6);
    }

    /// <summary>The sting: a venom bulb and a curved barb running down from it.</summary>
    static void Sting(Clay c, Clay g, Paint p)
    {
        // The bulb is centred 0.11 past the last joint's origin, and the barb runs from its back
        // end down to y -0.19, below the bulb.
        c.Ball(new Vector3(0, 0.005f, 0.11f), new Vector3(0.15f, 0.14f, 0.24f), p.Shell.Lerp(p.Sting, 0.45f), 9, null, p.Sting);
        c.Pipe(new[] { new Vector3(0, 0, 0.20f), new Vector3(0, -0.035f, 0.29f),
            new Vector3(0, -0.11f, 0.335f), new Vector3(0, -0.19f, 0.32f) }, 0.036f, 0.004f, p.Sting, 6,
            new Color(0.04f, 0.02f, 0.02f));
    }
    /// <summary>
    /// sx mirrors the claw per side and every offset scales by ClawSize, so a soldier's claw is 1.5
    /// times a worker's.
    /// </summary>
    static void Hand(Clay c, Paint p, float sx)
    {
        float s = p.ClawSize;
        c.Ball(Vector3.Zero, 0.15f, p.Joint, 7);
        c.Ball(new Vector3(sx * 0.02f * s, 0, -0.13f * s), new Vector3(0.19f * s, 0.125f * s, 0.30f * s), p.Claw, 10, null, p.Claw * 1.3f);
        c.Pipe(new[] { new Vector3(sx * 0.055f * s, 0, -0.24f * s), new Vector3(sx * 0.075f * s, 0, -0.36f * s),
            new Vector3(sx * 0.055f * s, 0, -0.46f * s), new Vector3(sx * 0.01f * s, 0, -0.52f * s) },
            0.042f * s, 0.006f, p.Claw, 6, p.Sting);
    }
    static void Finger(Clay c, Paint p, float sx, float len)
    {
        // The length scale combines claw size with the caller's len, but the start radius follows
        // ClawSize alone.
        float s = p.ClawSize * len;
        c.Pipe(new[] { Vector3.Zero, new Vector3(sx * 0.030f * s, 0, -0.12f * s),
            new Vector3(sx * 0.020f * s, 0, -0.24f * s), new Vector3(-sx * 0.025f * s, 0, -0.32f * s) },
            0.036f * p.ClawSize, 0.005f, p.Claw, 6, p.Sting);
    }

    /// <summary>A scorpion leg: two tapering pipes, hip to knee and knee to foot, with a ball
    /// hiding the knee.</summary>
    static void Leg(Clay c, Paint p, float sx, float len)
    {
        // The foot drops to y -0.17, equal to Stand, so with the hip unrotated and the body at
        // Stand height the foot meets the sand.
        var knee = new Vector3(sx * 0.25f * len, 0.13f, 0);
        var ankle = new Vector3(sx * 0.43f * len, 0.03f, 0);
        var foot = new Vector3(sx * 0.54f * len, -0.17f, 0);
        c.Pipe(new[] { Vector3.Zero, new Vector3(sx * 0.12f * len, 0.09f, 0), knee }, 0.052f, 0.042f, p.Leg * 0.85f, 6, p.Leg);
        c.Pipe(new[] { knee, ankle, foot }, 0.040f, 0.014f, p.Leg, 6, p.Leg * 0.7f);
        c.Ball(knee, 0.095f, p.Joint, 6);
    }

    /// <summary>Whatever it carries in front of its claws: a glowing egg, a bone, a cactus segment
    /// with a flower, a stone, a glowing lump of resin, a small lizard.</summary>
    static void Load(Clay c, Clay g, ScorpionLoad load)
    {
        // A value with no case adds nothing and leaves an empty mesh cached for that number. The
        // constructor never asks for None.
        switch (load)
        {
            case ScorpionLoad.Egg:
                // Egg and resin draw into g, so they are the only loads that glow.
                g.Ball(Vector3.Zero, new Vector3(0.30f, 0.36f, 0.30f), new Color(0.78f, 0.86f, 0.66f), 9, null, new Color(1f, 0.95f, 0.75f));
                break;
            case ScorpionLoad.Bone:
                c.Tube(new Vector3(-0.34f, 0, 0), new Vector3(0.34f, 0.03f, 0), 0.035f, 0.035f, new Color(0.86f, 0.82f, 0.68f), 6, true);
                foreach (float z in new[] { -1f, 1f })
                {
                    c.Ball(new Vector3(z * 0.35f, 0.03f, 0.03f), 0.10f, new Color(0.86f, 0.82f, 0.68f), 6);
                    c.Ball(new Vector3(z * 0.35f, -0.02f, -0.03f), 0.10f, new Color(0.86f, 0.82f, 0.68f), 6);
                }
                break;
            case ScorpionLoad.Cactus:
                c.Tube(new Vector3(-0.22f, 0, 0), new Vector3(0.24f, 0.04f, 0.02f), 0.13f, 0.12f, new Color(0.25f, 0.42f, 0.2f), 8, true);
                c.Ball(new Vector3(0.26f, 0.05f, 0.02f), 0.14f, new Color(0.85f, 0.4f, 0.5f), 6);
                break;
            case ScorpionLoad.Rock:
                // The rock is yawed 0.6 rad so it doesn't sit square to the claws.
                c.Ball(Vector3.Zero, new Vector3(0.42f, 0.30f, 0.34f), new Color(0.5f, 0.4f, 0.3f), 7, new Basis(Vector3.Up, 0.6f));
                break;
            case ScorpionLoad.Resin:
                g.Ball(Vector3.Zero, new Vector3(0.34f, 0.30f, 0.32f), new Color(1.0f, 0.55f, 0.08f), 8, null, new Color(1f, 0.8f, 0.3f));
                break;
            case ScorpionLoad.Lizard:
                var scale = new Color(0.35f, 0.42f, 0.22f);
                // The lizard lies along X, across the scorpion's front, with its head at +X and
                // its tail curving toward -X.
                c.Ball(Vector3.Zero, new Vector3(0.62f, 0.13f, 0.17f), scale, 8);
                c.Ball(new Vector3(0.36f, 0.01f, 0), new Vector3(0.20f, 0.11f, 0.14f), scale * 1.1f, 7);
                c.Pipe(new[] { new Vector3(-0.3f, 0, 0), new Vector3(-0.52f, -0.06f, 0.05f),
                    new Vector3(-0.7f, -0.16f, 0.02f) }, 0.05f, 0.008f, scale, 5);
                break;
        }
    }

    /// <summary>
    /// Fourteen young are laid on a spiral: the angle steps 2.4 rad and the radius grows 0.014 per
    /// step, from 0.06 to 0.242 at i = 13. Z is stretched by 1.6, and height drops slightly as the
    /// radius grows.
    /// </summary>
    static void Brood(Clay c, Clay g, Paint p)
    {
        for (int i = 0; i < 14; i++)
        {
            float a = i * 2.4f, r = 0.06f + 0.014f * i;
            var pos = new Vector3(Mathf.Cos(a) * r, 0.14f - r * 0.12f, 0.12f + Mathf.Sin(a) * r * 1.6f);
            // Each young is yawed by 1.7 times its spiral angle, and its tail pipe is built in
            // that rotated frame.
            Basis b = new Basis(Vector3.Up, a * 1.7f);
            c.Ball(pos, new Vector3(0.07f, 0.035f, 0.11f), p.Shell, 6, b);
            c.Pipe(new[] { pos + b * new Vector3(0, 0.010f, 0.05f), pos + b * new Vector3(0, 0.07f, 0.08f),
                pos + b * new Vector3(0, 0.09f, 0.02f) }, 0.012f, 0.004f, p.Band, 4);
        }
    }

    // ---------------------------------------------------------------- pose
    readonly float _seed;
    /// <summary>
    /// _threat is the eased copy of Threat that Pose reads. _phase is the gait angle, advanced only
    /// by Animate.
    /// </summary>
    float _threat, _phase;
    public readonly ScorpionKind Kind;
    public readonly float Size;

    /// <summary>How threatened the scorpion is, 0 to 1; the pose eases toward it, raising the body
    /// and claws and shaking the sting.</summary>
    public float Threat;

    /// <summary>
    /// t is running time, dt the frame step and speed the travel speed. The phase advances one
    /// cycle per 0.78 × Size of travel, so at Size 1 and speed 0.78 the gait cycles once a second,
    /// and larger scorpions step more slowly.
    /// </summary>
    public void Animate(float t, float dt, float speed)
    {
        // Threat eases at 3.5 per second, so 0 to 1 takes about 0.29 s, and the public field can
        // jump without the pose snapping.
        _threat = Mathf.MoveToward(_threat, Threat, dt * 3.5f);
        _phase += speed * dt / (0.78f * Size) * Mathf.Tau;
        Pose(t, speed);
    }
    void Pose(float t, float speed)
    {
        float th = _threat, seed = _seed;
        // At or below 0.02 the model idles: gait terms drop to zero and slow, seeded sway takes
        // over.
        bool moving = speed > 0.02f;
        float sway = Mathf.Sin(t * 1.1f + seed);
        // While walking the body bobs at twice the gait rate, and threat lifts it by up to 0.05
        // and pitches it 0.10 rad.
        _body.Position = new Vector3(0, Stand
            + (moving ? 0.012f * Mathf.Sin(_phase * 2f) : 0.006f * sway) + 0.05f * th,
            0);
        _body.Rotation = new Vector3(0.10f * th, moving ? 0.035f * Mathf.Sin(_phase) : 0,
            moving ? 0.020f * Mathf.Sin(_phase + 1) : 0);
        // Tail: curled over the back and swaying; threat curls the base harder and shakes the sting.
        for (int i = 0; i < 6; i++)
        {
            // Threat pushes the first two joints to 1.1 times their curl and the rest to 0.86, so
            // the base rears while the outer tail opens. A 4.5% sine keeps the curl moving at
            // rest.
            float curl = Curl[i] * (1 + 0.045f * Mathf.Sin(t * 0.8f + seed + i * 0.6f)) * Mathf.Lerp(1, i < 2 ? 1.1f : 0.86f, th);
            // Idle side sway fades out as threat rises, while walking adds its own gait-timed sway
            // on top.
            float over = (0.05f + 0.03f * i) * Mathf.Sin(t * 0.7f + seed * 2 + i * 0.5f) * (1 - th)
                       + (moving ? 0.04f * Mathf.Sin(_phase + i * 0.7f) : 0);
            // Only the last joint and the sting shake, at 13 rad/s, with an amplitude of up to
            // 0.16 rad at full threat.
            float shake = i >= 4 ? th * 0.16f * Mathf.Sin(t * 13 + seed) : 0; // the sting's angry tick
            // Curl is negated because a negative turn about X lifts a node's +Z axis upward,
            // bending the tail over the back.
            _tail[i].Rotation = new Vector3(-curl + shake, over, 0);
        }
        // Arms: shoulder, forearm, wrist. Stance raises them; the raking gait pumps them.
        for (int side = 0; side < 2; side++)
        {
            // sideZ has the opposite sign to the constructor's side_, so the -X side gets positive
            // yaw here.
            float sideZ = side == 0 ? 1f : -1f;
            float breath = 0.05f * Mathf.Sin(t * 0.6f + seed + side * 2);
            float row = moving ? 0.05f * Mathf.Sin(_phase + side * Mathf.Pi) : 0;
            // Threat raises the shoulder by up to 0.65 rad and swings it 0.22 further out. Walking
            // rows the two arms in opposite phase.
            _arm[side].Rotation = new Vector3(0.12f + 0.65f * th + breath * 0.5f, sideZ * (0.95f + 0.22f * th + breath + row), 0);
            _fore[side].Rotation = new Vector3(-0.05f - 0.25f * th, -sideZ * (1.18f - 0.10f * th + breath), 0);
            _hand[side].Rotation = new Vector3(0, -sideZ * 0.12f, sideZ * 0.35f);
            // Thumb opening idles between 0.12 and 0.22 rad and threat adds up to 0.5, gaping to
            // 0.72 at full threat.
            float open = 0.12f + 0.10f * (0.5f + 0.5f * Mathf.Sin(t * 1.7f + seed * 3 + side)) + 0.5f * th;
            _thumb[side].Rotation = new Vector3(0, -sideZ * open, 0);
        }
        // Legs: diagonal pairs step together.
        for (int i = 0; i < 8; i++)
        {
            int pair = i / 2, l = i % 2;
            float sx = l == 0 ? -1 : 1;
            // (pair + l) % 2 alternates, so the -X leg of pair 0 shares a phase with the +X leg of
            // pair 1, forming diagonal groups. pair × 0.45 ripples the step from front to back.
            float ph = _phase + ((pair + l) % 2 == 0 ? 0 : Mathf.Pi) + pair * 0.45f;
            float swing = moving ? 0.30f * Mathf.Sin(ph) : 0.02f * Mathf.Sin(t * 0.5f + i);
            // Legs lift only in the half of the cycle where cos is positive, by up to 0.20 rad.
            float lift = moving ? 0.20f * Mathf.Max(0, Mathf.Cos(ph)) : 0;
            // Yaw and roll both take sx, so one formula mirrors for both sides. Threat adds a 0.04
            // rad roll that raises the stance.
            _leg[i].Rotation = new Vector3(0, sx * (LegFan[pair] + swing), sx * (lift + 0.04f * th));
        }
    }
}

/*
 * Builds a dragon mount from procedurally appended meshes and poses it each frame. The constructor
 * assembles a node tree: one body mesh on Root, four hip-pivoted legs, a neck with the head as its
 * child, a five-node tail chain in which each segment is the child of the one before, and two wing
 * pivots that each carry a wrist node. Animate is meant to be called every frame: it eases speed,
 * fold and leg-tuck values toward their targets and sets joint rotations from them and from Phase.
 * Solids separately rebuilds matching collision boxes in the rest pose, plus two fixed wing poses.
 * BitWorld and HornWorld convert local anchor points through the nodes' global transforms.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace ZaltaNia;

/// <summary>The saddled dragon mount model. Wings ride a smoothed 0..1 fold strength, so folding
/// opens and closes the wings instead of snapping them.</summary>
public sealed class DragonModel
{
    /// <summary>
    /// The colours of one scheme; the constructor picks one by index.
    /// </summary>
    private struct Palette
    {
        public Color Main;
        public Color Dark;
        public Color Belly;
        public Color Wing;
        public Color Eye;
        public Color Trim;
    }

    // One palette per colour index.
    private static readonly Palette[] Palettes =
    [
        new()
        {
            Main = new Color(0.6f, 0.12f, 0.08f), Dark = new Color(0.3f, 0.06f, 0.05f),
            Belly = new Color(0.88f, 0.62f, 0.28f), Wing = new Color(0.8f, 0.32f, 0.1f),
            Eye = new Color(1f, 0.85f, 0.25f), Trim = new Color(0.82f, 0.7f, 0.42f),
        },
        new()
        {
            Main = new Color(0.19f, 0.4f, 0.15f), Dark = new Color(0.09f, 0.22f, 0.09f),
            Belly = new Color(0.8f, 0.78f, 0.46f), Wing = new Color(0.44f, 0.58f, 0.2f),
            Eye = new Color(1f, 0.55f, 0.12f), Trim = new Color(0.62f, 0.16f, 0.12f),
        },
        new()
        {
            Main = new Color(0.15f, 0.26f, 0.56f), Dark = new Color(0.07f, 0.11f, 0.3f),
            Belly = new Color(0.74f, 0.82f, 0.9f), Wing = new Color(0.3f, 0.5f, 0.82f),
            Eye = new Color(0.65f, 0.97f, 1f), Trim = new Color(0.86f, 0.86f, 0.8f),
        },
    ];

    /// <summary>
    /// Tack, metal and horn colours shared by every scheme.
    /// </summary>
    private static readonly Color Leather = new(0.36f, 0.22f, 0.12f);
    private static readonly Color LeatherDark = new(0.22f, 0.13f, 0.07f);
    private static readonly Color Metal = new(0.62f, 0.6f, 0.52f);
    private static readonly Color Horn = new(0.86f, 0.82f, 0.68f);

    public Node3D Root { get; } = new() { Name = "Dragon" };
    /// <summary>
    /// _head is a child of _neck, so head rotation adds to neck rotation; _tipL and _tipR are wrist
    /// nodes inside their wing pivots.
    /// </summary>
    private readonly Node3D _neck, _head, _wingL, _wingR, _tipL, _tipR;
    /// <summary>
    /// Each entry is the parent of the next, so rotations add up toward the tail tip.
    /// </summary>
    private readonly Node3D[] _tail = new Node3D[5];
    /// <summary>
    /// Filled per side in pairs, so even indices hold the leg whose hip is at z -0.5 and odd
    /// indices the leg at z 0.82.
    /// </summary>
    private readonly List<Node3D> _legs = [];
    /// <summary>
    /// _t is elapsed time; _fast, _fold and _tuck are eased 0..1 levels that Animate moves toward
    /// their targets at fixed rates.
    /// </summary>
    private float _t, _fast, _fold, _tuck;
    /// <summary>Gait phase, advanced faster with speed and slower with the wings folded.</summary>
    public float Phase { get; private set; }

    /// <summary>
    /// Skips the fold transition for the next Animate call; no rotation changes until Animate runs.
    /// </summary>
    public void SnapFolded() => _fold = 1f;

    /// <summary>
    /// Smoothstepped fold level, for example _fold 0.25 gives 0.15625.
    /// </summary>
    public float Fold01 => Mathf.SmoothStep(0f, 1f, _fold);

    public DragonModel(int colour)
    {
        // Out-of-range indices clamp, so 7 picks the last scheme and -1 the first.
        var p = Palettes[Mathf.Clamp(colour, 0, Palettes.Length - 1)];

        // ---------------- Body parts (one mesh per rigid part) ----------------
        var body = new ArrayMesh();
        Ball(body, new Vector3(0, 0.56f, 0.15f), new Vector3(0.92f, 0.78f, 2.1f), p.Main, 14);
        Ball(body, new Vector3(0, 0.57f, -0.55f), new Vector3(1.0f, 0.88f, 1.15f), p.Main, 14);
        Ball(body, new Vector3(0, 0.56f, 0.85f), new Vector3(0.8f, 0.7f, 1.0f), p.Main);
        Ball(body, new Vector3(0, 0.36f, 0.05f), new Vector3(0.66f, 0.5f, 1.95f), p.Belly);
        Ball(body, new Vector3(0, 0.74f, -0.95f), new Vector3(0.62f, 0.56f, 0.6f), p.Main, 10);
        foreach (float sc in new[] { -0.92f, -0.66f, 0.68f, 0.92f, 1.12f })  // dorsal ridge spines
        {
            // Places each spine on an ellipse with centre y 0.56 and z 0.15, half-height 0.39 and
            // half-length 1.05; for example sc 0.68 gives 0.56 + 0.39·sqrt(1 − 0.255) ≈ 0.897. At
            // sc -0.92 the term under the root would be -0.038, so the 0.05 floor keeps the root
            // real and gives ridge ≈ 0.647.
            float ridge = 0.56f + 0.39f * Mathf.Sqrt(Mathf.Max(0.05f, 1f - Mathf.Pow((sc - 0.15f) / 1.05f, 2)));
            // Starts 0.04 below the ridge so the base sinks into the body; an end radius of 0
            // makes a cone tilted back.
            Tube(body, new Vector3(0, ridge - 0.04f, sc), new Vector3(0, ridge + 0.20f, sc + 0.1f), 0.07f, 0f, p.Dark, 5);
        }
        // s mirrors every x coordinate, building the left side and then the right.
        foreach (float s in new[] { -1f, 1f })
        {
            // Shoulders are part of the body mesh; the thigh is its own node so the leg can swing.
            Ball(body, new Vector3(0.4f * s, 0.6f, -0.45f), new Vector3(0.42f, 0.5f, 0.55f), p.Main, 10);
            // The flag picks the leg at z -0.5 (true) or at z 0.82 (false) and sets slightly
            // different thicknesses.
            foreach (bool thigh in new[] { true, false })
            {
                var hip = thigh ? new Vector3(0.42f * s, 0.45f, -0.5f) : new Vector3(0.44f * s, 0.4f, 0.82f);
                var foot = thigh ? new Vector3(0.52f * s, 0.14f, -0.32f) : new Vector3(0.52f * s, 0.12f, 1.0f);
                var toe = thigh ? new Vector3(0.52f * s, 0.02f, -0.62f) : new Vector3(0.52f * s, 0.02f, 0.7f);
                var m = new ArrayMesh();
                // Leg geometry is expressed relative to the hip, so the node placed at the hip
                // rotates the whole leg about that joint.
                var off = foot - hip;
                Tube(m, Vector3.Zero, off, thigh ? 0.13f : 0.14f, 0.09f, p.Main, 8);
                Tube(m, off, toe - hip, 0.085f, 0.06f, p.Dark, 8);
                for (int toeN = -1; toeN <= 1; toeN++)  // three claws
                {
                    // Claws spread 0.05 apart sideways and splay outward by toeN.
                    var cl = toe - hip + new Vector3(toeN * 0.05f, 0, 0);
                    Tube(m, cl, cl + new Vector3(toeN * 0.03f, -0.05f, -0.13f), 0.028f, 0f, Horn, 5);
                }
                var node = new Node3D { Position = hip };
                Root.AddChild(node);
                Part(node, m);
                _legs.Add(node);
            }
            // Strap from the saddle side down to the stirrup built just below.
            Tube(body, new Vector3(0.44f * s, 0.8f, 0.02f), new Vector3(0.56f * s, 0.3f, -0.02f), 0.018f, 0.018f, LeatherDark, 5);
            Block(body, new Vector3(0.57f * s, 0.25f, -0.02f), new Vector3(0.05f, 0.03f, 0.18f), Metal);
            Block(body, new Vector3(0.57f * s, 0.31f, -0.1f), new Vector3(0.04f, 0.12f, 0.02f), Metal);
            Block(body, new Vector3(0.57f * s, 0.31f, 0.06f), new Vector3(0.04f, 0.12f, 0.02f), Metal);   // stirrup
            // The roll of -0.18·s tilts each bag to mirror the one on the other side.
            Block(body, new Vector3(0.47f * s, 0.62f, 0.56f), new Vector3(0.14f, 0.26f, 0.34f), Leather, new Vector3(0, 0, -0.18f * s));   // saddlebags
            Block(body, new Vector3(0.50f * s, 0.70f, 0.56f), new Vector3(0.12f, 0.1f, 0.36f), LeatherDark, new Vector3(0, 0, -0.18f * s));
        }
        // Straps and saddle.
        Ball(body, new Vector3(0, 0.575f, 0.12f), new Vector3(0.965f, 0.8f, 0.95f), p.Trim, 14);
        Ball(body, new Vector3(0, 0.575f, -0.24f), new Vector3(1.0f, 0.86f, 0.1f), LeatherDark, 14);
        Ball(body, new Vector3(0, 0.575f, 0.50f), new Vector3(0.93f, 0.8f, 0.1f), LeatherDark, 14);
        Ball(body, new Vector3(0, 0.94f, 0.12f), new Vector3(0.52f, 0.16f, 0.74f), Leather, 12);
        Ball(body, new Vector3(0, 1.03f, -0.22f), new Vector3(0.15f, 0.22f, 0.14f), LeatherDark, 8);
        Block(body, new Vector3(0, 1.05f, 0.47f), new Vector3(0.44f, 0.22f, 0.07f), LeatherDark, new Vector3(-0.3f, 0, 0));

        // Attached only after every piece has been appended, so one MeshInstance draws the whole
        // body.
        Part(Root, body);

        // The neck pivots at the top front of the chest.
        _neck = new Node3D { Position = new Vector3(0, 0.74f, -0.98f) };
        Root.AddChild(_neck);
        var neck = new ArrayMesh();
        var nBase = Vector3.Zero;
        var nMid = new Vector3(0, 0.30f, -0.46f);
        var nTop = new Vector3(0, 0.54f, -0.86f);
        Tube(neck, nBase, nMid, 0.30f, 0.24f, p.Main, 10);
        Tube(neck, nMid, nTop, 0.24f, 0.19f, p.Main, 10);
        Ball(neck, nMid, Vector3.One * 0.48f, p.Main, 10);
        // Belly strip under the neck, shifted down so it shows below the main tubes.
        Tube(neck, nBase + new Vector3(0, -0.12f, 0), nTop + new Vector3(0, -0.10f, 0), 0.20f, 0.13f, p.Belly, 8);
        for (int k = 0; k < 3; k++)
        {
            // Spines sit at 20%, 50% and 80% of the way up the neck, raised 0.2 to stand on its
            // top.
            var a = nBase.Lerp(nTop, 0.2f + k * 0.3f) + new Vector3(0, 0.2f, 0);
            Tube(neck, a, a + new Vector3(0, 0.17f, 0.1f), 0.055f, 0f, p.Dark, 5);
        }
        Part(_neck, neck);

        // Placed at the neck's end point, so the head turns about the neck tip and follows the
        // neck's rotation.
        _head = new Node3D { Position = nTop };
        _neck.AddChild(_head);
        var skull = new ArrayMesh();
        // This mesh collects the two eye-coloured balls so they can be drawn with the unshaded
        // Glow material.
        var teeth = new ArrayMesh();
        Ball(skull, new Vector3(0, 0.05f, -0.15f), new Vector3(0.44f, 0.38f, 0.56f), p.Main, 12);
        Ball(skull, new Vector3(0, 0f, -0.52f), new Vector3(0.32f, 0.25f, 0.62f), p.Main, 10);
        Ball(skull, new Vector3(0, -0.13f, -0.42f), new Vector3(0.28f, 0.12f, 0.62f), p.Belly, 10);
        Ball(skull, new Vector3(0, 0.13f, -0.30f), new Vector3(0.4f, 0.10f, 0.26f), p.Dark, 8);
        foreach (float s in new[] { -1f, 1f })
        {
            Tube(skull, new Vector3(0.13f * s, 0.18f, -0.02f), new Vector3(0.20f * s, 0.36f, 0.40f), 0.06f, 0f, Horn, 6);
            Tube(skull, new Vector3(0.19f * s, 0.02f, 0.02f), new Vector3(0.30f * s, 0.08f, 0.26f), 0.045f, 0f, Horn, 5);
            Ball(skull, new Vector3(0.07f * s, 0.07f, -0.80f), Vector3.One * 0.05f, p.Dark, 6);
            Ball(teeth, new Vector3(0.165f * s, 0.085f, -0.33f), new Vector3(0.07f, 0.08f, 0.10f), p.Eye, 8);
            for (int k = 0; k < 3; k++)
            {
                // Three points per side, stepping back 0.12 from the snout.
                var tip = new Vector3(0.11f * s, -0.07f, -0.72f + k * 0.12f);
                Tube(skull, tip, tip + new Vector3(0, -0.06f, 0), 0.018f, 0f, Horn, 4);
            }
        }
        Ball(skull, new Vector3(0, -0.02f, -0.46f), new Vector3(0.35f, 0.31f, 0.07f), LeatherDark);
        Ball(skull, new Vector3(0, 0.04f, -0.10f), new Vector3(0.47f, 0.42f, 0.06f), LeatherDark);
        foreach (float s in new[] { -1f, 1f })  // cheek strap + ring
        {
            Tube(skull, new Vector3(0.17f * s, -0.02f, -0.46f), new Vector3(0.225f * s, 0.03f, -0.10f), 0.014f, 0.014f, LeatherDark, 5);
            // Uses the same Bit point that BitWorld converts, so rein anchors sit on these rings.
            Ball(skull, Bit(s), Vector3.One * 0.07f, Metal, 8);
        }
        Part(_head, skull);
        var eyes = Part(_head, teeth);
        // Overrides the mesh's surface material, so the eyes ignore lighting and skip shadows.
        eyes.MaterialOverride = Glow;
        eyes.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;

        // Six radii for five segments: segment k tapers from segWid[k] to segWid[k + 1].
        var segWid = new[] { 0.30f, 0.24f, 0.18f, 0.13f, 0.09f, 0.05f };
        // Each new segment is attached to the previous one, so the chain starts at Root.
        var prev = (Node3D)Root;
        var bn = new Vector3(0, 0.56f, 1.12f);
        for (int k = 0; k < 5; k++)
        {
            // The first segment sits at the rump; each later one sits at the end of its parent's
            // tube (0, -0.01, 0.32).
            var t = new Node3D { Position = k == 0 ? bn : new Vector3(0, -0.01f, 0.32f) };
            prev.AddChild(t);
            var m = new ArrayMesh();
            Tube(m, Vector3.Zero, new Vector3(0, -0.01f, 0.32f), segWid[k], segWid[k + 1], p.Main, 8);
            // A ball at each joint fills the gap when neighbouring segments bend.
            Ball(m, Vector3.Zero, Vector3.One * (segWid[k] * 2), p.Main, 8);
            Tube(m, new Vector3(0, segWid[k] * 0.8f, 0.1f), new Vector3(0, segWid[k] + 0.12f, 0.2f), 0.045f, 0f, p.Dark, 5);
            if (k == 4)
            {
                // Only the last segment gets the flat fin and the end spike.
                Ball(m, new Vector3(0, 0, 0.52f), new Vector3(0.36f, 0.05f, 0.46f), p.Dark, 8);   // fluke
                Tube(m, new Vector3(0, 0, 0.30f), new Vector3(0, 0, 0.82f), 0.05f, 0f, p.Dark, 5);
            }
            Part(t, m);
            _tail[k] = t;
            prev = t;
        }

        (_wingL, _tipL) = Wing(-1, p);
        (_wingR, _tipR) = Wing(1, p);
        // With dt 0 the eased values stay at 0, so this only sets the starting pose: wings spread,
        // legs down and Phase 0.
        Animate(0, 0);
    }

    /// <summary>
    /// sx is -1 for the left wing and 1 for the right; returns the shoulder pivot and the wrist
    /// node.
    /// </summary>
    private (Node3D, Node3D) Wing(float sx, Palette p)
    {
        var pivot = new Node3D { Position = new Vector3(0.36f * sx, 0.86f, -0.38f) };
        Root.AddChild(pivot);
        // All points are in shoulder-pivot space; tailp, fi and tip form the membrane's trailing
        // edge.
        var a = Vector3.Zero;
        var elbow = new Vector3(0.8f * sx, 0.22f, 0.06f);
        var wrist = new Vector3(1.5f * sx, 0.3f, -0.22f);
        var tailp = new Vector3(0.08f * sx, -0.08f, 0.95f);
        var fi = new Vector3(0.85f * sx, 0f, 1.08f);
        var tip = new Vector3(1.45f * sx, 0.06f, 0.9f);

        // Upper wing bones and the inner membrane.
        var arm = new ArrayMesh();
        Tube(arm, a, elbow, 0.095f, 0.065f, p.Main, 8);
        Tube(arm, elbow, wrist, 0.065f, 0.045f, p.Main, 8);
        Ball(arm, elbow, Vector3.One * 0.15f, p.Main, 6);
        // Four triangles span shoulder, elbow and wrist out to the trailing edge; the three
        // trailing points are darkened.
        Skin(arm, [a, elbow, wrist, tailp, fi, tip],
            [0, 1, 3, 1, 4, 3, 1, 2, 4, 2, 5, 4],
            p.Wing, [false, false, false, true, true, true]);
        Part(pivot, arm);

        // The wrist node rotates the fingers and the outer membrane as a unit.
        var fingers = new Node3D { Position = wrist };
        pivot.AddChild(fingers);
        var origin = wrist;
        var f1 = new Vector3(0.88f * sx, -0.02f, -0.22f);
        var f2 = new Vector3(0.8f * sx, -0.05f, 0.5f);
        var f3 = new Vector3(0.36f * sx, -0.03f, 1.0f);
        // Rewrites the trailing tip in wrist space so that, before the wrist rotates, the outer
        // membrane meets the inner one at the same corner.
        var t1 = tip - origin;
        var fingerBones = new ArrayMesh();
        Tube(fingerBones, Vector3.Zero, f1, 0.042f, 0.012f, p.Main, 5);
        Tube(fingerBones, Vector3.Zero, f2, 0.036f, 0.010f, p.Main, 5);
        Tube(fingerBones, Vector3.Zero, f3, 0.034f, 0.010f, p.Main, 5);
        Tube(fingerBones, Vector3.Zero, new Vector3(0.04f * sx, 0.06f, -0.2f), 0.035f, 0f, Horn, 5);
        Ball(fingerBones, Vector3.Zero, Vector3.One * 0.11f, p.Main, 6);
        // Three triangles fan out from the wrist across the finger ends to the tip.
        Skin(fingerBones, [Vector3.Zero, f1, f2, f3, t1],
            [0, 1, 2, 0, 2, 3, 0, 3, 4],
            p.Wing, [false, false, true, true, true]);
        Part(fingers, fingerBones);
        return (pivot, fingers);
    }

    /// <summary>
    /// Rein ring position in head space, shared by the mesh build and BitWorld.
    /// </summary>
    private static Vector3 Bit(float sx) => new(0.18f * sx, -0.03f, -0.46f);
    /// <summary>World-space place to hang a rein: the nose ring rides the head's sweep.</summary>
    public Vector3 BitWorld(float sx) => _head.GlobalTransform * Bit(sx);
    /// <summary>World-space point beside the saddle horn.</summary>
    public Vector3 HornWorld(float sx) => Root.GlobalTransform * new Vector3(0.05f * sx, 1.13f, -0.22f);

    /// <summary>Collision boxes for the dragon, appended to caller-owned lists. `common` holds
    /// body, saddle, neck, head, tail and legs; `shut` and `open` hold each wing's two halves,
    /// folded and spread.</summary>
    public static void Solids(List<(Transform3D tr, Vector3 ext)> common,
        List<(Transform3D tr, Vector3 ext)> shut, List<(Transform3D tr, Vector3 ext)> open)
    {
        // Builds a transform from a position and an optional Euler rotation.
        static Transform3D At(Vector3 p, Vector3? euler = null)
            => new(euler is Vector3 e ? Basis.FromEuler(e) : Basis.Identity, p);

        common.Add((At(new Vector3(0, 0.56f, 0.15f)), new Vector3(0.96f, 0.84f, 2.2f)));
        common.Add((At(new Vector3(0, 1.04f, 0.14f)), new Vector3(0.50f, 0.26f, 0.90f)));
        // nk repeats the neck node's position and nt the head's offset from it, in the rest pose.
        var nk = At(new Vector3(0, 0.74f, -0.98f));
        var nt = new Vector3(0f, 0.54f, -0.86f);
        // A box halfway along the neck, pitched by atan2(0.54, 0.86) ≈ 0.56 rad so its long Z axis
        // lines up with the neck.
        common.Add((nk * At(nt * 0.5f, new Vector3(Mathf.Atan2(nt.Y, -nt.Z), 0f, 0f)),
            new Vector3(0.52f, 0.56f, 1.12f)));
        // The head box starts at the head pivot (nk then nt) and extends forward over the skull.
        common.Add((nk * At(nt) * At(new Vector3(0, 0.04f, -0.35f)), new Vector3(0.50f, 0.50f, 1.02f)));
        // Same radii as the mesh tail; the boxes ignore tail sway and use the rest pose.
        var wid = new[] { 0.30f, 0.24f, 0.18f, 0.13f, 0.09f };
        var bn = new Vector3(0, 0.56f, 1.12f);
        for (int k = 0; k < 5; k++)
        {
            // Centred at half of each 0.32 segment, sized to the segment's starting diameter.
            common.Add((At(bn + new Vector3(0, 0, 0.16f)), new Vector3(wid[k] * 2, wid[k] * 2, 0.36f)));
            if (k == 4) common.Add((At(bn + new Vector3(0, 0, 0.56f)), new Vector3(0.38f, 0.14f, 0.52f)));
            // Advances exactly as the tail nodes are offset, so each box follows its segment.
            bn += new Vector3(0, -0.01f, 0.32f);
        }
        foreach (float s in new[] { -1f, 1f })
        {
            common.Add((At(new Vector3(0.50f * s, 0.22f, -0.50f)), new Vector3(0.28f, 0.46f, 0.52f)));
            common.Add((At(new Vector3(0.50f * s, 0.20f, 0.85f)), new Vector3(0.28f, 0.42f, 0.44f)));
            // The furled values equal Animate's pose at full fold. The open values equal the
            // spread pose at _fast 0.5 with the beat at zero: W 0.28·0.5 = 0.14, fingertip sweep
            // 0.14·0.6 = 0.084, roll 0.10, fingertip roll -0.08.
            for (int fold = 0; fold < 2; fold++)  // 0 = furled, 1 = open
            {
                float cant = fold == 0 ? 1.12f : 0.14f;     // shoulder sweep
                float steep = fold == 0 ? 0.42f : 0.10f;    // shoulder roll
                float sweep = fold == 0 ? 0.85f : 0.084f;   // fingertip sweep
                float hin = fold == 0 ? -0.95f : -0.08f;    // fingertip roll
                // Matches the wing pivot, with the same sign mirroring Animate uses: (0, -W, roll)
                // on the right and (0, W, -roll) on the left.
                var w = At(new Vector3(0.36f * s, 0.86f, -0.38f), new Vector3(0f, -cant * s, steep * s));
                // Chains the wrist node's pose onto the shoulder, so the second box follows the
                // outer wing.
                var t = w * At(new Vector3(1.5f * s, 0.30f, -0.22f), new Vector3(0f, -sweep * s, hin * s));
                var set = fold == 0 ? shut : open;
                set.Add((w * At(new Vector3(0.75f * s, 0.12f, 0.42f)), new Vector3(1.5f, 0.30f, 1.3f)));
                set.Add((t * At(new Vector3(0.44f * s, 0.0f, 0.39f)), new Vector3(0.9f, 0.22f, 1.24f)));
            }
        }
    }

    public void Animate(float dt, float speed01, bool folded = false)
    {
        _t += dt;
        // Eases toward the clamped speed at 1.5 per second, so going from 0 to 1 takes about 0.67
        // s.
        _fast = Mathf.MoveToward(_fast, Mathf.Clamp(speed01, 0f, 1f), dt * 1.5f);
        // A full fold or unfold takes 0.8 s.
        _fold = Mathf.MoveToward(_fold, folded ? 1f : 0f, dt * 1.25f);
        // Legs tuck only when not folding and the raw, uneased speed is above 0.06.
        _tuck = Mathf.MoveToward(_tuck, !folded && speed01 > 0.06f ? 1f : 0f, dt * 2.2f);
        float fold = Mathf.SmoothStep(0f, 1f, _fold);
        float open = 1f - fold;
        // Wingbeats quicken with speed and slow down once folded.
        Phase += dt * Mathf.Lerp(2.7f, 5.0f, _fast) * Mathf.Lerp(1f, 0.35f, fold);
        // tarp lags the main beat by 0.9 rad, so the fingertips twist after the shoulder.
        float becyc = Mathf.Sin(Phase);
        float tarp = Mathf.Sin(Phase - 0.9f);
        // The beat fades out as the wings fold into their rest pose against the body.
        float amp = Mathf.Lerp(0.36f, 0.20f, _fast) * open;
        // Spread, W grows to 0.28 at full speed; folded it is 1.12 whatever the speed.
        float W = 0.28f * _fast * open + 1.12f * fold;          // shoulder sweep, aft
        // Spread, roll swings by amp around 0.10; folded it barely moves (0.015) around 0.42.
        float roll = (0.10f + amp * becyc) * open + (0.42f + 0.015f * becyc) * fold;
        float sw = W * 0.6f * open + 0.85f * fold;              // fingertip sweep
        // The twist weakens to 60% at full speed and settles at -0.95 when folded.
        float pron = (0.30f * tarp * (1f - 0.4f * _fast) - 0.08f) * open - 0.95f * fold;
        // The left side uses opposite Y and Z signs so the two wings mirror each other.
        _wingR.Rotation = new Vector3(0, -W, roll);
        _wingL.Rotation = new Vector3(0, W, -roll);
        _tipR.Rotation = new Vector3(0, -sw, pron);
        _tipL.Rotation = new Vector3(0, sw, -pron);

        // Legs tuck up while moving with the wings spread.
        float tuck = Mathf.SmoothStep(0f, 1f, _tuck);
        for (int k = 0; k < _legs.Count; k++)
        {
            bool thigh = k % 2 == 0;
            // At full tuck, even legs lift to -1.15 rad and odd legs to -0.95. With no tuck and
            // wings spread, each leg sways ±0.04 out of step by k; folding stops the sway.
            _legs[k].Rotation = new Vector3(-(thigh ? 1.15f : 0.95f) * tuck + 0.04f * open * (1f - tuck) * Mathf.Sin(Phase + k), 0, 0);
        }

        // Each segment lags by k, so the swing travels down the chain, and the rotations add up
        // along it; both sway and droop grow with _fast.
        for (int k = 0; k < 5; k++)
            _tail[k].Rotation = new Vector3(
                0.03f * Mathf.Sin(Phase * 0.5f - k * 0.5f) - 0.03f * _fast,
                0.11f * Mathf.Sin(_t * 1.15f - k * 0.6f) * (1f - 0.5f * _fast),
                0);

        float breath = Mathf.Sin(Phase - 0.6f);
        // The neck dips 0.22 rad at full speed while the head lifts 0.16; the head's opposite
        // breath term cancels the neck's breathing in its pitch.
        _neck.Rotation = new Vector3(0.05f * breath - 0.22f * _fast, 0.04f * Mathf.Sin(_t * 0.7f), 0);
        _head.Rotation = new Vector3(-0.05f * breath + 0.16f * _fast, 0.06f * Mathf.Sin(_t * 0.53f + 1f), 0);
    }
    /// <summary>Shared unshaded vertex-colour material for the eyes.</summary>
    private static StandardMaterial3D _glow;
    /// <summary>
    /// Created once on first use and shared by every dragon.
    /// </summary>
    private static StandardMaterial3D Glow => _glow ??= new StandardMaterial3D
    {
        ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
        VertexColorUseAsAlbedo = true,
        VertexColorIsSrgb = true
    };

    /// <summary>
    /// Draws with Avatar.Plain unless a caller-supplied material is passed on to other helpers.
    /// </summary>
    private static void Ball(ArrayMesh m, Vector3 pos, Vector3 scale, Color c, int seg = 12, Vector3? euler = null)
        => Avatar.Ball(m, pos, scale, c, Avatar.Plain, seg, euler);

    /// <summary>
    /// Cylinder from a to b with radius ra at a and rb at b; rb 0 gives a cone.
    /// </summary>
    private static void Tube(ArrayMesh m, Vector3 a, Vector3 b, float ra, float rb, Color c, int seg = 8, Material mat = null)
    {
        var axis = b - a;
        float len = axis.Length();
        // Zero-length tubes are skipped, which also avoids dividing by zero below.
        if (len < 0.00001f) return;
        axis /= len;       // CylinderMesh points +Y
        // The shortest-arc quaternion from Up is undefined for the opposite direction, so axes
        // within 0.9995 of straight down use a half turn about X instead.
        var basis = axis.Y < -0.9995f
            ? new Basis(Vector3.Right, Mathf.Pi)   // pointing straight down: any half turn
            : new Basis(new Quaternion(Vector3.Up, axis));
        // Centred at the midpoint and rotated so the cylinder's bottom (-Y) end, with radius ra,
        // lands at a.
        PropMeshes.Append(m, new CylinderMesh { TopRadius = rb, BottomRadius = ra, Height = len, RadialSegments = seg, Rings = 1 },
            new Transform3D(basis, (a + b) * 0.5f), c, mat ?? Avatar.Plain);
    }

    private static void Block(ArrayMesh m, Vector3 pos, Vector3 size, Color c, Vector3? euler = null)
        => Avatar.Block(m, pos, size, c, Avatar.Plain, euler);

    private MeshInstance3D Part(Node3D parent, ArrayMesh mesh)
    {
        var mi = new MeshInstance3D { Mesh = mesh };
        parent.AddChild(mi);
        return mi;
    }

    /// <summary>Flat-shaded surface for stretched skin, each triangle turned to face up, colours
    /// darkened at the vertices flagged in darkAt.</summary>
    private static void Skin(ArrayMesh m, Vector3[] pts, int[] tris, Color c, bool[] darkAt)
    {
        // One vertex per index entry, so triangles share no vertices and each keeps its own flat
        // normal.
        var v = new Vector3[tris.Length]; var nrm = new Vector3[tris.Length]; var col = new Color[tris.Length];
        for (int t = 0; t < tris.Length; t += 3)
        {
            var a = pts[tris[t]]; var b = pts[tris[t + 1]]; var cc = pts[tris[t + 2]];
            var n = (cc - a).Cross(b - a);
            // Degenerate triangles get an up normal instead of normalising a zero vector.
            n = n.LengthSquared() < 1e-9f ? Vector3.Up : n.Normalized();
            // Downward triangles swap two corners, which flips both winding and normal; the
            // caller's tris array is changed in place so the colour lookup follows the swap.
            if (n.Y < 0) { (b, cc) = (cc, b); (tris[t + 1], tris[t + 2]) = (tris[t + 2], tris[t + 1]); n = -n; }
            v[t] = a; v[t + 1] = b; v[t + 2] = cc;
            // darkAt is indexed by point, not by triangle corner.
            for (int j = 0; j < 3; j++) { nrm[t + j] = n; col[t + j] = darkAt[tris[t + j]] ? c.Darkened(0.35f) : c; }
        }
        var arr = new Godot.Collections.Array();
        // Resized to Mesh.ArrayType.Max so the slots that are not filled stay empty.
        arr.Resize((int)Mesh.ArrayType.Max);
        arr[(int)Mesh.ArrayType.Vertex] = v; arr[(int)Mesh.ArrayType.Normal] = nrm; arr[(int)Mesh.ArrayType.Color] = col;
        m.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arr);
        // The new surface is the last one, so it gets Avatar.CapeMaterial.
        m.SurfaceSetMaterial(m.GetSurfaceCount() - 1, Avatar.CapeMaterial);
    }
}

/*
 * Builds a bear out of scaled spheres and tapered cylinders baked into a few ArrayMeshes, and
 * hangs them on a pivot hierarchy of body, neck, head, jaw and four two-joint legs. The
 * constructor builds every mesh once, then calls Animate with zero time so the rest pose is set
 * before the first frame. Each later Animate call eases blend weights for walking, running,
 * sniffing, swiping and death toward targets taken from mood and speed, and advances a gait phase.
 * It then writes only rotations and the body position onto the pivots, so the scales baked into
 * the meshes are never touched.
 */
using Godot;
using System;
using System.Linq;

namespace ZaltaNia;

/// <summary>
/// Quadruped bear built by code from rounded blobs: a barrel body, a head that hangs low
/// and forward (sniffing the ground), tiny ears, a dark muzzle, and big splayed paws.
/// Everything lives under <see cref="Root"/>, feet at the root's origin. The procedural
/// animation overrides only rotations/positions, so per-part scaling still reads.
/// </summary>
public sealed class BearModel
{
    public Node3D Root { get; } = new() { Name = "Bear" };
    readonly Node3D _body = new();
    /// <summary>
    /// Index order is shared with Animate: 0 and 1 are the front legs and even indices are the left
    /// side at negative X, so reordering breaks gait offsets and splay signs.
    /// </summary>
    readonly Node3D[] _legs = new Node3D[4];   // upper leg pivots: FL, FR, BL, BR   (procedural axes: local X = forward swing)
    readonly Node3D[] _shins = new Node3D[4];  // lower leg pivots at the knee/ankle (fore-shin bend is opposite in front and behind)
    readonly Node3D _neck, _head, _jaw;
    /// <summary>
    /// _phase is the gait angle and stops while dead; _t is total elapsed time for the idle
    /// motions; the other five are blend weights kept in 0..1 by MoveToward and multiplied into the
    /// pose terms.
    /// </summary>
    float _phase, _t, _run, _sniff, _swipe, _dead, _walk;

    public BearModel()
    {
        Root.AddChild(_body);

        // ---- body (barrel: deep chest, tucked belly; everything merged into ONE mesh) ----
        var body = new ArrayMesh();
        // All torso blobs merge into one mesh under _body, so the torso moves as one rigid piece;
        // sizes are full extents because Ball scales a unit-diameter sphere.
        Ball(body, new Vector3(0, 0.63f, 0.05f), new Vector3(0.66f, 0.62f, 1.30f), Fur, 16);      // chest/belly
        Ball(body, new Vector3(0, 0.68f, 0.40f), new Vector3(0.72f, 0.68f, 0.78f), Fur, 16);      // fore-chest
        Ball(body, new Vector3(0, 0.66f, -0.36f), new Vector3(0.66f, 0.64f, 0.66f), Fur, 16);     // rump
        Ball(body, new Vector3(0, 0.86f, -0.30f), new Vector3(0.46f, 0.26f, 0.50f), FurLit, 12);  // shoulder hump (ridge)
        Ball(body, new Vector3(0, 0.50f, 0.08f), new Vector3(0.60f, 0.46f, 1.02f), Fur, 14);      // belly (fills the side gap)
        Ball(body, new Vector3(0, 0.90f, 0.20f), new Vector3(0.40f, 0.16f, 0.80f), FurLit, 12);   // dorsal ridge
        Ball(body, new Vector3(0, 0.72f, 0.80f), new Vector3(0.13f, 0.12f, 0.12f), Fur, 8);       // stubby tail
        // A big round barbell body and small thick legs.
        foreach (var side in new float[] { -1, 1 })
        {
            // side is -1 then 1, mirroring each bulge across X.
            Ball(body, new Vector3(0.24f * side, 0.62f, -0.40f), new Vector3(0.30f, 0.46f, 0.42f), Fur, 12); // hind thigh bulge
            Ball(body, new Vector3(0.25f * side, 0.62f, 0.44f), new Vector3(0.34f, 0.52f, 0.50f), Fur, 12);   // front thigh bulge
        }
        Part(_body, body, Vector3.Zero);

        // ---- neck + head (head ~ a third of body length; thin, barely wider than the neck) ----
        _neck = new Node3D { Position = new Vector3(0, 0.74f, -0.58f) };   // nearly flat along the back, like a quadruped
        _body.AddChild(_neck);
        var neck = new ArrayMesh();
        Ball(neck, new Vector3(0, 0f, -0.08f), new Vector3(0.46f, 0.46f, 0.50f), Fur, 14);   // slim neck pipe
        Ball(neck, new Vector3(0, -0.08f, -0.06f), new Vector3(0.40f, 0.34f, 0.42f), Fur, 12);
        Part(_neck, neck, Vector3.Zero);

        // Parented to the neck pivot, so the neck rotation in Animate carries the head and its own
        // rotation adds on top.
        _head = new Node3D { Position = new Vector3(0, 0.02f, -0.28f) };   // chin centred under the cranium, close to the body: compact bear, not a heron
        _neck.AddChild(_head);
        var skull = new ArrayMesh();
        Ball(skull, new Vector3(0, 0.02f, -0.1f), new Vector3(0.40f, 0.36f, 0.40f), Fur, 16);   // cranium
        Ball(skull, new Vector3(0, 0.10f, -0.06f), new Vector3(0.30f, 0.20f, 0.30f), FurLit, 12);
        Ball(skull, new Vector3(0, -0.03f, -0.30f), new Vector3(0.20f, 0.17f, 0.30f), Muzzle, 14);   // snout
        Ball(skull, new Vector3(0, 0.035f, -0.26f), new Vector3(0.15f, 0.07f, 0.26f), Muzzle.Darkened(0.35f), 10); // blaze
        Ball(skull, new Vector3(0, 0.005f, -0.445f), new Vector3(0.085f, 0.065f, 0.06f), Nose, 10);              // big blunt black nose
        // Small bear ears, close to the head, with a dark inner patch.
        foreach (var side in new float[] { -1, 1 })
        {
            Ball(skull, new Vector3(0.15f * side, 0.20f, -0.02f), new Vector3(0.13f, 0.13f, 0.07f), Fur, 10);
            Ball(skull, new Vector3(0.15f * side, 0.20f, -0.045f), new Vector3(0.075f, 0.075f, 0.03f), Muzzle.Darkened(0.6f), 8); // inner ear
            Ball(skull, new Vector3(0.105f * side, 0.075f, -0.235f), new Vector3(0.036f, 0.036f, 0.03f), Eye, 8);   // front-facing eye
            Ball(skull, new Vector3(0.17f * side, -0.02f, -0.06f), new Vector3(0.14f, 0.20f, 0.22f), Fur, 10);  // cheek puff (fills the side-of-head gap)
        }
        Part(_head, skull, Vector3.Zero);

        // The lower jaw hangs from a pivot under the nose (drops when sniffing/attacking).
        var jaw = new ArrayMesh();
        Ball(jaw, new Vector3(0, -0.02f, -0.12f), new Vector3(0.15f, 0.07f, 0.24f), Muzzle.Darkened(0.25f), 10);
        foreach (var side in new float[] { -1, 1 })
            Tube(jaw, new Vector3(0.045f * side, 0, -0.21f), new Vector3(0.045f * side, 0.045f, -0.21f), 0.012f, 0.002f, Claw, 5);  // tiny grazing teeth
        // Part returns the pivot, not the mesh, so Animate hinges the jaw about this point in head
        // space, and the jaw mesh is modelled relative to it.
        _jaw = Part(_head, jaw, new Vector3(0, -0.085f, -0.20f));

        // ---- legs: short thick upper leg, shin, and a big flat paw ----
        for (int i = 0; i < 4; i++)
        {
            var front = i < 2;
            var side = i % 2 == 0 ? -1f : 1f;
            // This is the upper-leg pivot stored in _legs: the front pair sits at Z -0.38 near the
            // neck and the hind pair at 0.46, with left legs at negative X.
            var knee = new Node3D { Position = new Vector3((front ? 0.21f : 0.23f) * side, front ? 0.56f : 0.54f, front ? -0.38f : 0.46f) };
            _body.AddChild(knee);
            var upper = new ArrayMesh();
            var kneeAt = new Vector3(0, -0.28f, front ? 0.01f : -0.03f);
            Tube(upper, Vector3.Zero, kneeAt, front ? 0.135f : 0.155f, 0.105f, Fur, 10);
            Ball(upper, kneeAt, Vector3.One * 0.21f, Fur, 10);
            Part(knee, upper, Vector3.Zero);
            // The shin pivot sits at the end of the upper tube, so shin rotation bends the leg at
            // that joint.
            var shin = new Node3D { Position = kneeAt };
            knee.AddChild(shin);
            var lower = new ArrayMesh();
            Tube(lower, Vector3.Zero, new Vector3(0, -0.23f, front ? -0.01f : 0.03f), 0.1f, 0.085f, Fur, 10);
            Ball(lower, new Vector3(0, -0.235f, -0.05f), new Vector3(0.19f, 0.09f, 0.27f), Fur, 10);
            Ball(lower, new Vector3(0, -0.265f, -0.05f), new Vector3(0.15f, 0.03f, 0.22f), Pad, 8);
            // c from -2 to 2 spreads claws 0.032 apart, from X -0.064 to 0.064; Abs(c)*0.008 sets
            // the outer claws back, to Z -0.154 against -0.17 at the centre.
            for (int c = -2; c <= 2; c++)  // five claws fanned along the front of the paw
            {
                var i0 = new Vector3(c * 0.032f, -0.235f, -0.17f + Mathf.Abs(c) * 0.008f);
                Tube(lower, i0, i0 + new Vector3(0, -0.022f, -0.05f), 0.011f, 0.002f, Claw, 5);
            }
            Part(shin, lower, Vector3.Zero);
            _legs[i] = knee;
            _shins[i] = shin;
        }

        // Animated parts swing outside their rest bounds: widen the cull margin.
        foreach (var r in Root.FindChildren("*", "MeshInstance3D", true, false).Cast<MeshInstance3D>())
            r.ExtraCullMargin = 1.5f;
        // With dt 0 every MoveToward step is zero, so all weights stay 0 and the legs take the
        // phase-0 standing pose.
        Animate(0f, Bears.Mood.Idle, 0f);
    }

    /// <summary>
    /// Radius 0.5 and height 1 give a unit-diameter sphere, so size is the blob's full extent;
    /// Rings is half the segments, but never fewer than 4.
    /// </summary>
    static void Ball(ArrayMesh m, Vector3 pos, Vector3 size, Color c, int seg = 14, Vector3? euler = null)
    {
        var sm = new SphereMesh { Radius = 0.5f, Height = 1f,
            RadialSegments = seg, Rings = Math.Max(4, seg / 2) };   // smooth enough to skip flat-shaded facets
        PropMeshes.Append(m, sm, new Transform3D(Basis.FromEuler(euler ?? Vector3.Zero, EulerOrder.Yxz).Scaled(size), pos),
            c, Avatar.Plain);
    }
    /// <summary>
    /// Caller must pass distinct a and b, since d is divided by the length; ra is the radius at a,
    /// rb the radius at b.
    /// </summary>
    static void Tube(ArrayMesh m, Vector3 a, Vector3 b, float ra, float rb, Color c, int seg = 10)
    {
        var d = b - a; var len = d.Length(); d /= len;
        // CylinderMesh runs along +Y, so the basis turns Up onto d; when d points almost straight
        // down, the two vectors are opposite, so a half turn about X is used instead.
        var basis = d.Y < -0.9995f ? new Basis(Vector3.Right, Mathf.Pi) : new Basis(new Quaternion(Vector3.Up, d));
        PropMeshes.Append(m, new CylinderMesh { TopRadius = rb, BottomRadius = ra, Height = len, RadialSegments = seg, Rings = 1 },
            new Transform3D(basis, (a + b) * 0.5f), c, Avatar.Plain);
    }
    /// <summary>
    /// Wraps the mesh in a new pivot at 'at' and returns that pivot, which callers keep and
    /// animate.
    /// </summary>
    static Node3D Part(Node3D parent, ArrayMesh mesh, Vector3 at)
    {
        var n = new Node3D { Position = at };
        n.AddChild(new MeshInstance3D { Mesh = mesh });
        parent.AddChild(n);
        return n;
    }

    // Near-black fur, so the silhouette reads against a light sky.
    static readonly Color Fur = new(0.060f, 0.055f, 0.055f);
    static readonly Color FurLit = new(0.105f, 0.095f, 0.090f);
    static readonly Color Muzzle = new(0.42f, 0.30f, 0.19f);
    static readonly Color Nose = new(0.02f, 0.02f, 0.02f);
    static readonly Color Eye = new(0.10f, 0.06f, 0.03f);   // dark amber iris
    static readonly Color Claw = new(0.55f, 0.52f, 0.46f);
    static readonly Color Pad = new(0.03f, 0.03f, 0.03f);

    /// <summary>World pose of the skull (prefabs pin themselves between the jaws).</summary>
    public Transform3D HeadWorld => _head.GlobalTransform * new Transform3D(Basis.Identity, new Vector3(0, 0.02f, -0.16f));

    /// <summary>
    /// Targets: speed above 3.2 drives run to 1, above 0.15 drives walk to 1. Death fades in at 1.6
    /// per second (about 0.63 s to full), and swipe rises at 7 per second but falls at 3.5.
    /// </summary>
    public void Animate(float dt, Bears.Mood mood, float speed)
    {
        _t += dt;
        bool dead = mood == Bears.Mood.Dead;
        _dead = Mathf.MoveToward(_dead, dead ? 1f : 0f, dt * 1.6f);   // it still takes a few heartbeats to go down
        _run = Mathf.MoveToward(_run, !dead && speed > 3.2f ? 1f : 0f, dt * 3.5f);
        _walk = Mathf.MoveToward(_walk, !dead && speed > 0.15f ? 1f : 0f, dt * 4f);
        _sniff = Mathf.MoveToward(_sniff, mood == Bears.Mood.Sniff || mood == Bears.Mood.SniffWalk ? 1f : 0f, dt * 2.2f);
        _swipe = mood == Bears.Mood.Swipe
            ? Mathf.MoveToward(_swipe, 1f, dt * 7f)
            : Mathf.MoveToward(_swipe, 0f, dt * 3.5f);
        // Gait rate: smooth in walk, couples speed to stride in run. The run uses its own
        // leg phase offsets so it reads as a gallop rather than a walk speeding up.
        _phase += dt * (dead ? 0f : Mathf.Lerp(speed * 2.9f, 5.2f + speed * 0.95f, _run));

        // Fades limb swing and lift to nothing as _dead reaches 1.
        float DeadDamp(float v) => v * (1f - _dead);
        for (int i = 0; i < 4; i++)
        {
            bool front = i < 2;
            bool left = i % 2 == 0;
            // Trot offsets: FL 0, FR π, BL π/2, BR 3π/2, a quarter cycle apart; gallop offsets
            // keep each pair close (0 and 0.35 in front, 0.82π and 0.82π+0.35 behind).
            float k = (front ? 0f : Mathf.Pi * 0.5f) + (left ? 0f : Mathf.Pi);              // walk trot
            float kr = (front ? 0f : Mathf.Pi * 0.82f) + (left ? 0f : 0.35f);               // gallop gait
            float swari = Mathf.Sin(_phase + kr);
            // Clamped cosine is positive for only half the cycle, so each leg lifts during that
            // half and stays planted in the other.
            float stap = Mathf.Max(0f, Mathf.Cos(_phase + kr));    // this leg's ground fraction
            float sw = Mathf.Sin(_phase + k);
            float st = Mathf.Max(0f, Mathf.Cos(_phase + k));
            float fwd = DeadDamp(Mathf.Lerp(sw * 0.42f * _walk, swari * 0.95f, _run));   // fore/aft swing
            float side = DeadDamp(Mathf.Lerp(st * 0.55f * _walk, stap * 1.0f, _run));     // lift
            // The fore-shin hinge bends forward, the hind-shin hinge bends backward.
            float shin = front && !left ? _swipe : (front ? _swipe * 0.5f : 0f);
            // Dead: front legs lock straight (upper leg folds back toward the hind pair), hind splay out.
            _legs[i].Rotation = new Vector3(fwd + shin * 1.25f - _dead * (front ? 0.5f : -0.4f),
                0f, (left ? -1f : 1f) * (0.04f + shin * 0.25f) + _dead * 0.25f);
            // Front shins bend with the opposite sign to hind ones: at full lift, front -0.9 rad
            // and hind +0.7, before the swipe term.
            _shins[i].Rotation = new Vector3((front ? -1f : 1f) * side * (front ? 0.9f : 0.7f) - shin * 0.6f, 0f, 0f);
        }

        float bounce = Mathf.Sin(_phase * 1f + 0.6f);
        float breathe = Mathf.Sin(_t * 1.9f) * 0.008f * (1f - _dead);
        // Walk bob peaks at 0.018; gallop ranges from -0.01 to 0.11; at full death all of that is
        // zeroed and the body sits 0.3 lower.
        _body.Position = new Vector3(0,
            (Mathf.Abs(Mathf.Sin(_phase)) * 0.018f * _walk * (1f - _run)   // walk: vertical bounce off the forelimb stance
             + (0.05f + bounce * 0.06f) * _run                              // gallop: set down / airborne
             + breathe) * (1f - _dead)
                - _dead * 0.3f,                                             // going down: sinks
            0);
        // Swipe pitches the body by up to -0.3 rad; at full death the pitch is zeroed and the body
        // rolls 1.35 rad about Z.
        _body.Rotation = new Vector3((bounce * 0.09f * _run - _swipe * 0.3f) * (1f - _dead),
            0, (Mathf.Sin(_phase) * 0.035f * _walk * (1f - _run)) * (1f - _dead) + _dead * 1.35f); // dead: rolls onto its side

        // Head/neck overrides, relative to the rest pose.
        float lookSniff = Mathf.Sin(_t * 0.55f) * 0.35f * (1f - _walk) * (1f - _sniff) * (1f - _dead);
        float twitch = Mathf.Sin(_t * 9f) * 0.035f * _sniff;
        float roam = Mathf.Sin(_t * 1.4f) * 0.45f * _sniff;
        // Dead: head flops forward with the neck, and the jaw slackens onto it.
        _neck.Rotation = new Vector3(
            (-0.22f - 0.62f * _sniff + 0.3f * _run + 0.45f * _swipe + twitch) * (1f - _dead) - _dead * 0.4f,
            (lookSniff + roam) * (1f - _dead), 0f);
        _head.Rotation = new Vector3(
            (-0.1f - 0.30f * _sniff + 0.12f * _run + 0.20f * _swipe + twitch) * (1f - _dead),
            Mathf.Sin(_phase * 0.5f) * 0.06f * _walk * (1f - _dead), 0f);
        // Negative X drops the jaw: a full swipe opens it 0.59 rad, and sniffing adds a 0.05 chew
        // that stays on the opening side because of the clamped sine.
        _jaw.Rotation = new Vector3(-(0.04f + 0.1f * _run + 0.55f * _swipe
                + Mathf.Max(0f, Mathf.Sin(_t * 9f)) * 0.05f * _sniff) * (1f - _dead) - _dead * 0.2f, 0f, 0f);
    }
}

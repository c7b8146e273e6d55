/*
 * Builds a goblin as a small tree of Godot nodes whose meshes are assembled from primitive shapes
 * through Clay, then poses that tree every frame. The constructor wraps the skin index, reuses or
 * builds cached meshes for torso, head with hat, arm segments, legs and the carried item, and
 * picks per-side arm poses and swing amounts from the carry kind. Item meshes are laid out in
 * torso space against hand positions that HandAt derives from those same poses, so straps, handles
 * and shafts end at the hands. Animate must then be called each frame with time, delta and speed;
 * it blends a walk cycle by speed, overrides parts of it according to Act, and writes rotations
 * and positions onto the stored nodes.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace ZaltaNia;

public sealed class GoblinModel
{
    /// <summary>
    /// Shared palette for every mesh builder; parts are tinted by multiplying these, such as Iron *
    /// 1.5f for a lighter rim.
    /// </summary>
    private static readonly Color Bone = new(0.86f, 0.82f, 0.68f);
    private static readonly Color Wood = new(0.33f, 0.22f, 0.12f);
    private static readonly Color Dark = new(0.07f, 0.06f, 0.05f);
    private static readonly Color Iron = new(0.12f, 0.12f, 0.13f);
    private static readonly Color Sack = new(0.6f, 0.5f, 0.3f);
    private static readonly Color Gold = new(0.95f, 0.72f, 0.16f);
    private static readonly Color Rag = new(0.36f, 0.2f, 0.13f);
    /// <summary>
    /// Right-side shoulder pivot in torso space; the left side mirrors X. The constructor places
    /// the upper-arm nodes here and HandAt starts its chain from the same point, so both must
    /// change together.
    /// </summary>
    private static readonly Vector3 Shoulder = new(0.19f, 0.36f, -0.01f);

    /// <summary>
    /// Indexed by the constructor's skin argument after it is wrapped into 0..5.
    /// </summary>
    public static readonly Color[] Skins =
    {
        new(0.27f, 0.36f, 0.15f), new(0.2f, 0.31f, 0.17f), new(0.34f, 0.38f, 0.17f),
        new(0.26f, 0.31f, 0.24f), new(0.38f, 0.39f, 0.2f), new(0.18f, 0.27f, 0.19f),
    };

    /// <summary>
    /// Static, so every goblin with the same key shares one ArrayMesh. Keys use separate bands:
    /// torso 0-5, head 100 + skin*10 + hat, upper arm 200 + skin, forearm 300 + skin, leg 400 +
    /// skin, item or hand tool 500 + carry, wheel 599.
    /// </summary>
    private static readonly Dictionary<int, ArrayMesh> _cache = new();

    /// <summary>
    /// The node to place in a scene; its uniform Scale is the size argument, and Animate divides
    /// stride speed by it.
    /// </summary>
    public Node3D Root { get; } = new() { Name = "Goblin" };
    /// <summary>
    /// Read on every Animate call, so a change takes effect on the next frame; any value other than
    /// Stir, Drum, Sit and Sleep leaves the plain walk or idle motion.
    /// </summary>
    public GoblinAct Act;
    /// <summary>
    /// Fixed at construction, because arm poses and the item mesh are chosen from it only once.
    /// </summary>
    public readonly GoblinCarry Carry;

    /// <summary>
    /// Torso pivot at hip height; head and upper arms hang under it and tilt with it, while the
    /// legs hang from Root and stay upright.
    /// </summary>
    private readonly Node3D _body = new();
    private readonly Node3D _head = new();
    /// <summary>
    /// Index 0 is the left side with mirror sign -1, index 1 the right with +1, in every per-side
    /// array and loop.
    /// </summary>
    private readonly Node3D[] _up = new Node3D[2], _fore = new Node3D[2], _leg = new Node3D[2];
    /// <summary>
    /// Set only for Barrow; Animate spins it when it is not null.
    /// </summary>
    private Node3D _wheel;
    /// <summary>
    /// Rest pose per arm in radians: X is upper-arm pitch, Y is sideways roll mirrored per side, Z
    /// is the forearm's elbow pitch.
    /// </summary>
    private readonly Vector3[] _pose = new Vector3[2];
    /// <summary>
    /// Peak walk swing per arm in radians, scaled by how fast the goblin moves; 0 keeps a holding
    /// arm still.
    /// </summary>
    private readonly float[] _swing = new float[2];
    /// <summary>
    /// Walk-cycle angle that grows with distance walked; it drives body bob, arm and leg swing and
    /// the wheel's roll.
    /// </summary>
    private float _phase;
    /// <summary>
    /// Offsets the time-based motions so goblins built with different seeds do not move in
    /// lockstep.
    /// </summary>
    private readonly float _seed;
    /// <summary>
    /// Hip is torso height above Root; UpLen and ForeLen are upper-arm and forearm lengths used by
    /// node placement and HandAt. The mesh builders also reuse these constants as plain sizes, so
    /// changing one reshapes unrelated parts too.
    /// </summary>
    private const float Hip = 0.27f, UpLen = 0.21f, ForeLen = 0.23f;

    /// <summary>
    /// Returns the mesh stored under key, or builds and stores it on first use; make runs only on a
    /// miss, so the first goblin with a key decides the mesh for all later ones.
    /// </summary>
    private static ArrayMesh Cached(int key, System.Func<ArrayMesh> make)
        => _cache.TryGetValue(key, out var m) ? m : _cache[key] = make();

    public GoblinModel(int skin, int hat, GoblinCarry carry, float size = 1f, float seed = 0f)
    {
        Carry = carry; _seed = seed;
        // Wraps any int, negatives included, into 0..5: -1 gives ((-1 % 6) + 6) % 6 = 5, and 8
        // gives 2.
        skin = ((skin % Skins.Length) + Skins.Length) % Skins.Length;
        // Size lives only on Root, so the meshes stay unit-sized and can be shared through the
        // cache at any size.
        Root.Scale = new Vector3(size, size, size);
        Root.AddChild(_body);
        _body.Position = new Vector3(0, Hip, 0);
        _body.AddChild(new MeshInstance3D { Mesh = Cached(skin, () => BodyMesh(Skins[skin])) });
        // The head is its own pivot above the torso so Animate can nod and turn it; hat is part of
        // its key, so each skin and hat pair gets its own mesh.
        _head = Part(_body, Cached(100 + skin * 10 + hat, () => HeadMesh(Skins[skin], hat)), new Vector3(0, 0.5f, -0.09f));

        var up = Cached(200 + skin, () => UpperMesh(Skins[skin]));
        var fore = Cached(300 + skin, () => ForeMesh(Skins[skin]));
        var leg = Cached(400 + skin, () => LegMesh(Skins[skin]));
        for (int i = 0; i < 2; i++)
        {
            float s = i == 0 ? -1f : 1f;
            // Upper arms pivot at the mirrored shoulder, forearms at the elbow one UpLen below,
            // and legs at hip height under Root, 0.085 to either side.
            _up[i] = Part(_body, up, new Vector3(Shoulder.X * s, Shoulder.Y, Shoulder.Z));
            _fore[i] = Part(_up[i], fore, new Vector3(0, -UpLen, 0));
            _leg[i] = Part(Root, leg, new Vector3(0.085f * s, Hip, 0));
        }

        // relaxed hangs nearly straight, carryL raises the forearm steeply with a 2.3 rad elbow,
        // and carryR holds the forearm out in front.
        Vector3 relaxed = new(0.1f, 0.18f, 0.35f);
        Vector3 carryL = new(0.55f, 0.22f, 2.3f);
        Vector3 carryR = new(0.95f, -0.12f, 0.45f);
        // Every carry starts relaxed with 0.55 rad swing on both arms; the switch overrides only
        // the cases it names, so None keeps this.
        _pose[0] = _pose[1] = relaxed;
        _swing[0] = _swing[1] = 0.55f;

        switch (carry)
        {
            // The left arm stays relaxed and swinging while the right is raised and still, because
            // Hold's right swing defaults to 0.
            case GoblinCarry.MoneyBag: case GoblinCarry.Bundle: Hold(relaxed, carryL, 0.55f); break;
            case GoblinCarry.BigSack: case GoblinCarry.Barrel: Hold(carryL, carryL, 0); break;
            case GoblinCarry.PotInHands: case GoblinCarry.GoldPot: Hold(carryR, carryR, 0); break;
            case GoblinCarry.Basket: case GoblinCarry.Jug: Hold(relaxed, new Vector3(2.75f, 0.28f, 0.25f), 0.5f); break;
            case GoblinCarry.FishStick: case GoblinCarry.BigMushroom: Hold(relaxed, new Vector3(0.5f, 0.1f, 2f), 0.5f); break;
            case GoblinCarry.Torch: Hold(relaxed, new Vector3(1.15f, 0.2f, 0.75f), 0.5f); break;
            case GoblinCarry.Spear: Hold(relaxed, new Vector3(0.7f, 0.25f, 1f), 0.4f); break;
            case GoblinCarry.BoneClub: case GoblinCarry.Hammer: Hold(relaxed, new Vector3(-0.35f, 0.2f, 0.2f), 0.5f); break;
            // Both arms hang low and nearly straight, each with a small 0.06 swing; among the
            // listed carries this is the only one whose right arm swings.
            case GoblinCarry.Buckets: Hold(new(0.05f, 0.3f, 0.12f), new(0.05f, 0.3f, 0.12f), 0.06f, 0.06f); break;
            case GoblinCarry.Barrow: Hold(new(0.7f, 0.12f, 0.3f), new(0.7f, 0.12f, 0.3f), 0); break;
            case GoblinCarry.Ladle: Hold(new(0.5f, 0.1f, 0.9f), new(1f, 0.1f, 0.45f), 0); break;
            case GoblinCarry.Drumsticks: Hold(new(0.9f, 0.1f, 0.6f), new(0.9f, 0.1f, 0.6f), 0); break;
        }

        // Local function that writes both poses and both swings; C# allows it to be called above
        // its declaration.
        void Hold(Vector3 l, Vector3 r, float sl, float sr = 0f) { _pose[0] = l; _pose[1] = r; _swing[0] = sl; _swing[1] = sr; }

        // Ladle and drumsticks are parented to forearm nodes so they follow the animated hands;
        // the drumstick mesh is reused on both forearms.
        if (carry == GoblinCarry.Ladle || carry == GoblinCarry.Drumsticks)
        {
            var tool = Cached(500 + (int)carry, () => HandTool(carry));
            _fore[1].AddChild(new MeshInstance3D { Mesh = tool });
            if (carry == GoblinCarry.Drumsticks) _fore[0].AddChild(new MeshInstance3D { Mesh = tool });
        }
        else if (carry != GoblinCarry.None)
        {
            // Other items are static meshes on the torso, placed against the rest-pose hand
            // points. Poses depend only on carry, so caching the item under 500 + carry alone
            // gives every goblin the same consistent layout.
            Vector3 hl = HandAt(0, _pose[0]), hr = HandAt(1, _pose[1]);
            _body.AddChild(new MeshInstance3D { Mesh = Cached(500 + (int)carry, () => ItemMesh(carry, hl, hr)) });
            // The wheel gets its own node so Animate can roll it; its position matches where the
            // barrow rails end at z -0.78.
            if (carry == GoblinCarry.Barrow)
                _wheel = Part(_body, Cached(599, (System.Func<ArrayMesh>)WheelMesh), new Vector3(0, -0.08f, -0.78f));
        }
        // Applies the rest pose at once: with dt and speed both 0 the phase stays 0 and every walk
        // term is zero.
        Animate(0, 0, 0);
    }

    /// <summary>
    /// Adds a pivot node at the given point holding the mesh and returns the pivot, so rotating it
    /// turns the mesh about that point.
    /// </summary>
    private static Node3D Part(Node3D parent, ArrayMesh mesh, Vector3 at)
    {
        var n = new Node3D { Position = at };
        n.AddChild(new MeshInstance3D { Mesh = mesh });
        parent.AddChild(n);
        return n;
    }

    /// <summary>
    /// Follows the same chain as the nodes: mirrored shoulder, upper-arm rotation from pose X and
    /// side-mirrored Y, elbow UpLen down, forearm rotation from pose Z, then ForeLen down. YXZ is
    /// the order Node3D.Rotation uses by default. It leaves out the lean and swing Animate adds.
    /// Example: side 1 with a zero pose gives (0.19, 0.36 - 0.21 - 0.23, -0.01) = (0.19, -0.08,
    /// -0.01).
    /// </summary>
    private static Vector3 HandAt(int side, Vector3 pose)
    {
        float s = side == 0 ? -1f : 1f;
        var arm = Basis.FromEuler(new Vector3(pose.X, 0, pose.Y * s), EulerOrder.Yxz);
        return new Vector3(Shoulder.X * s, Shoulder.Y, Shoulder.Z)
             + arm * (new Vector3(0, -UpLen, 0)
                    + Basis.FromEuler(new Vector3(pose.Z, 0, 0), EulerOrder.Yxz) * new Vector3(0, -ForeLen, 0));
    }

    // ---- meshes ----

    private static ArrayMesh BodyMesh(Color skin)
    {
        // Coordinates are torso-local with the hip pivot at the origin; shade and high are darker
        // and lighter multiples of the skin color.
        var c = new Clay();
        Color shade = skin * 0.72f, high = skin * 1.12f;
        c.Lathe(Transform3D.Identity, new[]
        {
            (0.13f, 0.03f), (0.17f, -0.06f), (0.2f, -0.17f),
        }, Rag * 0.8f, Rag, 10, true, 0.13f, 4);
        c.Ball(new Vector3(0, 0.12f, -0.03f), new Vector3(0.35f, 0.33f, 0.33f), skin, 12, null, high);
        c.Ball(new Vector3(0, 0.29f, -0.03f), new Vector3(0.31f, Hip, 0.26f), skin, 12);
        c.Ball(new Vector3(0, 0.35f, 0.07f), new Vector3(Hip, UpLen, UpLen), shade, 10);
        // The shoulder balls sit at x ±0.17, close to the ±0.19 Shoulder pivot, so the upper arms
        // seem to grow out of them.
        c.Ball(new Vector3(-0.17f, 0.36f, -0.01f), 0.12f, skin, 8);
        c.Ball(new Vector3(0.17f, 0.36f, -0.01f), 0.12f, skin, 8);

        c.Tube(new Vector3(0, 0.38f, -0.04f), new Vector3(0, 0.49f, -0.08f), 0.065f, 0.06f, shade, 8);
        c.Torus(new Vector3(0, 0.02f, 0), 0.155f, 0.024f, Dark * 2.2f, 12, 6);
        c.Ball(new Vector3(0, 0.02f, -0.165f), new Vector3(0.07f, 0.075f, 0.04f), Bone, 8);
        c.Ball(new Vector3(-0.015f, 0.03f, -0.184f), 0.016f, Dark, 8);
        c.Ball(new Vector3(0.015f, 0.03f, -0.184f), 0.016f, Dark, 8);
        c.Torus(new Transform3D(new Basis(Vector3.Right, -0.5f), new(0, 0.385f, -0.05f)), 0.115f, 0.01f, Wood, 12, 6);
        // Five bone pieces hang from the tilted wooden ring. Angle 3π/2 puts i = 0 at the front,
        // where sin = -1 points toward -Z, and neighbors step 0.28 rad to each side. Height drops
        // toward the middle: 0.33 at i = ±2, 0.306 at i = 0.
        for (int i = -2; i <= 2; i++)
        {
            float a = 3f * Mathf.Pi / 2f + i * 0.28f;
            var p = new Vector3(Mathf.Cos(a) * 0.115f, 0.33f - 0.012f * (2 - Math.Abs(i)), -0.05f + Mathf.Sin(a) * 0.1f);
            c.Tube(p, p + new Vector3(0, -0.04f, -0.004f), 0.011f, 0.002f, Bone, 5);
        }
        c.Ball(new Vector3(0.09f, 0.2f, -0.155f), 0.022f, shade, 8);
        c.Ball(new Vector3(-0.11f, 0.08f, -0.14f), 0.026f, shade, 8);
        c.Ball(new Vector3(0.05f, 0.42f, 0.13f), 0.03f, shade, 8);
        return c.Mesh();
    }

    private static ArrayMesh HeadMesh(Color skin, int hat)
    {
        // Opaque parts go into c and glowing ones, such as the eyes and gems, into glow, a
        // separate Clay with Grain 0; Clay.Both merges the two at the end.
        var c = new Clay();
        var glow = new Clay { Grain = 0 };
        Color shade = skin * 0.7f, high = skin * 1.1f;
        c.Ball(new Vector3(0, 0.06f, 0), new Vector3(0.3f, Hip, 0.29f), skin, 12, null, high);
        c.Ball(new Vector3(0, -0.02f, -0.05f), new Vector3(0.25f, 0.17f, 0.22f), skin, 10);
        // Each pass builds one mirrored side; cant turns the ear outward and tilts it, and the
        // inner ear uses the same basis so both layers line up.
        for (int i = 0; i < 2; i++)
        {
            float s = i == 0 ? -1f : 1f;
            var cant = new Basis(Vector3.Up, -s * 0.35f) * new Basis(Vector3.Back, s * 0.42f);
            c.Ball(new Vector3(s * Hip, 0.135f, 0.05f), new Vector3(0.36f, 0.13f, 0.04f), new Color(skin.R * 1.15f + 0.08f, skin.G * 0.95f, skin.B * 0.9f + 0.05f), 10, cant);
            c.Ball(new Vector3(s * ForeLen, 0.12f, 0.035f), new Vector3(0.22f, 0.07f, 0.03f), shade, 8, cant);
            glow.Ball(new Vector3(s * 0.078f, 0.085f, -0.122f), 0.066f, new Color(1f, 0.82f, 0.15f), 10);
            c.Ball(new Vector3(s * 0.08f, 0.085f, -0.153f), 0.026f, Dark, 6);
            c.Ball(new Vector3(s * 0.082f, 0.128f, -0.12f), new Vector3(0.115f, 0.036f, 0.06f), shade, 8, new Basis(Vector3.Back, -s * 0.38f));
            c.Tube(new Vector3(s * 0.055f, -0.045f, -0.135f), new Vector3(s * 0.062f, 0.018f, -0.158f), 0.017f, 0.002f, Bone, 5);
        }
        c.Tube(new Vector3(0, 0.05f, -0.12f), new Vector3(0, -0.035f, -0.3f), 0.052f, 0.02f, skin, 8, true, new Color(skin.R + 0.12f, skin.G * 0.85f, skin.B * 0.8f));
        c.Ball(new Vector3(0, -0.04f, -0.305f), 0.05f, new Color(skin.R + 0.14f, skin.G * 0.8f, skin.B * 0.75f), 8);
        c.Ball(new Vector3(0.02f, 0, -0.25f), 0.02f, shade, 8);
        c.Ball(new Vector3(0, -0.04f, -0.135f), new Vector3(0.17f, 0.03f, 0.06f), Dark, 8);
        c.Tube(new Vector3(-0.02f, -0.04f, -0.162f), new Vector3(-0.022f, -0.012f, -0.166f), 0.01f, 0.004f, Bone, 4);

        // Hats 1 to 5 each add a headpiece; any other value, including 0 or a negative, gets the
        // default three dark bristles.
        switch (hat)
        {
            case 1:
                c.Lathe(new Transform3D(new Basis(Vector3.Right, -0.12f), new Vector3(0, 0.115f, 0.01f)), new[]
                    { (0.175f, 0f), (0.17f, 0.07f), (0.12f, 0.13f), (0f, 0.15f) }, Iron, Iron * 1.6f, 12, true, 0, 3);
                c.Torus(new Transform3D(new Basis(Vector3.Right, -0.12f), new Vector3(0, 0.115f, 0.01f)), 0.178f, 0.014f, Iron * 1.4f, 12, 6);
                break;
            case 2:
                c.Lathe(new Transform3D(new Basis(Vector3.Back, 0.15f), new Vector3(0, 0.15f, 0)), new[]
                    { (0.06f, -0.02f), (ForeLen, 0f), (UpLen, 0.06f), (0.13f, 0.12f), (0f, 0.145f) }, new Color(0.6f, 0.1f, 0.08f), new Color(0.75f, 0.18f, 0.1f), 12, true, 0.05f, 3);
                c.Ball(new Vector3(0.08f, 0.26f, 0.03f), new Vector3(0.06f, 0.02f, 0.06f), Bone, 10);
                c.Ball(new Vector3(-0.09f, 0.24f, -0.06f), new Vector3(0.05f, 0.02f, 0.05f), Bone, 10);
                c.Ball(new Vector3(0, 0.275f, -0.07f), new Vector3(0.04f, 0.02f, 0.04f), Bone, 10);
                break;
            case 3:
                c.Torus(new Transform3D(new Basis(Vector3.Right, 0.18f), new Vector3(0, 0.125f, 0)), 0.142f, 0.03f, new Color(0.5f, 0.13f, 0.1f), 12, 6);
                c.Ball(new Vector3(0.04f, 0.1f, 0.15f), 0.06f, new Color(0.45f, 0.12f, 0.09f), 8);
                c.Tube(new Vector3(0.04f, 0.1f, 0.16f), new Vector3(0.07f, 0f, 0.22f), 0.022f, 0.008f, new Color(0.45f, 0.12f, 0.09f), 5);
                break;
            case 4:
                c.Ball(new Vector3(0, 0.22f, 0.02f), new Vector3(0.09f, 0.12f, 0.09f), Dark * 1.6f, 10);
                c.Tube(new Vector3(-0.13f, 0.21f, 0.02f), new Vector3(0.13f, 0.23f, 0.02f), 0.013f, 0.013f, Bone, 5);
                c.Ball(new Vector3(-0.135f, 0.21f, 0.02f), 0.035f, Bone, 6);
                c.Ball(new Vector3(0.135f, 0.23f, 0.02f), 0.035f, Bone, 6);
                break;
            case 5:
                c.Torus(new Transform3D(new Basis(Vector3.Right, 0.1f), new Vector3(0, 0.165f, 0)), 0.125f, 0.022f, Gold, 12, 6);
                // Seven spikes evenly spaced around the gold ring, each leaning slightly outward.
                // Gems alternate by i % 2, so with seven of them the first and last, i = 0 and 6,
                // share a color.
                for (int i = 0; i < 7; i++)
                {
                    float a = i * Mathf.Tau / 7f;
                    var p = new Vector3(Mathf.Cos(a) * 0.125f, 0.17f, Mathf.Sin(a) * 0.125f);
                    c.Tube(p, p + new Vector3(Mathf.Cos(a) * 0.02f, 0.1f, Mathf.Sin(a) * 0.02f), 0.024f, 0.003f, Gold, 5);
                    glow.Ball(p + new Vector3(Mathf.Cos(a) * 0.022f, 0f, Mathf.Sin(a) * 0.022f), 0.022f,
                        i % 2 == 0 ? new Color(0.9f, 0.1f, 0.15f) : new Color(0.15f, 0.9f, 0.4f), 5);
                }
                break;
            default:
                for (int i = -1; i <= 1; i++)
                    c.Tube(new Vector3(i * 0.03f, 0.19f, 0.02f), new Vector3(i * 0.07f, 0.27f, 0.06f + i * 0.02f), 0.006f, 0.002f, Dark, 4);
                break;
        }
        return Clay.Both(c, glow);
    }

    private static ArrayMesh UpperMesh(Color skin)
    {
        var c = new Clay();
        // Runs from the shoulder pivot down to the elbow at -UpLen, where the forearm node is
        // placed.
        c.Tube(Vector3.Zero, new Vector3(0, -UpLen, 0), 0.056f, 0.045f, skin, 7);
        c.Ball(new Vector3(0, -UpLen, 0), 0.095f, skin * 0.85f, 7);
        return c.Mesh();
    }

    private static ArrayMesh ForeMesh(Color skin)
    {
        var c = new Clay();
        // The hand ball sits at -ForeLen, the point HandAt treats as the hand, with three fingers
        // just beyond it.
        c.Tube(Vector3.Zero, new Vector3(0, -0.2f, 0), 0.046f, 0.038f, skin, 7);
        c.Ball(new Vector3(0, -ForeLen, 0), new Vector3(0.095f, 0.11f, 0.08f), skin * 0.9f, 8);
        for (int i = -1; i <= 1; i++)
            c.Tube(new Vector3(i * 0.028f, -ForeLen - 0.03f, -0.01f), new Vector3(i * 0.034f, -ForeLen - 0.085f, -0.03f), 0.014f, 0.006f, skin * 0.8f, 4);
        return c.Mesh();
    }

    private static ArrayMesh LegMesh(Color skin)
    {
        var c = new Clay();
        // Hangs from the hip pivot; the foot reaches toward -Z, the model's front, with three toes
        // ending in dark claws.
        c.Tube(Vector3.Zero, new Vector3(0, -UpLen, 0), 0.066f, 0.045f, skin * 0.9f, 7);
        c.Ball(new Vector3(0, -0.1f, -0.02f), 0.085f, skin * 0.8f, 6);
        c.Ball(new Vector3(0, -0.238f, -0.055f), new Vector3(0.115f, 0.062f, UpLen), skin * 0.85f, 8);
        for (int i = -1; i <= 1; i++)
        {
            c.Ball(new Vector3(i * 0.036f, -0.243f, -0.16f), new Vector3(0.04f, 0.04f, 0.05f), skin * 0.8f, 5);
            c.Tube(new Vector3(i * 0.036f, -0.243f, -0.175f), new Vector3(i * 0.038f, -0.255f, -0.215f), 0.011f, 0.002f, Dark, 4);
        }
        return c.Mesh();
    }

    private static ArrayMesh HandTool(GoblinCarry carry)
    {
        var c = new Clay();
        // Built in forearm space so the tool rides on the forearm node: the ladle shaft starts
        // above the hand and ends ForeLen + 0.62 below the elbow, and the drumstick runs forward
        // from the hand toward -Z.
        if (carry == GoblinCarry.Ladle)
        {
            c.Tube(new Vector3(0, -0.17f, 0), new Vector3(0, -ForeLen - 0.62f, -0.05f), 0.014f, 0.012f, Wood, 5);
            c.Ball(new Vector3(0, -ForeLen - 0.64f, -0.05f), new Vector3(0.1f, 0.07f, 0.1f), Iron * 1.5f, 8);
        }
        else
        {
            c.Tube(new Vector3(0, -ForeLen, 0.03f), new Vector3(0, -ForeLen - 0.03f, -0.3f), 0.014f, 0.012f, Bone, 5);
            c.Ball(new Vector3(0, -ForeLen - 0.03f, -0.31f), 0.045f, Bone, 6);
        }
        return c.Mesh();
    }

    private static ArrayMesh WheelMesh()
    {
        var c = new Clay();
        // The quarter turn about Z lays the axle along X, the axis Animate spins about; the rim
        // radius 0.19 is the value Animate uses to turn distance into spin.
        var xf = new Transform3D(new Basis(Vector3.Back, Mathf.Pi / 2f), Vector3.Zero);
        c.Lathe(xf, new[] { (0f, -0.03f), (0.17f, -0.03f), (0.19f, 0f), (0.17f, 0.03f), (0f, 0.03f) }, Wood * 0.8f, Wood, 12, true, 0, 3);
        c.Torus(xf, 0.19f, 0.018f, Iron * 1.3f, 12, 6);
        // Three bolt heads on each face, 120 degrees apart at radius 0.11.
        for (int i = 0; i < 3; i++)
        {
            float a = i * Mathf.Tau / 3f;
            c.Ball(new Vector3(0.035f, Mathf.Cos(a) * 0.11f, Mathf.Sin(a) * 0.11f), 0.03f, Iron * 1.6f, 5);
            c.Ball(new Vector3(-0.035f, Mathf.Cos(a) * 0.11f, Mathf.Sin(a) * 0.11f), 0.03f, Iron * 1.6f, 5);
        }
        return c.Mesh();
    }

    // Carried load mounted on the hand mounts / back.
    private static ArrayMesh ItemMesh(GoblinCarry carry, Vector3 hl, Vector3 hr)
    {
        // Positions are torso-local; hl and hr are the rest-pose hand points from HandAt and serve
        // as the ends of straps, handles and shafts.
        var c = new Clay();
        var glow = new Clay { Grain = 0 };
        switch (carry)
        {
            case GoblinCarry.MoneyBag:
                Bag(c, new Vector3(0.11f, 0.02f, UpLen), 0.5f, Sack, -0.25f);
                c.Tube(new Vector3(0.11f, 0.42f, 0.11f), hr, 0.02f, 0.016f, Wood * 0.7f, 5);
                Coins(c, new Vector3(0.11f, 0.44f, 0.1f), 0.035f, 4, 7);
                c.Ball(new Vector3(0.11f, 0.2f, 0.335f), new Vector3(0.12f, 0.12f, 0.03f), Gold * 0.85f, 8);
                break;
            case GoblinCarry.BigSack:
                Bag(c, new Vector3(0f, -0.05f, Hip), 0.78f, new Color(0.45f, 0.38f, Hip), -0.3f);
                c.Ball(new Vector3(0.1f, 0.2f, 0.44f), new Vector3(0.14f, 0.12f, 0.06f), Rag, 6);
                c.Tube(new Vector3(0f, 0.52f, 0.1f), hr, 0.018f, 0.016f, Wood * 0.7f, 5);
                c.Tube(new Vector3(0f, 0.52f, 0.1f), hl, 0.018f, 0.016f, Wood * 0.7f, 5);
                break;
            case GoblinCarry.Barrel:
                Barrel(c, new Transform3D(new Basis(Vector3.Back, Mathf.Pi / 2f) * Basis.FromScale(new Vector3(0.36f, 0.36f, 0.36f)), new Vector3(-0.2f, 0.4f, 0.26f)));
                c.Tube(new Vector3(0.1f, 0.5f, 0.2f), hr, 0.016f, 0.016f, Wood * 0.7f, 5);
                c.Tube(new Vector3(-0.1f, 0.5f, 0.2f), hl, 0.016f, 0.016f, Wood * 0.7f, 5);
                break;
            case GoblinCarry.PotInHands:
                // The pot sits 0.1 below the average height of the two hands and 0.02 behind the
                // right hand in Z.
                SmallPot(c, glow, new Vector3(0, (hl.Y + hr.Y) * 0.5f - 0.1f, hr.Z - 0.02f), 0.15f, new Color(0.35f, 0.9f, 0.15f));
                break;
            case GoblinCarry.GoldPot:
                var at = new Vector3(0, (hl.Y + hr.Y) * 0.5f - 0.1f, hr.Z - 0.02f);
                // The pot's goo surface goes into a fresh Clay that is never merged, so only the
                // gold heap and its sparkle show on top.
                SmallPot(c, new Clay(), at, 0.15f, Gold);
                c.Ball(at + new Vector3(0, 0.16f, 0), new Vector3(0.24f, 0.1f, 0.24f), Gold, 8);
                Coins(c, at + new Vector3(0, 0.19f, 0), 0.09f, 12, 3);
                glow.Ball(at + new Vector3(0.03f, 0.215f, -0.02f), 0.02f, new Color(1f, 0.95f, 0.6f), 5);
                break;
            case GoblinCarry.Basket:
                // Basket and jug sit at a fixed point high above the torso, not at a hand, to
                // match the right arm raised by the 2.75 rad pose.
                var bp = new Vector3(0, 0.74f, -0.09f);
                c.Lathe(new Transform3D(Basis.Identity, bp), new[]
                    { (0f, 0f), (0.14f, 0f), (0.22f, 0.14f), (UpLen, 0.17f), (0.19f, 0.15f) },
                    new Color(0.55f, 0.42f, 0.2f), new Color(0.68f, 0.55f, 0.28f), 10, true, 0.03f, 7);
                c.Torus(bp + new Vector3(0, 0.16f, 0), 0.215f, 0.016f, new Color(0.45f, 0.33f, 0.16f), 10, 4);
                // Six bone stalks spaced 1.1 rad apart; even ones get a glowing cap in glow, odd
                // ones an opaque cap in c.
                for (int i = 0; i < 6; i++)
                {
                    float a = i * 1.1f;
                    var p = bp + new Vector3(Mathf.Cos(a) * 0.1f, 0.15f, Mathf.Sin(a) * 0.1f);
                    c.Tube(p, p + new Vector3(0, 0.07f, 0), 0.02f, 0.016f, Bone, 5);
                    (i % 2 == 0 ? glow : c).Ball(p + new Vector3(0, 0.09f, 0), new Vector3(0.1f, 0.06f, 0.1f),
                        i % 2 == 0 ? new Color(0.2f, 0.9f, 0.7f) : new Color(0.65f, 0.12f, 0.10f), 7);
                }
                break;
            case GoblinCarry.Jug:
                Jug(c, new Vector3(0, 0.72f, -0.09f), 0.26f, new Color(0.62f, 0.33f, 0.2f));
                break;
            case GoblinCarry.FishStick:
            {
                // The rod runs from behind and below the right hand up to a tip ahead of it; two
                // fish hang from the tip on lines, the second lower and farther back.
                var tip = hr + new Vector3(0.02f, 0.26f, 0.62f);
                c.Tube(hr + new Vector3(0, -0.1f, -0.24f), tip, 0.014f, 0.012f, Wood, 5);
                for (int i = 0; i < 2; i++)
                {
                    var at2 = tip + new Vector3(0, -0.2f - i * 0.03f, -0.05f - i * 0.16f);
                    c.Tube(at2 + new Vector3(0, 0.2f + i * 0.03f - 0.02f, 0.03f), at2 + new Vector3(0, 0.13f, 0), 0.004f, 0.004f, Dark, 3);
                    c.Ball(at2, new Vector3(0.05f, Hip, 0.1f), new Color(0.55f, 0.6f, 0.62f), 8, null, new Color(0.3f, 0.36f, 0.4f));
                    c.Ball(at2 + new Vector3(0, -0.16f, 0), new Vector3(0.02f, 0.09f, 0.12f), new Color(0.35f, 0.4f, 0.42f), 6);
                    glow.Ball(at2 + new Vector3(0.022f, 0.09f, -0.02f), 0.016f, new Color(0.9f, 0.9f, 0.7f), 4);
                }
                break;
            }
            case GoblinCarry.BigMushroom:
            {
                var at2 = hr + new Vector3(0.02f, 0.3f, 0.55f);
                c.Tube(hr + new Vector3(0, -0.08f, -0.18f), at2, 0.04f, 0.05f, Bone, 7);
                var rot = new Basis(Vector3.Right, 1.05f);
                c.Lathe(new Transform3D(rot, at2), new[]
                    { (0.05f, -0.03f), (0.3f, 0f), (0.29f, 0.06f), (0.19f, 0.15f), (0f, 0.19f) },
                    new Color(0.45f, 0.16f, 0.48f), new Color(0.6f, 0.25f, 0.6f), 12, true, 0.05f, 3);
                for (int i = 0; i < 5; i++)
                {
                    float a = i * 1.3f;
                    glow.Ball(at2 + rot * new Vector3(Mathf.Cos(a) * 0.17f, 0.13f, Mathf.Sin(a) * 0.17f), 0.05f, new Color(0.7f, 1f, 0.6f), 5);
                }
                break;
            }
            case GoblinCarry.Torch:
                c.Tube(hr + new Vector3(0, -0.13f, 0.02f), hr + new Vector3(0, 0.3f, -0.05f), 0.016f, 0.02f, Wood, 5);
                c.Ball(hr + new Vector3(0, 0.32f, -0.052f), 0.07f, Dark * 1.5f, 6);
                glow.Tube(hr + new Vector3(0, 0.33f, -0.052f), hr + new Vector3(0.01f, 0.56f, -0.04f), 0.055f, 0.004f, new Color(1f, 0.45f, 0.08f), 6, true, new Color(1f, 0.85f, 0.3f));
                glow.Ball(hr + new Vector3(0, 0.37f, -0.052f), 0.085f, new Color(1f, 0.7f, 0.2f), 6);
                break;
            case GoblinCarry.Spear:
                // The shaft is vertical through the right hand's X and Z, from below the torso
                // origin to 0.95 above the hand, with the head and a red binding near the top.
                c.Tube(new Vector3(hr.X, -ForeLen - 0.03f, hr.Z), new Vector3(hr.X, hr.Y + 0.95f, hr.Z), 0.016f, 0.013f, Wood, 5);
                c.Tube(new Vector3(hr.X, hr.Y + 0.93f, hr.Z), new Vector3(hr.X, hr.Y + 1.18f, hr.Z), 0.035f, 0.002f, new Color(0.5f, 0.5f, 0.52f), 5);
                c.Ball(new Vector3(hr.X, hr.Y + 0.92f, hr.Z), 0.05f, Rag, 5);
                c.Tube(new Vector3(hr.X, hr.Y + 0.9f, hr.Z), new Vector3(hr.X + 0.03f, hr.Y + 0.72f, hr.Z + 0.05f), 0.02f, 0.004f, new Color(0.55f, 0.12f, 0.1f), 4);
                break;
            case GoblinCarry.BoneClub:
            {
                var tip = new Vector3(hr.X + 0.04f, -0.22f, hr.Z + 0.5f);
                c.Tube(hr + new Vector3(0, 0.03f, -0.04f), tip, 0.022f, 0.03f, Bone, 6);
                c.Ball(tip + new Vector3(0.03f, 0, 0.02f), 0.085f, Bone, 6);
                c.Ball(tip + new Vector3(-0.03f, 0.01f, 0.02f), 0.085f, Bone, 6);
                break;
            }
            case GoblinCarry.Hammer:
            {
                var head = new Vector3(hr.X + 0.04f, -0.22f, hr.Z + 0.5f);
                c.Tube(hr + new Vector3(0, 0.03f, -0.04f), head, 0.018f, 0.02f, Wood, 5);
                c.Ball(head, new Vector3(0.2f, 0.1f, 0.1f), Iron * 1.6f, 6);
                break;
            }
            case GoblinCarry.Bundle:
                Bag(c, new Vector3(0.11f, 0.02f, UpLen), 0.42f, Rag, -0.25f);
                c.Tube(new Vector3(0.11f, 0.36f, 0.11f), hr, 0.02f, 0.016f, Wood * 0.7f, 5);
                break;
            case GoblinCarry.Buckets:
                // Each bucket hangs 0.27 below its hand, with a hoop, a handle torus turned
                // upright, and a flat glowing surface inside.
                foreach (var bk in new[] { hl, hr })
                {
                    var bt = bk + new Vector3(0, -0.27f, 0);
                    c.Lathe(new Transform3D(Basis.Identity, bt), new[] { (0f, 0f), (0.085f, 0f), (0.11f, 0.17f), (0.1f, 0.17f), (0.08f, 0.03f) }, Wood * 0.8f, Wood * 1.2f, 9, true, 0f, 3);
                    c.Torus(bt + new Vector3(0, 0.12f, 0), 0.105f, 0.008f, Iron * 1.4f, 9, 4);
                    c.Torus(new Transform3D(new Basis(Vector3.Back, Mathf.Pi / 2f), bt + new Vector3(0, 0.17f, 0)), 0.1f, 0.006f, Iron * 1.4f, 9, 4);
                    glow.Ball(bt + new Vector3(0, 0.14f, 0), new Vector3(0.19f, 0.02f, 0.19f), new Color(0.45f, 0.5f, 0.12f), 8);
                }
                break;
            case GoblinCarry.Barrow:
                // The barrow is centered on bw, 0.5 in front of the torso. Handles run back to
                // both hands, rails forward to z -0.78 where the wheel node sits, legs go down
                // under the tray, and the load is two bags, a gold heap, coins and a bone-colored
                // ball with two dark dots.
                var bw = new Vector3(0, 0.09f, -0.5f);
                c.Lathe(new Transform3D(Basis.FromScale(new Vector3(1f, 1f, 1.35f)), bw), new[]
                    { (0f, -0.13f), (0.16f, -0.11f), (0.25f, 0f), (Hip, 0.1f), (0.25f, 0.1f), (0.2f, -0.02f) }, Wood * 0.75f, Wood * 1.1f, 12, true, 0.03f, 3);
                c.Tube(bw + new Vector3(-0.2f, 0.02f, 0.25f), hl, 0.016f, 0.014f, Wood, 5);
                c.Tube(bw + new Vector3(0.2f, 0.02f, 0.25f), hr, 0.016f, 0.014f, Wood, 5);
                c.Tube(bw + new Vector3(-0.07f, -0.1f, -0.2f), new Vector3(-0.06f, -0.08f, -0.78f), 0.014f, 0.014f, Wood, 5);
                c.Tube(bw + new Vector3(0.07f, -0.1f, -0.2f), new Vector3(0.06f, -0.08f, -0.78f), 0.014f, 0.014f, Wood, 5);
                c.Tube(bw + new Vector3(-0.15f, -0.08f, 0.2f), bw + new Vector3(-0.16f, -0.34f, 0.24f), 0.014f, 0.014f, Wood, 5);
                c.Tube(bw + new Vector3(0.15f, -0.08f, 0.2f), bw + new Vector3(0.16f, -0.34f, 0.24f), 0.014f, 0.014f, Wood, 5);
                Bag(c, bw + new Vector3(-0.06f, 0.02f, 0.08f), 0.3f, Sack, 0.2f, 1f);
                Bag(c, bw + new Vector3(0.08f, 0.03f, -0.12f), 0.26f, new Color(0.45f, 0.38f, Hip), -0.3f, 2f);
                c.Ball(bw + new Vector3(0, 0.07f, 0), new Vector3(0.42f, 0.1f, 0.56f), Gold * 0.9f, 8);
                Coins(c, bw + new Vector3(0, 0.115f, 0), 0.17f, 16, 11);
                c.Ball(bw + new Vector3(0.1f, 0.14f, 0.16f), new Vector3(0.13f, 0.12f, 0.14f), Bone, 7);
                c.Ball(bw + new Vector3(0.075f, 0.15f, 0.1f), 0.03f, Dark, 5);
                c.Ball(bw + new Vector3(0.125f, 0.15f, 0.1f), 0.03f, Dark, 5);
                break;
        }
        return Clay.Both(c, glow);
    }

    internal static void Barrel(Clay c, Transform3D xf)
    {
        // The profile has unit height; xf carries position, rotation and scale. Hoops sit at 0.14,
        // 0.5 and 0.86 of the height, and the middle one is wider, 0.475, to ride the 0.47 bulge.
        // The exact float test works because h holds the same literals.
        c.Lathe(xf, new[]
        {
            (0f, 0f), (0.36f, 0f), (0.44f, 0.25f), (0.47f, 0.5f),
            (0.44f, 0.75f), (0.36f, 1f), (0.3f, 0.97f), (0f, 0.97f),
        }, Wood * 0.85f, Wood * 1.25f, 12, true, 0.02f, 9);
        foreach (float h in new[] { 0.14f, 0.5f, 0.86f })
            c.Torus(xf * new Transform3D(Basis.Identity, new(0, h, 0)), h == 0.5f ? 0.475f : 0.41f, 0.022f, Iron * 1.5f, 12, 4);
    }

    internal static void Jug(Clay c, Vector3 at, float size, Color col, Basis? rot = null)
    {
        // Built at unit size and scaled by size; the handle torus is turned upright and set to the
        // side at x 0.33 near the neck.
        var xf = new Transform3D((rot ?? Basis.Identity) * Basis.FromScale(new Vector3(size, size, size)), at);
        c.Lathe(xf, new[]
        {
            (0f, 0f), (0.26f, 0f), (0.46f, 0.3f), (0.48f, 0.55f), (0.3f, 0.85f),
            (0.17f, 0.98f), (0.18f, 1.12f), (0.25f, 1.18f), (0.2f, 1.17f), (0.14f, 1f),
        }, col * 0.75f, col * 1.1f, 11, true, 0, 3);
        c.Torus(xf * new Transform3D(new Basis(Vector3.Back, Mathf.Pi / 2f), new(0.33f, 0.92f, 0)), 0.15f, 0.035f, col * 0.9f, 8, 4);
    }

    internal static void Bag(Clay c, Vector3 at, float size, Color col, float lean = 0f, float turn = 0f)
    {
        // The unit profile is scaled by size, tipped by lean about X and then turned by turn about
        // Y, with a cord torus at neck height 0.74. The last lathe argument is derived from
        // position: for the money bag at (0.11, 0.02, 0.21) it is 0.99 + 1.05 = 2.04.
        var xf = new Transform3D(new Basis(Vector3.Up, turn) * new Basis(Vector3.Right, lean) * Basis.FromScale(new Vector3(size, size, size)), at);
        c.Lathe(xf, new[] { (0f, 0f), (0.3f, 0.03f), (0.42f, 0.22f), (0.4f, 0.42f), (0.24f, 0.62f), (0.1f, 0.72f), (0.09f, 0.76f), (0.17f, 0.86f), (0.15f, 0.88f) }, col * 0.8f, col, 10, true, 0.06f, 3, at.X * 9 + at.Z * 5);
        c.Torus(xf * new Transform3D(Basis.Identity, new(0, 0.74f, 0)), 0.105f, 0.022f, Wood * 0.7f, 8, 4);
    }

    internal static void Coins(Clay c, Vector3 at, float spread, int n, uint seed)
    {
        // Scatters n coins on a disc around at using a seeded linear congruential step, so the
        // same seed always gives the same layout; uint arithmetic wraps modulo 2^32 in C#'s
        // default unchecked context.
        for (int i = 0; i < n; i++)
        {
            seed = seed * 1664525u + 1013904223u;
            // Shift binds tighter than &, so this takes bits 8 to 23 and divides by 65535 to get a
            // fraction from 0 to 1, here scaled to an angle.
            float a = (seed >> 8 & 0xffff) / 65535f * Mathf.Tau;
            seed = seed * 1664525u + 1013904223u;
            // The square root spreads coins evenly over the disc's area instead of bunching them
            // at the center.
            float d = Mathf.Sqrt((seed >> 8 & 0xffff) / 65535f) * spread;
            seed = seed * 1664525u + 1013904223u;
            // Tilt from -0.45 to 0.45 rad about the coin's radial direction.
            float lean = ((seed >> 8 & 0xffff) / 65535f - 0.5f) * 0.9f;
            // Height cycles through three layers by i % 3, giving 0.012, 0.02 and 0.028, and every
            // fourth coin is brighter.
            c.Ball(at + new Vector3(Mathf.Cos(a) * d, 0.012f + i % 3 * 0.008f, Mathf.Sin(a) * d),
                new Vector3(0.062f, 0.014f, 0.062f), i % 4 == 0 ? Gold * 1.1f : Gold * 0.9f, 7,
                new Basis(new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)), lean));
        }
    }

    internal static void SmallPot(Clay c, Clay g, Vector3 at, float r, Color goo)
    {
        // The profile is unit-sized and scaled by r; the goo surface goes into g at height r, just
        // under the rim.
        var xf = new Transform3D(Basis.FromScale(new Vector3(r, r, r)), at);
        c.Lathe(xf, new[]
        {
            (0f, 0f), (0.55f, 0.02f), (0.95f, 0.3f), (1.05f, 0.7f),
            (0.9f, 1.05f), (0.98f, 1.14f), (0.86f, 1.12f), (0.8f, 0.95f),
        }, Iron, Iron * 1.5f, 10, true, 0, 3);
        g.Ball(at + new Vector3(0, r * 1f, 0), new Vector3(r * 1.68f, r * 0.12f, r * 1.68f), goo, 10);
    }

    // ---- animation ----

    public void Animate(float t, float dt, float speed)
    {
        // Called each frame with elapsed time t, frame delta dt and speed; the clamp keeps a zero
        // scale from causing a division by zero.
        float sc = Mathf.Max(Root.Scale.X, 0.01f);
        // Walk blend from 0 to 1: speed 0.25 gives 0.5, and anything at or above 0.5 gives the
        // full walk.
        float moving = Mathf.Clamp(speed / 0.5f, 0, 1);
        // Phase grows with distance in model units times 7.5; dividing by scale makes small
        // goblins step faster at the same speed. Example: speed 0.5, scale 1, dt 1/60 adds 0.0625
        // rad.
        _phase += dt * speed / sc * 7.5f;
        float bob = Mathf.Sin(_phase), wob = t * 0.7f + _seed * 9;
        // 0.22 is the default forward hunch; dip uses |sin| so the body drops twice per stride,
        // while sway rolls once per stride.
        float lean = 0.22f, dip = Mathf.Abs(bob) * 0.025f * moving, sway = bob * 0.09f * moving;
        float baseY = Hip, baseLean = 0;
        var l = _pose[0]; var r = _pose[1];
        // Arm swing fades to nothing when standing still.
        float sl = _swing[0] * moving, sr = _swing[1] * moving;
        Vector3 sleepRot = Vector3.Zero;

        switch (Act)
        {
            // Stir overrides only the right arm, circling it with the sine and cosine of s, and
            // deepens the lean.
            case GoblinAct.Stir:
                float s = t * 2.6f + _seed * 5;
                r = new Vector3(1f + Mathf.Sin(s) * 0.22f, 0.12f + Mathf.Cos(s) * 0.3f, 0.45f + Mathf.Cos(s) * 0.15f);
                lean = 0.35f + Mathf.Sin(s) * 0.04f;
                break;
            // The arms alternate: max(0, sin) lifts the left on one half cycle and max(0, -sin)
            // the right on the other; dip here ignores walking speed.
            case GoblinAct.Drum:
                float d = t * 9f + _seed * 3;
                l = new Vector3(0.9f + Mathf.Max(0, Mathf.Sin(d)) * 0.6f, 0.1f, 0.7f);
                r = new Vector3(0.9f + Mathf.Max(0, -Mathf.Sin(d)) * 0.6f, 0.1f, 0.7f);
                dip = Mathf.Abs(Mathf.Sin(d * 0.5f)) * 0.02f;
                break;
            // A hatchet chop: the right arm rises and falls on a slow beat, the lean following it.
            case GoblinAct.Hatchet:
                float h = t * 3f + _seed * 4;
                r = new Vector3(1.2f + Mathf.Sin(h) * 0.9f, 0.1f, 0.4f + Mathf.Max(0, Mathf.Sin(h)) * 0.6f);
                lean = 0.3f + Mathf.Sin(h) * 0.08f;
                break;
            // Lowers the torso to 0.13 and pitches both legs 1.45 rad forward, with a slow small
            // sway in the lean.
            case GoblinAct.Sit:
                baseY = 0.13f; baseLean = 1.45f; lean = 0.05f + Mathf.Sin(t * 0.8f + _seed) * 0.04f;
                break;
            // Lowers the torso and tips it 1.45 rad over, zeroes the lean, and replaces the bob
            // with a slow breathing motion that can dip below baseY.
            case GoblinAct.Sleep:
                baseY = 0.16f; baseLean = 1.4f; sleepRot = new Vector3(1.45f, 0, 0); lean = 0;
                dip = Mathf.Sin(t * 1.3f + _seed) * 0.012f;
                break;
        }

        _body.Position = new Vector3(0, baseY + dip, 0);
        // The torso pitches by -lean so the figure hunches forward; when sleeping it takes the
        // fixed rotation and ignores sway.
        _body.Rotation = Act == GoblinAct.Sleep ? sleepRot : new Vector3(-lean, 0, sway);
        // The head takes back 80% of the lean and wobbles; its side-to-side look is 0.45 rad when
        // idle and shrinks to 0.2 at full walk. Sleep keeps it straight relative to the tipped
        // torso.
        _head.Rotation = Act == GoblinAct.Sleep ? Vector3.Zero
            : new Vector3(lean * 0.8f + Mathf.Sin(wob * 1.7f) * 0.06f, Mathf.Sin(wob) * (0.45f - 0.25f * moving), 0);

        for (int i = 0; i < 2; i++)
        {
            float s = i == 0 ? -1f : 1f;
            var p = i == 0 ? l : r;
            // -s flips the sign per side so the arms swing opposite each other; the legs use +s
            // below, so each arm swings against the leg on its own side.
            float swing = (i == 0 ? sl : sr) * bob * -s;
            // Adding lean offsets the torso's -lean pitch, so the arm poses keep close to their
            // intended angles.
            _up[i].Rotation = new Vector3(p.X + swing + lean, 0, p.Y * s);
            _fore[i].Rotation = new Vector3(p.Z, 0, 0);
            // Seated and sleeping legs move down with the torso; otherwise they stay at Hip.
            _leg[i].Position = new Vector3(0.085f * s, Act == GoblinAct.Sit || Act == GoblinAct.Sleep ? baseY + 0.02f : Hip, 0);
            // Leg pitch is baseLean plus a stride swing of up to 0.75 rad; sitting also splays the
            // legs 0.25 rad outward.
            _leg[i].Rotation = new Vector3(baseLean + bob * s * 0.75f * moving, 0, Act == GoblinAct.Sit ? s * 0.25f : 0);
        }
        // _phase / 7.5 gives back the distance in model units, and dividing by the 0.19 wheel
        // radius turns it into a rolling angle; the minus sign sets the roll direction.
        if (_wheel != null) _wheel.Rotation = new Vector3(-_phase / 7.5f / 0.19f, 0, 0);
    }
}

/*
 * Builds a pig from per-colour cached meshes under a node hierarchy, then poses that hierarchy
 * every frame. Root holds the body node, and the head, tail and four leg pivots hang beneath it;
 * each shin and ear hangs off its own parent pivot. Part bakes a mesh on first request and reuses
 * it for every later pig of that colour. Animate must be called once per frame with the frame
 * time, because its smoothing, gait phase, blink and wander timers all build up across calls. The
 * world-position helpers read node transforms, so they follow whatever pose the last Animate call
 * set.
 */
using Godot;

namespace ZaltaNia;

/// <summary>The player pig: articulated root (body then leg pivots) with baked clay meshes.
/// World-space attachment helpers let equipped gear be parented to the moving body.</summary>
public sealed class PigModel
{
    /// <summary>
    /// Index order matches the colour switch in Of: 0 pink, 1 spotted, 2 ginger.
    /// </summary>
    public static readonly string[] Names = { "pink", "spotted", "ginger" };
    static readonly Color Hoof = new(0.16f, 0.12f, 0.10f), Leather = new(0.34f, 0.19f, 0.10f),
        LeatherDark = new(0.20f, 0.11f, 0.06f), Brass = new(0.86f, 0.66f, 0.22f),
        Cloth = new(0.62f, 0.12f, 0.12f), Tusk = new(0.95f, 0.92f, 0.82f);
    const float HipY = 0.5f, Thigh = 0.26f, Shin = 0.22f;

    struct Paint { public Color Skin, Dark, Snout, Spot; public bool Spots; }
    /// <summary>
    /// Keyed by (colour % 3, part number) and static, so the cache is shared across all PigModel
    /// instances for the life of the program.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<(int, int), ArrayMesh> _cache = new();
    public Node3D Root { get; } = new() { Name = "Pig" };
    readonly Node3D _body = new(), _head = new(), _tail = new();
    readonly Node3D[] _leg = new Node3D[4], _shin = new Node3D[4], _ear = new Node3D[2];
    /// <summary>
    /// _run is the smoothed speed, _blink is the position in the 3.4 s blink cycle, and _earT is
    /// the elapsed time driving the head, ear and tail wander.
    /// </summary>
    float _run, _blink, _earT;
    public float Phase { get; private set; }

    static Paint Of(int colour)
    {
        // Reduces any colour to 0–2 so each colour maps onto one of the three Names entries; only
        // the spotted case sets Spots.
        return (colour % 3) switch
        {
            1 => new Paint { Skin = new Color(0.80f, 0.58f, 0.52f), Dark = new Color(0.62f, 0.44f, 0.40f),
                             Snout = new Color(0.95f, 0.58f, 0.56f), Spot = new Color(0.16f, 0.13f, 0.12f), Spots = true },
            2 => new Paint { Skin = new Color(0.72f, 0.40f, 0.20f), Dark = new Color(0.42f, 0.22f, 0.11f),
                             Snout = new Color(0.84f, 0.52f, 0.42f), Spot = new Color(0.36f, 0.18f, 0.09f) },
            _ => new Paint { Skin = new Color(0.86f, 0.50f, 0.50f), Dark = new Color(0.62f, 0.32f, 0.33f),
                             Snout = new Color(0.98f, 0.52f, 0.54f), Spot = new Color(0.80f, 0.48f, 0.48f) },
        };
    }

    static StandardMaterial3D _hide;
    /// <summary>
    /// Created once on first use and shared by every baked mesh; cull mode is disabled, so back
    /// faces are drawn too.
    /// </summary>
    static StandardMaterial3D Hide => _hide ??= new StandardMaterial3D
    {
        VertexColorUseAsAlbedo = true, Roughness = 0.62f, CullMode = BaseMaterial3D.CullModeEnum.Disabled,
    };

    /// <summary>One cached mesh per (colour, part), so every pig of a colour reuses the baked geometry.</summary>
    static ArrayMesh Part(int colour, int part, System.Action<Clay, Paint> make)
    {
        // On a cache hit the make delegate is never run, so anything a lambda captures (such as
        // sx) only matters the first time that (colour, part) pair is built.
        if (!_cache.TryGetValue((colour % 3, part), out var m))
        {
            var c = new Clay { Grain = 0.05f };
            make(c, Of(colour));
            m = new ArrayMesh();
            c.AddTo(m, Hide);
            // Written under the same reduced key as the lookup, so colours 0 and 3 share one
            // entry.
            _cache[(colour % 3, part)] = m;
        }
        return m;
    }

    public PigModel(int colour)
    {
        Root.AddChild(_body);
        _body.AddChild(new MeshInstance3D { Mesh = Part(colour, 0, BodyMesh) });

        // Head pivot sits at the front of the body; head geometry and BitWorld are expressed
        // relative to this point.
        _head.Position = new Vector3(0, 0.66f, -0.66f);
        _body.AddChild(_head);
        _head.AddChild(new MeshInstance3D { Mesh = Part(colour, 1, HeadMesh) });
        for (int i = 0; i < 2; i++)
        {
            float sx = i == 0 ? -1f : 1f;
            _ear[i] = new Node3D { Position = new Vector3(0.20f * sx, 0.20f, -0.02f) };
            _head.AddChild(_ear[i]);
            // Each ear gets its own part number (2 or 3) because the mesh is mirrored by sx;
            // sharing one key would give both ears the left ear's shape.
            int part = 2 + i;
            _ear[i].AddChild(new MeshInstance3D
            {
                Mesh = Part(colour, part, (c, p) =>
                {
                    c.Ball(new Vector3(0.05f * sx, 0.07f, -0.05f), new Vector3(0.18f, 0.24f, 0.07f),
                        p.Skin, 8, Basis.FromEuler(new Vector3(0.7f, 0, -0.5f * sx)), p.Dark);
                    c.Ball(new Vector3(0.05f * sx, 0.065f, -0.07f), new Vector3(0.10f, 0.15f, 0.04f),
                        p.Snout, 6, Basis.FromEuler(new Vector3(0.7f, 0, -0.5f * sx)));
                }),
            });
        }

        _tail.Position = new Vector3(0, 0.80f, 0.92f);
        _body.AddChild(_tail);
        _tail.AddChild(new MeshInstance3D
        {
            Mesh = Part(colour, 4, (c, p) =>
            {
                var pts = new Vector3[11];
                for (int i = 0; i < pts.Length; i++)
                {
                    // Angle steps of 0.95 rad over 11 points give about 9.5 rad, roughly one and a
                    // half turns of the curl, while z advances 0.022 per point to 0.22 in total.
                    float t = i * 0.95f;
                    pts[i] = new Vector3(Mathf.Sin(t) * 0.055f, 0.03f + (1 - Mathf.Cos(t)) * 0.055f, i * 0.022f);
                }
                c.Pipe(pts, 0.026f, 0.012f, p.Skin, 6, p.Dark);
            }),
        });

        for (int l = 0; l < 4; l++)
        {
            bool front = l < 2;
            float sx = l % 2 == 0 ? -1f : 1f;
            // Legs 0 and 1 are the front pair and even indices are on the left (sx -1); Animate
            // relies on this same indexing for its gait offsets.
            _leg[l] = new Node3D { Position = new Vector3(0.27f * sx, 0.50f, front ? -0.42f : 0.62f) };
            _body.AddChild(_leg[l]);
            _leg[l].AddChild(new MeshInstance3D
            {
                Mesh = Part(colour, 5, (c, p) =>
                {
                    c.Tube(new Vector3(0, 0.05f, 0), new Vector3(0, -0.26f, 0), 0.135f, 0.085f, p.Skin, 9, true, p.Dark);
                    c.Ball(new Vector3(0, -0.26f, 0), 0.17f, p.Dark, 8);
                }),
            });
            // The knee pivot sits at -0.26, the bottom of the thigh tube, so shin rotation bends
            // at the joint.
            _shin[l] = new Node3D { Position = new Vector3(0, -0.26f, 0) };
            _leg[l].AddChild(_shin[l]);
            _shin[l].AddChild(new MeshInstance3D
            {
                Mesh = Part(colour, 6, (c, p) =>
                {
                    c.Tube(Vector3.Zero, new Vector3(0, -0.15f, 0), 0.082f, 0.066f, p.Dark, 8, true);
                    c.Tube(new Vector3(0, -0.14f, -0.005f), new Vector3(0, -0.22f, -0.02f), 0.074f, 0.088f, Hoof, 8, true);
                }),
            });
        }
    }

    static void BodyMesh(Clay c, Paint p)
    {
        c.Ball(new Vector3(0, 0.60f, 0.12f), new Vector3(0.90f, 0.80f, 1.66f), p.Skin,
            16, default, p.Skin.Lerp(p.Dark, 0.15f));
        c.Ball(new Vector3(0, 0.63f, -0.36f), new Vector3(0.84f, 0.78f, 0.80f), p.Skin, 14);
        c.Ball(new Vector3(0, 0.62f, 0.62f), new Vector3(0.88f, 0.80f, 0.78f), p.Skin, 14);
        c.Ball(new Vector3(0, 0.44f, 0.12f), new Vector3(0.80f, 0.56f, 1.30f), p.Skin.Lerp(p.Snout, 0.5f), 12);
        c.Ball(new Vector3(0, 0.68f, -0.60f), new Vector3(0.62f, 0.62f, 0.50f), p.Skin, 12);
        for (int i = 0; i < 9; i++)
        {
            // Nine bristles: four at the front (z -0.62 to -0.35) and five at the rear (z 0.52 to
            // 0.88), leaving the saddle area bare.
            float z = i < 4 ? -0.62f + i * 0.09f : 0.52f + (i - 4) * 0.09f;
            // Follows the top of an ellipse centred at z 0.12 with half-length 0.86; for z -0.62
            // the fraction is 0.860, 1-0.740=0.260, sqrt 0.510, so y = 0.804. Max keeps the square
            // root from going negative.
            float y = 0.60f + 0.40f * Mathf.Sqrt(Mathf.Max(0f, 1f - Mathf.Pow((z - 0.12f) / 0.86f, 2f)));
            c.Tube(new Vector3(0, y - 0.03f, z), new Vector3(0, y + 0.07f, z + 0.045f), 0.035f, 0.004f, p.Dark, 5, true);
        }
        if (p.Spots)
            foreach (var (pos, r) in new (Vector3 v, float r)[] { (new(0.36f, 0.78f, -0.30f), 0.30f), (new(-0.38f, 0.66f, 0.55f), 0.36f),
                     (new(0.30f, 0.84f, 0.74f), 0.24f), (new(-0.34f, 0.80f, -0.42f), 0.22f), (new(0.42f, 0.52f, 0.40f), 0.20f) })
                c.Ball(pos, new Vector3(r, r, r * 1.2f), p.Spot, 8);
        // Everything from here on is saddle cloth, girth, seat, pommel and straps, baked into the
        // body mesh so they move with _body.
        c.Ball(new Vector3(0, 0.80f, 0.14f), new Vector3(0.9f, 0.46f, 0.76f), Cloth, 14);
        c.Torus(new Transform3D(new Basis(Vector3.Right, Mathf.Pi / 2), new Vector3(0, 0.60f, 0.14f)), 0.44f, 0.028f, LeatherDark, 18, 5);
        c.Ball(new Vector3(0, 0.985f, 0.16f), new Vector3(0.46f, 0.12f, 0.62f), Leather, 12);
        c.Ball(new Vector3(0, 1.04f, -0.16f), new Vector3(0.20f, 0.16f, 0.12f), LeatherDark, 8);
        c.Ball(new Vector3(0, 1.12f, -0.19f), 0.07f, Brass, 8);
        c.Ball(new Vector3(0, 1.05f, 0.47f), new Vector3(0.40f, 0.16f, 0.10f), LeatherDark, 8);
        foreach (float s in new[] { -1f, 1f })
        {
            c.Tube(new Vector3(0.40f * s, 0.86f, 0.06f), new Vector3(0.47f * s, 0.46f, 0.02f), 0.016f, 0.016f, LeatherDark, 5, true);
            c.Torus(new Transform3D(new Basis(Vector3.Forward, Mathf.Pi / 2), new Vector3(0.47f * s, 0.40f, 0.02f)), 0.06f, 0.014f, Brass, 10, 5);
            c.Ball(new Vector3(0.435f * s, 0.80f, 0.42f), 0.05f, Brass, 6);
            c.Ball(new Vector3(0.435f * s, 0.80f, -0.14f), 0.05f, Brass, 6);
        }
    }

    static void HeadMesh(Clay c, Paint p)
    {
        c.Ball(new Vector3(0, 0.02f, -0.10f), new Vector3(0.58f, 0.54f, 0.60f), p.Skin, 14);
        c.Ball(new Vector3(0, -0.10f, -0.20f), new Vector3(0.50f, 0.34f, 0.44f), p.Skin.Lerp(p.Snout, 0.4f), 10);
        c.Tube(new Vector3(0, -0.05f, -0.32f), new Vector3(0, -0.07f, -0.52f), 0.15f, 0.125f, p.Skin.Lerp(p.Snout, 0.6f), 12, true, p.Snout);
        c.Ball(new Vector3(0, -0.07f, -0.52f), new Vector3(0.27f, 0.23f, 0.06f), p.Snout, 12);
        foreach (float s in new[] { -1f, 1f })
        {
            c.Ball(new Vector3(0.05f * s, -0.065f, -0.548f), new Vector3(0.05f, 0.075f, 0.020f), p.Dark.Darkened(0.55f), 6);
            c.Ball(new Vector3(0.17f * s, 0.10f, -0.33f), 0.075f, new Color(0.97f, 0.97f, 0.95f), 8);
            c.Ball(new Vector3(0.18f * s, 0.10f, -0.36f), 0.045f, new Color(0.05f, 0.04f, 0.04f), 6);
            c.Ball(new Vector3(0.17f * s, 0.155f, -0.33f), new Vector3(0.11f, 0.04f, 0.07f), p.Dark, 6);
            c.Pipe(new[] { new Vector3(0.12f * s, -0.14f, -0.40f), new Vector3(0.17f * s, -0.13f, -0.44f),
                new Vector3(0.19f * s, -0.06f, -0.45f) }, 0.028f, 0.008f, Tusk, 6);
            // The brass bit rings sit at (±0.2, -0.1, -0.3) in head space, which is the same local
            // point BitWorld transforms.
            c.Torus(new Transform3D(new Basis(Vector3.Forward, Mathf.Pi / 2), new Vector3(0.2f * s, -0.1f, -0.3f)), 0.035f, 0.009f, Brass, 8, 4);
        }
        c.Torus(new Transform3D(new Basis(Vector3.Right, Mathf.Pi / 2), new Vector3(0, -0.05f, -0.30f)), 0.172f, 0.014f, LeatherDark, 14, 4);
    }

    /// <summary>World position of the bridle bit.</summary>
    public Vector3 BitWorld(float sx) => _head.GlobalTransform * new Vector3(0.2f * sx, -0.10f, -0.3f);
    /// <summary>World position of the horn tip.</summary>
    public Vector3 HornWorld(float sx) => _body.GlobalTransform * new Vector3(0.04f * sx, 1.12f, -0.19f);

    /// <summary>Static collision boxes (world-local) — body and head, matching the mesh.</summary>
    public static void Solids(System.Collections.Generic.List<(Transform3D xf, Vector3 size)> boxes)
    {
        // Added to the caller's list without clearing it; the boxes are fixed and ignore both
        // colour and animation.
        boxes.Add((new Transform3D(Basis.Identity, new Vector3(0, 0.55f, 0.12f)), new Vector3(0.86f, 1.0f, 1.60f)));
        boxes.Add((new Transform3D(Basis.Identity, new Vector3(0, 0.62f, -0.88f)), new Vector3(0.50f, 0.50f, 0.50f)));
    }

    /// <summary>speed01: 0 idle … ~1 walking … >1 running.</summary>
    public void Animate(float dt, float speed01)
    {
        // Clamping at 1.2 lets running slightly exceed walking in _run, while the phase rate and
        // leg amplitude saturate at 1.
        speed01 = Mathf.Clamp(speed01, 0, 1.2f);
        // Frame-rate independent easing: at dt 1/60 it closes about 12.5% of the gap each frame.
        _run = Mathf.Lerp(_run, speed01, 1f - Mathf.Exp(-dt * 8f));
        // Phase advances at 1.6 rad/s when idle and up to 17 rad/s at full speed.
        Phase += dt * Mathf.Lerp(1.6f, 17f, Mathf.Clamp(_run, 0f, 1f));
        // Leg motion reaches full strength once _run is 0.625, so walking already gets the whole
        // stride.
        float m = Mathf.Clamp(_run * 1.6f, 0f, 1f);
        float idle = 1f - m;
        // Breathing uses the full Phase when mostly idle and a fifth of it once moving; the rate
        // changes abruptly where idle crosses 0.5.
        float breath = Mathf.Sin(Phase * (idle > 0.5f ? 1f : 0.2f));
        // The absolute value gives two bobs per Phase cycle, one per footfall pair.
        float bob = Mathf.Abs(Mathf.Sin(Phase)) * 0.07f * m;
        float pitch = Mathf.Sin(Phase * 2f + 0.6f) * 0.07f * m;
        _body.Position = new Vector3(0, bob + 0.008f * breath * idle, 0);
        _body.Rotation = new Vector3(pitch, 0, 0);
        _body.Scale = new Vector3(1f + 0.012f * breath * idle, 1f + 0.014f * breath * idle, 1f);

        for (int l = 0; l < 4; l++)
        {
            bool front = l < 2;
            // Legs run at twice Phase; rear legs lag by 2.4 rad and right legs by a further 0.45
            // rad, so no two legs move in exact step.
            float gait = Phase * 2f + (front ? 0f : 2.4f) + (l % 2 == 0 ? 0f : 0.45f);
            float swing = Mathf.Sin(gait) * 0.95f * m;
            float knee = Mathf.Max(0f, Mathf.Cos(gait)) * 1.1f * m;
            // Subtracting the body pitch keeps the legs closer to vertical in world space as the
            // body rocks.
            _leg[l].Rotation = new Vector3(swing + (front ? 0.05f : -0.05f) - pitch, 0, 0);
            // The knee bends only during the half of the cycle where cos is positive; front and
            // rear knees bend in opposite directions.
            _shin[l].Rotation = new Vector3(front ? -knee : knee * 0.9f, 0, 0);
        }

        _earT += dt;
        // The product of two slow sines gives an irregular look-around that idle scales toward
        // zero when moving.
        float wander = Mathf.Sin(_earT * 0.43f) * Mathf.Sin(_earT * 0.17f + 1f);
        _head.Rotation = new Vector3(
            -pitch * 1.3f + idle * (0.10f * Mathf.Sin(_earT * 0.7f) - 0.06f) - 0.10f * m,
            idle * 0.45f * wander,
            idle * 0.08f * Mathf.Sin(_earT * 0.9f));

        _blink = Mathf.PosMod(_blink + dt, 3.4f);
        // Eyes close over the first Shin seconds (0.22) of each 3.4 s cycle, peaking at 0.11 s;
        // closed is 0 the rest of the time.
        float closed = _blink < Shin ? Mathf.Sin(_blink / Shin * Mathf.Pi) : 0f;
        for (int s = 0; s < 2; s++)
        {
            float sx = s == 0 ? -1f : 1f;
            // Ears flick with each blink, the left ear at 0.4 rad and the right at 0.12 rad, on
            // top of a speed-driven bounce.
            _ear[s].Rotation = new Vector3(0.55f * m + 0.25f * Mathf.Sin(Phase * 2f) * m
                + closed * 0.4f * (s == 0 ? 1f : 0.3f), 0, sx * (0.1f * closed - 0.15f * m));
        }
        // Tail wag frequency rises from 3 to 12 rad/s and its amplitude from 0.35 to 0.65 rad as m
        // goes from 0 to 1.
        _tail.Rotation = new Vector3(0.5f * m, Mathf.Sin(_earT * (3f + 9f * m)) * (0.35f + 0.30f * m), 0);
    }
}

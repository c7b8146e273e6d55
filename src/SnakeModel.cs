/*
 * Each frame, Update turns a mood, a position, a yaw and a ground-height function into a posed
 * snake. It first lays a slithering spine along a trail of past head positions, and a coil spine
 * from a spline and a spiral. It blends the two by the eased coil amount, then sweeps a tube mesh
 * around the result and places the head parts and rattle on its ends. The texture and the head,
 * jaw, fang, tongue and rattle meshes are static and built once. All snakes share them, while the
 * trail, pose buffers and easing values belong to each instance.
 */
using Godot;
using System.Collections.Generic;
using System.Linq;

namespace ZaltaNia;

// A rattlesnake. The body is a tube swept along a 1.7-unit spine laid over the physics body
// (which keeps yaw and moves in MoveSim). It slithers in a sine wave and draws up into a
// defensive coil when threatened. The rattle sits on the end of the spine.
public sealed class SnakeModel
{
    /// <summary>
    /// N is the number of segments, so there are N + 1 = 47 rings, each with Sides + 1 = 11
    /// vertices; that gives the 517-entry vertex buffers and N * Sides * 6 = 2760 indices.
    /// </summary>
    const int N = 46, Sides = 10;
    /// <summary>
    /// Spine length in model units; in the world it covers L * Big = 2.55 units of trail.
    /// </summary>
    const float L = 1.7f;
    const float Wave = 0.62f;
    public const float Big = 1.5f;  // every measure in this file is model-space; the node scales to life

    public Node3D Root { get; }

    // World positions of the head, tail and middle of the body, updated every frame.
    public Vector3 HeadAt { get; private set; }
    public Vector3 TailAt { get; private set; }
    public Vector3 MidAt { get; private set; }
    public float Coiled => _coil;

    readonly MeshInstance3D _skin;
    readonly ArrayMesh _mesh;
    readonly Node3D _head, _jaw, _fangs, _tongue, _rattle;

    // scratch buffers reused every frame so there is no per-frame allocation
    readonly Godot.Vector3[] _v = new Godot.Vector3[517], _n = new Godot.Vector3[517];
    readonly Godot.Vector2[] _uv = new Godot.Vector2[517];
    readonly int[] _idx = new int[2760];
    /// <summary>
    /// _a holds the slithering spine, _b the coiled spine and _p the blended result that the mesh
    /// and parts are built from, all relative to the snake's position and divided by Big.
    /// </summary>
    readonly Godot.Vector3[] _p = new Godot.Vector3[47], _a = new Godot.Vector3[47], _b = new Godot.Vector3[47];
    readonly List<Godot.Vector3> _dense = new(96);

    // Trail of where the head has been. Body point i sits at _dist - i * spacing, walked back
    // along the trail, so the body follows its own path instead of swinging about a point.
    readonly List<(Vector3 At, float S)> _trail = new();
    /// <summary>
    /// Reused surface array whose slots are filled and passed to AddSurfaceFromArrays every frame.
    /// </summary>
    readonly Godot.Collections.Array _arrays = new();
    /// <summary>
    /// _coil starts at 1, so a new snake first appears coiled and relaxes out at 2 per second
    /// unless its mood keeps it coiled.
    /// </summary>
    float _dist, _coil = 1, _raise, _strike, _dead, _t, _shake, _roll;
    float _seed;
    bool _started;

    /// <summary>
    /// The id only seeds the slither and tongue phase, so snakes with different ids move out of
    /// step.
    /// </summary>
    public SnakeModel(int id)
    {
        Root = new Node3D { Name = "Rattlesnake" };
        _skin = new() { ExtraCullMargin = 2.5f };
        _mesh = new ArrayMesh();
        _head = new(); _jaw = new(); _fangs = new(); _tongue = new(); _rattle = new();
        _seed = id * 1.37f;
        Parts();

        Root.AddChild(_skin);
        _skin.Mesh = _mesh;

        Root.AddChild(_head);
        _head.AddChild(new MeshInstance3D { Mesh = _headMesh, ExtraCullMargin = 1f });
        _jaw.Position = new(0, -0.0105f, 0); _jaw.AddChild(new MeshInstance3D { Mesh = _jawMesh, ExtraCullMargin = 1f }); _head.AddChild(_jaw);
        _fangs.Position = new(0, -0.006f, -0.092f); _fangs.AddChild(new MeshInstance3D { Mesh = _fangMesh, ExtraCullMargin = 1f }); _head.AddChild(_fangs);
        _tongue.Position = new(0, -0.0095f, -0.112f); _tongue.AddChild(new MeshInstance3D { Mesh = _tongueMesh, ExtraCullMargin = 1f }); _head.AddChild(_tongue);

        Root.AddChild(_rattle);
        _rattle.AddChild(new MeshInstance3D { Mesh = _rattleMesh, ExtraCullMargin = 1f });

        // Each quad joins ring i to ring i + 1 (11 vertices later) as two triangles. The layout is
        // fixed, so indices and UVs are written once here and only positions and normals change
        // per frame.
        int k = 0;
        for (int i = 0; i < N; i++)
            for (int j = 0; j < Sides; j++)
            {
                int a = i * 11 + j, b = a + Sides + 1;
                _idx[k++] = a; _idx[k++] = b; _idx[k++] = a + 1;
                _idx[k++] = a + 1; _idx[k++] = b; _idx[k++] = b + 1;
            }
        // u runs 0..1 around the ring and v runs 0..1 from head to tail, matching the texture's
        // layout. Column 10 repeats column 0's position with u = 1, so the seam has its own
        // vertex.
        for (int i = 0; i <= N; i++)
            for (int j = 0; j <= Sides; j++) _uv[i * 11 + j] = new(j / 10f, i / 46f);
        // Thirteen slots match Godot's Mesh.ArrayType count; Update fills vertex (0), normal (1),
        // UV (4) and index (12) and leaves the rest empty.
        _arrays.Resize(13);
    }

    // ---- skin: a baked texture ----
    //
    // Tan flanks lightening toward the belly, pale cream belly plates, rows of dark scale
    // marks down the back fading out at the head and tail, and a banded rattle.
    static Godot.StandardMaterial3D _mat;
    /// <summary>
    /// Built lazily on first use and cached in _mat, so every snake shares one material and
    /// texture.
    /// </summary>
    static Godot.StandardMaterial3D Skin()
    {
        if (_mat != null) return _mat;

        const int w = 128, h = 1024;          // u round the body, v down the spine

        var c = new byte[w * h * 3];
        Color tan = new(0.58f, 0.49f, 0.36f, 1), lift = new(0.66f, 0.58f, 0.44f, 1);
        Color cream = new(0.88f, 0.83f, 0.68f, 1), ink = new(0.25f, 0.17f, 0.10f, 1);
        Color poison = new(0.40f, 0.30f, 0.19f, 1);

        for (int y = 0; y < h; y++)
        {
            float v = (y + 0.5f) / h;         // 0 head -> 1 tail tip
            for (int x = 0; x < w; x++)
            {
                float u = (x + 0.5f) / w;
                float a = Mathf.Abs(u - 0.5f) * 2f;  // 0 backbone, 1 mid-belly
                Color px;

                // Bands are 0.0215 of v tall and alternate by integer part. For example, v = 0.89
                // gives 0.025 / 0.0215 = 1.16, band 1, which is odd and so dark.
                if (v > 0.865f)
                {
                    // The rattle: banded dark and pale.
                    px = (int)((v - 0.865f) / 0.0215f) % 2 == 1
                       ? new Color(0.05f, 0.05f, 0.05f)
                       : new Color(0.90f, 0.89f, 0.84f);
                    if (a > 0.8f) px = px.Lerp(cream, 0.6f);
                }
                else if (a > 0.74f)
                {
                    // belly: pale cream
                    px = cream;
                    // small ventral scutes, the transverse belly plates
                    float bl = (v * 150f) - Mathf.Floor(v * 150f);
                    // The scute lines repeat 150 times down the body; the first 12% of each repeat
                    // is darkened by 22%.
                    px = px.Darkened(bl < 0.12f ? 0.22f : 0f);
                }
                else
                {
                    // PROFILE
                    px = tan.Lerp(lift, Mathf.SmoothStep(0.30f, 0.74f, a));

                    // back: the marks fade out toward the tail and at the head
                    float body = 1f - Mathf.SmoothStep(0.775f, 0.865f, v);
                    // body fades the marks out between v 0.775 and the rattle, and taper fades
                    // them in past the snout, so the product is 0 at both ends.
                    float taper = Mathf.SmoothStep(0.025f, 0.050f, v);

                    // Rows of dark scales down the back, each with a darker centre.
                    float rowv = Mathf.Abs((v / 0.030f) - Mathf.Floor(v / 0.030f) - 0.5f) * 2f;
                    // Adding the distance from the backbone makes a diamond: at a row centre a
                    // mark reaches a = 0.37. With rowv 0.5 and a 0.1, vr = 0.49 + 0.27 = 0.76,
                    // which falls inside the mark and in its ink-to-poison blend.
                    float vr = rowv * 0.98f + a / 0.37f;
                    if (vr < 1f)
                    {
                        Color scale = vr < 0.42f ? poison : ink.Lerp(poison, Mathf.SmoothStep(0.9f, 0.42f, vr) * 0.5f);
                        px = px.Lerp(scale, body * taper);
                    }
                    else if (vr < 1.2f)
                        px = px.Lerp(new Color(0.84f, 0.79f, 0.63f, 1), body * taper * 0.9f);  // narrow cream between scales
                    // a brown mark to either side of the rows
                    else if (a > 0.44f && a < 0.66f && rowv > 0.66f)
                        px = px.Lerp(poison, 0.55f * body * taper);

                    // a dark mark beside the snout
                    if (v < 0.035f && a > 0.34f && a < 0.52f) px = px.Lerp(ink, 0.55f);
                }

                // scale grain over the back and the rattle
                if (a <= 0.74f || v > 0.865f)
                {
                    // 360 scale rows down the body; lv is the position within the current row.
                    float sq = v * 360f; int rS = (int)Mathf.Floor(sq); float lv = sq - rS;
                    // 30 scales around the body, with odd rows shifted half a scale so the scales
                    // stagger like brickwork.
                    float sv = u * 30f + (rS % 2) * 0.5f; int cS = (int)Mathf.Floor(sv); float fu = sv - cS;
                    // edge is 0 at a scale's centre and 1 on its border (the larger of the two
                    // axis distances).
                    float edge = Mathf.Max(Mathf.Abs(fu - 0.5f), Mathf.Abs(lv - 0.5f)) * 2f;
                    // and a faint ridge down the middle of each scale
                    float seam = 1f - Mathf.Min(1f, Mathf.Abs(fu - 0.5f) * 7f);
                    // Borders darken by up to 26%, the centre ridge lifts by up to 10%, and each
                    // whole scale gets its own ±7% tint from Hash of its column and row.
                    float probe = 1f - 0.26f * Mathf.SmoothStep(0.55f, 1f, edge) + 0.10f * seam + (Hash(cS, rS) - 0.5f) * 0.14f;
                    px = new Color(px.R * probe, px.G * probe, px.B * probe, 1f);
                }

                // per-texel noise
                float n = 1f + (Hash(x + 7919, y) - 0.5f) * 0.07f;
                int o = (y * w + x) * 3;
                c[o] = (byte)Mathf.Clamp(px.R * n * 255f, 0, 255);
                c[o + 1] = (byte)Mathf.Clamp(px.G * n * 255f, 0, 255);
                c[o + 2] = (byte)Mathf.Clamp(px.B * n * 255f, 0, 255);
            }
        }
        // The bytes are laid out row by row, three per texel, matching Rgb8; mipmaps are generated
        // for the LinearWithMipmaps filter.
        var img = Image.CreateFromData(w, h, false, Image.Format.Rgb8, c);
        img.GenerateMipmaps();
        _mat = new() { AlbedoTexture = ImageTexture.CreateFromImage(img), Roughness = 0.58f,
                       MetallicSpecular = 0.35f, CullMode = BaseMaterial3D.CullModeEnum.Disabled,
                       TextureFilter = BaseMaterial3D.TextureFilterEnum.LinearWithMipmaps };
        return _mat;
    }

    /// <summary>
    /// Mixes two ints by multiplying and xor-shifting, then keeps the low 16 bits, giving a
    /// repeatable value from 0 to 1.
    /// </summary>
    static float Hash(int x, int y) { int n = x * 374761393 + y * 668265263; n = (n ^ (n >>> 13)) * 1274126177; return ((uint)((n ^ (n >>> 16)) & 0xFFFF)) / 65535f; }
    // Signed power: like x^p but never returns NaN for negative x.
    internal static float SignedPow(float v, float e) => Mathf.Sign(v) * Mathf.Pow(Mathf.Abs(v), e);

    // ---- parts: head, jaw, fangs, tongue and rattle, built once and shared by every snake ----
    static ArrayMesh _headMesh, _jawMesh, _fangMesh, _tongueMesh, _rattleMesh;
    /// <summary>
    /// The null check on _headMesh makes this run once; every later snake reuses the same five
    /// meshes.
    /// </summary>
    static void Parts()
    {
        // Cs eases between the neighbouring rows of prof by SmoothStep. For example, t = 0.39 lies
        // halfway between 0.30 and 0.48, so q = 0.5 and W = (0.0395 + 0.0375) / 2 = 0.0385.
        if (_headMesh != null) return;
        Color side = new(0.62f, 0.53f, 0.39f, 1), upper = new(0.5f, 0.4f, 0.27f, 1), ring = new(0.22f, 0.15f, 0.09f, 1), belly = new(0.86f, 0.81f, 0.67f, 1);

        // Head profile from the back of the head (0) to the snout tip (1): width, height above and depth below.
        (float At, float W, float H, float Lift)[] prof = { (0, .028f, .021f, .010f), (.14f, .034f, .023f, .010f), (.30f, .0395f, .0245f, .010f), (.48f, .0375f, .0245f, .009f), (.64f, .0310f, .0220f, .008f), (.80f, .0245f, .0180f, .007f), (.92f, .0190f, .0135f, .006f), (.985f, .011f, .007f, .004f), (1f, .002f, .002f, .001f) };
        (float W, float H, float V) Cs(float t) { for (int i = 1; i < prof.Length; i++) if (t <= prof[i].At) { float q = Mathf.SmoothStep(prof[i - 1].At, prof[i].At, t); return (Mathf.Lerp(prof[i - 1].W, prof[i].W, q), Mathf.Lerp(prof[i - 1].H, prof[i].H, q), Mathf.Lerp(prof[i - 1].Lift, prof[i].Lift, q)); } return (prof[^1].W, prof[^1].H, prof[^1].Lift); }

        // hi selects the head's upper shell; otherwise the same profile makes the jaw. Sheet gets
        // a 20 by 22 grid and a callback returning position, normal and colour for each grid
        // point.
        void Add(Clay c, bool hi)
        {
            c.Sheet(20, 22, (u, v) =>
            {
                // u % 20 maps column 20 back to angle 0, so the ring closes; t reaches 1 at the
                // snout.
                float t = v / 22f, a = u % 20 * Mathf.Tau / 20f;
                float cs = Mathf.Cos(a), sn = Mathf.Sin(a);
                var (w, h, lift) = Cs(t);
                if (!hi) { w *= 0.96f; const float bh = 0.0025f; lift *= 1.35f; h = bh; }      // jaw: a little narrower, flat on top, deeper below
                float sd = sn >= 0 ? h : lift;            // a rectangular section, not an egg
                // Raising cos to the 0.72 power pushes values toward ±1, squaring off the sides.
                // The head lies along -Z, ending 0.118 in front of its origin.
                Vector3 p = new(SignedPow(cs, .72f) * w, SignedPow(sn, sn >= 0 & hi ? Wave : .8f) * sd, -t * .118f);
                // Normals come from the section shape, tipped forward toward the snout tip.
                Vector3 nr = new Vector3(cs / w, sn / sd * .8f, 0).Normalized();
                nr = (nr + new Vector3(0, 0, -Mathf.SmoothStep(.75f, 1f, t) * 1.4f)).Normalized();
                float K = Mathf.Abs(cs);
                // On the head, the top blends from upper to side colour toward the flanks, and the
                // underside is belly except a pink patch low in the middle. On the jaw, only the
                // middle of the top is pink.
                Color col = hi ? (sn > .12f ? upper.Lerp(side, Mathf.SmoothStep(.35f, .9f, K))
                              : sn > -.7f | K > .6f ? belly : new Color(.86f, .52f, .52f, 1))
                           : sn > .75f & K < .6f ? new Color(.90f, .58f, .58f, 1) : belly;
                // A dark stripe along each side of the head, edged with pale.
                if (hi && sn > .12f) { if (K > .8f & t > .06f & t < .5f & sn < .75f) col = ring; else if (K > .7f & t > .02f & t < .56f & sn < .9f) col = col.Lerp(belly, .7f); }
                return (p, nr, col);
            });
        }
        var c1 = new Clay { Grain = .05f }; Add(c1, true);
        // s = -1 and 1 mirror each feature to the left and right of the head.
        foreach (float s in new[] { -1f, 1f })
        {
            c1.Ball(new(.0235f * s, .0205f, -.064f), new Vector3(.022f, .006f, .03f), upper);           // eye shelf
            c1.Ball(new(.0285f * s, .0125f, -.066f), new Vector3(.011f, .011f, .013f), new(.80f, .66f, .26f, 1), 10);  // cat eye
            c1.Ball(new(.0333f * s, .0125f, -.0665f), new Vector3(.0035f, .0098f, .0042f), new(.01f, .01f, .01f, 1), 6); // slit
            c1.Ball(new(.0125f * s, .011f, -.1115f), new Vector3(.0045f, .0045f, .004f), ring, 6);     // pit
            c1.Ball(new(.0215f * s, .006f, -.092f), new Vector3(.0055f, .0055f, .0055f), ring, 6);     // labial
        }
        _headMesh = c1.Mesh();
        var c2 = new Clay { Grain = .04f }; Add(c2, false); _jawMesh = c2.Mesh();
        var c3 = new Clay { Grain = 0f };
        // Two mirrored fangs, each a three-point pipe that runs 0.030 down and curves back toward
        // +Z.
        foreach (float s in new[] { -1f, 1f }) c3.Pipe(new[] { new Vector3(.014f * s, 0, 0), new Vector3(.014f * s, -.016f, .002f), new Vector3(.0135f * s, -.030f, .010f) }, .0034f, .0006f, new(.96f, .94f, .88f, 1));
        _fangMesh = c3.Mesh();
        var c4 = new Clay { Grain = 0f }; var red = new Color(.07f, .03f, .04f, 1);
        // The tongue is a stem 0.034 long along -Z, then two tips forking 0.008 to each side.
        c4.Tube(Vector3.Zero, new(0, 0, -.034f), .0022f, .0018f, red);
        c4.Tube(new(0, 0, -.034f), new(.008f, .002f, -.052f), .0016f, .0004f, red);
        c4.Tube(new(0, 0, -.034f), new(-.008f, .002f, -.052f), .0016f, .0004f, red);
        _tongueMesh = c4.Mesh();

        // rattle: eight buttons on a lathe, each swelling and pinching in, narrowing to the tip.
        var c5 = new Clay { Grain = .05f };
        // The lathe profile is (radius, height) pairs; the first two points close the base.
        var ptsT = new List<(float W, float H)>{ (0, -.004f), (.013f, 0) };
        float y0 = 0f;
        for (int i = 0; i < 8; i++)
        {
            // Buttons shrink from 0.015 to 0.0075 wide and 0.0105 to 0.007 tall. Each adds four
            // points: pinched at 66% width, full at 35% and 72% of its height, then pinched again.
            float w = Mathf.Lerp(.015f, .0075f, i / 7f), p = Mathf.Lerp(.0105f, .007f, i / 7f);
            ptsT.Add((w * .66f, y0)); ptsT.Add((w, y0 + p * .35f)); ptsT.Add((w, y0 + p * .72f)); ptsT.Add((w * .66f, y0 + p));
            y0 += p;
        }
        // The buttons sum to 8 × 0.00875 = 0.07, so the tip closes at 0.072.
        ptsT.Add((0, y0 + .002f));
        c5.Lathe(Transform3D.Identity, ptsT.ToArray(), new(.66f, .56f, .38f, 1), new Color(.50f, .41f, .27f, 1), smooth: true);
        _rattleMesh = c5.Mesh();
    }

    // ---- the body ----
    // Radius along the spine, u from head (0) to tail tip (1): thickening through the neck,
    // even through the middle, tapering to the tail.
    static float Girth(float u) => u < .3f ? Mathf.Lerp(.027f, .052f, Mathf.SmoothStep(0, .3f, u))
                                 : u < .58f ? .052f
                                 : Mathf.Lerp(.052f, .0135f, Mathf.Pow((u - .58f) / .42f, .85f));
    /// <summary>
    /// ground must return world height for a world X, Z. The pose it builds is held in the instance
    /// buffers, so Update must run every frame for the mesh to follow.
    /// </summary>
    public void Update(float dt, Snakes.Mood mood, Vector3 pos, float yaw, System.Func<float, float, float> ground)
    {
        _t += dt;
        bool dead = mood == Snakes.Mood.Dead;
        bool coiled = mood == Snakes.Mood.Coil || mood == Snakes.Mood.Rattle || mood == Snakes.Mood.Strike;
        bool raised = mood == Snakes.Mood.Rattle || mood == Snakes.Mood.Strike;

        // The coil amount freezes once dead, so a snake that dies coiled stays coiled while it
        // rolls over.
        if (!dead) _coil = Mathf.MoveToward(_coil, coiled ? 1 : 0, dt * (coiled ? 2.6f : 2.0f));
        _raise = Mathf.MoveToward(_raise, raised ? 1 : 0, dt * 3.2f);
        // The strike snaps in at 16 per second (about 0.06 s) and eases back at 5 per second.
        _strike = mood == Snakes.Mood.Strike ? Mathf.MoveToward(_strike, 1, dt * 16) : Mathf.MoveToward(_strike, 0, dt * 5);
        _shake = Mathf.MoveToward(_shake, raised ? 1 : 0, dt * 5f);
        _dead = Mathf.MoveToward(_dead, dead ? 1 : 0, dt * 1.4f);
        // The roll only builds while dead and jumps back to 0 otherwise.
        _roll = dead ? Mathf.MoveToward(_roll, 1, dt * 1.1f) : 0;
        float alive = 1 - _dead;

        // The body plays back where the head has been.
        Vector3 fwd = MoveSim.Forward(yaw), right = MoveSim.Right(yaw);
        Vector3 C(float na, float up, float side) => fwd * na + Vector3.Up * up + right * side;

        // The trail is re-seeded on the first call or after a jump of more than 5 units (squared
        // distance 25), so a teleport does not stretch the body across the gap.
        if (!_started || _trail.Count > 0 && _trail[0].At.DistanceSquaredTo(pos) > 25f)
        {
            _started = true; _trail.Clear();
            // 42 points, 0.1 apart, straight behind the snake, with S running from 0 to -4.1, so
            // the body has 4.1 units of path before any movement.
            for (int i = 0; i < 42; i++) { Vector3 q = pos - fwd * (i * .1f); _trail.Add((q, -i * .1f)); }
            _dist = 0;
        }
        var f = _trail[0].At;
        // Only horizontal movement over 0.035 adds a point; height changes alone never extend the
        // trail.
        float mv = new Vector2(pos.X - f.X, pos.Z - f.Z).Length();
        if (mv > .035f)
        {
            // S grows with _dist, so the trail is ordered newest first with falling S; the lookup
            // below depends on that.
            _dist += mv; _trail.Insert(0, (pos, _dist));
            // keep only as much trail as the body needs
            while (_trail.Count > 30 && _dist - _trail[^2].S > 45 * .085f) _trail.RemoveAt(_trail.Count - 1);   // the tail needs 45 * .085 m behind it
        }
        float gy = pos.Y;
        int seg = 0;

        // ---- slither ----
        for (int k = 0; k <= N; k++)
        {
            float sc = k * L / N;                       // spine position in model units
            // want is the arc position of ring k along the trail. seg is kept between rings
            // because want only falls as k rises, so the walk is linear.
            float want = _dist - sc * Big;
            while (seg < _trail.Count - 2 && _trail[seg + 1].S > want) seg++;
            var (ap, asd) = _trail[seg]; var (bp, bsd) = _trail[seg + 1];
            // w is how far want lies from point a toward point b. The 1e-4 floor avoids dividing
            // by zero on coincident points.
            float w = (asd - want) / Mathf.Max(asd - bsd, 1e-4f);
            Vector3 pt = ap.Lerp(bp, w);
            Vector3 tan = ap - bp; tan.Y = 0;
            tan = tan.LengthSquared() > 1e-8f ? tan.Normalized() : fwd;
            Vector3 lat = new(-tan.Z, 0, tan.X);
            // The sway grows from 0 at the head over the first 0.22 units and shrinks to 65% at
            // the tail tip.
            float amp = .085f * Mathf.SmoothStep(0, .22f, sc) * (1 - .35f * sc / L);
            // The phase depends on trail distance, not time, so each bend stays put on the ground
            // and the body flows through it; a full wave spans 0.93 units of path.
            pt += lat * (amp * Big * Mathf.Sin(want * Mathf.Tau / .93f + _seed));
            // Converted to model space relative to the snake's position; height is filled below.
            _a[k] = new Vector3(pt.X - pos.X, 0, pt.Z - pos.Z) / Big;
        }
        // Ground is sampled only at every fifth ring (0, 5 … 45) to limit ground calls.
        for (int k = 0; k <= N; k += 5) _a[k].Y = (ground(pos.X + _a[k].X * Big, pos.Z + _a[k].Z * Big) - gy) / Big;
        for (int k = 0; k <= N; k++)
        {
            // Rings between samples interpolate. Ring 46 has k0 = 45 and k1 clamped to 45, so it
            // copies ring 45. Each ring is then lifted by Girth * Wave, which matches the 0.62
            // lower half-height used below, so the belly rests on the ground.
            int k0 = (k / 5) * 5, k1 = Mathf.Min(k0 + 5, N - 1);
            if (k != k0) _a[k].Y = k1 == k0 ? _a[k0].Y : Mathf.Lerp(_a[k0].Y, _a[k1].Y, (float)(k - k0) / (k1 - k0));
        }
        // lift each ring by its own girth so it sits on the ground, a little more at the head
        for (int k = 0; k <= N; k++) _a[k].Y += Girth(k / (float)N) * Wave + .022f * (1 - Mathf.SmoothStep(0, .2f, k * L / N));

        // ---- defensive coil ----  head over the middle
        if (_coil > .001f)
        {
            // Rearing and striking both fade out as the snake dies.
            float rs = _raise * alive, st = _strike * alive;
            // C takes forward, up and side offsets in the yaw frame. The head target moves 0.6
            // forward and drops from 0.30 to 0.2 at full strike.
            Vector3 nk = C(.07f, .047f, 0), hd = C(.17f + .6f * st, Mathf.Lerp(.30f, .2f, st), 0);
            Vector3 s1 = C(.15f, .085f, .02f), blob = s1.Lerp(hd, rs);
            Vector3 s2 = C(.06f, .095f, .05f).Lerp(C(.04f, .315f, .045f), rs), s3 = C(-.03f, .090f, 0).Lerp(C(-.075f, .225f, -.05f), rs),
                    s4 = C(-.02f, .070f, -.04f).Lerp(C(-.03f, .115f, .035f), rs);
            // At full strike the three neck points fall onto the straight line from the neck to
            // the head, at 75%, 50% and 25%, so the neck straightens into the lunge.
            s2 = s2.Lerp(nk.Lerp(blob, .75f), st); s3 = s3.Lerp(nk.Lerp(blob, .5f), st); s4 = s4.Lerp(nk.Lerp(blob, .25f), st);

            _dense.Clear();
            Vector3 ctr = C(-.03f, 0, 0);
            // An outward spiral around ctr: radius 0.10 grows by 0.105 per turn, and the first
            // three radians sit up to 0.02 higher so the inner turn lies over the rest.
            Vector3 Scr(float th) { float r = .10f + .105f * th / Mathf.Tau; return ctr + fwd * (Mathf.Cos(th) * r) + right * (Mathf.Sin(th) * r) + Vector3.Up * (.047f + .020f * Mathf.Max(0, 1f - th / 3f)); }
            // The first point mirrors s2 through blob and gives the spline a tangent at its start.
            // Scr(0.5) serves only as the control point past the neck.
            var pts = new[] { blob + (blob - s2), blob, s2, s3, s4, nk, Scr(0.5f) };
            // Catmull-Rom segments blob→s2, s2→s3, s3→s4 and s4→nk, six samples each. The spiral
            // then starts just above nk: Scr(0) works out to C(0.07, 0.067, 0).
            for (int k = 1; k < pts.Length - 2; k++)
                for (int s = 0; s < 6; s++)
                {
                    float m = s / 6f, m2 = m * m, m3 = m2 * m;
                    _dense.Add(.5f * (2 * pts[k] + (pts[k + 1] - pts[k - 1]) * m + (2 * pts[k - 1] - 5 * pts[k] + 4 * pts[k + 1] - pts[k + 2]) * m2 + (3 * pts[k] - pts[k - 1] - 3 * pts[k + 1] + pts[k + 2]) * m3));
                }
            // 64 spiral samples plus the 24 spline samples give 88 points, within _dense's
            // capacity of 96.
            for (float th = 0; th < 14f; th += .22f) _dense.Add(Scr(th));     // the coil itself

            // Walk the dense path out at equal arc-length steps, one per body ring.
            float avg = L / N, acc = 0;
            // avg is the ring spacing, 1.7 / 46 ≈ 0.037. acc is the length walked since the last
            // ring.
            int j = 1, o = 0;
            _b[o++] = _dense[0];
            while (o <= N && j < _dense.Count)
            {
                Vector3 dv = _dense[j] - _dense[j - 1];
                float dl = dv.Length();
                // When a step reaches the spacing, the ring point is interpolated and written back
                // as the segment's new start, so the next ring measures from there.
                if (acc + dl >= avg) { float fr = (avg - acc) / dl; Vector3 q = _dense[j - 1] + dv * fr; _b[o++] = q; _dense[j - 1] = q; acc = 0; }
                else { acc += dl; j++; }
            }
            // If the path runs out before ring 46, the remaining rings stack on the last point.
            while (o <= N) { _b[o] = _b[o - 1]; o++; }
            // The whole coil sits at the ground height under its centre.
            float floor = (ground(pos.X + ctr.X * Big, pos.Z + ctr.Z * Big) - gy) / Big;
            // Rings past 1.46 units rise toward the tip: 0.035 at rest and up to 0.17 while
            // rattling.
            float shk = Mathf.Lerp(.035f, .17f, _shake) * alive;
            for (int i = 0; i <= N; i++)
            {
                float sc = i * L / N;
                float line = Mathf.SmoothStep(1.46f, L, sc);
                _b[i].Y += floor + line * shk;
            }
        }

        // Eased blend between the slither and coil spines. At _coil ≤ 0.001 _b is skipped, since
        // it was not rebuilt this frame.
        for (int i = 0; i <= N; i++) _p[i] = _coil <= .001f ? _a[i] : _a[i].Lerp(_b[i], Mathf.SmoothStep(0, 1f, _coil));

        if (_shake > .01f && alive > .5f)
            for (int k = 43; k <= N; k++)
            {
                // The four tail rings 43–46 shake with weights 0.25, 0.5, 0.75 and 1, so the
                // jitter is strongest at the tip.
                float s = (k - 42) / 4f * _shake;
                _p[k] += right * (Mathf.Sin(_t * 71 + k) * .010f * s) + fwd * (Mathf.Cos(_t * 63 + k * 2) * .007f * s);
            }

        // ---- mesh ----
        Vector3 lastRight = right;
        // When dead, the ring frames turn about the tangent by up to 1.35 rad. Rings past about
        // 30% of the body take the full angle, and the head gets about 35% of it, so the body
        // rolls belly-up.
        float cartwheel = _roll * 1.35f;
        for (int i = 0; i <= N; i++)
        {
            // A central difference pointing toward the head, clamped at both ends.
            Vector3 tan = _p[Mathf.Max(i - 1, 0)] - _p[Mathf.Min(i + 1, N)];
            tan = tan.LengthSquared() > 1e-10f ? tan.Normalized() : fwd;
            Vector3 r = tan.Cross(Vector3.Up);
            // A near-vertical tangent gives no usable right vector, so the previous ring's is
            // reused.
            r = r.LengthSquared() > 1e-4f ? r.Normalized() : lastRight;
            if (r.Dot(lastRight) < 0 && i > 0 && Mathf.Abs(tan.Y) > .9f) r = -r;   // keep the frame continuous over the coil
            lastRight = r;
            Vector3 up = r.Cross(tan).Normalized();
            if (cartwheel > 0) { float a = cartwheel * Mathf.SmoothStep(0, .5f, .2f + i / 46f); Vector3 r2 = r * Mathf.Cos(a) + up * Mathf.Sin(a); up = up * Mathf.Cos(a) - r * Mathf.Sin(a); r = r2; }

            float t = i / 46f;
            // The radius breathes by ±5% along the body, and stops when dead.
            float g = Girth(t) * (1 + .05f * Mathf.Sin(_t * 1.6f + t * 5) * alive);

            int vo = i * 11;
            for (int j = 0; j <= Sides; j++)
            {
                // j = 0 gives θ = 0 and sn = -1, the bottom: u = 0, which the texture draws as
                // belly. j = 5 is the top, u = 0.5, the backbone.
                float th = (j % Sides) * Mathf.Tau / 10;
                float cs = Mathf.Sin(th), sn = -Mathf.Cos(th);
                // The upper half is 86% of the radius tall and the lower half 62%, flattening the
                // belly.
                float hflat = sn > 0 ? .86f : .62f;
                _v[vo + j] = _p[i] + r * (cs * g) + up * (sn * g * hflat);
                _n[vo + j] = (r * cs + up * (sn * 1.25f)).Normalized();
            }
        }

        // Slots follow Godot's Mesh.ArrayType: vertex, normal, tex UV and index.
        _arrays[0] = _v; _arrays[1] = _n; _arrays[4] = _uv; _arrays[12] = _idx;
        // The surface is rebuilt every frame. The new surface carries no material, so it is set
        // again.
        _mesh.ClearSurfaces();
        _mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, _arrays);
        _mesh.SurfaceSetMaterial(0, Skin());

        // Root gets scale and position only: the spine offsets are already in world-aligned axes
        // built from yaw.
        Root.GlobalTransform = new(Basis.FromScale(Vector3.One * Big), pos);

        // ---- head, jaw, fangs, tongue, rattle ----
        Vector3 hd2 = _p[0] - _p[2]; hd2 = hd2.LengthSquared() > 1e-10f ? hd2.Normalized() : fwd;
        // Once mostly coiled, the head swings up to 70% of the way toward facing forward, tipping
        // up slightly as it rears.
        if (_coil > .5f)        // face the threat head-on once up in the coil
        {
            Vector3 lk = fwd + Vector3.Up * (.05f * _raise);
            hd2 = hd2.Lerp(lk.Normalized(), .7f * _coil).Normalized();
        }
        // The head meshes were built with the snout along -Z, so the basis puts -hd2 on Z to aim
        // the snout along hd2.
        Vector3 fz = -hd2, up2 = Vector3.Up;
        Vector3 side = up2.Cross(fz); side = side.LengthSquared() > 1e-6f ? side.Normalized() : right;
        up2 = fz.Cross(side).Normalized();
        var hb = new Basis(side, up2, fz);
        if (_roll > 0) hb *= new Basis(Vector3.Back, _roll * 1.3f);
        // A strike pitches the head by up to 0.42 rad, and it sits 0.012 ahead of ring 0.
        _head.Transform = new(hb * new Basis(Vector3.Right, .42f * _strike * alive), _p[0] + hd2 * .012f);

        // At full strike the jaw drops by 1.08 rad; in death it sags 0.25.
        _jaw.Rotation = new(.03f - 1.08f * _strike * alive - .25f * _dead, 0, 0);
        _fangs.Visible = _strike > .15f;
        // The fangs swing from 1.3 rad folded to -0.25 rad erect as the strike completes.
        _fangs.Rotation = new(Mathf.Lerp(1.3f, -.25f, _strike), 0, 0);
        // The flick runs faster while rearing. The tongue shows only above 0.45, never mid-strike
        // or when dead.
        float flick = Mathf.Sin(_t * (raised ? 2.4f : 1.1f) + _seed);
        _tongue.Visible = !dead && _strike < .05f && flick > .45f;
        _tongue.Rotation = new(Mathf.Sin(_t * 23) * .5f, Mathf.Sin(_t * 17) * .12f, 0);
        // Scale ramps from 0.2 to full at flick ≥ 0.617, so the tongue shoots out.
        _tongue.Scale = Vector3.One * Mathf.Clamp((flick - .45f) * 6, .2f, 1);

        Vector3 td = _p[N] - _p[N - 1]; td = td.LengthSquared() > 1e-10f ? td.Normalized() : -fwd;
        // The shortest-arc rotation from Up to the tail direction has no single axis when that
        // direction points straight down, so a half-turn about X covers that case.
        Basis tb = td.Y < -.9995f ? new Basis(Vector3.Right, Mathf.Pi) : new Basis(new Quaternion(Vector3.Up, td));
        _rattle.Transform = new(tb, _p[N]);

        HeadAt = pos + (_p[0] + hd2 * .05f) * Big;   // ahead of the nose, where the fangs reach
        TailAt = pos + _p[N] * Big;
        // When coiled, ring 23 can sit off to one side of the coil, so three rings are averaged
        // for a more central point.
        MidAt = pos + (_coil > .5f ? (_p[23] + _p[34] + _p[15]) / 3f : _p[23]) * Big;
    }
}

/*
 * Plans a walled city on a height field, laid out along a gate direction, and records every piece
 * as data rather than building anything. The constructor fixes a frame of reference: _g points
 * toward the gate, _s runs across it, and L(along, across) turns local coordinates into world XZ.
 * Plan then sets the shared heights, CourtY, TerraceY and Base, and calls each Plan step in turn.
 * The steps add Parts (boxes, cylinders and spikes), Statues, Lights and WolfSpots, using two
 * seeded random streams so the same seed gives the same city. Free checks later placements against
 * the planned works and against the circles stored in _taken.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace ZaltaNia;

/// The Witch City — a walled capital planned along a chosen gate direction.
public sealed partial class WitchCity
{
    public const float Wall = 170f;
    /// <summary>
    /// Twenty units beyond the wall circle, giving a radius of 190.
    /// </summary>
    public const float Cleared = Wall + 20f;

    /// <summary>
    /// CourtY, TerraceY and Base are set in Plan before any Plan step runs, and WallY and GateY are
    /// set in PlanRampart. Later steps read these values, so the call order in Plan matters.
    /// </summary>
    public float CourtY, TerraceY, WallY, GateY, Base, PondY, YardY;
    public readonly List<Part> Parts = [];
    public readonly List<Statue> Statues = [];
    public readonly List<Tower> Towers = [];
    /// <summary>
    /// Kind tells apart the light sources added here: 0 avenue lamps, 1 colonnade, 2 fountain, 3
    /// stair cheeks, 4 hall doors, 5 the Heart and 6 braziers.
    /// </summary>
    public readonly List<(Vector2 At, float Y, int Kind)> Lights = [];
    public readonly List<(Vector2 Spot, float Y, float Yaw, int Tier)> WolfSpots = [];
    /// <summary>
    /// Circles (centre and radius) that Free treats as already occupied, with a 0.6 margin.
    /// </summary>
    readonly List<(Vector2 C, float R)> _taken = [];

    const int Segs = 96;
    /// <summary>
    /// One of 96 equal wall segments, 2π/96 ≈ 0.0654 rad each; segment 0 is centred on the gate
    /// direction.
    /// </summary>
    const float SegAng = Mathf.Pi * 2f / Segs;
    /// <summary>
    /// Also used as the radius of the wall bastions.
    /// </summary>
    const float GateHalf = 5.5f;

    static Vector2 Dir(float a) => new(Mathf.Cos(a), Mathf.Sin(a));

    /// <summary>
    /// Rise and depth of every step, shared by ring steps, stairs and the tower stairs. For
    /// example, 40 steps × 0.1875 = 7.5, which is exactly TerraceY − CourtY.
    /// </summary>
    const float StepUp = 0.1875f;
    const float Tread = 0.45f;

    const int Steps = 40;
    const float CourtA = 25f, CourtR = 64f;
    const float RingSteps = 18f;
    const float ApronS = -36f, ApronHalf = 44f;

    const float StairS = -52f, StairHalf = 9f;
    const float TerrS = -70f, TerrN = -110f, TerrHalf = 36f;
    const float KeepA = -127f, KeepR = 21f;
    const float ThroneA = -103f, HeartA = -92f;

    const float TowerA = -90f, TowerB = 62f, TowerR = 5f, TowerDeck = 2.6f;
    const int TurnSteps = 32, TowerDoor1 = 40, TowerDoor2 = 104;
    const float StaveAng = Mathf.Pi / 16f;
    const float PlotA = 45f, PlotB = 112f, PlotHalf = 28f;
    const float WolfLane = 76.5f;

    Vector3 _pelvis0 = new(0f, 0.95f, 0f), _pelvis = new(0f, 0.95f, 0f);

    static World _w;
    static WitchCity _live;
    static Node3D _looks, _solids;
    static Shader _stoneShader;

    /// <summary>
    /// Spatial shader that takes the brightness of the texture, the vertex colour or a flat grey,
    /// and maps it onto a fixed blue-grey range. Faces whose world normal points up (normal Y from
    /// 0.45 to 0.85) blend up to 90% toward near-white and become rougher. When cut is set, texels
    /// with alpha below 0.5 are discarded.
    /// </summary>
    const string StoneCode = "\nshader_type spatial;\nrender_mode cull_disabled;\nuniform sampler2D tex : source_color, filter_linear_mipmap;\nuniform bool has_tex = false;\nuniform bool vcol = false;\nuniform bool cut = false;\nvarying vec3 wn;\nvoid vertex() {\n\twn = normalize((MODEL_MATRIX * vec4(NORMAL, 0.0)).xyz);\n}\nvoid fragment() {\n\tvec4 t = has_tex ? texture(tex, UV) : vec4(1.0);\n\tif (cut && t.a < 0.5) {\n\t\tdiscard;\n\t}\n\tvec3 src = has_tex ? t.rgb : (vcol ? COLOR.rgb : vec3(0.5));\n\tfloat l = dot(src, vec3(0.30, 0.59, 0.11));\n\tvec3 c = vec3(0.40, 0.44, 0.52) * mix(0.55, 1.25, clamp(l * 1.6, 0.0, 1.0));\n\tfloat f = smoothstep(0.45, 0.85, wn.y) * 0.9;\n\tALBEDO = mix(c, vec3(0.90, 0.94, 1.0), f);\n\tROUGHNESS = mix(0.62, 0.92, f);\n}";

    const float Tall = 1.22f;
    const float StaffGrip = 1.28f;
    const float StaffLen = 2.35f;
    const float SitStand = -100.7f;
    const float SitHips = -102.22f;

    RealBody _witch;
    Node3D _witchNode, _dress, _cloak, _skirt, _lap, _staff, _staffHead, _veil, _beam, _ring;
    OmniLight3D _staffLight;
    CpuParticles3D _flurry;
    Vector2 _wAt;
    float _wYaw, _wT, _wCast, _wSit, _wSpeed, _headYaw, _headPitch, _cloakLift;
    int _wLeg;
    bool _wArrived;
    public string Hold;
    float _castGlow;

    const float LaneHalf = 2.18f;
    static int _wtStep, _wtWp, _wtTrial, _wtDone, _wtBad;
    static float _wtT, _wtPhaseT, _wtWorst, _wtPen;
    static List<Vector3> _wtPath;
    static List<(string What, Vector3 From, Vector2 Toward)> _wtTrials;
    static StandardMaterial3D _iceMat, _clearMat;

    Node3D _root, _far, _near;
    int _lights;
    Node3D _heart;

    readonly List<(Node3D, Vector2, float, float, float, float)> _wisps = [];
    Clay _ice = new() { Grain = 0.05f };
    Clay _mat = new() { Grain = 0.06f };
    Clay _gl = new() { Grain = 0f };
    Clay _clear = new() { Grain = 0.02f };
    readonly Queue<Action> _todo = new();
    readonly Random _rand = new(777);
    readonly List<(Node3D, float, float)> _flames = [];
    readonly List<(OmniLight3D, float, float)> _flicker = [];
    readonly List<(Node3D, Basis, float, float)> _banners = [];

    /// <summary>
    /// Point at ground height plus up. The 2D Y coordinate becomes world Z.
    /// </summary>
    Vector3 At(Vector2 p, float up = 0f) => new(p.X, _h(p.X, p.Y) + up, p.Y);
    static Vector3 Up3(Vector2 p, float y) => new(p.X, y, p.Y);
    static Vector3 Flat(Vector2 d, float y = 0f) => new(d.X, y, d.Y);
    /// <summary>
    /// Rotation about Up by π/2 − a, which turns a 2D heading angle into a Godot basis.
    /// </summary>
    static Basis Face(float a) => new(Vector3.Up, Mathf.Pi / 2f - a);
    /// <summary>
    /// Yaw whose −Z forward, Godot's facing axis, points along d in the XZ plane. Because it uses
    /// atan2, d need not be normalised.
    /// </summary>
    static float YawTo(Vector2 d) => Mathf.Atan2(-d.X, -d.Y);

    void Box(Vector2 p, float lo, float hi, float sx, float sz, float ang, Look look, int tag = 0)
    {
        // Parts 0.02 tall or shorter are dropped, so callers can pass ranges that collapse without
        // checking first.
        if (hi - lo <= 0.02f) return;
        Parts.Add(new Part { Shape = 0, P = p, Lo = lo, Hi = hi, Sx = sx, Sz = sz, Ang = ang, Look = look, Tag = tag });
    }

    /// A box given as along-the-gate range x across-the-gate range — how walls and plots read.
    void BoxL(float a0, float a1, float b0, float b1, float lo, float hi, Look look, int tag = 0)
    {
        // The midpoint of both ranges goes through L. The across span becomes Sx and the along
        // span Sz, turned by the gate angle, and Abs makes the order of the bounds irrelevant. For
        // example, BoxL(-72,-70,18,23,…) is centred at L(-71,20.5), 5 wide and 2 deep.
        Box(L((a0 + a1) * 0.5f, (b0 + b1) * 0.5f), lo, hi, Mathf.Abs(b1 - b0), Mathf.Abs(a1 - a0), _gAng, look, tag);
    }

    void Cyl(Vector2 p, float r, float lo, float hi, Look look, int tag = 0)
    {
        if (hi - lo <= 0.02f) return;
        Parts.Add(new Part { Shape = 1, P = p, Lo = lo, Hi = hi, R = r, Look = look, Tag = tag });
    }

    public const float GoblinRadius = 0.45f;

    /// A six-sided spike standing along dir from its foot, turned about its own axis.
    void Spike(Vector3 foot, float h, float r, Vector3 dir, float turn, int tag = 0)
    {
        dir = dir.Normalized();
        // Near-vertical directions use identity, because the arc from Up to an almost equal vector
        // is not well defined.
        var up = dir.Y > 0.9995f ? Basis.Identity : new Basis(new Quaternion(Vector3.Up, dir));
        // The unit spike is scaled to radius r and height h, spun by turn about its own axis,
        // tilted onto dir and moved to foot.
        var xf = new Transform3D(up * new Basis(Vector3.Up, turn) * Basis.FromScale(new Vector3(r, h, r)), foot);
        var v = new Vector3[19];
        // Three hexagonal rings, whose radius and height come from SpikeProfile, make vertices
        // 0–17. Vertex 18 is the apex at local height 1.
        for (int ri = 0; ri < 3; ri++)
            for (int k = 0; k < 6; k++)
            {
                float a = k * Mathf.Pi * 2f / 6;
                v[ri * 6 + k] = xf * new Vector3(Mathf.Cos(a) * SpikeProfile[ri].Item1, SpikeProfile[ri].Item2, Mathf.Sin(a) * SpikeProfile[ri].Item1);
            }
        v[18] = xf * new Vector3(0, 1, 0);
        Parts.Add(new Part
        {
            Shape = 2,
            P = new(foot.X, foot.Z),
            Lo = foot.Y - h * 0.1f,
            Hi = foot.Y + h,
            R = r,
            Pts = v,
            Xf = xf,
            Look = Look.Spike,
            Tag = tag,
        });
    }

    /// <summary>
    /// Finds the lowest and highest ground in a disc of radius r. It samples the centre plus 4
    /// rings of 12 points at r/4, r/2, 3r/4 and r, for 49 samples. Each ring is turned by its own
    /// index in radians so the sample points do not line up.
    /// </summary>
    void Ground(Vector2 c, float r, out float lo, out float hi)
    {
        lo = hi = G(c);
        for (int ring = 1; ring <= 4; ring++)
            for (int k = 0; k < 12; k++)
            {
                var p = c + Dir(k * Mathf.Pi * 2f / 12 + ring) * (r * ring / 4f);
                float y = G(p);
                lo = Mathf.Min(lo, y);
                hi = Mathf.Max(hi, y);
            }
    }

    // ---- planning --------------------------------------------------------------

    Pcg _rp, _rv;
    readonly Vector2 _g, _s;
    readonly float _gAng;
    readonly Func<float, float, float> _h;
    readonly long _seed;

    public WitchCity(long seed, Func<float, float, float> height, Vector2 gate)
    {
        _seed = seed;
        _h = height;
        _g = gate.Normalized();
        // _g turned 90° counter-clockwise, so L(a, b) is always a right-handed gate frame.
        _s = new Vector2(-_g.Y, _g.X);
        _gAng = Mathf.Atan2(_g.Y, _g.X);
        // Placement (_rp) and variation (_rv) use separately hashed seeds, so draws from one never
        // shift the other.
        _rp = new Pcg(Pcg.Hash(seed, 9101, 55));
        _rv = new Pcg(Pcg.Hash(seed, 9102, 56));
        Plan();
    }

    Vector2 L(float along, float across) => _g * along + _s * across;
    float G(Vector2 p) => _h(p.X, p.Y);

    /// Whether something of this radius may stand at p, clear of the planned works and of what is taken.
    bool Free(Vector2 p, float rad)
    {
        // f is the distance along the gate axis and s the distance across it. These coordinates
        // let the exclusion zones below be written as plain bands.
        float f = p.Dot(_g), s = p.Dot(_s);
        if (p.Length() > WitchCity.Wall - 11f - rad) return false;
        // Keeps a 26-wide band plus the radius clear along the avenue, on the gate side of the
        // centre only.
        if (Mathf.Abs(s) < 13f + rad && f > 0f) return false;
        if ((p - L(CourtA, 0f)).Length() < CourtR + 16.5f + rad) return false;
        if (f < ApronS + 12f && Mathf.Abs(s) < ApronHalf + 12f + rad) return false;
        // The keep is excluded with the court radius, 64, plus rad.
        if ((p - L(KeepA, 0f)).Length() < CourtR + rad) return false;
        foreach (float side in new[] { 1f, -1f })
            if ((p - L(TowerA, side * TowerB)).Length() < 22f + rad)
                return false;
            else if (Mathf.Abs(f - TowerA) < 8f + rad && Mathf.Abs(s) < TowerB)
                return false;
        foreach (float side in new[] { 1f, -1f })
        {
            if (Mathf.Abs(f - PlotA) < PlotHalf + 5f + rad && Mathf.Abs(s - side * PlotB) < PlotHalf + 5f + rad) return false;
        }
        // Anything recorded in _taken also blocks, with a 0.6 gap.
        foreach ((Vector2 c, float r) in _taken)
            if ((c - p).Length() < r + rad + 0.6f) return false;
        return true;
    }

    readonly List<Wolf> _wolves = [];

    void AddStatue(Vector2 p, int kind, float size, float y, float yaw)
    {
        // Style is a draw from the placement stream, kept below 100000.
        Statues.Add(new Statue { P = p, Kind = kind, Size = size, Y = y, Style = (int)(_rp.NextU() % 100000), Yaw = yaw });
    }

    void Plan()
    {
        var cc = L(CourtA, 0f);
        Ground(cc, 74f, out float cLo, out float cHi);
        Ground(L(-73f, 0f), 50f, out float tLo, out float tHi);
        Ground(L(KeepA, 0f), 50f, out float kLo, out float kHi);
        // The court floor is set 0.75 above the highest ground sampled under both the court and
        // the terrace, so neither disc is buried.
        CourtY = Mathf.Max(cHi, tHi) + 0.75f;
        TerraceY = CourtY + 7.5f;
        // Foundations start 4 below the lowest ground under the court, terrace and keep, so their
        // blocks reach down into sloping terrain.
        Base = Mathf.Min(cLo, Mathf.Min(tLo, kLo)) - 4f;
        PlanRampart();
        PlanAvenue();
        PlanCourt(cc);
        PlanTerrace();
        PlanTowers();
        PlanKeep();
        PlanGarden();
        PlanKennels();
        PlanWard();
    }

    float SegMid(int i) => _gAng + i * SegAng;

    void PlanRampart()
    {
        float hi = float.MinValue;
        // The walkway height is the highest ground at the 96 segment centres plus 8.5, which keeps
        // the top of the wall level all the way round.
        for (int i = 0; i < Segs; i++) hi = Mathf.Max(hi, G(Dir(SegMid(i)) * Wall));
        WallY = hi + 8.5f;
        GateY = G(L(Wall, 0f));
        var pyramids = new[] { 7, 31, 66, 90 };
        // Side of the polygon that circumscribes the circle, 2·170·tan(SegAng/2) ≈ 11.13, plus
        // 0.08 so neighbouring segments overlap instead of leaving slits.
        float len = 2f * Wall * Mathf.Tan(SegAng * 0.5f) + 0.08f;
        for (int i = 0; i < Segs; i++)
        {
            float ang = SegMid(i);
            var p = Dir(ang) * Wall;
            float lo = G(p);
            // Segment 0 is only a lintel from 6.5 above the gate's ground up to the walkway, which
            // leaves the opening beneath it.
            if (i == 0)
                Box(p, GateY + 6.5f, WallY, len, 4f, ang, Look.Lintel); // the gate's opening
            else
                Box(p, lo - 3f, WallY, len, 4f, ang, Look.Rampart, i);

            Box(Dir(ang) * (Wall + 1.7f), WallY, WallY + 1.9f, len + 0.12f, 0.6f, ang, Look.Parapet, i);
            bool chewed = false;
            // The inner kerb is left out of each stair segment and of the segment after it.
            foreach (int py in pyramids) chewed |= i == py || i == py + 1;
            if (!chewed) Box(Dir(ang) * (Wall - 1.75f), WallY, WallY + 1f, len - 0.1f, 0.5f, ang, Look.Kerb, i);
            // i % 8 == 4 gives 12 bastions, at segments 4, 12, … 92, standing 6.5 outside the wall
            // line.
            if (i % 8 == 4) Cyl(Dir(ang) * (Wall + 6.5f), GateHalf, lo - 3f, WallY + 8f, Look.Bastion, i);
        }
        // the two turrets flanking the gate
        foreach (float side in new[] { 1.3f, -1.3f })
            Cyl(Dir(_gAng + side * SegAng) * (Wall + 5.5f), 6.5f, GateY - 3f, WallY + 13f, Look.Bastion,
                side > 0 ? 1000 : 1001);

        // inside stairs up onto the walkway
        foreach (int py in pyramids)
        {
            float a = SegMid(py);
            var p = Dir(a) * (Wall - 3.8f);
            // Tangent to the wall, pointing toward higher angles, so each stair runs along the
            // inside of the rampart.
            var across = new Vector2(-Mathf.Sin(a), Mathf.Cos(a));
            for (int k = 0; k < 90; k++)
            {
                var c = p + across * ((k + 0.5f) * Tread);
                float top = WallY - (k + 1) * StepUp;
                float gr = G(c);
                // Steps go down from the walkway by 0.1875 each and stop once a top would be more
                // than 0.4 below the ground. The cap of 90 steps is a drop of 16.875.
                if (top < gr - 0.4f) break;
                Box(c, gr - 2f, top, Tread + 0.04f, 3.4f, a, Look.Step, k);
            }
        }
    }

    void PlanAvenue()
    {
        // lamps along both sides of the avenue
        for (float f = 156f; f > 101f; f -= 14f)
            foreach (float side in new[] { 1f, -1f })
            {
                var p = L(f, side * 9.5f);
                float gr = G(p);
                Cyl(p, 0.45f, gr - 1f, gr + 3.4f, Look.Lamp);
                Lights.Add((p, gr + 3.4f, 0));
            }
        // statues on plinths either side of the avenue, facing down it
        foreach (float f in new[] { 147f, 118f })
            foreach (float side in new[] { 1f, -1f })
            {
                var p = L(f, side * 20f);
                Ground(p, 4.5f, out float lo, out float hi);
                // A plinth 7.6 deep along the axis and 5.4 wide, founded 1.5 under the lowest
                // ground and topped 0.9 over the highest.
                BoxL(f - 3.8f, f + 3.8f, side * 20f - 2.7f, side * 20f + 2.7f, lo - 1.5f, hi + 0.9f, Look.Plinth);
                AddStatue(p, 2, _rp.Range(1.05f, 1.25f), hi + 0.9f, YawTo(_g));
            }
    }

    void PlanCourt(Vector2 cc)
    {
        Cyl(cc, CourtR, Base, CourtY, Look.Court, 0);
        // Each ring is 0.45 wider and 0.1875 lower than the one inside it. Ring 18 reaches radius
        // 72.1 at CourtY − 3.375.
        for (int k = 1; k <= RingSteps; k++)
            Cyl(cc, CourtR + k * Tread, Base, CourtY - k * StepUp, Look.RingStep, k);

        // colonnade round the court, left open where the gate axis crosses it
        int n = 36;
        var ring = new List<Vector2>();
        for (int k = 0; k < n; k++)
        {
            var p = cc + Dir(_gAng + (k + 0.5f) * Mathf.Pi * 2f / n) * 60f;
            // Posts within 12 of the gate axis are skipped. With 36 posts at radius 60, the posts
            // at ±5° from the axis sit 5.2 across and are dropped, while the posts at ±15° sit
            // 15.5 across and are kept.
            bool joint = Mathf.Abs((p - cc).Dot(_s)) > 12f;
            if (!joint)
            {
                // Clearing the list at a gap stops a beam from bridging the gap.
                ring.Clear();
                continue;
            }
            float ang = Mathf.Atan2(p.Y - cc.Y, p.X - cc.X);
            Box(p, CourtY, CourtY + 0.9f, 1.9f, 1.9f, ang, Look.Plinth, 1);
            Cyl(p, 0.7f, CourtY + 0.9f, CourtY + 8.2f, Look.Column, 0);
            Box(p, CourtY + 8.2f, CourtY + 8.9f, 2.0f, 2.0f, ang, Look.Beam, 1);

            if (ring.Count > 0)
            {
                var prev = ring[^1];
                // Neighbouring posts are about 10.5 apart (2π·60/36), so each is joined to the
                // previous one. The 1.6 added length lets the beams overlap at the posts.
                if ((prev - p).Length() < 12f)
                {
                    var d = p - prev;
                    Box((p + prev) * 0.5f, CourtY + 8.9f, CourtY + 10.1f, 1.5f, d.Length() + 1.6f,
                        Mathf.Atan2(d.Y, d.X), Look.Beam);
                }
            }
            ring.Add(p);
            if (k % 3 == 1) Lights.Add((p, CourtY + 10.1f, 1));
        }

        // the fountain at the court's centre
        Cyl(cc, 6.2f, CourtY, CourtY + 1f, Look.Fountain, 0);
        Cyl(cc, 1.5f, CourtY + 1f, CourtY + 3.4f, Look.Fountain, 1);
        Cyl(cc, 3.3f, CourtY + 3.4f, CourtY + 4f, Look.Fountain, 2);
        Cyl(cc, 0.85f, CourtY + 4f, CourtY + 6f, Look.Fountain, 3);
        Cyl(cc, 1.9f, CourtY + 6f, CourtY + 6.5f, Look.Fountain, 4);
        Lights.Add((cc, CourtY + 6.5f, 2));

        // six great plinths round the fountain, their statues facing inward
        var focus = L(-76f, 0f);
        var big = new List<Vector2>();
        for (int i = 0; i < 6; i++)
        {
            // Offset by half a sector, so no plinth stands on the gate axis. Plinth and statue are
            // turned by a + π to face the fountain.
            float a = _gAng + (i + 0.5f) * Mathf.Pi * 2f / 6;
            var p = cc + Dir(a) * 41f;
            Box(p, CourtY, CourtY + 0.8f, 5.4f, 7.6f, a + Mathf.Pi, Look.Plinth, 0);
            AddStatue(p, 2, _rp.Range(1.1f, 1.3f), CourtY + 0.8f, YawTo(Dir(a + Mathf.Pi)));
            big.Add(p);
        }

        // rings of small statues, mostly turned toward the terrace
        foreach (float r in new[] { 16f, 27f, 52f })
        {
            // The rings hold about one statue per 7.5 of circumference: 13, 23 and 44 statues at
            // radii 16, 27 and 52.
            int count = Mathf.RoundToInt(Mathf.Pi * 2f * r / 7.5f);
            float phase = _rp.Range(0f, 1f);
            for (int i = 0; i < count; i++)
            {
                var p = cc + Dir(_gAng + (i + phase) * Mathf.Pi * 2f / count) * (r + _rp.Range(-1f, 1f));
                float size = _rp.Range(0.95f, 1.2f);
                // About a fifth of the statues turn roughly away from the terrace, and the rest
                // face it within ±0.5 rad.
                float turn = _rp.NextF() < 0.2f ? Mathf.Pi + _rp.Range(-0.5f, 0.5f) : _rp.Range(-0.5f, 0.5f);
                // Size and turn have already been drawn, so skipped positions still use up the
                // same number of random draws.
                bool free = Mathf.Abs((p - cc).Dot(_s)) > 9f;
                foreach (var b in big) free &= (b - p).Length() > 7.5f;
                if (!free) continue;
                Cyl(p, 0.78f, CourtY, CourtY + 0.45f, Look.Pedestal, 0);
                // focus lies on the terrace axis at −76, so unturned statues look toward the
                // terrace hall.
                AddStatue(p, 0, size, CourtY + 0.45f, YawTo((focus - p).Normalized().Rotated(turn)));
            }
        }
    }

    // ---- the terrace of the Heart -------------------------------------------------

    void PlanTerrace()
    {
        float y = CourtY, top = TerraceY;

        // apron block under the terrace
        BoxL(TerrN, ApronS, -44f, ApronHalf, Base, y, Look.Apron);

        // stepped edges of the apron
        for (int k = 1; k <= RingSteps; k++)
        {
            // Step k sits d = k·0.45 beyond the apron's edge and k·0.1875 lower. Two side strips
            // and one strip at the court end wrap three sides of the apron.
            float d = k * Tread, gr = y - k * StepUp;
            BoxL(TerrN, ApronS + d, ApronHalf + d - Tread, ApronHalf + d, Base, gr, Look.Step, 100 + k);
            BoxL(TerrN, ApronS + d, -44f - d, -44f - d + Tread, Base, gr, Look.Step, 100 + k);
            BoxL(ApronS + d - Tread, ApronS + d, -44f - d, ApronHalf + d, Base, gr, Look.Step, 100 + k);
        }

        // the stair up to the terrace, with lit cheeks every ten steps
        for (int k = 0; k < Steps; k++)
            BoxL(StairS - (k + 1) * Tread, StairS - k * Tread,
                -StairHalf, StairHalf, y, y + (k + 1) * StepUp, Look.Step, 200 + k);
        const int run = 10;
        for (int j = 0; j < 4; j++)
        {
            float a0 = StairS - j * run * Tread;
            // Each cheek stands 1 above the top step of its run of ten. For j = 0 that is y +
            // 2.875, over along −56.5 to −52.
            float th = y + (j + 1) * run * StepUp + 1f;
            foreach (float side in new[] { 1f, -1f })
            {
                BoxL(a0 - run * Tread, a0, side * StairHalf, side * (StairHalf + 2f), y, th, Look.Cheek, j);
                Lights.Add((L(a0 - run * Tread * 0.5f, side * 10f), th, 3));
            }
        }

        // wolf posts either side of the stair's foot
        foreach (float side in new[] { 1f, -1f })
        {
            BoxL(-51.8f, -48.8f, side * 8.5f, side * 11.5f, y, y + 1.3f, Look.Plinth, 2);
            WolfSpots.Add((L(-50.3f, side * 10f), y + 1.3f, YawTo(_g), 2));
            // Tagged 7 and sized 0.6 by 1.6, standing on the post's top.
            Cyl(L(-50.25f, side * 10f), 0.6f, y + 1.3f, y + 2.9f, Look.Hidden, 7);
        }

        // terrace deck, and the front wall of the hall beneath it
        BoxL(TerrN, TerrS, ApronS, TerrHalf, top - 1f, top, Look.Slab);
        // The front wall leaves two gaps, from 18 to 23 across on each side, as doorways into the
        // hall.
        foreach (var (a0, a1) in new[] { (ApronS, -23f), (-18f, RingSteps), (23f, TerrHalf) })
            BoxL(-72f, TerrS, a0, a1, y, top - 1f, Look.Wall, 1);

        // the hall under the deck: side walls, pillars, ice, gold and chests
        foreach (float side in new[] { 1f, -1f })
        {
            // These blocks fill the doorway gaps from 4.2 above the court floor upward, so each
            // opening is 5 wide and 4.2 high.
            BoxL(-72f, TerrS, side * RingSteps, side * 23f, y + 4.2f, top - 1f, Look.Wall, 2);
            BoxL(TerrN, -72f, side * 34f, side * TerrHalf, y, top - 1f, Look.Wall, 1);
            Lights.Add((L(-69.6f, side * 20.5f), y + 4.6f, 4));

            for (int k = 0; k < 6; k++)
            {
                var pp = L(-77f - k * 5.6f, side * 12f);
                Cyl(pp, 1.35f, y, y + 0.5f, Look.Pedestal, 1);
                Cyl(pp, 1.0f, y + 0.5f, top - 1f, Look.Pillar);
            }

            for (int k = 0; k < 5; k++)
            {
                var pos = L(-78f - k * 6.5f, side * 29.5f);
                Box(pos, y, y + 2.3f, 1.6f, 1.6f, _gAng, Look.IceBlock);
                // Statues among the ice blocks face the hall's centre line (−_s·side), with up to
                // ±0.4 of random turn.
                AddStatue(pos, 3, _rp.Range(0.95f, 1.1f), y + 0.12f, YawTo(-_s * side) + _rp.Range(-0.4f, 0.4f));
            }

            Cyl(L(-104f, side * 22f), 2.3f, y, y + 0.85f, Look.Gold, 0);
            Box(L(-105.5f, side * 16.5f), y, y + 0.8f, 1.3f, 0.85f, _gAng + side * 0.5f, Look.Chest, 0);
            Box(L(-101.5f, side * 26.5f), y, y + 0.8f, 1.3f, 0.85f, _gAng - side * 0.9f, Look.Chest, 0);
        }
        BoxL(TerrN, -108f, -34f, 34f, y, top - 1f, Look.Wall, 1);

        // THE HEART, on a two-step dais in the hall
        Cyl(L(HeartA, 0f), 4.4f, y, y + 1 * StepUp, Look.Dais, 0);
        Cyl(L(HeartA, 0f), 3.9f, y + 1 * StepUp, y + 2 * StepUp, Look.Dais, 0);
        // Two dais steps of one StepUp each, then a 1.1-radius pedestal reaching 1.3 above the
        // hall floor. The light sits 2.1 above the pedestal.
        Cyl(L(HeartA, 0f), 1.1f, y + 2 * StepUp, y + 1.3f, Look.Pedestal, 2);
        Lights.Add((L(HeartA, 0f), y + 3.4f, 5));

        foreach (float side in new[] { 1f, -1f })
        {
            // rails round the terrace deck
            BoxL(-70.5f, TerrS, side * 11f, side * TerrHalf, top, top + 1.1f, Look.Rail);
            BoxL(-88f, TerrS, side * 35.5f, side * TerrHalf, top, top + 1.1f, Look.Rail);
            BoxL(TerrN, HeartA, side * 35.5f, side * TerrHalf, top, top + 1.1f, Look.Rail);
            BoxL(TerrN, TerrN + 0.5f, side * 14.2f, side * TerrHalf, top, top + 1.1f, Look.Rail);

            // braziers
            foreach (var (x, z) in new[] { (-73.5f, 14f), (-86f, 31f), (-104f, 24f) })
            {
                var bp = L(x, side * z);
                Cyl(bp, 0.7f, top, top + 1.3f, Look.Brazier, 0);
                Lights.Add((bp, top + 1.3f, 6));
            }

            // columns flanking the throne
            Cyl(L(-98f, side * 4.6f), 0.42f, top, top + 6.6f, Look.Column, 1);
            Cyl(L(-105.2f, side * 4.6f), 0.42f, top, top + 6.6f, Look.Column, 1);

            // the throne's arms
            BoxL(-103.2f, -101.5f, side * 1.25f, side * 1.75f, top + StepUp * 3f, top + StepUp * 3f + 1f, Look.Throne, 1);
        }

        // THE THRONE, on three steps, with seat, back and canopy beam
        for (int i = 0; i < 3; i++)
            BoxL(-105.9f, -96.8f - i * 0.45f, -6f + i * 0.45f, 6f - i * 0.45f, top + i * StepUp, top + (i + 1) * StepUp, Look.Dais, 1);
        BoxL(-103.2f, -101.5f, -1.25f, 1.25f, top + 0.5625f, top + 0.5625f + 0.7f, Look.Throne, 0);
        BoxL(-104.1f, -103.2f, -1.9f, 1.9f, top + 0.5625f, top + 0.5625f + 6.2f, Look.Throne, 2);
        // At 6.6 to 7.1 above the deck, this beam rests on the four 6.6-tall flanking columns,
        // which stand at along −98 and −105.2, inside its span.
        BoxL(-105.9f, -97.3f, -5.3f, 5.3f, top + 6.6f, top + 7.1f, Look.Beam, 2);

        // railed overlooks out from both sides of the terrace, each on a pillar
        foreach (float side in new[] { 1f, -1f })
        {
            const float off = 54.800003f;
            BoxL(HeartA, -88f, side * 35.4f, side * off, top - 0.7f, top, Look.Slab, 1);
            BoxL(HeartA, -91.7f, side * TerrHalf, side * (off - 0.5f), top, top + 1.1f, Look.Rail, 1);
            BoxL(-88.3f, -88f, side * TerrHalf, side * (off - 0.5f), top, top + 1.1f, Look.Rail, 1);
            // The pillar stands at TowerA, halfway across the overlook (45.4), and holds up the
            // underside of the slab from Base.
            Cyl(L(TowerA, side * (TerrHalf + off) * 0.5f), 1.3f, Base, top - 0.7f, Look.Pillar, 1);
        }
    }

    /// <summary>
    /// 2π divided by π/16 is 32, so TurnSteps steps make exactly one full turn of a tower stair.
    /// </summary>
    public float StepAng(Tower t, int i) => t.Yaw + i * StaveAng;

    /// <summary>
    /// Level 0 is the tower's ground. Level 1 is 40 steps up, 7.5, and every higher level is 104
    /// steps up, 19.5.
    /// </summary>
    float TowerLevel(Tower t, int k) => t.Ground + DoorStep(k) * StepUp;

    static int DoorStep(int k) => k switch
    {
        0 => 0,
        1 => TowerDoor1,
        _ => TowerDoor2,
    };
}

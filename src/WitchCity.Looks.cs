/*
 * Builds the level's visible geometry under one root. Structural parts are drawn group by group
 * and flushed under a "Far" or "Near" node, then gate, keep, court, terrace, vault, garden and
 * lamp detail is added, each batch followed by a named Flush under its parent. The drawing helpers
 * feed shared builders such as _mat, _ice and _gl, so each batch must reach a Flush before the
 * next batch's calls, or its geometry leaves in the next named chunk. A snow emitter is added
 * straight under the root, and the witch and statues are deferred as actions on _todo.
 */
using System;
using Godot;
namespace ZaltaNia;

/// <summary>
/// The city's looks: batches the structural parts into far and near meshes, then
/// dresses the gate, keep, court, terrace, heart vault and lamps, adds falling
/// snow and queues the witch, wolves, wisps and statues.
/// </summary>
public sealed partial class WitchCity
{
    /// <summary>
    /// Assigns _root, _far and _near before any helper runs, since the helpers and Light read them.
    /// Each call adds a fresh Far and Near pair to the given root.
    /// </summary>
    public void BuildLooks(Node3D root)
    {
        _root = root;
        _far = new Node3D { Name = "Far" };
        _near = new Node3D { Name = "Near" };
        root.AddChild(_far);
        root.AddChild(_near);

        // parts are drawn in groups so each group flushes into its own meshes
        Look[][] groups =
        {
            new[] { Look.Rampart, Look.Parapet, Look.Kerb, Look.Lintel },
            new[] { Look.Bastion, Look.Keep, Look.Spire },
            new[] { Look.Stave, Look.Tread_, Look.Deck, Look.Post },
            new[] { Look.Apron, Look.Wall, Look.Slab, Look.Cheek, Look.Rail },
            new[] { Look.Court, Look.RingStep, Look.Step },
            new[] { Look.Plinth, Look.Column, Look.Beam, Look.Pedestal, Look.Fountain, Look.Lamp },
            new[] { Look.Pillar, Look.Dais, Look.Throne, Look.Brazier, Look.Gold, Look.Chest },
            new[] { Look.Spike },
            new[] { Look.Hedge, Look.Trunk, Look.Bench, Look.Pond },
            new[] { Look.Kennel, Look.Fence, Look.Sleigh },
        };
        // Groups 0 to 3 go under _far and groups 4 onward under _near. The group index also names
        // the chunk, so group 5 flushes as "Parts5".
        for (int group = 0; group < groups.Length; group++)
        {
            int count = 0;
            // Every group rescans the whole Parts collection and keeps only parts whose Look is in
            // that group's array. A Look listed in no group is never drawn, and one listed in two
            // groups would be drawn twice.
            foreach (var part in Parts)
            {
                if (Array.IndexOf(groups[group], part.Look) < 0) continue;
                Draw(part);
                // A mid-group Flush every 220 matching parts caps how much builds up. With 500
                // matching parts, flushes follow parts 220 and 440, and the closing call below
                // takes the last 60. When the count is an exact multiple of 220, the closing Flush
                // runs right after a mid-group one with no Draw in between.
                if (++count % 220 == 0)
                    Flush(group < 4 ? _far : _near, "Parts" + group);
            }
            Flush(group < 4 ? _far : _near, "Parts" + group);
        }

        // GateLooks flushes itself as "Gate", but KeepLooks does not, so the keep's geometry
        // leaves with the "Keep" flush under _far.
        GateLooks();
        KeepLooks();
        Flush(_far, "Keep");
        CourtLooks();
        Flush(_near, "Court");
        TerraceLooks();
        Flush(_near, "Terrace");
        // VaultLooks flushes its floor marks internally, so only GardenLooks' drawing needs the
        // "Garden" flush that follows.
        VaultLooks();
        GardenLooks();
        Flush(_near, "Garden");
        LightLooks();
        Flush(_near, "Lights");

        // drifting snow over the court
        var snow = new CpuParticles3D
        {
            Position = Up3(L(5f, 0f), CourtY + 10f),
            Amount = 260,
            Lifetime = 9,
            Preprocess = 9,
            Direction = Vector3.Down,
            Spread = 40f,
            Gravity = new Vector3(0.1f, -0.25f, 0.05f),
            InitialVelocityMin = 0.1f,
            InitialVelocityMax = 0.5f,
            EmissionShape = CpuParticles3D.EmissionShapeEnum.Box,
            EmissionBoxExtents = new Vector3(90f, 9f, 90f),
        };
        // Preprocess equals Lifetime, so the box is already full of snow when first shown. The
        // extra margin keeps the 180-wide emission box from being culled while its origin is off
        // screen.
        snow.ExtraCullMargin = 100f;
        // Each flake is a tiny low-poly unshaded sphere. Albedo channels above 1 make it brighter
        // than plain white.
        snow.Mesh = new SphereMesh
        {
            Radius = 0.035f, Height = 0.07f, RadialSegments = 4, Rings = 2,
            Material = new StandardMaterial3D
            {
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                AlbedoColor = new Color(1.6f, 1.8f, 2f, 1f),
            },
        };
        // Parented to _root, not _far or _near, so it stays apart from the mesh chunks.
        _root.AddChild(snow);

        // The witch and each statue are deferred to _todo and run later by whatever drains that
        // queue. MakeWolves and MakeWisps are called directly here.
        _todo.Enqueue(MakeWitch);
        MakeWolves();
        MakeWisps();
        foreach (var statue in Statues)
        {
            // The copy gives each lambda its own statue. A C# foreach variable is already fresh
            // per iteration, so this only makes that explicit.
            var s = statue;
            _todo.Enqueue(() => MakeStatue(s));
        }
    }

    /// <summary>
    /// Draws the portcullis, icicles, the star glyph and banners, and flushes all of it under _far
    /// as "Gate".
    /// </summary>
    private void GateLooks()
    {
        var gate = Up3(L(Wall, 0f), 0f);
        var side = Flat(_s, 0f);
        var outward = Flat(_g, 0f);
        float top = GateY + 6.5f;

        // the portcullis teeth
        for (int i = 0; i <= 12; i++)
        {
            // Thirteen teeth, i from 0 to 12, are spread evenly over 10.4 units. i = 0 and i = 12
            // sit at offsets -5.2 and 5.2, and i = 6 is centred.
            var tip = gate + side * Mathf.Lerp(-5.2f, 5.2f, i / 12f) + Vector3.Up * top;
            // Each tooth is two segments: one from the top down 1.3, then one on to 1.75 below,
            // whose last radius argument is 0.
            _mat.Tube(tip, tip - Vector3.Up * 1.3f, 0.07f, 0.07f, Iron * 2f, 4, false, null);
            _mat.Tube(tip - Vector3.Up * 1.3f, tip - Vector3.Up * 1.75f, 0.09f, 0f, Iron * 2.5f, 4, false, null);
        }
        // Two cross bars span the full gate width at 0.35 and 0.95 below the top.
        foreach (float drop in new[] { 0.35f, 0.95f })
            _mat.Tube(gate - side * GateHalf + Vector3.Up * (top - drop), gate + side * GateHalf + Vector3.Up * (top - drop), 0.06f, 0.06f, Iron * 2f, 4, false, null);
        Icicles(gate - side * GateHalf + outward * 2f + Vector3.Up * top, gate + side * GateHalf + outward * 2f + Vector3.Up * top, 1.2f, 26);

        // a glowing star above the arch
        var glyph = gate + outward * 2.03f + Vector3.Up * ((top + WallY) * 0.5f);
        for (int i = 0; i < 3; i++)
        {
            // Three strokes at 0, 60 and 120 degrees in the side-and-up plane cross at one point
            // and make a six-pointed star. Each stroke is 3 long and 0.24 wide.
            float ang = i * Mathf.Pi / 3f;
            var along = (side * Mathf.Cos(ang) + Vector3.Up * Mathf.Sin(ang)) * 1.5f;
            var across = (side * -Mathf.Sin(ang) + Vector3.Up * Mathf.Cos(ang)) * 0.12f;
            Quad(_gl, glyph - along - across, glyph + along - across, glyph + along + across, glyph - along + across, outward, Cold);
        }

        // banners on the gate towers and on every few bastions
        foreach (var part in Parts)
        {
            // Bastions tagged 1000 and 1001 get tall banners at WallY + 9. Their facing is blended
            // 0.15 toward the point L(Wall, 0f), so the pair turn slightly toward it.
            if (part.Look == Look.Bastion && (part.Tag == 1000 || part.Tag == 1001))
            {
                var face = (_g + (L(Wall, 0f) - part.P).Normalized() * 0.15f).Normalized();
                Banner(Up3(part.P + face * (part.R + 0.02f), WallY + 9f), Flat(face, 0f), 3.2f, 11f, true);
                continue;
            }
            // Among the other bastions, only tags below 1000 that leave 4 modulo 16 get a smaller
            // banner (4, 20, 36 and so on). It hangs on the side facing the origin, taken as the
            // negated normalized position.
            if (part.Look == Look.Bastion && part.Tag < 1000 && part.Tag % 16 == 4)
            {
                var inward = -part.P.Normalized();
                Banner(Up3(part.P + inward * (part.R + 0.02f), WallY + 6.5f), Flat(inward, 0f), 2.4f, 6f, true);
            }
        }
        Flush(_far, "Gate");
    }

    /// <summary>
    /// Builds the spire, shard crowns, windows, door and banners without flushing, so BuildLooks'
    /// "Keep" flush must follow.
    /// </summary>
    private void KeepLooks()
    {
        var at = L(KeepA, 0f);
        // Keep heights below are measured from TerraceY. The spire's profile pairs read as radius
        // and height, matching the top tier's radius 10 at height 112.
        float floor = TerraceY;

        // the spire
        _ice.Lathe(new Transform3D(new Basis(Vector3.Up, _gAng), Up3(at, floor)),
            new[] { (10f, 112f), (10.6f, 114f), (5.6f, 124f), (2.2f, 146f), (0f, 172f) },
            Ice, IceHi, 8, false, 0f, 3, 0f);

        // a crown of shards on each tier
        foreach (var (radius, height, count, length) in new[] { (KeepR, 52f, 16, 9f), (15.5f, 86f, 12, 8f), (10f, 112f, 8, 7f) })
        {
            // Shards are spaced Tau / count apart with a 0.2 offset. They sit at 96% of the tier
            // radius just under the ledge height, and lean outward by a quarter against a full
            // upward component.
            for (int j = 0; j < count; j++)
            {
                float ang = j * Mathf.Tau / count + 0.2f;
                Shard(_ice, Up3(at + Dir(ang) * radius * 0.96f, floor + height - 0.2f), length * V(0.7f, 1.3f), radius * 0.05f + 0.5f,
                    new Vector3(Mathf.Cos(ang) * 0.25f, 1f, Mathf.Sin(ang) * 0.25f), Ice, IceHi, 6);
            }
        }

        // lit windows, kept clear of the tier ledges
        for (int i = 0; i < 70; i++)
        {
            float ang = V(0f, Mathf.Tau);
            float height = V(9f, 108f);
            // A window's wall radius follows its height band: below 52 it takes KeepR, below 86 it
            // takes 15.5, and above that 10, the same tiers as the shard crowns.
            float radius = height < 52f ? KeepR : height < 86f ? 15.5f : 10f;
            float length = V(2.2f, 4.5f);
            // A window whose span overlaps 50 to 54 or 84 to 88 is dropped rather than moved, so
            // the loop can yield fewer than 70. For example, height 48 with length 3 reaches 51
            // and is skipped.
            if (height + length > 50f && height < 54f) continue;
            if (height + length > 84f && height < 88f) continue;
            var normal = Flat(Dir(ang), 0f);
            var foot = Up3(at + Dir(ang) * (radius * 0.996f + 0.03f), floor + height);
            var across = normal.Cross(Vector3.Up);
            // Each pane is 0.8 wide and length tall. Chance(0.8f) selects Cold; otherwise the pane
            // takes Witchlight.
            Quad(_gl, foot - across * 0.4f, foot + across * 0.4f, foot + across * 0.4f + Vector3.Up * length, foot - across * 0.4f + Vector3.Up * length, normal, Chance(0.8f) ? Cold : Witchlight);
        }
        _gl.Ball(Up3(at, floor + 150f), new Vector3(3.2f, 9f, 3.2f), ColdPale, 8, null, null);

        // the arched door
        var zf = Flat(_g, 0f);
        var xf = Flat(_s, 0f);
        var door = Up3(at + _g * 21.05f, floor + 1.2f);
        // u / 8 maps to a half-turn, so the panel's x offset runs from 4.6 to -4.6. Row v = 0
        // stays on the floor line, while the other row follows 7 + 4.6 sin t, peaking at 11.6
        // mid-door.
        _mat.Sheet(8, 1, (u, v) =>
        {
            float t = u / 8f * Mathf.Pi;
            return (door + xf * (Mathf.Cos(t) * 4.6f) + Vector3.Up * (v == 0 ? 0f : 7f + Mathf.Sin(t) * 4.6f) + zf * 0.06f,
                    zf, v == 0 ? Deep * 0.3f : Deep * 0.6f);
        }, null);
        // Nineteen glowing stones at radius 4.9 trace the same arch just outside the 4.6 panel.
        // They sit 0.1 out instead of 0.06, so they draw in front.
        for (int i = 0; i <= 18; i++)
        {
            float t = i / 18f * Mathf.Pi;
            var stone = door + xf * (Mathf.Cos(t) * 4.9f) + Vector3.Up * (7f + Mathf.Sin(t) * 4.9f) + zf * 0.1f;
            Quad(_gl, stone - xf * 0.25f, stone + xf * 0.25f, stone + xf * 0.25f + Vector3.Up * 0.5f, stone - xf * 0.25f + Vector3.Up * 0.5f, zf, Cold);
        }
        foreach (float side in new[] { 1f, -1f })
        {
            var face = (_g + _s * side * 0.55f).Normalized();
            Banner(Up3(at + face * 21.03f, floor + 30f), Flat(face, 0f), 4.4f, 20f, true);
        }
        Light(door + zf * 5f + Vector3.Up * 6f, Cold, 26f, 2f, false);
    }

    /// <summary>
    /// Paves the circular court, the square apron toward the terrace, and the road in from the
    /// gate.
    /// </summary>
    private void CourtLooks()
    {
        var centre = L(CourtA, 0f);
        float y = CourtY + 0.012f;

        // concentric flagstone rings, with thin carpet bands between them
        float[] radii = { 6.2f, 9f, 12f, 12.7f, 16f, 20f, 24f, 24.7f, 29f, 34f, 39f, 39.7f, 45f, 50f, 55f, 55.7f, 60f, CourtR };
        // Each neighbouring pair of radii forms a ring. Gaps under 1 (12 to 12.7, 24 to 24.7, 39
        // to 39.7 and 55 to 55.7) become carpet bands drawn in Segs pieces with no gap.
        for (int ring = 0; ring < radii.Length - 1; ring++)
        {
            float inner = radii[ring], outer = radii[ring + 1];
            bool band = outer - inner < 1f;
            // Stone rings get about one flag per 3.2 units of inner circumference, and at least
            // 12. Inner radius 20 gives round(125.66 / 3.2) = 39 flags, and inner radius 6.2 gives
            // 12.
            int count = band ? Segs : Math.Max(12, Mathf.RoundToInt(Mathf.Tau * inner / 3.2f));
            for (int j = 0; j < count; j++)
            {
                // The start angle shifts by ring * 0.37 radians so that joints don't line up.
                // Stone flags end 0.03 / inner radians early, about 0.03 units of arc at the inner
                // edge.
                float a0 = j * Mathf.Tau / count + ring * 0.37f;
                float a1 = a0 + Mathf.Tau / count - (band ? 0f : 0.03f / inner);
                Color col = band ? Carpet : (j + ring) % 2 == 0 ? Flag * V(0.9f, 1.05f) : FlagDark * V(0.9f, 1.08f);
                // This tints stone rings 2, 7 and 12 (9 to 12, 24.7 to 29 and 45 to 50) 35% toward
                // Rime.
                if (!band && ring % 5 == 2)
                    col = col.Lerp(Rime, 0.35f);
                Quad(_mat,
                    Up3(centre + Dir(a0) * (inner + 0.02f), y),
                    Up3(centre + Dir(a1) * (inner + 0.02f), y),
                    Up3(centre + Dir(a1) * (outer - 0.02f), y),
                    Up3(centre + Dir(a0) * (outer - 0.02f), y),
                    Vector3.Up, col);
            }
        }
        // This Joint disc from 6 to CourtR sits 0.008 below the flags and shows through their 0.02
        // insets as seams.
        _mat.Lathe(new Transform3D(Basis.Identity, Up3(centre, CourtY + 0.004f)), new[] { (CourtR, 0f), (6f, 0f) }, Joint, Joint, Segs, false, 0f, 3, 0f);

        // the square apron between court and terrace
        for (float x = TerrN; x < -36.1f; x += 2.2f)
        {
            for (float z = -44f; z < 43.9f; z += 2.2f)
            {
                // Apron tiles whose centre lies within 63 of the court centre are skipped, since
                // the ring flags already cover them. The far edges are clamped to ApronS and
                // ApronHalf.
                if ((L(x + 1.1f, z + 1.1f) - centre).Length() < 63f) continue;
                bool dark = (Mathf.RoundToInt(x / 2.2f) + Mathf.RoundToInt(z / 2.2f)) % 2 == 0;
                float x1 = Mathf.Min(x + 2.2f, ApronS);
                float z1 = Mathf.Min(z + 2.2f, ApronHalf);
                Quad(_mat, Up3(L(x + 0.02f, z + 0.02f), y), Up3(L(x + 0.02f, z1 - 0.02f), y), Up3(L(x1 - 0.02f, z1 - 0.02f), y), Up3(L(x1 - 0.02f, z + 0.02f), y),
                    Vector3.Up, dark ? FlagDark * V(0.9f, 1.08f) : Flag * V(0.9f, 1.05f));
            }
        }
        // A Joint underlay beneath the apron tiles fills their seams.
        Quad(_mat, Up3(L(TerrN, -44f), CourtY + 0.004f), Up3(L(TerrN, ApronHalf), CourtY + 0.004f), Up3(L(ApronS, ApronHalf), CourtY + 0.004f), Up3(L(ApronS, -44f), CourtY + 0.004f), Vector3.Up, Joint);

        // the road in from the gate
        const int rows = 26;
        // There are 26 rows of 2.5 each: row 0 starts at x = 184 and row 25 at 121.5, ending at
        // 119. Each row holds six 2.4-wide stones from -7.2 to 7.2 over a Joint strip.
        for (int row = 0; row < rows; row++)
        {
            float rx = 184f - row * 2.5f;
            for (int z = -3; z < 3; z++)
            {
                var c0 = L(rx, z * 2.4f + 0.04f);
                var c1 = L(rx, (z + 1) * 2.4f - 0.04f);
                var c2 = L(rx - 2.42f, (z + 1) * 2.4f - 0.04f);
                var c3 = L(rx - 2.42f, z * 2.4f + 0.04f);
                Quad(_mat, At(c0, 0.06f), At(c1, 0.06f), At(c2, 0.06f), At(c3, 0.06f), Vector3.Up, ((row + z) % 2 == 0 ? Flag : FlagDark * 1.25f) * V(0.9f, 1.06f));
            }
            Quad(_mat, At(L(rx, -7.2f), 0.045f), At(L(rx, 7.2f), 0.045f), At(L(rx - 2.5f, 7.2f), 0.045f), At(L(rx - 2.5f, -7.2f), 0.045f), Vector3.Up, Joint);
        }
    }

    private void TerraceLooks()
    {
        float y = TerraceY + 0.012f;

        // terrace flags, with a carpet aisle up to the throne
        for (float x = TerrN; x < -70.1f; x += 2f)
        {
            for (float z = -36f; z < 35.9f; z += 2f)
            {
                // Tiles whose centre z + 1 is within 3.1 of zero, and whose centre x + 1 lies past
                // -97.5, form the aisle. With even z, tiles at z = -4 and z = 2 (offset 3) become
                // Silver edging, and z = -2 and z = 0 become carpet.
                bool aisle = Mathf.Abs(z + 1f) < 3.1f && x + 1f > -97.5f;
                bool dark = (Mathf.RoundToInt(x / 2f) + Mathf.RoundToInt(z / 2f)) % 2 == 0;
                Color col = aisle ? (Mathf.Abs(z + 1f) > 2.1f ? Silver * 0.6f : Carpet * V(0.9f, 1.05f))
                                  : dark ? FlagDark * V(0.9f, 1.08f) : Flag * V(0.9f, 1.05f);
                Quad(_mat, Up3(L(x + 0.02f, z + 0.02f), y), Up3(L(x + 0.02f, z + 1.98f), y), Up3(L(x + 1.98f, z + 1.98f), y), Up3(L(x + 1.98f, z + 0.02f), y), Vector3.Up, col);
            }
        }

        // the carpeted stair up from the court
        for (int i = 0; i < 40; i++)
        {
            // Forty 0.45-deep steps climb from StairS toward negative x. Step i's tread sits at
            // CourtY + (i + 1) * StepUp, and its riser spans the StepUp below the tread's edge.
            float edge = StairS - i * 0.45f;
            float top = CourtY + (i + 1) * StepUp + 0.012f;
            Quad(_mat, Up3(L(edge - 0.45f, -3f), top), Up3(L(edge - 0.45f, 3f), top), Up3(L(edge, 3f), top), Up3(L(edge, -3f), top), Vector3.Up, Carpet * (i % 2 == 0 ? 1f : 0.92f));
            Quad(_mat, Up3(L(edge, -3f), top - StepUp), Up3(L(edge, 3f), top - StepUp), Up3(L(edge, 3f), top), Up3(L(edge, -3f), top), Flat(_g, 0f), Carpet * 0.8f);
        }

        // the dais steps
        for (int i = 0; i < 3; i++)
        {
            float edge = -96.8f - i * 0.45f;
            // Three treads 4.2 wide step back 0.45 each, and the top one runs on to -101.5 as a
            // deeper platform. Risers sit 0.006 forward of their tread edge.
            float back = i == 2 ? -101.5f : edge - 0.45f;
            float top = TerraceY + (i + 1) * StepUp + 0.012f;
            Quad(_mat, Up3(L(back, -2.1f), top), Up3(L(back, 2.1f), top), Up3(L(edge, 2.1f), top), Up3(L(edge, -2.1f), top), Vector3.Up, Carpet);
            Quad(_mat, Up3(L(edge + 0.006f, -2.1f), top - StepUp), Up3(L(edge + 0.006f, 2.1f), top - StepUp), Up3(L(edge + 0.006f, 2.1f), top), Up3(L(edge + 0.006f, -2.1f), top), Flat(_g, 0f), Carpet * 0.8f);
        }

        // the throne: a fan of ice shards for a back, a star, a snow cushion
        float seat = TerraceY + 3 * StepUp;
        // The seat is three StepUp above the terrace, on the top dais tread. Eleven shards fan
        // 0.34 apart and lean 0.14 per step sideways. s = 0 gives length 7.5 and s = ±5 gives 2.5,
        // each plus a V(-0.4f, 0.4f) term.
        var backAt = Up3(L(-103.65f, 0f), seat + 6.2f);
        for (int s = -5; s <= 5; s++)
        {
            float lean = s * 0.14f;
            float length = 7.5f - Mathf.Abs(s) * 1f + V(-0.4f, 0.4f);
            Shard(_ice, backAt + Flat(_s, 0f) * (s * 0.34f) - Vector3.Up * 0.3f, length, 0.36f, Flat(_s, 0f) * lean + Vector3.Up, Ice, IceHi, 6);
        }
        var star = Up3(L(-103.18f, 0f), seat + 4.2f);
        var side = Flat(_s, 0f);
        var face = Flat(_g, 0f);
        // This is the same three-stroke star as the gate's, scaled to 1.6 long and 0.14 wide.
        for (int i = 0; i < 3; i++)
        {
            float ang = i * Mathf.Pi / 3f;
            var along = (side * Mathf.Cos(ang) + Vector3.Up * Mathf.Sin(ang)) * 0.8f;
            var across = (side * -Mathf.Sin(ang) + Vector3.Up * Mathf.Cos(ang)) * 0.07f;
            Quad(_gl, star - along - across, star + along - across, star + along + across, star - along + across, face, Witchlight);
        }
        var cushion = Up3(L(-102.35f, 0f), seat + 0.705f);
        _mat.Ball(cushion, new Vector3(2.3f, 0.12f, 1.5f), Snow, 10, null, null);

        // Each pass mirrors icicles, banners and small icicles to one side of the throne axis.
        foreach (float sign in new[] { 1f, -1f })
        {
            Icicles(Up3(L(-92f, sign * 37f), TerraceY - 0.7f), Up3(L(-92f, sign * 53f), TerraceY - 0.7f), 1.4f, 26);
            Icicles(Up3(L(-88f, sign * 37f), TerraceY - 0.7f), Up3(L(-88f, sign * 53f), TerraceY - 0.7f), 1.4f, 26);
            Banner(Up3(L(-69.97f, sign * 29.5f), TerraceY - 0.4f), Flat(_g, 0f), 3.4f, 5.6f, true);
            Banner(Up3(L(-69.97f, sign * 13.5f), TerraceY - 0.4f), Flat(_g, 0f), 3.4f, 5.6f, true);
            Icicles(Up3(L(-69.98f, sign * 18f), CourtY + 4.2f), Up3(L(-69.98f, sign * 23f), CourtY + 4.2f), 0.9f, 10);
        }
    }

    /// <summary>
    /// Flushes the glowing floor marks as "Vault". It then builds the heart as a separate node in
    /// _heart, outside the batched chunks, and adds the vault's lights.
    /// </summary>
    private void VaultLooks()
    {
        var centre = L(HeartA, 0f);
        float y = CourtY + 0.02f;

        // a ring of glowing marks around the heart
        for (int i = 0; i < 24; i++)
        {
            // There are 24 marks 15 degrees apart, 5.6 out, each 0.8 along the radius and 0.24
            // across. Every third one (eight in all) uses Witchlight, and the rest use dimmed
            // Cold.
            float ang = i * Mathf.Tau / 24f;
            var at = Up3(centre + Dir(ang) * 5.6f, y);
            var across = Flat(Dir(ang + Mathf.Pi / 2f), 0f);
            var along = Flat(Dir(ang), 0f);
            Quad(_gl, at - across * 0.12f - along * 0.4f, at + across * 0.12f - along * 0.4f, at + across * 0.12f + along * 0.4f, at - across * 0.12f + along * 0.4f, Vector3.Up, i % 3 == 0 ? Witchlight : Cold * 0.8f);
        }
        _gl.Lathe(new Transform3D(Basis.Identity, Up3(centre, y)), new[] { (6.3f, 0f), (6.45f, 0f) }, Witchlight, null, 48, false, 0f, 3, 0f);
        Flush(_near, "Vault");

        // the heart: a glowing core ringed by dark thorns
        var core = new Clay { Grain = 0f };
        // Two separate Clay builders let the core and the thorns take different materials inside
        // one mesh.
        var thorns = new Clay { Grain = 0.04f };
        // The core is shaped around its own origin, from -1.5 to 1.7, because the Heart node
        // supplies the position.
        core.Lathe(Transform3D.Identity, new[] { (0f, -1.5f), (0.62f, -0.35f), (0.7f, 0.1f), (0.3f, 1.2f), (0f, 1.7f) }, Witchlight * 0.8f, ColdPale, 6, false, 0f, 3, 0f);
        for (int i = 0; i < 5; i++)
        {
            float ang = i * Mathf.Tau / 5f;
            var outward = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
            // Five thorns sit 72 degrees apart. Each is turned to its angle about Up, tipped 0.25
            // radians about Back, and placed 1.25 out and 0.9 down from the core centre.
            thorns.Lathe(new Transform3D(new Basis(Vector3.Up, -ang) * new Basis(Vector3.Back, 0.25f), outward * 1.25f + Vector3.Down * 0.9f),
                new[] { (0f, 0f), (0.16f, 0.5f), (0.12f, 1.5f), (0f, 2.3f) }, Deep, IceHi, 4, false, 0f, 3, 0f);
        }
        var mesh = new ArrayMesh();
        // The core takes Clay.Glow and the thorns take IceMat, both in the same ArrayMesh.
        core.AddTo(mesh, Clay.Glow);
        thorns.AddTo(mesh, IceMat);
        // Besides being parented under _near, the node is kept in the _heart field. Its position
        // lifts the core 3.9 above the court.
        _heart = new Node3D { Name = "Heart", Position = Up3(centre, CourtY + 3.9f) };
        _heart.AddChild(new MeshInstance3D { Mesh = mesh });
        _near.AddChild(_heart);
        Light(Up3(centre, CourtY + 3.6f), Witchlight, 24f, 3.2f, true);

        foreach (float sign in new[] { 1f, -1f })
        {
            Light(Up3(L(-86f, sign * 22f), CourtY + 4.5f), Cold, 20f, 1.5f, false);
            Light(Up3(L(ThroneA, sign * 21f), CourtY + 2.6f), Gold, 11f, 1.3f, false);
        }
    }

    /// <summary>
    /// Turns each Lights entry into glowing geometry and, for some kinds, a light. Kind 5 and any
    /// unlisted value draw nothing.
    /// </summary>
    private void LightLooks()
    {
        int n = 0;
        foreach (var (at, height, kind) in Lights)
        {
            var pos = Up3(at, height);
            // n counts every entry from 1, not just entries of one kind. For kind 0, n % 4 < 2
            // adds a light only at n = 1, 4, 5, 8, 9 and so on. For kind 3, only n divisible by 4
            // passes 14 as the range argument, and the others pass 0.
            n++;
            switch (kind)
            {
                case 0:
                    Shard(_gl, pos - Vector3.Up * 0.05f, 1.5f, 0.3f, Vector3.Up, Cold, ColdPale, 6);
                    if (n % 4 < 2)
                        Light(pos + Vector3.Up * 0.9f, Cold, 13f, 1.3f, false);
                    break;
                case 1:
                    Shard(_gl, pos, 1.9f, 0.42f, Vector3.Up, Cold * 0.9f, ColdPale, 6);
                    break;
                case 2:
                    Shard(_gl, pos, 2.6f, 0.45f, Vector3.Up, Cold, ColdPale, 6);
                    Light(pos + Vector3.Up * 1.5f, Cold, 24f, 2.2f, false);
                    break;
                case 3:
                    Flame(pos, 1.5f, Cold, n % 4 == 0 ? 14f : 0f, 1.5f);
                    break;
                case 4:
                    Shard(_gl, pos, 0.9f, 0.22f, Vector3.Up, Witchlight, ColdPale, 6);
                    Light(pos + Flat(_g, 0f) * 1.5f, Witchlight, 10f, 1.2f, false);
                    break;
                case 6:
                    Flame(pos - Vector3.Up * 0.15f, 1.7f, Cold, 8.5f, 2.2f);
                    break;
                case 7:
                    _gl.Ball(pos, new Vector3(1.2f, 2.6f, 1.2f), Witchlight, 8, null, null);
                    break;
            }
        }
    }
}

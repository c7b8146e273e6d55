/*
 * Builds a deterministic height field from seeded noise layers. On maps of 8192 m or more it
 * stamps atlas features, river carving and a colony plan onto that field; smaller maps use a
 * simpler noise-only island. Height is the entry point the other queries lean on: Normal, BiomeAt,
 * WaterAt, spawn search and prop placement all sample it. On atlas maps it runs HeightLand, then
 * river carving in HeightNew, then the colony dig. Colour and splat weights layer regions, roads,
 * rivers, mud, tracks and snow over the height. Props are rolled per chunk from a hash of seed and
 * chunk, then cached under a lock, as are the lazily found sites.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace ZaltaNia;

/// <summary>
/// The map, written down as maths. No scene file, no asset: the same
/// seed gives the same hills on every machine, and the whole map
/// exists before anything is drawn.
///
/// On a large map (8192 m and up) the atlas stamps terraces, plain,
/// mountain, lake, towns and rivers onto the ground.
/// </summary>
public sealed class TerrainGen
{
    // 32 m chunks.
    public const int ChunkSize = 32;
    /// <summary>
    /// Ground below this reads as sea in WaterAt. BiomeAt adds a 0.15 m margin, and prop and spawn
    /// checks demand 0.9 m and 1.5 m above it.
    /// </summary>
    public const float WaterLevel = 0f;
    /// <summary>
    /// Floor for every height path: open sea returns it directly and each branch clamps to it, so
    /// river carving and shore cuts never go deeper.
    /// </summary>
    public const float MinHeight = -6f;

    public readonly long Seed;
    public readonly int MapSize;
    public readonly float Half;
    /// <summary>
    /// Chunks from centre to edge on a square map, e.g. 4096 / 32 / 2 = 64.
    /// </summary>
    public readonly int ChunkRadius;

    // Independent noise layers, isolated by offset seed.
    private readonly Noise _continent;
    private readonly Noise _hills;
    private readonly Noise _detail;
    private readonly Noise _moist;
    private readonly Noise _rough;
    private readonly Noise _river;
    private readonly Noise _color;
    private readonly Noise _cliff;
    /// <summary>
    /// Null on small maps and when the colony is switched off by the environment variable; every
    /// use here checks for null first.
    /// </summary>
    public readonly ScorpionPlan Scorpions;

    // The atlas world (8192 m and up): named features over the same
    // noise, with roads, towns and the colony's camp.
    public readonly Atlas Atlas;
    /// <summary>
    /// Equal to Half on small maps, taken from the atlas on large ones; InsideMap and the chunk
    /// radii read these rather than Half.
    /// </summary>
    public readonly float HalfX;
    public readonly float HalfZ;
    public readonly int ChunkRadiusX;
    public readonly int ChunkRadiusZ;
    /// <summary>
    /// Null on small maps. It is assigned only after the atlas is finished, so height queries made
    /// during that finish see uncarved land.
    /// </summary>
    public Rivers Rivers;

    /// <summary>
    /// Full road weight within RoadHalf of the road line, fading out by RoadEdge. Splat repeats
    /// these values as literals, and ColorNew fades wider, out to 8.2 m.
    /// </summary>
    public const float RoadHalf = 4.2f;
    public const float RoadEdge = 7.2f;

    // Planned decorations, cached per chunk so close/reopen is stable.
    private readonly Dictionary<(int, int), PropInstance[]> _propCache = new();
    /// <summary>
    /// Guards the prop cache and the lazy site fields. GetProps releases it while generating, so
    /// two threads can build one chunk at once; the last array written is kept.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>
    /// Order matters here. The noise layers must exist before any height query. The atlas is
    /// finished over town-free land, and rivers are traced over land with towns. Lots crossed by
    /// rivers are then dropped, and only after all that can the colony plan sample carved heights.
    /// </summary>
    public TerrainGen(long seed, int mapSize)
    {
        Seed = seed;
        MapSize = mapSize;
        Half = mapSize * 0.5f;
        ChunkRadius = mapSize / ChunkSize / 2;
        HalfX = HalfZ = Half;
        _continent = new Noise(seed + 1);
        _hills = new Noise(seed + 2);
        _detail = new Noise(seed + 3);
        _moist = new Noise(seed + 4);
        _rough = new Noise(seed + 5);
        _river = new Noise(seed + 6);
        _color = new Noise(seed + 7);
        _cliff = new Noise(seed + 8);
        // Below this size Atlas, Rivers and Scorpions stay null, and Height takes the noise-only
        // island path.
        if (mapSize >= 8192)
        {
            Atlas = new Atlas(seed, mapSize);
            HalfX = Atlas.HalfX;
            HalfZ = Atlas.HalfZ;
            // The atlas is finished over the pure land, without towns.
            Atlas.Finish((x, z) => HeightLand(x, z, false));
            // The rivers are traced over the land with its towns.
            Rivers = new Rivers(seed, Atlas, (x, z) => HeightLand(x, z, true));
            // No building may stand where a river runs.
            foreach (var town in Atlas.Towns)
                town.Lots.RemoveAll(l =>
                {
                    // Water-side and ground-level lot kinds are kept even where a river runs; only
                    // the other buildings are tested.
                    if (l.Kind == LotKind.Deck || l.Kind == LotKind.Pier || l.Kind == LotKind.Boat
                        || l.Kind == LotKind.Ship || l.Kind == LotKind.Quay
                        || l.Kind == LotKind.Paving || l.Kind == LotKind.Mill) return false;
                    // Samples a 5 by 5 grid over the lot, turned by its yaw. The quarter steps
                    // reach half the width or depth each way, so a 12 m wide lot samples u at -6,
                    // -3, 0, 3 and 6.
                    float cos = Mathf.Cos(l.Yaw), sin = Mathf.Sin(l.Yaw);
                    for (int i = -2; i <= 2; i++)
                        for (int j = -2; j <= 2; j++)
                        {
                            float u = l.W * 0.25f * i, v = l.D * 0.25f * j;
                            // Rotates the local offset (u, v) into world x and z; Pos.Y holds the
                            // lot's world z. Any sample within the river's half-width plus 1.5 m
                            // removes the lot.
                            if (Rivers.Query(l.Pos.X + u * cos + v * sin, l.Pos.Y - u * sin + v * cos, out var hit)
                                && hit.Dist < hit.HalfWidth + 1.5f) return true;
                        }
                    return false;
                });
        }
        // Truncates, so a half-extent of 4100 m gives 128 chunks and the partial strip beyond is
        // dropped.
        ChunkRadiusZ = (int)(HalfZ / ChunkSize);
        ChunkRadiusX = (int)(HalfX / ChunkSize);
        // The colony's home spot, chosen here so Height can flatten it.
        if (Atlas != null && System.Environment.GetEnvironmentVariable("ZALTANIA_NO_COLONY") == null)
            Scorpions = ScorpionPlan.Make(this, (x, z) => HeightNew(x, z, true));
    }

    /// <summary>The atlas land hollowed by the rivers it carries.</summary>
    private float HeightNew(float x, float z, bool towns)
    {
        // Carving applies only with towns included; the town-free variant used to finish the atlas
        // stays raw. Until Rivers is set this returns the land unchanged.
        float h = HeightLand(x, z, towns);
        return Rivers != null && towns ? Mathf.Max(Rivers.Carve(x, z, h), MinHeight) : h;
    }

    /// <summary>Where water stands (rivers and lakes), its surface, and
    /// the flow. The river is its own surface, not the sea.</summary>
    public bool WaterAt(float x, float z, out float surface, out Vector2 flow)
    {
        // River and lake water report their own surface and flow first. Otherwise the out values
        // are still set: any ground below sea level counts as sea with surface 0 and no flow.
        if (Rivers != null && Rivers.Water(x, z, out surface, out flow)) return true;
        surface = 0; flow = Vector2.Zero;
        return Height(x, z) < WaterLevel;
    }

    /// <summary>Height of the atlas land before the rivers carve it.</summary>
    private float HeightLand(float x, float z, bool towns)
    {
        // --- The atlas stamp: terraces, plain, mountain, lake -------
        var atlas = Atlas;
        // Inland values under -80 return the floor at once, skipping all noise; the shore band
        // below 220 is shaped in step 4.
        float ax = atlas.Inland(x, z);
        if (ax < -80) return MinHeight;              // open sea
        atlas.Regions(x, z, out float desert, out _, out _);
        float peak = atlas.Mountain(x, z);
        // How far is the nearest road? The free land is flattened a
        // little toward its own level near a way.
        float roadDist = atlas.RoadDistance(x, z);
        // local rises from 0 at 7 m from a road to 1 at 60 m (0.5 at 33.5 m). It scales hill
        // relief, scree, terraces and sea cliffs, so ground beside ways stays gentle.
        float local = Smooth(7f, 60f, roadDist);

        // 1. The one continent, as tall country wherever a feature lies.
        float moist = Smooth(0.10f, 0.30f, _moist.Fbm(x * 0.0007f + 40, z * 0.0007f + 11, 2, 2f));
        float a = 12f + _continent.Fbm(x * 0.0011f, z * 0.0011f, 4, 2f) * 16f;
        // Broad hill country, less of it in the desert and the wet lands.
        float hills = Smooth(-0.02f, 0.30f, _continent.Fbm(x * 0.00055f + 13, z * 0.00055f + 29, 3, 2f))
                    * (1f - desert * 0.55f) * Smooth(0.10f, 0.20f, atlas.T(z));
        // Broad hills add up to 58 m, halved in fully moist land; hills 1 with moist 0.5 adds 58 ×
        // 0.75 = 43.5 m.
        a += hills * 58f * (1f - 0.5f * moist);
        // Relief runs from 17 to 54 m by roughness, then shrinks in wet land, in desert and under
        // named peaks, so those keep their own shape. Near roads, local cuts its effect to 45
        // percent.
        float relief = Mathf.Lerp(17f, 54f, Smooth(-0.10f, 0.45f, Roughness(x, z)))
                     * (1f - 0.8f * moist) * (1f - 0.6f * desert) * (1f - 0.75f * peak);
        a += _hills.Fbm(x * 0.0065f, z * 0.0065f, 4, 2f) * relief * Mathf.Lerp(0.45f, 1f, local)
           + _detail.Fbm(x * 0.045f, z * 0.045f, 2, 2f) * 0.7f;
        float rockHill = Smooth(0.0f, 0.30f, _continent.Fbm(x * 0.0009f + 70, z * 0.0009f + 3, 2, 2f))
                       * (1f - moist) * (1f - desert * 0.7f) * (1f - peak) * local;
        if (rockHill > 0.001f)                       // scree ridges
        {
            // q is 1 where the rough noise crosses zero and 0 once its magnitude passes about
            // 0.45. Squaring it gives narrow crests up to 36 m high.
            float q = Mathf.Max(0f, 1f - Mathf.Abs(_rough.Fbm(x * 0.0031f + 9, z * 0.0031f + 4, 3, 2f)) * 2.2f);
            a += q * q * 36f * rockHill;
        }
        if (desert > 0)
            a += desert * _hills.Fbm(x * 0.016f + 7, z * 0.016f, 2, 2f) * 2.2f;
        // Depth below 3 m keeps only 9 percent: a raw -7 becomes 3 - 10 × 0.09 = 2.1. Noise alone
        // rarely sinks inland ground under the sea; the shore step does that.
        if (a < 3) a = 3 - (3 - a) * 0.09f;          // low ground pressed toward 3 m

        // 1b. Terraces: country snapped up onto steps.
        float terrace = _cliff.Fbm(x * 0.0017f, z * 0.0017f, 2, 2f);
        // Outside desert, terraces need dry ground. Desert takes a lower noise threshold, and both
        // fade out near roads and under peaks.
        float cliffs = Mathf.Max(Smooth(0.02f, 0.22f, terrace) * (1f - moist) * (1f - desert),
                                 desert * Smooth(-0.12f, 0.10f, terrace)) * local * (1f - Smooth(0, 0.10f, peak));
        if (cliffs > 0.01f)
        {
            float step = Mathf.Lerp(13f, 19f, desert);
            float jit = _detail.Fbm(x * 0.006f + 5, z * 0.006f, 2, 2f) * 0.45f;
            // u counts steps. Each step holds near its lower level for the first 45.5 percent,
            // climbs 82 percent of a step over the middle 9 percent, and has an 18 percent linear
            // slope throughout.
            float u = a / step + jit, seg = Mathf.Floor(u), f = u - seg;
            // Step 13, jit 0, a 30: u 2.3077, seg 2, f 0.3077. Smooth gives 0, so h = (2 + 0.0554)
            // × 13 ≈ 26.7 m.
            float h = (seg + Smooth(0.455f, 0.545f, f) * 0.82f + f * 0.18f - jit) * step;
            // Weighted by Smooth(4, 11, a), so ground under 4 m is never terraced and low shores
            // keep their shape. Terrace floors never go below 2.5 m.
            a = Mathf.Lerp(a, Mathf.Max(h, 2.5f), cliffs * Smooth(4f, 11f, a));
        }

        // 2. Named ridges, stamped over the country.
        if (peak > 0f)
        {
            // peak × (1 - peak) × 4 is 1 at half peak and 0 at foot and summit, so the rough rise
            // sits on the flanks. It vanishes within 6 m of a road.
            float rise = _rough.Fbm(x * 0.0045f + 3, z * 0.0045f, 3, 2f) * 55f * (peak * (1f - peak) * 4f)
                       * Smooth(6f, 40f, roadDist);      // no peaks on a path
            a += atlas.PeakH * peak + rise;
        }

        // 3. Town platforms, blended over the terrain.
        float townReach = 0f;
        if (towns)
        {
            foreach (var t in atlas.Towns)
            {
                // Each town in reach pulls ground toward top, fully inside Flat and fading to
                // nothing at Reach. Where reaches overlap, later towns in the list blend over
                // earlier ones.
                float dx = x - t.C.X, dz = z - t.C.Y, d2 = dx * dx + dz * dz;
                if (d2 >= t.Reach * t.Reach) continue;
                float dd = Mathf.Sqrt(d2);
                float top = t.Y;
                // Within 150 m of a lake town, top sinks toward -3.4 m, fully inside 126 m,
                // leaving a pool below sea level.
                if (t.Kind == TownKind.Lake && dd < 150)
                    top = Mathf.Lerp(-3.4f, t.Y, Smooth(126, 150, dd)); // the lake town's mere
                a = Mathf.Lerp(a, top, 1f - Smooth(t.Flat, t.Reach, dd));
                // Keeps the strongest town weight so step 4 can suppress sea cliffs under any
                // town.
                townReach = Mathf.Max(townReach, 1f - Smooth(t.Flat, t.Reach, dd));
            }
            // The colony's survey flat at the camp.
            float ds = x - atlas.Start.X, dsz = z - atlas.Start.Y, ds2 = ds * ds + dsz * dsz;
            // Within 200 m of Start the ground is set to StartY, fading back by 320 m. It runs
            // after the towns, so it overrides them.
            if (ds2 < 320 * 320)
                a = Mathf.Lerp(a, atlas.StartY, 1f - Smooth(200, 320, Mathf.Sqrt(ds2)));
        }

        // 4. Shorelines, cliffed in places where the land meets the sea.
        // No cliff under towns or near roads.
        if (ax < 220)
        {
            // w is 0 at an inland value of 220 and 1 at 0, and grows past 1 seaward. At 110, w is
            // 0.5, so the beach cut is 45 × 0.25 = 11.25 m.
            float w = (220 - ax) / 220;
            float cliff = Smooth(0.04f, 0.24f, _cliff.Fbm(x * 0.0013f + 200, z * 0.0013f + 90, 2, 2f))
                        * Smooth(0.10f, 0.22f, atlas.T(z)) * (1f - townReach) * local;
            float bank = w * w * 45f;                                 // beach
            // Near zero until w passes 0.8, then it removes all positive height plus 4 m, so the
            // land drops below sea level at the surf line.
            float face = Smooth(0.8f, 0.9f, w) * (Mathf.Max(a, 0f) + 4f) + w * w * 5f; // a steep face to the surf
            a -= Mathf.Lerp(bank, face, cliff);
        }
        // The shore cuts can go far below the sea; this clamp holds them at MinHeight.
        return Mathf.Max(a, MinHeight);
    }

    /// <summary>How much the ground at a point is worked road; none over
    /// a river.</summary>
    public float RoadRed(float x, float z, float h)
    {
        // Always 0 on small maps and at or below 0.4 m, so shores and flooded ground never show
        // road.
        if (Atlas == null || h <= 0.4f) return 0f;
        float d = Atlas.RoadDistance(x, z);
        // With the constants, 5.7 m from the road line gives 1 - 0.5 = 0.5.
        float raw = 1f - Smooth(RoadHalf, RoadEdge, d);
        // No trodden path over a river: the water is its own surface.
        if (raw > 0f && Rivers != null && Rivers.Query(x, z, out var rh))
            raw *= Smooth(rh.HalfWidth - 1f, rh.HalfWidth + 1f, rh.Dist);
        // Near a river the weight fades to 0 inside its half-width less 1 m, so crossings show
        // water rather than track.
        return raw;
    }

    /// <summary>Splat weights for a point: grass, sand, dirt and snow in
    /// the colour, worked ground in dirt.</summary>
    public void Splat(float x, float z, float h, float normalY,
                      out Color w, out float dirt)
    {
        // The region weights stay 0 on small maps, leaving only noise, height and slope to decide
        // the mix.
        float desert = 0, sand = 0, red = 0;
        if (Atlas != null)
        {
            Atlas.Regions(x, z, out desert, out sand, out _);
            if (h > 0.4f)
            {
                // Repeats RoadRed's 4.2 to 7.2 m fade. Town streets raise it with a narrow band
                // around the street line.
                red = 1f - Smooth(4.2f, 7.2f, Atlas.RoadDistance(x, z));
                Town ht = Atlas.TownAt(x, z);
                if (ht != null)
                    red = Mathf.Max(red, 1f - Smooth(-0.6f, 1.2f, ZaltaNia.Atlas.StreetDistance(ht, x, z)));
            }
        }
        if (h > 0.4f)
        {
            // goblin mud and scorpion tracks count as worked ground.
            red = Mathf.Max(red, GoblinCity.Mud(this, x, z));
            // Scorpion tracks count only where desert weight exceeds 0.30.
            if (Scorpions != null && desert > 0.30f)
                red = Mathf.Max(red, Scorpions.Track(x, z));
        }
        float rough = Roughness(x, z), moisture = Moisture(x, z);
        // The edges are reversed: 0 on ground with normalY 0.86 or more, 1 at 0.62 or less.
        float steepRock = Smooth(0.86f, 0.62f, normalY);                 // exposed stone on slopes
        // Full sand at or below 0.35 m, none from 1.3 m up.
        float wet       = Mathf.Max(Smooth(1.3f, 0.35f, h), 0f);         // sand at waterline / shores
        float beach     = Mathf.Max(desert, wet);
        // Rivers carry gravel beds.
        if (Rivers != null && Rivers.Query(x, z, out var rv))
        {
            // Gravel is 0.9 inside the river to within 0.4 m of its edge, fading out 1.4 m past
            // it; worked ground is then faded the same way as in RoadRed.
            beach = Mathf.Max(beach, 0.9f * (1f - Smooth(rv.HalfWidth - 0.4f, rv.HalfWidth + 1.4f, rv.Dist)));
            red *= Smooth(rv.HalfWidth - 1f, rv.HalfWidth + 1f, rv.Dist);
        }
        // Grass grows with moisture and in the sand region, which here means woodland rather than
        // beach.
        float deep      = Mathf.Max(Smooth(-0.10f, 0.15f, moisture), sand * 0.9f);
        float barren    = Mathf.Max(steepRock, Smooth(0.28f, 0.42f, rough) * 0.85f * (1f - desert * 0.6f));
        float snow      = SnowAt(x, z, h) * (1f - steepRock * 0.5f);
        // Normalised mix: grass / sand / rock / snow / worked.
        float g = deep, t = 0, r = 0, s = 0, dirtW = 0;          // g=grass t=sand r=rock s=snow dirtW=worked
        g *= 1f - beach; t = beach;
        g *= 1f - barren; t *= 1f - barren; r = barren;
        // Worked ground is capped at 0.95, so a trace of the underlying surface always remains.
        red *= 0.95f; g *= 1f - red; t *= 1f - red; r *= 1f - red; dirtW = red;
        // Snow is halved on fully worked ground before it covers the rest.
        snow *= 1f - red * 0.5f; g *= 1f - snow; t *= 1f - snow; r *= 1f - snow; dirtW *= 1f - snow; s = snow;
        // The four colour channels carry grass, sand, rock and snow; worked ground goes out
        // separately through dirt.
        w = new Color(g, t, r, s);
        dirt = dirtW;
    }

    /// <summary>Snow amount in [0,1] by height and cold.</summary>
    public float SnowAt(float x, float z, float h)
    {
        // Small maps use a plain height band of 30 to 38 m.
        if (Atlas == null)
            return Smooth(30f, 38f, h);
        // Nothing below 1.2 m.
        if (h < 1.2f) return 0f;
        Atlas.Regions(x, z, out _, out _, out float cold);
        // vary shifts both tests, by 60 m per unit on height, so snow edges wander rather than
        // following a contour.
        float vary = _color.Sample(x * 0.011f, z * 0.011f) * 0.3f;
        // Snow from altitude (235 to 290 m) or from cold, whichever is larger.
        return Mathf.Max(Smooth(235f, 290f, h + vary * 60f), Smooth(0.42f, 0.80f, cold + vary));
    }

    /// <summary>The atlas land's colour: grass, rock, sand, shores, roads,
    /// tracks, mud and snow.</summary>
    private Color ColorNew(float x, float z, float h, float normalY)
    {
        // The atlas is known to be non-null here; ColorAt only calls this on atlas maps.
        var atlas = Atlas;
        // Rivers show their water sheet; falls are foam.
        if (Rivers != null && Rivers.Query(x, z, out var rv)
            && rv.Dist < rv.HalfWidth && rv.Surface > 0.3f)
            return rv.Fall > 0f ? new Color(0.80f, 0.90f, 0.95f, 1) : new Color(0.20f, 0.42f, 0.58f, 1);
        atlas.Regions(x, z, out float desert, out float sr, out _);
        // A small per-point tint added to most colours below, so large areas do not look flat.
        float var2 = _color.Sample(x * 0.08f, z * 0.08f) * 0.05f;
        float rough = Roughness(x, z), moisture = Moisture(x, z);
        var grass = new Color(0.47f + var2, 0.62f + var2, 0.27f)
                  .Lerp(new Color(0.30f + var2, 0.47f + var2, 0.21f), Mathf.Max(Smooth(-0.10f, 0.15f, moisture), sr * 0.85f));
        var rock = new Color(0.52f + var2, 0.49f + var2, 0.44f)
                 .Lerp(new Color(0.40f + var2, 0.39f + var2, 0.37f), Smooth(0.28f, 0.60f, rough));
        // Roughness above 0.28 turns the base to rock, the same threshold the biome and prop tests
        // use.
        var safe = rough > 0.28f ? rock : grass;
        // The colour steep faces take on; desert shifts it toward red sandstone.
        var std  = new Color(0.40f + var2, 0.39f + var2, 0.37f);
        if (desert > 0)
        {
            // Desert sand darkens as moisture rises from -0.2 to 0.25.
            var sand = new Color(0.70f + var2, 0.58f + var2, 0.38f) * (1f - Smooth(-0.2f, 0.25f, moisture))
                     + new Color(0.62f + var2, 0.47f + var2, 0.31f) * Smooth(-0.2f, 0.25f, moisture);
            safe = safe.Lerp(sand, desert);
            std  = std.Lerp(new Color(0.66f + var2, 0.43f + var2, 0.30f), desert);
        }
        // Pale sand below 1 m, then peat below -0.5 m, each fading in over its band.
        if (h < 1f) safe = safe.Lerp(new Color(0.74f, 0.69f, 0.50f), Smooth(1f, 0.2f, h));
        if (h < -0.5f) safe = safe.Lerp(new Color(0.33f, 0.28f, 0.2f), Smooth(-0.5f, -2f, h));
        // steep faces show the rock
        float steepRock = Smooth(0.8f, 0.55f, normalY);
        // Slopes between normalY 0.8 and 0.55 blend toward the face colour.
        safe = safe.Lerp(std, steepRock);
        // Snow holds less on steep faces.
        float snow = SnowAt(x, z, h) * (1f - steepRock * 0.6f);
        // Roads, streets, tracks and mud.
        var lane = new Color(0.36f + var2, 0.28f + var2, 0.19f).Lerp(new Color(0.6f + var2, 0.47f + var2, 0.32f), desert);
        // Fades out by 8.2 m, wider than the splat's 7.2 m, so the tint reaches past the worked
        // band.
        float onLane = 1f - Smooth(RoadHalf, 8.2f, atlas.RoadDistance(x, z));
        float on = onLane;
        // Town streets raise the lane weight but not onLane, so they miss the red tint below.
        if (Atlas.TownAt(x, z) is Town roadTown)
            on = Mathf.Max(on, 1f - Smooth(-0.6f, 1.6f, ZaltaNia.Atlas.StreetDistance(roadTown, x, z)));
        if (h > 0.4f)
        {
            safe = safe.Lerp(lane, on * 0.92f);
            // Open roads get a second, redder tint on top of the lane colour.
            safe = safe.Lerp(new Color(0.5f + var2, 0.205f + var2 * 0.5f, 0.125f), onLane * 0.95f);
            // Tracks only in desert above 0.30, as in Splat.
            float track = Scorpions != null && desert > 0.30f ? Scorpions.Track(x, z) : 0f;
            if (track > 0f)
            {
                safe = safe.Lerp(new Color(0.47f + var2, 0.33f + var2, 0.20f), track * 0.9f);
                on = Mathf.Max(on, track);
            }
            // Goblin country: trodden mud as it nears the city.
            float mud = GoblinCity.Mud(this, x, z);
            if (mud > 0)
            {
                safe = safe.Lerp(new Color(0.16f + var2, 0.125f + var2, 0.075f), mud * 0.94f);
                // on also thins the snow blend by up to 45 percent on worked ground.
                on = Mathf.Max(on, mud);
            }
        }
        // snow blend, thinner on worked ground
        if (snow > 0)
            safe = safe.Lerp(new Color(0.9f, 0.91f, 0.93f), snow * (1f - on * 0.45f));
        return safe;
    }

    /// <summary>
    /// Clamped smoothstep: Smooth(0, 1, 0.25) = 0.0625 × 2.5 = 0.15625. Passing a greater than b
    /// reverses it, giving 1 at or below b and 0 at or above a; many callers rely on this.
    /// </summary>
    private static float Smooth(float a, float b, float x)
    {
        float t = Mathf.Clamp((x - a) / (b - a), 0f, 1f);
        return t * t * (3f - 2f * t);
    }

    /// <summary>
    /// Fixed frequencies and offsets, so every thresholded use (0.28 for rock, 0.03 for moist)
    /// lands at the same places.
    /// </summary>
    public float Roughness(float x, float z) => _rough.Fbm(x * 0.0022f, z * 0.0022f, 3, 2f);
    public float Moisture(float x, float z) => _moist.Fbm(x * 0.0018f + 100, z * 0.0018f, 3, 2f);

    /// <summary>
    /// 1 where the river noise is exactly zero, falling to 0 once its magnitude reaches 0.045,
    /// which makes thin winding bands. The noise-only height carves with it.
    /// </summary>
    public float River(float x, float z)
    {
        float v = Mathf.Abs(_river.Fbm(x * 0.0011f, z * 0.0011f, 2, 2f));
        return 1f - Smooth(0f, 0.045f, v);
    }

    /// <summary>
    /// Atlas maps add the colony dig on top of the carved land; other maps fall through to the
    /// noise-only island below.
    /// </summary>
    public float Height(float x, float z)
    {
        if (Atlas != null)
        {
            float land = HeightNew(x, z, true);  // towns included
            return Scorpions != null ? Scorpions.Dig(x, z, land) : land;
        }
        float cont = _continent.Fbm(x * 0.0011f, z * 0.0011f, 4, 2f);  // -1..1 continental
        float landform = 7f + cont * 13f;

        float rough = Roughness(x, z);
        // Ridges grow from 3.5 to 38 m as roughness rises from 0.05 to 0.5.
        float ridgeAmp = Mathf.Lerp(3.5f, 38f, Smooth(0.05f, 0.5f, rough));
        float hills = _hills.Fbm(x * 0.0065f, z * 0.0065f, 4, 2f) * ridgeAmp;
        float detail = _detail.Fbm(x * 0.045f, z * 0.045f, 2, 2f) * 0.7f;

        float h = landform + hills + detail;

        // Gentle river channels: carve low where the river noise passes
        // zero and the land is already near water level.
        float rv = River(x, z);
        // Lerps by rv squared, so channels narrow: rv 0.5 moves ground only a quarter of the way
        // to -2.5 m. Ground already below -2.5 m is left alone.
        if (rv > 0f && h > -2.5f)
            h = Mathf.Lerp(h, -2.5f, rv * rv);

        // Soft island taper toward map edge.
        float edge = Mathf.Max(Mathf.Abs(x), Mathf.Abs(z));
        // Uses the larger of |x| and |z|, so the taper follows a square edge. In the last 140 m
        // ground sinks by 45 f², a full 45 m at the edge.
        float falloffStart = Half - 140f;
        if (edge > falloffStart)
        {
            float f = (edge - falloffStart) / 140f;
            h -= Mathf.Pow(f, 2) * 45f;
        }
        return Mathf.Max(h, MinHeight);
    }

    /// <summary>World normal via finite differences (for slope tests).</summary>
    public Vector3 Normal(float x, float z, float e = 0.5f)
    {
        // Central differences reduce the cross product of the two slopes to (hl - hr, 2e, hd -
        // hu). Flat ground gives (0, 1, 0), and a 45 degree slope gives Y ≈ 0.707. Each call costs
        // four Height evaluations.
        float hl = Height(x - e, z);
        float hr = Height(x + e, z);
        float hd = Height(x, z - e);
        float hu = Height(x, z + e);
        return new Vector3(hl - hr, 2f * e, hd - hu).Normalized();
    }

    public Biome BiomeAt(float x, float z)
    {
        float h = Height(x, z);
        // A 0.15 m margin keeps the waterline strip out of every land biome.
        if (h < WaterLevel + 0.15f) return Biome.Water;
        if (Atlas != null)
        {
            // The first match wins: snow, then desert, then sand woodland unless it is rough.
            // Anything else falls to the roughness and moisture tests shared with small maps.
            if (SnowAt(x, z, h) > 0.5f) return Biome.Snow;
            Atlas.Regions(x, z, out float dsr, out float sr, out _);
            if (dsr > 0.5f) return Biome.Desert;
            if (sr > 0.5f && Roughness(x, z) <= 0.28f) return Biome.Forest;
        }
        if (Roughness(x, z) > 0.28f) return Biome.Rocky;
        if (Moisture(x, z) > 0.03f) return Biome.Forest;
        return Biome.Meadow;
    }

    public Color ColorAt(float x, float z, float h, float normalY)
    {
        // The noise-only palette below mirrors ColorNew's grass, rock, shore and peat, without
        // regions, roads or rivers.
        if (Atlas != null) return ColorNew(x, z, h, normalY);
        float var2 = _color.Sample(x * 0.08f, z * 0.08f) * 0.05f;

        var green = new Color(0.47f + var2, 0.62f + var2, 0.27f);
        var dark = new Color(0.30f + var2, 0.47f + var2, 0.21f);
        var rockL = new Color(0.52f + var2, 0.49f + var2, 0.44f);
        var rockD = new Color(0.40f + var2, 0.39f + var2, 0.37f);
        var sand = new Color(0.74f, 0.69f, 0.50f);
        var snow = new Color(0.90f, 0.91f, 0.93f);
        var peat = new Color(0.33f, 0.28f, 0.20f);

        float rough = Roughness(x, z);
        float moisture = Moisture(x, z);

        Color c = rough > 0.28f
            ? rockL.Lerp(rockD, Smooth(0.28f, 0.60f, rough))
            : green.Lerp(dark, Smooth(-0.10f, 0.15f, moisture));

        if (h < WaterLevel + 1f) c = c.Lerp(sand, Smooth(1f, 0.2f, h));
        if (h < WaterLevel - 0.5f) c = c.Lerp(peat, Smooth(-0.5f, -2.0f, h));

        float steepRock = Smooth(0.8f, 0.55f, normalY);
        c = c.Lerp(rockD, steepRock);

        // Snow here depends only on height, 30 to 38 m, and holds less on steep faces.
        if (h > 30f)
        {
            float s = Smooth(30f, 38f, h) * (1f - steepRock * 0.6f);
            c = c.Lerp(snow, s);
        }
        return c;
    }

    /// <summary>
    /// Strict, with a 2 m margin, so points on the outermost strip are outside.
    /// </summary>
    public bool InsideMap(float x, float z) =>
        Mathf.Abs(x) < HalfX - 2f && Mathf.Abs(z) < HalfZ - 2f;

    /// <summary>
    /// Floor keeps negative coordinates right: x = -0.5 maps to chunk -1, not 0.
    /// </summary>
    public static (int cx, int cz) ChunkOf(Vector3 p) =>
        ((int)Mathf.Floor(p.X / ChunkSize), (int)Mathf.Floor(p.Z / ChunkSize));

    /// <summary>Deterministic props for a chunk, density by biome.</summary>
    public PropInstance[] GetProps(int cx, int cz)
    {
        lock (_lock)
        {
            // A cached chunk returns the same array instance each time, so callers share it.
            if (_propCache.TryGetValue((cx, cz), out var hit)) return hit;
        }

        var list = new List<PropInstance>(48);
        // Seeded from the seed and chunk coordinates only, so a chunk's random draws repeat on
        // every machine and reload.
        var rng = new Pcg(Pcg.Hash(Seed, cx, cz));
        float ox = cx * ChunkSize, oz = cz * ChunkSize;

        const int attempts = 60;
        for (int i = 0; i < attempts; i++)
        {
            // All four draws are taken before any rejection, so every attempt uses the same stream
            // positions. Changing the order or count of draws would move every later prop in the
            // chunk. Spots stay 1.5 m inside the chunk.
            float x = ox + rng.Range(1.5f, ChunkSize - 1.5f);
            float z = oz + rng.Range(1.5f, ChunkSize - 1.5f);
            float cull = rng.NextF();
            float roll = rng.NextF();
            float scale = rng.Range(0.8f, 1.3f);
            float yaw = rng.Range(0, Mathf.Tau);

            if (!InsideMap(x, z)) continue;
            // Clears the firing lane, the cities and the colony with its trails before any biome
            // test.
            if (InRange(x, z)) continue;
            if (GoblinCity.Inside(this, x, z)) continue;
            if (WitchCity.Inside(this, x, z)) continue;
            if (Scorpions != null && (Scorpions.Inside(x, z) || Scorpions.TrailDistance(x, z) < 2.6f)) continue;
            float h = Height(x, z);
            // Needs 0.9 m of dry ground, so props stay off shores.
            if (h < WaterLevel + 0.9f) continue;

            // Sampled with e = 1 m, a broader slope than the default.
            Vector3 n = Normal(x, z, 1f);
            float density; PropKind kind;
            if (Atlas != null)
            {
                if (!PropNew(x, z, h, roll, out kind, out density)) continue;
                // cull is uniform, so density is the chance an attempt survives: 0.75 keeps about
                // three attempts in four.
                if (cull > density) continue;
            }
            else
            {
                Biome biome = BiomeAt(x, z);
                switch (biome)
                {
                    case Biome.Forest:
                        density = 0.75f;
                        kind = roll < 0.68f ? PropKind.Tree : roll < 0.93f ? PropKind.Bush : PropKind.Rock;
                        break;
                    case Biome.Meadow:
                        density = 0.22f;
                        kind = roll < 0.22f ? PropKind.Tree : roll < 0.78f ? PropKind.Bush : PropKind.Rock;
                        break;
                    case Biome.Rocky:
                        density = 0.45f;
                        kind = roll < 0.50f ? PropKind.Rock : roll < 0.76f ? PropKind.Ore : roll < 0.88f ? PropKind.Bush : PropKind.Tree;
                        break;
                    default: continue;
                }

                if (cull > density) continue;
                // no trees above the snow line:
                if (h > 30f && kind == PropKind.Tree) continue;
            }

            // nothing grows on steep slopes; stones hold on steeper ones
            float limit = kind == PropKind.Rock || kind == PropKind.Ore || kind == PropKind.DryRock ? 0.55f : 0.78f;
            // Rocks and ore hold on normalY down to 0.55 (about 57 degrees); everything else needs
            // 0.78 (about 39 degrees).
            if (n.Y < limit) continue;
            bool tree = kind is PropKind.Tree or PropKind.SnowTree or PropKind.BroadTree or PropKind.GiantTree;

            // spacing against placed props
            float minD = kind == PropKind.GiantTree ? 10f : kind == PropKind.BroadTree ? 9f
                       : tree ? 6.5f : 2.0f;
            bool crowded = false;
            for (int k = 0; k < list.Count; k++)
            {
                var other = list[k];
                float ddx = other.Pos.X - x, ddz = other.Pos.Z - z;
                // Takes the larger of the new prop's spacing and the placed one's. A bush beside a
                // placed tree needs 3.2 m, but a tree beside a placed bush needs 6.5 m, so draw
                // order matters. Only props in this chunk's list are checked.
                float need = Mathf.Max(minD, other.IsTree
                    ? tree ? (other.Kind == PropKind.GiantTree ? 10f : other.Kind == PropKind.BroadTree ? 9f : 6.5f) : 3.2f : 2.0f);
                if (ddx * ddx + ddz * ddz < need * need) { crowded = true; break; }
            }
            if (crowded) continue;

            // Sinks the base slightly into the ground so it does not float on slopes.
            float sink = kind is PropKind.Rock or PropKind.Ore or PropKind.DryRock ? 0.25f : kind == PropKind.GiantTree ? 0.5f : 0.1f;
            list.Add(new PropInstance { Kind = kind, Pos = new Vector3(x, h - sink, z), Yaw = yaw, Scale = scale });
        }
        // Circle stones are added after the random props and skip the slope and spacing checks.
        if (Atlas != null) AddCircles(list, ox, oz);

        var arr = list.ToArray();
        // Stored by value under the lock; a chunk built twice at once keeps whichever array was
        // written last.
        lock (_lock) { _propCache[(cx, cz)] = arr; }
        return arr;
    }

    /// <summary>The density and mix of props over the atlas land: bands
    /// follow the regions, ridges stay rocky, and roads, rivers, the camp,
    /// stone circles and town cores stay clear. False = unplanted.</summary>
    private bool PropNew(float x, float z, float h, float roll, out PropKind kind, out float density)
    {
        var atlas = Atlas;
        kind = PropKind.Bush; density = 0f;
        // Clears 8.5 m around roads, beyond the worked band.
        if (atlas.RoadDistance(x, z) < 8.5f) return false;        // the way itself
        if (Rivers != null && Rivers.Query(x, z, out var rv) && rv.Dist < rv.HalfWidth + 2.2f) return false;
        float dsx = x - atlas.Start.X, dsz = z - atlas.Start.Y;
        // Keeps 40 m around Start clear.
        if (dsx * dsx + dsz * dsz < 40 * 40) return false;        // the survey flat
        // 13 m clears the 8.5 m ring of stones with room to spare.
        foreach (var c in atlas.Circles)
            if ((c.X - x) * (c.X - x) + (c.Y - z) * (c.Y - z) < 13.0f * 13.0f) return false;
        var town = atlas.TownAt(x, z);
        bool fields = false;
        if (town != null)
        {
            float dx = x - town.C.X, dz = z - town.C.Y;
            // Fields reach 20 m past Flat. Inside them, cores, streets and lots stay clear.
            fields = dx * dx + dz * dz < (town.Flat + 20) * (town.Flat + 20);
            if (fields && (town.InCore(x, z) || ZaltaNia.Atlas.StreetDistance(town, x, z) < 1.6f
                           || ZaltaNia.Atlas.OnLot(town, x, z, 2.4f))) return false;
            // The summit's crown stays clear.
            if (town.Kind == TownKind.Summit && dx * dx + dz * dz < 60 * 60) return false;
        }
        float peak = atlas.Mountain(x, z);
        atlas.Regions(x, z, out float desert, out float sand, out float cold);
        // The same snowline as the ground colour.
        bool snowLine = SnowAt(x, z, h) > 0.5f;
        // The first matching branch wins, so desert beats snow, snow beats fields, and so on down
        // to open meadow.
        if (desert > 0.5f)                                         // scrub and stones
        {
            density = fields ? 0.10f : 0.17f;
            kind = roll < 0.34f ? PropKind.Cactus : roll < 0.74f ? PropKind.DryBush
                 : roll < 0.94f ? PropKind.DryRock : PropKind.Ore;
        }
        else if (snowLine)                                         // bare above, thin conifer below
        {
            // Above 330 m and outside fields, only bare stone.
            bool bare = h > 330f && !fields;
            density = bare ? 0.20f : fields ? 0.30f : 0.50f;
            kind = bare ? (roll < 0.7f ? PropKind.Rock : PropKind.Ore)
                        : (roll < 0.62f ? PropKind.SnowTree : roll < 0.9f ? PropKind.Rock : PropKind.Ore);
        }
        else if (fields)                                           // the fields around a town
        {
            density = 0.4f;
            // Broad trees need both the sand region and a roll under 0.33; a roll of 0.5 there
            // still gives a plain Tree.
            kind = roll < 0.6f ? (sand > 0.5f && roll < 0.33f ? PropKind.BroadTree : PropKind.Tree)
                 : roll < 0.95f ? PropKind.Bush : PropKind.Rock;
        }
        else if (Roughness(x, z) > 0.28f || (peak > 0.35f && roll > 0.5f))
        {
            density = 0.45f;
            kind = roll < 0.5f ? PropKind.Rock : roll < 0.76f ? PropKind.Ore
                 : roll < 0.88f ? PropKind.Bush : PropKind.Tree;
        }
        else if (sand > 0.5f)                                      // the big wood
        {
            density = 0.92f;
            kind = roll < 0.44f ? PropKind.BroadTree : roll < 0.57f ? PropKind.GiantTree
                 : roll < 0.76f ? PropKind.Tree : roll < 0.95f ? PropKind.Bush : PropKind.Rock;
        }
        else if (Moisture(x, z) > 0.03f)
        {
            density = 0.75f;
            // A slow noise marks patches where giant trees may grow.
            bool big = _color.Sample(x * 0.004f + 60, z * 0.004f) > 0.12f;
            // In a big patch, a roll under 0.36 gives a giant tree, 0.61 to 0.68 a broad tree, and
            // the rest below 0.68 a plain tree.
            kind = roll < 0.68f ? (big && roll < 0.36f ? PropKind.GiantTree : roll > 0.61f ? PropKind.BroadTree : PropKind.Tree)
                 : roll < 0.93f ? PropKind.Bush : PropKind.Rock;
        }
        else
        {
            density = 0.22f;
            kind = roll < 0.22f ? (roll < 0.09f ? PropKind.BroadTree : PropKind.Tree)
                 : roll < 0.78f ? PropKind.Bush : PropKind.Rock;
        }
        // Every branch that reaches here has set kind and density; only the clearance checks
        // return false.
        return true;
    }

    /// <summary>Stone circles: rings of nine monoliths around a seat stone.
    /// Re-derived per chunk from the atlas.</summary>
    private void AddCircles(List<PropInstance> list, float ox, float oz)
    {
        foreach (var c in Atlas.Circles)
        {
            // The 12 m margin exceeds the 8.5 m ring radius, so every chunk holding any stone of a
            // circle visits it.
            if (c.X < ox - 12 || c.X > ox + ChunkSize + 12 || c.Y < oz - 12 || c.Y > oz + ChunkSize + 12) continue;
            // Steps 0 to 8 are ring stones 40 degrees apart, with step 0 on the +z side.
            for (int i = 0; i <= 9; i++)                           // 9 = the stone seat inside
            {
                float ang = i * Mathf.Tau / 9f;
                Vector2 q = i == 9 ? c : c + new Vector2(Mathf.Sin(ang), Mathf.Cos(ang)) * 8.5f;
                // Half-open bounds put each stone in exactly one chunk, so no stone appears twice.
                if (q.X < ox || q.X >= ox + ChunkSize || q.Y < oz || q.Y >= oz + ChunkSize) continue;
                list.Add(new PropInstance {
                    Kind = i == 9 ? PropKind.Rock : PropKind.Monolith,
                    Pos = new Vector3(q.X, Height(q.X, q.Y) - 0.25f, q.Y),
                    Yaw = ang, Scale = i == 9 ? 1.5f : 1f + 0.12f * ((i * 7) % 4)
                });
            }
        }
    }

    /// <summary>World prop by NodeKey.</summary>
    public bool TryGetProp(NodeKey key, out PropInstance prop)
    {
        // Builds the chunk if it is not cached. Index keys match because each build yields the
        // same order.
        var props = GetProps(key.Cx, key.Cz);
        // Out-of-range indices return false with a default prop rather than throwing.
        if (key.Index < 0 || key.Index >= props.Length) { prop = default; return false; }
        prop = props[key.Index];
        return true;
    }

    // --- Firing range -------------------------------------------------------
    private (Vector3 t, Vector3 fwd)? _rangeSite;
    /// <summary>
    /// Found once, then kept; the search runs while the lock is held.
    /// </summary>
    public (Vector3 t, Vector3 fwd) RangeSite
    {
        get { lock (_lock) return _rangeSite ??= Guns.FindSite(this); }
    }

    private (Vector2 at, Vector2 fwd)? _goblinSite, _witchSite;
    /// <summary>
    /// Same lazy, locked lookup as RangeSite, one per city.
    /// </summary>
    public (Vector2 at, Vector2 fwd) GoblinSite
    {
        get { lock (_lock) return _goblinSite ??= GoblinCity.FindSite(this); }
    }
    public (Vector2 at, Vector2 fwd) WitchSite
    {
        get { lock (_lock) return _witchSite ??= WitchCity.FindSite(this); }
    }

    /// <summary>Is (x, z) on the rifle lane, between the shooter and its targets?</summary>
    public bool InRange(float x, float z)
    {
        var (t, fwd) = RangeSite;
        float dx = x - t.X, dz = z - t.Z;
        // along runs down the lane from the shooter's spot, side across it.
        float along = dx * fwd.X + dz * fwd.Z, side = dx * -fwd.Z + dz * fwd.X;
        // The box runs from 27 m behind to 114 m ahead, 21 m each side behind the line and 17 m
        // ahead of it.
        return along > -27 && along < 114 && Mathf.Abs(side) < (along < 0 ? 21 : 17);
    }

    /// <summary>A spot behind the firing line for a slot.</summary>
    public Vector3 RangeSpawn(int slot)
    {
        var (t, fwd) = RangeSite;
        var perp = new Vector3(-fwd.Z, 0, fwd.X);
        // Seven columns 1.7 m apart centred on the lane, three rows 1.6 m apart from 4.5 m back.
        // Slot 9 is row 1, column 2: 6.1 m back, 1.7 m to one side. Slots repeat after 21.
        var p = t - fwd * (4.5f + (slot / 7 % 3) * 1.6f) + perp * ((slot % 7 - 3) * 1.7f);
        // Set 0.6 m above the ground at the final spot.
        p.Y = Height(p.X, p.Z) + 0.6f;
        return p;
    }

    /// <summary>Where a slot spawns/respawns: dry, gentle land near the start.</summary>
    public Vector3 SpawnPoint(int slot)
    {
        // Seeded per slot, so a slot retries the same spots every time.
        var rng = new Pcg(Pcg.Hash(Seed, 777, slot));
        // On the atlas world, near the colony's camp.
        float ax = Atlas != null ? Atlas.Start.X : 0f;
        float az = Atlas != null ? Atlas.Start.Y : 0f;
        for (int i = 0; i < 400; i++)
        {
            // The search ring widens with each try: on the atlas up to 30 + 0.2i m, reaching 109.8
            // m at the last try; otherwise up to 160 + i m.
            float r = Atlas != null ? rng.Range(4, 30 + i * 0.2f) : rng.Range(10, 160 + i);
            float a = rng.Range(0, Mathf.Tau);
            float x = ax + Mathf.Cos(a) * r, z = az + Mathf.Sin(a) * r;
            float h = Height(x, z);
            // Needs 1.5 m above water, a gentle slope and a point inside the map.
            if (h > WaterLevel + 1.5f && Normal(x, z, 1f).Y > 0.8f && InsideMap(x, z))
                return new Vector3(x, h + 1f, z);
        }
        // If all 400 tries fail, it falls back to the centre, 2 m above the ground.
        return new Vector3(ax, Height(ax, az) + 2f, az);
    }
}

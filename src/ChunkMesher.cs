/*
 * Samples a TerrainGen over one 32 m square chunk, bakes a non-indexed triangle list with
 * fixed-depth skirts, and turns it into a Godot mesh. Build is the entry point. It fills a
 * ChunkBuild with props and an optional 33×33 height grid. If a mesh is wanted, it runs either the
 * flat-shaded bake below or BuildSplat, depending on the static Splat flag. Both bakes share the
 * LOD step table, the checkerboard cell split and the skirt edge order, and both write positions
 * in chunk-local metres. ToMesh runs afterwards on the filled ChunkBuild arrays, adding tiling UVs
 * and, for splat bakes, the UV2 channel.
 */
using System;
using Godot;

namespace ZaltaNia;

/// <summary>
/// All CPU-heavy chunk mesh baking lives here so a worker thread can call
/// Build() off-thread; only ToMesh() creates Godot mesh resources.
/// TerrainGen remains the single source of truth for heights and colours;
/// this class just samples it on a grid.
/// </summary>
public static class ChunkMesher
{
    // LOD step per level in metres.
    public static readonly int[] LodStep = { 1, 2, 4, 8 };

    /// <summary>
    /// Metres each skirt hangs below its boundary vertices; both bakes use it.
    /// </summary>
    const float SkirtDepth = 3f;

    // Set true to bake the terrain as a splat grid (shader blends procedural
    // materials per-fragment). False = flat-shaded greybox.
    public static bool Splat = false;

    /// <summary>Build everything a MapChunk needs from a TerrainGen. Pure CPU.</summary>
    public static ChunkBuild Build(TerrainGen gen, int cx, int cz, int lod,
                                   bool wantMesh, bool wantHeightMap)
    {
        // Props are fetched on every call, even when neither a mesh nor a height map is requested.
        var b = new ChunkBuild { Cx = cx, Cz = cz, Lod = lod, Props = gen.GetProps(cx, cz) };
        // Chunk origin in world metres is the chunk index times S, e.g. cx = 3 gives ox = 96.
        const int S = 32;
        float ox = cx * S, oz = cz * S;

        // Optional 33×33 heightmap sampled at 1 m spacing.
        if (wantHeightMap)
        {
            // One more sample than metres per side, so the last row and column land on the
            // neighbour's first, e.g. x = 32 here equals x = 0 of chunk cx + 1; stored row-major
            // as z * 33 + x.
            int n = S + 1;
            var hm = new float[n * n];
            for (int z = 0; z < n; z++)
            {
                for (int x = 0; x < n; x++) hm[z * n + x] = gen.Height(ox + x, oz + z);
            }
            b.HeightMap = hm;
        }
        // Height-map-only requests return here with MinY, MaxY and the vertex arrays not written.
        if (!wantMesh) return b;

        // Out-of-range lod values are clamped to the table while b.Lod keeps the value passed in;
        // e.g. lod 2 gives a 4 m step.
        int step = LodStep[Mathf.Clamp(lod, 0, 3)];
        if (Splat) { BuildSplat(gen, b, ox, oz, step); return b; }
        int n_v = S / step;             // quads per side (32 ÷ 1, 32 ÷ 2 ...)
        int nv = n_v + 1;

        var heights = new float[nv * nv];
        // MinY and MaxY come only from the LOD grid samples, so at coarse steps they cover the
        // mesh vertices, not every metre.
        float minY = float.MaxValue, maxY = float.MinValue;
        for (int z = 0; z < nv; z++)
        for (int x = 0; x < nv; x++)
        {
            float h = gen.Height(ox + x * step, oz + z * step);
            heights[z * nv + x] = h;
            if (h < minY) minY = h;
            if (h > maxY) maxY = h;
        }
        b.MinY = minY; b.MaxY = maxY;

        // 2 triangles per cell plus one skirt quad per boundary cell edge.
        int maxTris = n_v * n_v * 2 + n_v * 4 * 2;
        // Every cell yields two triangles and each skirt pass adds eight, so at step 1 this is
        // 2048 + 256 = 2304 triangles, or 6912 vertices, filled in order through vi.
        var verts = new Vector3[maxTris * 3];
        var norms = new Vector3[maxTris * 3];
        var cols = new Color[maxTris * 3];
        int vi = 0;

        // Positions are chunk-local; ox and oz are added only when querying gen.
        Vector3 P(int x, int z) => new(x * step, heights[z * nv + x], z * step);

        void Tri(Vector3 a, Vector3 bb, Vector3 c, bool terrainColor)
        {
            var n = (bb - a).Cross(c - a);
            // Falls back to straight up for zero-area triangles rather than normalising a zero
            // vector.
            n = n.LengthSquared() < 1e-9f ? Vector3.Up : n.Normalized();
            Color c0, c1, c2;
            if (terrainColor)
            {
                // Classify by the surface normal's slope, not the vertex height, so a
                // horizontal ledge stays grass at any altitude.
                c0 = gen.ColorAt(ox + a.X, oz + a.Z, a.Y, n.Y);
                c1 = gen.ColorAt(ox + bb.X, oz + bb.Z, bb.Y, n.Y);
                c2 = gen.ColorAt(ox + c.X, oz + c.Z, c.Y, n.Y);
                // Greybox flat shading: average so triangles aren't banded.
                var avg = (c0 + c1 + c2) / 3f;
                c2 = c1 = c0 = avg;
            }
            else
            {
                // Skirt triangles get this fixed colour instead of sampling the terrain.
                c0 = c1 = c2 = new Color(0.35f, 0.33f, 0.30f, 1f);
            }
            // Vertices are written as a, c, bb, the reverse of the cross-product order, so a
            // triangle whose normal points up is emitted clockwise seen from above.
            verts[vi] = a; norms[vi] = n; cols[vi++] = c0;
            verts[vi] = c; norms[vi] = n; cols[vi++] = c2;
            verts[vi] = bb; norms[vi] = n; cols[vi++] = c1;
        }

        for (int z = 0; z < n_v; z++)
        for (int x = 0; x < n_v; x++)
        {
            var a = P(x, z);
            var bb = P(x + 1, z);
            var c = P(x, z + 1);
            var d = P(x + 1, z + 1);
            // The diagonal alternates in a checkerboard: cell (0,0) splits along a–d, cell (1,0)
            // along bb–c.
            if (((x + z) & 1) == 0) { Tri(a, c, d, true); Tri(a, d, bb, true); }
            else { Tri(a, c, bb, true); Tri(bb, c, d, true); }
        }

        // Skirts: vertical drapes dropped below each boundary vertex so a chunk
        // never shows a seam against a differently-stepped neighbour.
        var drop = new Vector3(0, -SkirtDepth, 0);
        // Each edge's pair is ordered so that the computed skirt normal points away from the
        // chunk, e.g. on the south edge (p1 − p0) × drop points along −Z.
        for (int i = 0; i < n_v; i++)
        {
            // south edge (z = 0), north edge (z = n_v), west (x = 0), east (x = n_v)
            var p0 = P(i, 0); var p1 = P(i + 1, 0);
            Tri(p0, p1, p0 + drop, false); Tri(p1, p1 + drop, p0 + drop, false);
            p0 = P(i + 1, n_v); p1 = P(i, n_v);
            Tri(p0, p1, p0 + drop, false); Tri(p1, p1 + drop, p0 + drop, false);
            p0 = P(0, i + 1); p1 = P(0, i);
            Tri(p0, p1, p0 + drop, false); Tri(p1, p1 + drop, p0 + drop, false);
            p0 = P(n_v, i); p1 = P(n_v, i + 1);
            Tri(p0, p1, p0 + drop, false); Tri(p1, p1 + drop, p0 + drop, false);
        }

        if (vi != verts.Length)
        {
            Array.Resize(ref verts, vi);
            Array.Resize(ref norms, vi);
            Array.Resize(ref cols, vi);
        }
        // The flat bake leaves Uv2 unset, which ToMesh checks before adding a UV2 channel.
        b.Verts = verts; b.Normals = norms; b.Colors = cols;
        return b;
    }

    /// <summary>Splat bake: one smooth shared vertex per grid corner with
    /// normals from neighbouring heights, RGBA splat weights in vertex colour,
    /// dirt and road weights in UV2, shared-edge triangulation, skirts on the
    /// boundary.</summary>
    static void BuildSplat(TerrainGen gen, ChunkBuild b, float ox, float oz, int step)
    {
        // Same LOD grid as Build, e.g. step 8 gives 4 quads and 5 corners per side.
        int n = 32 / step;              // quads per side
        int nv = n + 1;

        // Height sampler extended one step beyond each edge so the normal
        // central differences span the true corner spacing at chunk borders —
        // keeping normals identical across the seam.
        int w = nv + 2;
        // The grid has an extra ring one step outside the chunk, so corner (x, z) sits at index (z
        // + 1) * w + (x + 1).
        var hg = new float[w * w];
        float minY = float.MaxValue, maxY = float.MinValue;
        for (int z = 0; z < w; z++)
        for (int x = 0; x < w; x++)
        {
            float h = gen.Height(ox + (x - 1) * step, oz + (z - 1) * step);
            hg[z * w + x] = h;
            // The range includes that outer ring, so it can extend past the chunk's own corner
            // heights.
            minY = Mathf.Min(minY, h); maxY = Mathf.Max(maxY, h);
        }
        b.MinY = minY; b.MaxY = maxY;

        // Shared vertices (one per corner).
        var pos = new Vector3[nv * nv];
        var nor = new Vector3[nv * nv];
        var wgt = new Color[nv * nv];
        var dirt = new Vector2[nv * nv];
        for (int z = 0; z < nv; z++)
        for (int x = 0; x < nv; x++)
        {
            int gi = (z + 1) * w + (x + 1);
            // Central differences across two steps give the height-field normal; on flat ground
            // this is (0, 2·step, 0), i.e. straight up after normalising.
            var n3 = new Vector3(
                hg[gi - 1] - hg[gi + 1], 2f * step, hg[gi - w] - hg[gi + w]).Normalized();
            int vi2 = z * nv + x;
            pos[vi2] = new Vector3(x * step, hg[gi], z * step);
            nor[vi2] = n3;
            // Weights come from world coordinates and the smoothed normal's Y; UV2 then holds the
            // dirt weight in X and gen.RoadRed in Y.
            gen.Splat(ox + x * step, oz + z * step, hg[gi], n3.Y, out wgt[vi2], out float ww);
            dirt[vi2] = new Vector2(ww, gen.RoadRed(ox + x * step, oz + z * step, hg[gi]));
        }

        // 2 tris per cell + 1 skirt tri pair per boundary edge.
        int maxTris = n * n * 2 + n * 4 * 2;
        var verts = new Vector3[maxTris * 3];
        var norms = new Vector3[maxTris * 3];
        var cols = new Color[maxTris * 3];
        var uv2 = new Vector2[maxTris * 3];
        int vi = 0;

        // Copies all four attributes of one shared corner, so every triangle touching it gets
        // identical normals and weights even though the list is not indexed.
        void Put(int i) { verts[vi] = pos[i]; norms[vi] = nor[i]; cols[vi] = wgt[i]; uv2[vi] = dirt[i]; vi++; }

        void Tri(int a, int bb, int c)
        {
            // Godot front faces wind clockwise.
            Put(a); Put(c); Put(bb);
        }

        // Skirt: vertical drape hanging SkirtDepth below the two boundary
        // vertices, emitted as two triangles that keep the tops' attributes.
        void Skirt(int i0, int i1)
        {
            var drop = new Vector3(0f, -SkirtDepth, 0f);
            // q marks where this skirt's six vertices start, so their positions can be adjusted
            // after Put.
            int q = vi;
            Put(i0); Put(i0); Put(i1);
            Put(i1); Put(i0); Put(i1);
            // Only positions change; after the drop the six read top i0, bottom i0, top i1, then
            // top i1, bottom i0, bottom i1, the flat bake's order.
            verts[q + 1] += drop; verts[q + 4] += drop; verts[q + 5] += drop;
        }

        for (int z = 0; z < n; z++)
        for (int x = 0; x < n; x++)
        {
            // bv is the corner to the right, c one row up and d diagonal; the split matches the
            // flat bake.
            int a = z * nv + x, bv = a + 1, c = a + nv, d = c + 1;
            if (((x + z) & 1) == 0) { Tri(a, c, d); Tri(a, d, bv); }
            else { Tri(a, c, bv); Tri(bv, c, d); }
        }
        // Corner pairs follow the flat bake's skirt order, with north and west edges walked in
        // reverse.
        for (int i = 0; i < n; i++)
        {
            Skirt(i, i + 1);                            // south edge
            Skirt(n * nv + i + 1, n * nv + i);          // north
            Skirt((i + 1) * nv, i * nv);                // west
            Skirt(i * nv + n, (i + 1) * nv + n);        // east
        }

        // Trims the arrays to the vi vertices actually written.
        Array.Resize(ref verts, vi);
        Array.Resize(ref norms, vi);
        Array.Resize(ref cols, vi);
        Array.Resize(ref uv2, vi);
        b.Verts = verts; b.Normals = norms; b.Colors = cols; b.Uv2 = uv2;
    }

    /// <summary>Assemble the baked arrays into a renderable mesh.</summary>
    public static ArrayMesh ToMesh(ChunkBuild b, Material mat)
    {
        // Godot expects a list sized to ArrayType.Max, with each channel at its enum index and
        // unused slots left empty.
        var arrays = new Godot.Collections.Array();
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = b.Verts;
        arrays[(int)Mesh.ArrayType.Normal] = b.Normals;
        arrays[(int)Mesh.ArrayType.Color] = b.Colors;
        // UV = chunk-local xz / 4 m per tile.
        var uvs = new Vector2[b.Verts.Length];
        // For example, a vertex at local x = 8, z = 12 gets UV (2, 3); skirt bottoms keep their
        // tops' x and z, so they share the same UV.
        for (int i = 0; i < uvs.Length; i++)
            uvs[i] = new Vector2(b.Verts[i].X * 0.25f, b.Verts[i].Z * 0.25f);
        arrays[(int)Mesh.ArrayType.TexUV] = uvs;
        if (b.Uv2 != null) arrays[(int)Mesh.ArrayType.TexUV2] = b.Uv2; // dirt weight

        var mesh = new ArrayMesh();
        // Only one surface is added here, so the material goes on index 0.
        mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
        mesh.SurfaceSetMaterial(0, mat);
        return mesh;
    }
}

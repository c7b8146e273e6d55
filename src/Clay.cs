/*
 * Accumulates a triangle mesh in four parallel lists (positions, normals, colours, indices) and
 * turns it into an ArrayMesh surface. Every primitive appends vertices through Add, which scales
 * each vertex's RGB by a small deterministic jitter, and appends triangles through Tri, which
 * drops degenerate faces and orders each one to agree with its vertex normals. Ball, Tube, Pipe
 * and Torus all reduce to Lathe, which sweeps a (radius, y) profile into rings, while Drape and
 * Sheet write their grids directly. Build everything first, then call Mesh, AddTo or Both; the
 * lists are never cleared, so each later call emits all the geometry added so far.
 */
using System.Collections.Generic;
using Godot;

namespace ZaltaNia;
public sealed class Clay
{
    /// <summary>
    /// Shared materials, created on first use of Mat or Glow and reused by every instance.
    /// </summary>
    private static StandardMaterial3D? _mat, _glow;
    /// <summary>
    /// Parallel per-vertex lists: index k in _v, _n and _c describes the same vertex, and _i holds
    /// three vertex indices per triangle.
    /// </summary>
    private readonly List<Vector3> _v = new();
    private readonly List<Vector3> _n = new();
    private readonly List<Color> _c = new();
    private readonly List<int> _i = new();
    public int Count => _v.Count;

    public static StandardMaterial3D Mat => _mat ??= Make(false);
    public static StandardMaterial3D Glow => _glow ??= Make(true);
    /// <summary>
    /// Both variants draw back faces too, because culling is disabled; the glow variant is
    /// unshaded, so scene lighting doesn't darken it, and its albedo is above 1.
    /// </summary>
    private static StandardMaterial3D Make(bool glow)
    {
        var m = PropMeshes.Lit(new Color(1f, 1f, 1f, 1f), true, 0.92f);
        m.CullMode = BaseMaterial3D.CullModeEnum.Disabled;
        if (glow) { m.ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded; m.AlbedoColor = new Color(1.5f, 1.5f, 1.5f, 1f); }
        return m;
    }
    /// <summary>
    /// Jitter state with a fixed seed per instance, so the same sequence of calls yields the same
    /// colours on every run.
    /// </summary>
    private uint _h = 2463534242u;
    /// <summary>
    /// Half-range of the brightness jitter: each vertex's RGB is scaled by a factor in [1 - Grain,
    /// 1 + Grain], and 0 disables it.
    /// </summary>
    public float Grain = 0.08f;

    private float Jitter()
    {
        // xorshift: deterministic across machines (hashes would differ)
        _h ^= _h << 13; _h ^= _h >> 17; _h ^= _h << 5;
        // The low 16 bits map to [-1, 1] before scaling by Grain. For example, 0 gives -Grain and
        // 0xFFFF gives +Grain, so with the default 0.08 the factor ranges from 0.92 to 1.08.
        return ((_h & 0xFFFF) / 65535f * 2f - 1f) * Grain;
    }
    private int Add(Vector3 p, Vector3 n, Color c)
    {
        float k = 1f + Jitter();
        _v.Add(p); _n.Add(n);
        // Alpha is left untouched, so jitter never changes transparency; RGB may exceed 1 when k
        // is above 1.
        _c.Add(new Color(c.R * k, c.G * k, c.B * k, c.A));
        return _v.Count - 1;
    }
    private void Tri(int a, int b, int c)
    {
        // Face normal from two edges; its sign depends on the order of the indices passed in.
        var fn = (_v[c] - _v[a]).Cross(_v[b] - _v[a]);
        // Near-zero-area faces are dropped rather than emitted, such as the collapsed triangles at
        // a lathe pole where every ring vertex sits on the axis.
        if (fn.LengthSquared() < 1e-14f) return;
        // Winding is flipped whenever the face normal points away from the summed vertex normals,
        // so callers can pass corners in either order and the face still agrees with its shading.
        if (fn.Dot(_n[a] + _n[b] + _n[c]) < 0) (b, c) = (c, b);
        _i.Add(a); _i.Add(b); _i.Add(c);
    }

    /// <summary>Revolves a (radius, y) profile around local +Y and places it by xf; the colour
    /// runs from a at the lowest point to top at the highest.</summary>
    public void Lathe(Transform3D xf, (float r, float y)[] p, Color a, Color? top = null,
                      int seg = 14, bool smooth = true, float wob = 0f, int wobK = 3, float ph = 0f)
    {
        int n = p.Length; if (n < 2) return;
        var back = xf.Basis.Inverse();
        // Inverse transpose of the basis, which keeps normals perpendicular to the surface when xf
        // scales unevenly, as Ball does with Basis.FromScale.
        var nb = back.Transposed();
        var b = top ?? a;
        float lo = float.MaxValue, hi = float.MinValue;
        foreach (var q in p) { lo = Mathf.Min(lo, q.y); hi = Mathf.Max(hi, q.y); }
        // Clamped so that a profile whose points all share one y avoids dividing by zero and takes
        // colour a.
        float span = Mathf.Max(hi - lo, 1e-5f);
        // Outward normal of profile segment s in (radial, vertical) terms, (dy, -dr). A wall
        // rising at constant radius gives (1, 0), pointing straight out, and a zero-length segment
        // yields zero.
        Vector2 SegN(int s) { var d = new Vector2(p[s + 1].y - p[s].y, -(p[s + 1].r - p[s].r));
            return d.LengthSquared() < 1e-12f ? Vector2.Zero : d.Normalized(); }
        int Ring(int v, Vector2 n2)
        {
            // Colour depends only on the profile point's height, so a whole ring shares one
            // colour.
            int st = _v.Count; var col = a.Lerp(b, (p[v].y - lo) / span);
            // Emits seg + 1 vertices, with the last repeating angle 0 (j % seg) as a seam copy, so
            // Band can use j + 1 without wrapping indices.
            for (int j = 0; j <= seg; j++)
            {
                float th = (j % seg) * Mathf.Tau / seg;
                // Radius multiplier from two sine waves with wobK and 2*wobK+1 lobes; wob 0 gives
                // exactly 1. Normals ignore this wobble.
                float wv = 1 + wob * Mathf.Sin(th * wobK + ph) + wob * 0.5f * Mathf.Sin(th * (wobK*2+1) + ph * 1.7f);
                float ct = Mathf.Cos(th), st2 = Mathf.Sin(th);
                var nn = nb * new Vector3(n2.X * ct, n2.Y, n2.X * st2);
                Add(xf * new Vector3(p[v].r * wv * ct, p[v].y, p[v].r * wv * st2), nn.LengthSquared() < 1e-12f ? Vector3.Up : nn.Normalized(), col);
            }
            return st;
        }
        void Band(int r0, int r1)
        { for (int j = 0; j < seg; j++) { Tri(r0 + j, r0 + j + 1, r1 + j + 1); Tri(r0 + j, r1 + j + 1, r1 + j); } }
        if (smooth)
        {
            int prev = -1;
            for (int v = 0; v < n; v++)
            {
                // In smooth mode, a point's normal sums the normals of its neighbouring segments,
                // so adjacent bands share one ring and shade without a crease; end points use
                // their single segment.
                var s = (v > 0 ? SegN(v - 1) : Vector2.Zero) + (v < n - 1 ? SegN(v) : Vector2.Zero);
                s = s.LengthSquared() < 1e-12f ? new Vector2(1, 0) : s.Normalized();
                int st = Ring(v, s);
                if (prev >= 0) Band(prev, st);
                prev = st;
            }
        }
        else for (int v = 0; v < n - 1; v++)
        {
            var nv = SegN(v); if (nv == Vector2.Zero) continue;
            int s0 = Ring(v, nv), s1 = Ring(v + 1, nv);
            Band(s0, s1);
        }
    }

    /// <summary>UV sphere of the given size at a point, optionally rotated, shaded from c at the
    /// bottom to top at the top.</summary>
    public void Ball(Vector3 at, Vector3 size, Color c, int seg = 10, Basis? rot = null, Color? top = null)
    {
        // Stack count, at least 3. For example, seg 10 gives 5 stacks and 6 profile points from
        // the bottom pole to the top pole.
        int st = System.Math.Max(3, seg / 2);
        var prof = new (float r, float y)[st + 1];
        for (int i = 0; i <= st; i++) { float th = i * Mathf.Pi / st;
            // Unit-diameter profile (radius 0.5, y from -0.5 to 0.5), so after scaling, size is
            // the full diameter along each axis.
            prof[i] = (Mathf.Sin(th) * 0.5f, -Mathf.Cos(th) * 0.5f); }
        Lathe(new Transform3D((rot ?? Basis.Identity) * Basis.FromScale(size), at), prof, c, top, seg);
    }
    public void Ball(Vector3 at, float size, Color c, int seg = 8) => Ball(at, new Vector3(size, size, size), c, seg);

    /// <summary>Rotation taking local +Y onto direction d (stable, no jump at +Y).</summary>
    private static Basis Along(Vector3 d) => d.Y < -0.9995f
        ? new Basis(Vector3.Right, Mathf.Pi)
        : new Basis(new Quaternion(Vector3.Up, d));

    /// <summary>
    /// Local +Y runs from a to b, with radius ra at a and rb at b. With caps, the profile starts
    /// and ends on the axis, closing both ends with flat discs, and flat mode keeps a hard rim
    /// edge. Segments shorter than 1e-5 emit nothing.
    /// </summary>
    public void Tube(Vector3 a, Vector3 b, float ra, float rb, Color c, int seg = 8,
                     bool caps = true, Color? top = null)
    {
        var d = b - a; float len = d.Length(); if (len < 1e-5f) return;
        var xf = new Transform3D(Along(d / len), a);
        Lathe(xf, caps ? new[] { (0f, 0f), (ra, 0f), (rb, len), (0f, len) }
                       : new[] { (ra, 0f), (rb, len) }, c, top, seg, false);
    }

    /// <summary>A hose/arm/rope: tapered tubes with a joint ball at every interior point.</summary>
    public void Pipe(Vector3[] pts, float r0, float r1, Color c, int seg = 7, Color? top = null)
    {
        var colb = top ?? c;
        // Fewer than two points draw nothing. Radius and colour are interpolated by point index,
        // not by distance along the path.
        for (int k = 0; k < pts.Length - 1; k++)
        {
            float t0 = (float)k / (pts.Length - 1), t1 = (float)(k + 1) / (pts.Length - 1);
            float a = Mathf.Lerp(r0, r1, t0), b = Mathf.Lerp(r0, r1, t1);
            // Only the first and last tubes are capped; with 4 points, tubes 0 and 2 get caps and
            // tube 1 doesn't.
            Tube(pts[k], pts[k + 1], a, b, c.Lerp(colb, t0), seg,
                 k == 0 || k == pts.Length - 2, c.Lerp(colb, t1));
            // The joint ball's diameter is slightly more than twice the tube radius, so it covers
            // the seam where two tubes meet at an angle.
            if (k > 0) Ball(pts[k], a * 2.06f, c.Lerp(colb, t0), seg);
        }
    }

    public void Torus(Transform3D xf, float R, float r, Color c, int seg = 14, int round = 6)
    {
        // Circle of radius r around (R, 0), with round + 1 points whose last equals the first, so
        // the swept tube closes.
        var p = new (float r, float y)[round + 1];
        for (int i = 0; i <= round; i++) { float a = i * Mathf.Tau / round;
            p[i] = (R + r * Mathf.Cos(a), r * Mathf.Sin(a)); }
        Lathe(xf, p, c, null, seg);
    }
    public void Torus(Vector3 at, float R, float r, Color c, int seg = 14, int round = 6) =>
        Torus(new Transform3D(Basis.Identity, at), R, r, c, seg, round);
    /// <summary>A ground-hugging disc of concentric rings around (x,z) that follows the heights
    /// from h, shading from c towards edge.</summary>
    public void Drape(float x, float z, float radius, System.Func<float, float, float> h, Color c,
                      float lift = 0.05f, int seg = 14, int rings = 3, float wob = 0.18f, Color? edge = null,
                      float ph = 0f)
    {
        var e = edge ?? c;
        // The centre vertex comes first; its index is the fan hub for the innermost ring.
        int centre = Add(new Vector3(x, h(x, z) + lift, z), Vector3.Up, c); int prev = -1;
        for (int r = 1; r <= rings; r++)
        {
            // Ring radii step evenly; radius 6 with 3 rings gives 2, 4 and 6.
            int b = _v.Count; float rr = radius * r / rings;
            for (int j = 0; j <= seg; j++)
            {
                float t = (j % seg) * Mathf.Tau / seg;
                // Wobble grows with the ring number, so the centre stays round and only the rim is
                // ragged.
                float wv = 1 + (wob * Mathf.Sin(t * 3 + ph) + wob * 0.6f * Mathf.Sin(t * 5 + ph * 2.3f)) * r / rings;
                float px = x + Mathf.Cos(t) * rr * wv, pz = z + Mathf.Sin(t) * rr * wv;
                // The outer ring sits at 0.4 of lift, tapering the edge toward the ground. All
                // normals point straight up regardless of slope.
                Add(new Vector3(px, h(px, pz) + lift * (r == rings ? 0.4f : 1f), pz), Vector3.Up,
                    c.Lerp(e, (float)r / rings));
            }
            for (int j = 0; j < seg; j++)
            {
                // The first ring fans from the centre; later rings are stitched to the previous
                // ring's start with two triangles per step.
                if (prev < 0) { Tri(centre, b + j, b + j + 1); continue; }
                Tri(prev + j, b + j, b + j + 1); Tri(prev + j, b + j + 1, prev + j + 1);
            }
            prev = b;
        }
    }
    /// <summary>A displaced grid sheet: position, normal and colour of each vertex come from
    /// the caller; cells for which `skip` is true are left open.</summary>
    public void Sheet(int nu, int nv, System.Func<int, int, (Vector3 p, Vector3 n, Color c)> at,
                      System.Func<int, int, bool>? skip = null)
    {
        // Vertices are stored row by row, nu + 1 per row, starting at index s.
        int s = _v.Count;
        for (int j = 0; j <= nv; j++) for (int i = 0; i <= nu; i++)
        { var (p, n, c) = at(i, j); Add(p, n, c); }
        for (int j = 0; j < nv; j++) for (int i = 0; i < nu; i++)
        {
            if (skip != null && skip(i, j)) continue;
            // For cell (i, j), a is its first corner, a + 1 the next along the row, a + nu + 1 the
            // one in the next row and a + nu + 2 the diagonal.
            int a = s + j * (nu + 1) + i;
            Tri(a, a + 1, a + nu + 2); Tri(a, a + nu + 2, a + nu + 1);
        }
    }

    public ArrayMesh AddTo(ArrayMesh m, Material mat)
    {
        // With no triangles, nothing is added and m comes back unchanged, so Both still works when
        // one builder is empty.
        if (_i.Count == 0) return m;
        var a = new Godot.Collections.Array();
        a.Resize((int)Godot.Mesh.ArrayType.Max);
        a[(int)Godot.Mesh.ArrayType.Vertex] = _v.ToArray();
        a[(int)Godot.Mesh.ArrayType.Normal] = _n.ToArray();
        a[(int)Godot.Mesh.ArrayType.Color] = _c.ToArray();
        a[(int)Godot.Mesh.ArrayType.Index] = _i.ToArray();
        m.AddSurfaceFromArrays(Godot.Mesh.PrimitiveType.Triangles, a);
        // Each call appends a new surface, and the material goes on that newest surface.
        m.SurfaceSetMaterial(m.GetSurfaceCount() - 1, mat);
        return m;
    }
    public ArrayMesh Mesh(Material? mat = null) => AddTo(new ArrayMesh(), mat ?? Mat);
    public static ArrayMesh Both(Clay lit, Clay glow)
    {
        // Lit geometry is added first and glow geometry after it, each with its shared material.
        var m = new ArrayMesh(); lit.AddTo(m, Mat); glow.AddTo(m, Glow); return m;
    }
}

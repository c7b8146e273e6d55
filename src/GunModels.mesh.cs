/*
 * Collects triangles for a procedural mesh, one set of lists per material, and turns them into an
 * ArrayMesh with one surface per material. The shape methods (prisms, boxes, lathed profiles,
 * ellipsoids and tapered limbs) all end in Tri, which orients each triangle against the given
 * normal, attaches colour and planar UVs, and appends it to that material's surface. Box feeds
 * Prism, Rod feeds Lathe, and Limb adds a Ball at each end, so the rules in Tri and Prism hold for
 * every shape. Shapes may be added in any order; Build is called once at the end.
 */
using Godot;
using System.Collections.Generic;

namespace ZaltaNia;

public static partial class GunModels
{
    /// Triangle soup with explicit normals, one surface per material. seg is facets
    /// per revolution.
    private sealed class Builder
    {
        private sealed class Surf
        {
            /// <summary>
            /// Parallel lists: every vertex added to V gets exactly one entry in N, C and Uv. Build
            /// depends on this when it passes them as matching arrays.
            /// </summary>
            public readonly List<Vector3> V = new(), N = new();
            public readonly List<Color> C = new();
            public readonly List<Vector2> Uv = new();
        }
        /// <summary>
        /// Surfaces are created on demand by Of, so a material with no shapes gets no entry and no
        /// surface.
        /// </summary>
        private readonly Dictionary<Mat, Surf> _s = new();
        /// <summary>
        /// Model (u, y, x) to engine axes: x stays sideways, y up, and forward u becomes -z, so a
        /// point 0.1 ahead of the origin lands at z = -0.1.
        /// </summary>
        private static Godot.Vector3 P(float u, float y, float x) => new(x, y, -u);

        // Winding is corrected against the supplied normal.
        private void Tri(Surf s, Vector3 a, Vector3 b, Vector3 c, Vector3 n, Color col,
            Vector3? na = null, Vector3? nb = null, Vector3? nc = null)
        {
            // Swapping b and c leaves the triangle clockwise when seen from the side n points to,
            // which Godot treats as the front face. The optional vertex normals swap with their
            // vertices, so each stays with its own corner. A face given in the other order would
            // otherwise be culled by the back-face setting of every material.
            if ((c - a).Cross(b - a).Dot(n) < 0) { (c, b) = (b, c); (nc, nb) = (nb, nc); }
            s.V.Add(a); s.V.Add(b); s.V.Add(c);
            s.N.Add(na ?? n); s.N.Add(nb ?? n); s.N.Add(nc ?? n);
            s.C.Add(col); s.C.Add(col); s.C.Add(col);
            // Planar UVs along the length, projected from the side the face looks
            // toward most.
            float ax = Mathf.Abs(n.X), ay = Mathf.Abs(n.Y);
            foreach (var q in new[] { a, b, c })
                s.Uv.Add(ax >= ay ? new(-q.Z * 2.2f, q.Y * 5f) : new(-q.Z * 2.2f, q.X * 5f));
        }

        /// <summary>
        /// Split along the a-c diagonal. Both halves go through Tri, so the corners only need to go
        /// round the quad, in either direction.
        /// </summary>
        private void Quad(Surf s, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 n, Color col)
        { Tri(s, a, b, c, n, col); Tri(s, a, c, d, n, col); }

        /// <summary>
        /// Returns the existing Surf for the material, or creates and stores a new one.
        /// </summary>
        private Surf Of(Mat m) => _s.TryGetValue(m, out var s) ? s : _s[m] = new Surf();

        /// A prism extruded along x with the cross-section in the (u,y) plane, centred
        /// on xc: sides, end caps, and a bevel at both ends. The bevel is what turns
        /// thickness into size at silhouette and what catches highlight between faces.
        public void Prism(Mat mat, Color col, float thick, float bevel,
            float xc, params float[] uy)
        {
            var s = Of(mat);
            // uy is read as (u, y) pairs; the integer division ignores an odd trailing value.
            int n = uy.Length / 2;
            var p = new Vector2[n];
            for (int i = 0; i < n; i++) p[i] = new(uy[i * 2], uy[i * 2 + 1]);
            // Force the cross-section anticlockwise: positive signed area, normals
            // straight out. Callers may supply either winding.
            float area = 0; for (int i = 0; i < n; i++)
            { var a = p[i]; var b = p[(i + 1) % n]; area += a.X * b.Y - b.X * a.Y; }
            // The shoelace sum is twice the signed area. Reversing a clockwise ring makes the
            // outward-normal rule below hold whatever order the caller used.
            if (area < 0) System.Array.Reverse(p);
            // Bevel is capped at 80 percent of the half thickness, so a flat band always remains.
            // Thick 0.028 with bevel 0.0045 keeps 0.0045, while thick 0.003 with bevel 0.003 is
            // cut to 0.0012.
            float h = thick * 0.5f; bevel = Mathf.Min(bevel, h * 0.8f);
            var edge = new Vector2[n];
            for (int i = 0; i < n; i++)
            {
                var e = p[(i + 1) % n] - p[i]; var t = e.Normalized();
                edge[i] = new(t.Y, -t.X);                 // outward for an anticlockwise ring
            }
            var ring = new Vector2[n];
            for (int i = 0; i < n; i++)
            {
                var a = edge[(i + n - 1) % n]; var b = edge[i];
                // On a straight run a equals b and nn is the edge normal. At a right angle a·b is
                // 0 and nn = a + b, length 1.41, the exact miter. At very sharp corners the 0.45
                // floor stops the inset from running far past the corner.
                var nn = (a + b) / Mathf.Max(0.45f, 1 + a.Dot(b)); // miter, limited at sharp angles
                // ring is the cross-section inset by the bevel, and it forms the end faces.
                ring[i] = p[i] - nn * bevel;
            }
            // Flat middle, the ring stepped inward across the bevel at each end.
            float span = h - bevel;
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                // Side normal: the 2D edge normal in (u, y) mapped to engine axes, with u becoming
                // -z.
                var q = new Vector3(0, edge[i].Y, -edge[i].X);
                Quad(s, P(p[i].X, p[i].Y, xc - span), P(p[j].X, p[j].Y, xc - span),
                    P(p[j].X, p[j].Y, xc + span), P(p[i].X, p[i].Y, xc + span), q, col);
                if (bevel > 0)
                    foreach (float sd in new[] { 1f, -1f })
                    {
                        // Bevel normals sit halfway between the side normal and ±x, a 45 degree
                        // blend that catches light on the edges.
                        var rn = (q + new Vector3(sd, 0, 0)).Normalized();
                        Quad(s, P(p[i].X, p[i].Y, xc + sd * span), P(p[j].X, p[j].Y, xc + sd * span),
                            P(ring[j].X, ring[j].Y, xc + sd * h), P(ring[i].X, ring[i].Y, xc + sd * h), rn, col);
                    }
            }
            // Caps by triangulation, which handles the concave silhouettes here.
            int[] tris = Geometry2D.TriangulatePolygon(p);
            // Each cap triangle is emitted at both ends, facing +x and -x, and Tri orders it for
            // each side.
            for (int i = 0; i + 2 < tris.Length; i += 3)
                foreach (float sd in new[] { 1f, -1f })
                    Tri(s, P(ring[tris[i]].X, ring[tris[i]].Y, xc + sd * h),
                        P(ring[tris[i + 1]].X, ring[tris[i + 1]].Y, xc + sd * h),
                        P(ring[tris[i + 2]].X, ring[tris[i + 2]].Y, xc + sd * h),
                        new(sd, 0, 0), col);
        }

        /// A pitched box, for stock panels, housings and the sights. (uc,yc) is the
        /// centre in the firing plane; deg rakes it.
        public void Box(Mat mat, Color col, float uc, float yc,
            float len, float h, float thick, float deg = 0, float bevel = 0.0012f, float xc = 0)
        {
            // Rotation by deg about the box centre in the (u, y) plane; positive deg turns +u
            // toward +y.
            float cd = Mathf.Cos(Mathf.DegToRad(deg)), sd = Mathf.Sin(Mathf.DegToRad(deg));
            // Rotate the ring about its own centre, so the centre stays put as the
            // part pitches.
            var q = new float[8];
            // Corners go anticlockwise, though Prism would reverse them anyway.
            var du = new[] { -len / 2, len / 2, len / 2, -len / 2 };
            var dy = new[] { -h / 2, -h / 2, h / 2, h / 2 };
            for (int i = 0; i < 4; i++)
            { q[i * 2] = uc + du[i] * cd - dy[i] * sd; q[i * 2 + 1] = yc + du[i] * sd + dy[i] * cd; }
            // Bevel is held to 30 percent of the shorter in-plane side, before Prism applies its
            // own thickness limit. A serration 0.0024 long and 0.026 high keeps its 0.0004 bevel,
            // because 30 percent would allow up to 0.00072.
            Prism(mat, col, thick, Mathf.Min(bevel, Mathf.Min(len, h) * 0.3f), xc, q);
        }

        /// A surface of revolution about an axis running along u at height y, offset
        /// sideways by xc. ur alternates u then r; both ends are capped flat.
        public void Lathe(Mat mat, Color col, float y, float xc, int seg, params float[] ur)
        {
            var s = Of(mat);
            // Each adjacent pair of (u, r) points makes one band of seg quads.
            for (int k = 0; k < ur.Length / 2 - 1; k++)
            {
                float u0 = ur[k * 2], r0 = ur[k * 2 + 1], u1 = ur[k * 2 + 2], r1 = ur[k * 2 + 3];
                // Normal of the profile segment, rotated about the axis.
                float ang = Mathf.Atan2(r0 - r1, Mathf.Max(1e-5f, Mathf.Abs(u1 - u0)));
                // The normal tips toward +u by sin(ang) and points outward by cos(ang), so a band
                // that narrows going forward faces partly ahead. The Sign term flips this for a
                // profile listed back to front.
                float du = Mathf.Sin(ang) * Mathf.Sign(u1 - u0), rn = Mathf.Cos(ang);
                for (int i = 0; i < seg; i++)
                {
                    float a0 = i * Mathf.Tau / seg, a1 = (i + 1) * Mathf.Tau / seg;
                    var c0 = new Vector3(Mathf.Cos(a0), Mathf.Sin(a0), 0);
                    var c1 = new Vector3(Mathf.Cos(a1), Mathf.Sin(a1), 0);
                    var n0 = (c0 * rn + new Vector3(0, 0, -du)).Normalized();
                    var n1 = (c1 * rn + new Vector3(0, 0, -du)).Normalized();
                    var pa = new Vector3(xc, y, -u0); var pb = new Vector3(xc, y, -u1);
                    var p00 = pa + c0 * r0; var p01 = pa + c1 * r0;
                    var p10 = pb + c1 * r1; var p11 = pb + c0 * r1;
                    // nm only orients the triangle; the per-vertex n0 and n1 give smooth shading
                    // around the axis.
                    var nm = ((n0 + n1) * 0.5f).Normalized();
                    // A band end with zero radius collapses to a point, and the triangle that
                    // would be degenerate there is skipped. This lets a profile start or end in a
                    // cone tip.
                    if (r0 > 1e-5f) Tri(s, p00, p01, p10, nm, col, n0, n1, n1);
                    if (r1 > 1e-5f) Tri(s, p00, p10, p11, nm, col, n0, n1, n0);
                }
            }
            // Flat caps: the first profile point faces +z, back toward the stock, and the last
            // faces -z, forward. A zero radius skips that cap.
            foreach (var (k, sd) in new[] { (0, 1f), (ur.Length / 2 - 1, -1f) })
            {
                float u = ur[k * 2], r = ur[k * 2 + 1];
                if (r < 1e-5f) continue;
                var c = new Vector3(xc, y, -u); var nm = new Vector3(0, 0, sd);
                for (int i = 0; i < seg; i++)
                {
                    float a0 = i * Mathf.Tau / seg, a1 = (i + 1) * Mathf.Tau / seg;
                    Tri(s, c, c + new Vector3(Mathf.Cos(a0), Mathf.Sin(a0), 0) * r,
                        c + new Vector3(Mathf.Cos(a1), Mathf.Sin(a1), 0) * r, nm, col);
                }
            }
        }

        /// <summary>
        /// A two-point profile with a single radius: a capped cylinder from u0 to u1.
        /// </summary>
        public void Rod(Mat mat, Color col, float u0, float u1, float y, float r, float xc = 0, int seg = 14)
            => Lathe(mat, col, y, xc, seg, u0, r, u1, r);

        /// Latitude-longitude ball, an oriented ellipsoid. A ball is watertight on its
        /// own because its two poles are single vertices. ~(rings x seg x 2) triangles.
        public void Ball(Mat mat, Color col, Vector3 centre, Vector3 size,
            Vector3? euler = null, int seg = 10)
        {
            var s = Of(mat);
            // Euler angles are in radians, so (0.25, 0, 0) tilts the ellipsoid about x by about 14
            // degrees.
            var b = euler is { } e ? Basis.FromEuler(e) : Basis.Identity;
            // seg 10 gives 6 rings, so latitude steps 30 degrees and the ball has 10 × (2 × 6 − 2)
            // = 100 triangles.
            int rings = seg / 2 + 1;
            Vector3 At(int i, int j, out Vector3 nrm)
            {
                float th = j * Mathf.Pi / rings, ph = i * Mathf.Tau / seg;
                var unit = new Vector3(Mathf.Sin(th) * Mathf.Cos(ph), Mathf.Cos(th), Mathf.Sin(th) * Mathf.Sin(ph));
                // Dividing the unit direction by size gives the ellipsoid's gradient direction.
                // Normals therefore stay true on a stretched ball instead of pointing straight out
                // from the centre.
                nrm = (b * new Vector3(unit.X / size.X, unit.Y / size.Y, unit.Z / size.Z)).Normalized();
                return centre + b * (unit * size * 0.5f);
            }
            for (int j = 0; j < rings; j++)
                for (int i = 0; i < seg; i++)
                {
                    var p00 = At(i, j, out var n00); var p10 = At(i + 1, j, out var n10);
                    var p11 = At(i + 1, j + 1, out var n11); var p01 = At(i, j + 1, out var n01);
                    var nm = (n00 + n10 + n11 + n01).Normalized();
                    // The top row's first triangle and the bottom row's second would each have two
                    // corners on a pole. Skipping them keeps each pole a single point with no
                    // degenerate faces.
                    if (j > 0) Tri(s, p00, p10, p11, nm, col, n00, n10, n11);
                    if (j < rings - 1) Tri(s, p00, p11, p01, nm, col, n00, n11, n01);
                }
        }

        /// A tapered cylinder between two points, for limbs, with a ball at each end
        /// so no gap opens where segments meet.
        public void Limb(Mat mat, Color col, Vector3 a, Vector3 b, float ra, float rb, int seg = 10)
        {
            var s = Of(mat);
            var d = (b - a).Normalized();
            // The helper axis is Up unless the limb lies within about 26 degrees of vertical.
            // There Right is used, so the cross product stays well defined.
            var w = (d.Cross(Mathf.Abs(d.Y) < 0.9f ? Vector3.Up : Vector3.Right)).Normalized();
            var v = w.Cross(d);
            for (int i = 0; i < seg; i++)
            {
                float a0 = i * Mathf.Tau / seg, a1 = (i + 1) * Mathf.Tau / seg;
                var r0 = w * Mathf.Cos(a0) + v * Mathf.Sin(a0);
                var r1 = w * Mathf.Cos(a1) + v * Mathf.Sin(a1);
                // Side normals are purely radial and do not account for the taper between ra and
                // rb.
                var nm = ((r0 + r1) * 0.5f).Normalized();
                Tri(s, a + r0 * ra, a + r1 * ra, b + r1 * rb, nm, col, r0, r1, r1);
                Tri(s, a + r0 * ra, b + r1 * rb, b + r0 * rb, nm, col, r0, r1, r0);
            }
            // End balls have diameters 2ra and 2rb, so they match the cylinder's end radii and
            // cover the joint where the next limb begins.
            Ball(mat, col, a, Vector3.One * ra * 2, null, seg);
            Ball(mat, col, b, Vector3.One * rb * 2, null, seg);
        }

        public ArrayMesh Build()
        {
            var m = new ArrayMesh();
            // One surface per material, in dictionary order. Each material is attached by the
            // index of the surface just added; empty lists are skipped.
            foreach (var (mat, s) in _s)
            {
                if (s.V.Count == 0) continue;
                var a = new Godot.Collections.Array();
                a.Resize((int)Mesh.ArrayType.Max);
                a[(int)Mesh.ArrayType.Vertex] = s.V.ToArray();
                a[(int)Mesh.ArrayType.Normal] = s.N.ToArray();
                a[(int)Mesh.ArrayType.Color] = s.C.ToArray();
                a[(int)Mesh.ArrayType.TexUV] = s.Uv.ToArray();
                m.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, a);
                m.SurfaceSetMaterial(m.GetSurfaceCount() - 1, Material(mat));
            }
            return m;
        }
    }
}

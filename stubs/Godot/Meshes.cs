/* Stand-in for the Godot engine: meshes. ArrayMesh keeps the surfaces it is given; the primitive
   meshes build real triangle arrays (vertices, normals, UVs, indices) from their sizes and segment
   counts, wound clockwise seen from the front as the engine winds them. Nothing is drawn. */
using System;
using System.Collections.Generic;
using GArray = Godot.Collections.Array;

namespace Godot;

public partial class Mesh : Resource
{
    public enum ArrayType : long { Vertex, Normal, Tangent, Color, TexUV, TexUV2, Bones = 10, Weights, Index, Max }
    public enum PrimitiveType : long { Triangles = 3, TriangleStrip }
    [Flags] public enum ArrayFormat : long { }

    internal sealed class Surf
    {
        public PrimitiveType Prim;
        public GArray Arrays;
        public Material Mat;
        public string Name = "";
        public long Flags;
    }

    internal List<Surf> Surfs = new();
    internal virtual List<Surf> Current() => Surfs;

    internal static GArray Copy(GArray a)
    {
        var c = new GArray();
        foreach (var v in a) c.Add(v);
        return c;
    }

    public Aabb GetAabb()
    {
        bool any = false;
        Vector3 lo = default, hi = default;
        foreach (var s in Current())
        {
            var v = s.Arrays.Count > 0 ? s.Arrays[0] : default;
            if (v.VariantType == Variant.Type.Nil) continue;
            foreach (var p in (Vector3[])v)
            {
                if (!any) { lo = hi = p; any = true; continue; }
                lo = new Vector3(Math.Min(lo.X, p.X), Math.Min(lo.Y, p.Y), Math.Min(lo.Z, p.Z));
                hi = new Vector3(Math.Max(hi.X, p.X), Math.Max(hi.Y, p.Y), Math.Max(hi.Z, p.Z));
            }
        }
        return new Aabb(lo, hi - lo);
    }

    public int GetSurfaceCount() => Current().Count;
    public GArray SurfaceGetArrays(int surfIdx) => Copy(Current()[surfIdx].Arrays);
    public Material SurfaceGetMaterial(int surfIdx) => surfIdx >= 0 && surfIdx < Current().Count ? Current()[surfIdx].Mat : null;
    public void SurfaceSetMaterial(int surfIdx, Material material)
    {
        if (this is PrimitiveMesh pm) pm.Material = material;
        else if (surfIdx >= 0 && surfIdx < Surfs.Count) Surfs[surfIdx].Mat = material;
    }
}

public partial class ArrayMesh : Mesh
{
    /// <summary>
    /// The blendShapes and lods arguments are ignored in this stub, and the arrays are not checked
    /// against each other; Godot keeps blend shapes and LODs with the surface and reports errors
    /// for malformed arrays.
    /// </summary>
    public void AddSurfaceFromArrays(Mesh.PrimitiveType primitive, GArray arrays, Godot.Collections.Array<GArray> blendShapes = null, Godot.Collections.Dictionary lods = null, Mesh.ArrayFormat flags = (Mesh.ArrayFormat)0)
    {
        var a = Copy(arrays);
        long f = (long)flags;
        for (int i = 0; i < a.Count; i++)
            if (a[i].VariantType != Variant.Type.Nil) f |= 1L << i;
        Surfs.Add(new Surf { Prim = primitive, Arrays = a, Flags = f });
    }

    public void ClearSurfaces() => Surfs.Clear();
    public int GetBlendShapeCount() => 0;
    public Mesh.ArrayFormat SurfaceGetFormat(int surfIdx) => (Mesh.ArrayFormat)Surfs[surfIdx].Flags;
    public string SurfaceGetName(int surfIdx) => Surfs[surfIdx].Name;
    public Mesh.PrimitiveType SurfaceGetPrimitiveType(int surfIdx) => Surfs[surfIdx].Prim;
}

public partial class ImmediateMesh : Mesh
{
    private List<Vector3> _v, _n;
    private Vector3 _normal;
    private PrimitiveType _prim;
    private Material _mat;

    public void ClearSurfaces() => Surfs.Clear();

    public void SurfaceBegin(Mesh.PrimitiveType primitive, Material material = null)
    {
        _prim = primitive; _mat = material; _v = new(); _n = new();
    }

    public void SurfaceSetNormal(Vector3 normal) => _normal = normal;

    public void SurfaceAddVertex(Vector3 vertex)
    {
        _v.Add(vertex); _n.Add(_normal);
    }

    public void SurfaceEnd()
    {
        var a = new GArray();
        a.Resize((int)ArrayType.Max);
        a[(int)ArrayType.Vertex] = _v.ToArray();
        // A normal array is always stored here, filled with the last normal set, which is zero if
        // none was set and carries over from an earlier surface because SurfaceBegin leaves it
        // alone; Godot adds normals only to a surface that called SurfaceSetNormal.
        a[(int)ArrayType.Normal] = _n.ToArray();
        Surfs.Add(new Surf { Prim = _prim, Arrays = a, Mat = _mat, Flags = 3 });
    }
}

public partial class ImporterMesh : Resource
{
    private readonly ArrayMesh _mesh = new();

    public void AddSurface(Mesh.PrimitiveType primitive, GArray arrays, Godot.Collections.Array<GArray> blendShapes = null, Godot.Collections.Dictionary lods = null, Material material = null, string name = "", ulong flags = 0)
    {
        _mesh.AddSurfaceFromArrays(primitive, arrays, null, null, (Mesh.ArrayFormat)flags);
        var s = _mesh.Surfs[^1];
        s.Mat = material; s.Name = name;
    }

    /// <summary>
    /// Does nothing in this stub; Godot builds simplified LOD index arrays for each surface.
    /// </summary>
    public void GenerateLods(float normalMergeAngle, float normalSplitAngle, GArray boneTransformArray)
    {
    }

    /// <summary>
    /// Each call builds a new mesh, or appends every surface again to baseMesh; Godot builds the
    /// mesh once and returns that same mesh on later calls.
    /// </summary>
    public ArrayMesh GetMesh(ArrayMesh baseMesh = null)
    {
        var m = baseMesh ?? new ArrayMesh();
        foreach (var s in _mesh.Surfs)
            m.Surfs.Add(new Mesh.Surf { Prim = s.Prim, Arrays = Mesh.Copy(s.Arrays), Mat = s.Mat, Name = s.Name, Flags = s.Flags });
        return m;
    }
}

public partial class PrimitiveMesh : Mesh
{
    public Material Material { get; set; }

    public GArray GetMeshArrays() => Build().Arrays;

    internal override List<Surf> Current() => new() { Build() };

    private Surf Build()
    {
        var b = new Geo();
        Make(b);
        var a = new GArray();
        a.Resize((int)ArrayType.Max);
        a[(int)ArrayType.Vertex] = b.V.ToArray();
        a[(int)ArrayType.Normal] = b.N.ToArray();
        a[(int)ArrayType.TexUV] = b.U.ToArray();
        a[(int)ArrayType.Index] = b.I.ToArray();
        // No tangent array is built, so the flags name only vertex, normal, UV and index; Godot's
        // primitive meshes also carry tangents.
        return new Surf { Prim = PrimitiveType.Triangles, Arrays = a, Mat = Material, Flags = 1 | 2 | 16 | 4096 };
    }

    internal virtual void Make(Geo g)
    {
    }

    /// <summary>Triangle builder: each triangle is turned to face along its vertices' normals.</summary>
    internal sealed class Geo
    {
        public List<Vector3> V = new(), N = new();
        public List<Vector2> U = new();
        public List<int> I = new();

        public int Add(Vector3 p, Vector3 n, Vector2 uv)
        {
            V.Add(p); N.Add(n); U.Add(uv);
            return V.Count - 1;
        }

        public void Tri(int a, int b, int c)
        {
            var face = (V[c] - V[a]).Cross(V[b] - V[a]);
            if (face.Dot(N[a] + N[b] + N[c]) < 0) (b, c) = (c, b);
            I.Add(a); I.Add(b); I.Add(c);
        }

        public void Quad(int a, int b, int c, int d)
        {
            Tri(a, b, c); Tri(a, c, d);
        }

        /// <summary>A flat grid of (w+1)x(h+1) cells from corner o along du and dv.</summary>
        public void Grid(Vector3 o, Vector3 du, Vector3 dv, Vector3 n, int w, int h)
        {
            int s = V.Count;
            for (int j = 0; j <= h + 1; j++)
                for (int i = 0; i <= w + 1; i++)
                {
                    float u = i / (float)(w + 1), v = j / (float)(h + 1);
                    Add(o + du * u + dv * v, n, new Vector2(u, v));
                }
            for (int j = 0; j <= h; j++)
                for (int i = 0; i <= w; i++)
                {
                    int a = s + j * (w + 2) + i;
                    Quad(a, a + 1, a + w + 3, a + w + 2);
                }
        }

        /// <summary>A surface of revolution around Y through profile points (radius, y) with their
        /// profile normals (radial, y), from top to bottom.</summary>
        public void Lathe(IList<(float r, float y, float nr, float ny)> prof, int radial)
        {
            int s = V.Count;
            for (int j = 0; j < prof.Count; j++)
                for (int i = 0; i <= radial; i++)
                {
                    float a = i / (float)radial * MathF.Tau, sn = MathF.Sin(a), cs = MathF.Cos(a);
                    var p = prof[j];
                    Add(new Vector3(p.r * sn, p.y, p.r * cs), new Vector3(p.nr * sn, p.ny, p.nr * cs).Normalized(),
                        new Vector2(i / (float)radial, j / (float)Math.Max(1, prof.Count - 1)));
                }
            for (int j = 0; j + 1 < prof.Count; j++)
                for (int i = 0; i < radial; i++)
                {
                    int a = s + j * (radial + 1) + i, b = a + radial + 1;
                    Quad(a, a + 1, b + 1, b);
                }
        }

        /// <summary>A flat disc at height y facing up (ny 1) or down (ny -1).</summary>
        public void Cap(float r, float y, float ny, int radial)
        {
            var n = new Vector3(0, ny, 0);
            int c = Add(new Vector3(0, y, 0), n, new Vector2(0.5f, 0.5f)), s = V.Count;
            for (int i = 0; i <= radial; i++)
            {
                float a = i / (float)radial * MathF.Tau, sn = MathF.Sin(a), cs = MathF.Cos(a);
                Add(new Vector3(r * sn, y, r * cs), n, new Vector2(0.5f + sn * 0.5f, 0.5f + cs * 0.5f));
            }
            for (int i = 0; i < radial; i++) Tri(c, s + i, s + i + 1);
        }
    }
}

public partial class BoxMesh : PrimitiveMesh
{
    public Vector3 Size { get; set; } = new(1, 1, 1);

    internal override void Make(Geo g)
    {
        var h = Size / 2;
        for (int ax = 0; ax < 3; ax++)
            for (int sg = -1; sg <= 1; sg += 2)
            {
                var n = new Vector3(ax == 0 ? sg : 0, ax == 1 ? sg : 0, ax == 2 ? sg : 0);
                var du = ax == 0 ? new Vector3(0, 0, Size.Z) : new Vector3(Size.X, 0, 0);
                var dv = ax == 1 ? new Vector3(0, 0, Size.Z) : new Vector3(0, Size.Y, 0);
                // Each face's UVs span the whole 0 to 1 square in this stub; Godot's BoxMesh lays
                // the six faces out on a 3 by 2 grid of the texture.
                g.Grid(n * h - du / 2 - dv / 2, du, dv, n, 0, 0);
            }
    }
}

public partial class CylinderMesh : PrimitiveMesh
{
    public float BottomRadius { get; set; } = 0.5f;
    public float TopRadius { get; set; } = 0.5f;
    public float Height { get; set; } = 2;
    public int RadialSegments { get; set; } = 64;
    public int Rings { get; set; } = 4;

    internal override void Make(Geo g)
    {
        var prof = new List<(float, float, float, float)>();
        float h = Height / 2, nr = Height, ny = BottomRadius - TopRadius;
        for (int j = 0; j <= Rings + 1; j++)
        {
            float t = j / (float)(Rings + 1);
            prof.Add((TopRadius + (BottomRadius - TopRadius) * t, h - Height * t, nr, ny));
        }
        g.Lathe(prof, RadialSegments);
        if (TopRadius > 0) g.Cap(TopRadius, h, 1, RadialSegments);
        if (BottomRadius > 0) g.Cap(BottomRadius, -h, -1, RadialSegments);
    }
}

public partial class SphereMesh : PrimitiveMesh
{
    public float Radius { get; set; } = 0.5f;
    public float Height { get; set; } = 1;
    public bool IsHemisphere { get; set; }
    public int RadialSegments { get; set; } = 64;
    public int Rings { get; set; } = 32;

    internal override void Make(Geo g)
    {
        var prof = new List<(float, float, float, float)>();
        float top = IsHemisphere ? Height : Height / 2, span = IsHemisphere ? MathF.PI / 2 : MathF.PI;
        for (int j = 0; j <= Rings; j++)
        {
            float a = span * j / Rings, s = MathF.Sin(a), c = MathF.Cos(a);
            prof.Add((Radius * s, top * c, s / Math.Max(Radius, 1e-6f), c / Math.Max(top, 1e-6f)));
        }
        g.Lathe(prof, RadialSegments);
    }
}

public partial class CapsuleMesh : PrimitiveMesh
{
    public float Radius { get; set; } = 0.5f;
    public float Height { get; set; } = 2;
    public int RadialSegments { get; set; } = 64;
    public int Rings { get; set; } = 8;

    internal override void Make(Geo g)
    {
        var prof = new List<(float, float, float, float)>();
        float half = Math.Max(0, Height / 2 - Radius);
        int n = Rings + 1;
        for (int j = 0; j <= n; j++)
        {
            float a = MathF.PI / 2 * j / n;
            prof.Add((Radius * MathF.Sin(a), half + Radius * MathF.Cos(a), MathF.Sin(a), MathF.Cos(a)));
        }
        for (int j = 0; j <= n; j++)
        {
            float a = MathF.PI / 2 * j / n;
            prof.Add((Radius * MathF.Cos(a), -half - Radius * MathF.Sin(a), MathF.Cos(a), -MathF.Sin(a)));
        }
        g.Lathe(prof, RadialSegments);
    }
}

public partial class PlaneMesh : PrimitiveMesh
{
    internal bool FaceZ;
    public Vector2 Size { get; set; } = new(2, 2);
    public int SubdivideDepth { get; set; }
    public int SubdivideWidth { get; set; }

    internal override void Make(Geo g)
    {
        if (FaceZ)
            g.Grid(new Vector3(-Size.X / 2, Size.Y / 2, 0), new Vector3(Size.X, 0, 0), new Vector3(0, -Size.Y, 0), new Vector3(0, 0, 1), SubdivideWidth, SubdivideDepth);
        else
            g.Grid(new Vector3(-Size.X / 2, 0, -Size.Y / 2), new Vector3(Size.X, 0, 0), new Vector3(0, 0, Size.Y), new Vector3(0, 1, 0), SubdivideWidth, SubdivideDepth);
    }
}

public partial class QuadMesh : PlaneMesh
{
    public QuadMesh()
    {
        FaceZ = true;
        Size = new Vector2(1, 1);
    }
}

public partial class PrismMesh : PrimitiveMesh
{
    public Vector3 Size { get; set; } = new(1, 1, 1);

    internal override void Make(Geo g)
    {
        var h = Size / 2;
        Vector3 BL(float z) => new(-h.X, -h.Y, z);
        Vector3 BR(float z) => new(h.X, -h.Y, z);
        Vector3 T(float z) => new(0, h.Y, z);
        foreach (var z in new[] { h.Z, -h.Z })
        {
            var n = new Vector3(0, 0, Math.Sign(z));
            g.Tri(g.Add(BL(z), n, new Vector2(0, 1)), g.Add(BR(z), n, new Vector2(1, 1)), g.Add(T(z), n, new Vector2(0.5f, 0)));
        }
        void Side(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            var n = (b - a).Cross(d - a).Normalized();
            if (n.Dot((a + c) / 2) < 0) n = -n;
            g.Quad(g.Add(a, n, new Vector2(0, 0)), g.Add(b, n, new Vector2(1, 0)), g.Add(c, n, new Vector2(1, 1)), g.Add(d, n, new Vector2(0, 1)));
        }
        Side(T(h.Z), T(-h.Z), BL(-h.Z), BL(h.Z));
        Side(T(h.Z), T(-h.Z), BR(-h.Z), BR(h.Z));
        Side(BL(h.Z), BL(-h.Z), BR(-h.Z), BR(h.Z));
    }
}

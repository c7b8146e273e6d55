/*
 * Stand-in for the Godot engine: collision shapes. Each shape holds what the game sets and answers,
 * in its own local space, a signed distance (below zero inside), the outward normal and its bounds
 * for the plain physics in Physics.cs. A shape that moves or is used in a query is seen as a set of
 * core points or segments swollen by a radius. A shape tells the shape nodes that hold it when its
 * size changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public partial class Shape3D : Resource
{
    internal Shape3D() { }
    internal readonly List<CollisionShape3D> Owners = new();
    internal void Changed() { foreach (var o in Owners) o.Changed(); }
    internal virtual bool Convex => true;
    internal virtual float Dist(Vector3 p) => 1e9f;
    internal virtual Vector3 Lo => Vector3.Zero;
    internal virtual Vector3 Hi => Vector3.Zero;
    // Core segments (a, b; a point when equal) and the radius around them.
    internal virtual float Core(List<(Vector3, Vector3)> segs) { segs.Add((Vector3.Zero, Vector3.Zero)); return 0f; }

    internal virtual Vector3 Normal(Vector3 p)
    {
        const float e = 0.001f;
        return new Vector3(Dist(p + new Vector3(e, 0, 0)) - Dist(p - new Vector3(e, 0, 0)),
            Dist(p + new Vector3(0, e, 0)) - Dist(p - new Vector3(0, e, 0)),
            Dist(p + new Vector3(0, 0, e)) - Dist(p - new Vector3(0, 0, e))).Normalized();
    }

    internal static float BoxDist(Vector3 p, Vector3 half)
    {
        float qx = MathF.Abs(p.X) - half.X, qy = MathF.Abs(p.Y) - half.Y, qz = MathF.Abs(p.Z) - half.Z;
        var o = new Vector3(MathF.Max(qx, 0), MathF.Max(qy, 0), MathF.Max(qz, 0));
        return o.Length() + MathF.Min(MathF.Max(qx, MathF.Max(qy, qz)), 0);
    }

    // Lines along X through a box, no more than half a metre apart, so that a face meeting a
    // convex shape finds its nearest point on the face.
    internal static void BoxGrid(List<(Vector3, Vector3)> segs, Vector3 c, Vector3 half)
    {
        int ny = 1 + (int)MathF.Ceiling(half.Y * 4), nz = 1 + (int)MathF.Ceiling(half.Z * 4);
        for (int j = 0; j <= ny; j++)
            for (int k = 0; k <= nz; k++)
            {
                var p = c + new Vector3(0, half.Y * (2f * j / ny - 1), half.Z * (2f * k / nz - 1));
                segs.Add((p - new Vector3(half.X, 0, 0), p + new Vector3(half.X, 0, 0)));
            }
    }
}

public partial class BoxShape3D : Shape3D
{
    Vector3 _size = Vector3.One;
    public Vector3 Size { get => _size; set { _size = value; Changed(); } }
    internal override float Dist(Vector3 p) => BoxDist(p, Size * 0.5f);
    internal override Vector3 Lo => Size * -0.5f;
    internal override Vector3 Hi => Size * 0.5f;
    internal override float Core(List<(Vector3, Vector3)> segs) { BoxGrid(segs, Vector3.Zero, Size * 0.5f); return 0f; }
}

public partial class SphereShape3D : Shape3D
{
    float _radius = 0.5f;
    public float Radius { get => _radius; set { _radius = value; Changed(); } }
    internal override float Dist(Vector3 p) => p.Length() - Radius;
    internal override Vector3 Lo => Vector3.One * -Radius;
    internal override Vector3 Hi => Vector3.One * Radius;
    internal override float Core(List<(Vector3, Vector3)> segs) { segs.Add((Vector3.Zero, Vector3.Zero)); return Radius; }
}

public partial class CapsuleShape3D : Shape3D
{
    float _radius = 0.5f, _height = 2f;
    public float Radius { get => _radius; set { _radius = value; Changed(); } }
    public float Height { get => _height; set { _height = value; Changed(); } }
    float Seg => MathF.Max(Height * 0.5f - Radius, 0f);
    internal override float Dist(Vector3 p) => (p - new Vector3(0, Math.Clamp(p.Y, -Seg, Seg), 0)).Length() - Radius;
    internal override Vector3 Lo => new(-Radius, -Seg - Radius, -Radius);
    internal override Vector3 Hi => new(Radius, Seg + Radius, Radius);
    internal override float Core(List<(Vector3, Vector3)> segs) { segs.Add((new Vector3(0, -Seg, 0), new Vector3(0, Seg, 0))); return Radius; }
}

public partial class CylinderShape3D : Shape3D
{
    float _radius = 0.5f, _height = 2f;
    public float Height { get => _height; set { _height = value; Changed(); } }
    public float Radius { get => _radius; set { _radius = value; Changed(); } }

    internal override float Dist(Vector3 p)
    {
        float dx = MathF.Sqrt(p.X * p.X + p.Z * p.Z) - Radius, dy = MathF.Abs(p.Y) - Height * 0.5f;
        return new Vector2(MathF.Max(dx, 0), MathF.Max(dy, 0)).Length() + MathF.Min(MathF.Max(dx, dy), 0);
    }

    internal override Vector3 Lo => new(-Radius, -Height * 0.5f, -Radius);
    internal override Vector3 Hi => new(Radius, Height * 0.5f, Radius);

    // Moving or queried, a cylinder is taken as the capsule that fits its height.
    internal override float Core(List<(Vector3, Vector3)> segs)
    {
        float s = MathF.Max(Height * 0.5f - Radius, 0f);
        segs.Add((new Vector3(0, -s, 0), new Vector3(0, s, 0)));
        return MathF.Min(Radius, Height * 0.5f);
    }
}

// A convex polygon is taken as the box around its points.
public partial class ConvexPolygonShape3D : Shape3D
{
    Vector3[] _points = Array.Empty<Vector3>();
    Vector3 _lo, _hi;
    public Vector3[] Points { get => _points; set { _points = value; _lo = Bound(MathF.Min); _hi = Bound(MathF.Max); Changed(); } }
    internal override Vector3 Lo => _lo;
    internal override Vector3 Hi => _hi;
    internal override float Dist(Vector3 p) => BoxDist(p - (Lo + Hi) * 0.5f, (Hi - Lo) * 0.5f);
    internal override float Core(List<(Vector3, Vector3)> segs) { BoxGrid(segs, (Lo + Hi) * 0.5f, (Hi - Lo) * 0.5f); return 0f; }

    Vector3 Bound(Func<float, float, float> f)
    {
        if (_points.Length == 0) return Vector3.Zero;
        var b = _points[0];
        foreach (var p in _points) b = new Vector3(f(b.X, p.X), f(b.Y, p.Y), f(b.Z, p.Z));
        return b;
    }
}

// Heights on a grid of 1 m cells centred on the shape, MapWidth along X and MapDepth along Z;
// everything below the surface (to 50 m under its lowest point) counts as inside.
public partial class HeightMapShape3D : Shape3D
{
    int _width = 2, _depth = 2;
    public int MapWidth { get => _width; set { _width = value; Changed(); } }
    public int MapDepth { get => _depth; set { _depth = value; Changed(); } }
    float[] _data = new float[4];
    float _min, _max;

    public float[] MapData
    {
        get => _data;
        set { _data = value; _min = value.Length > 0 ? value.Min() : 0; _max = value.Length > 0 ? value.Max() : 0; Changed(); }
    }

    internal override bool Convex => false;
    internal override Vector3 Lo => new(-(MapWidth - 1) * 0.5f, _min - 50, -(MapDepth - 1) * 0.5f);
    internal override Vector3 Hi => new((MapWidth - 1) * 0.5f, _max, (MapDepth - 1) * 0.5f);
    internal override float Core(List<(Vector3, Vector3)> segs) => 0f;

    // Height at local X, Z (bilinear within a cell) and the surface normal there; NaN off the grid.
    internal float HeightAt(float x, float z) => Sample(x, z, out _);

    float Sample(float x, float z, out Vector3 normal)
    {
        normal = Vector3.Up;
        float gx = x + (MapWidth - 1) * 0.5f, gz = z + (MapDepth - 1) * 0.5f;
        if (!(gx >= 0 && gz >= 0 && gx <= MapWidth - 1 && gz <= MapDepth - 1) || _data.Length < MapWidth * MapDepth) return float.NaN;
        int ix = Math.Min((int)gx, MapWidth - 2), iz = Math.Min((int)gz, MapDepth - 2), i = iz * MapWidth + ix;
        float fx = gx - ix, fz = gz - iz;
        float a = _data[i], b = _data[i + 1], c = _data[i + MapWidth], d = _data[i + MapWidth + 1];
        normal = new Vector3(-((b - a) * (1 - fz) + (d - c) * fz), 1, -((c - a) * (1 - fx) + (d - b) * fx)).Normalized();
        return (a * (1 - fx) + b * fx) * (1 - fz) + (c * (1 - fx) + d * fx) * fz;
    }

    internal override Vector3 Normal(Vector3 p)
    {
        Sample(p.X, p.Z, out var n);
        return n;
    }

    internal override float Dist(Vector3 p) => Near(p, 0).Dist;

    // Distance and normal of the nearest of the surface's tangent planes at X, Z and, where they face
    // the point, around it within reach: a steep rise beside a point is met before the point is over
    // it, while a drop beside it is not.
    internal (float Dist, Vector3 Normal) Near(Vector3 p, float reach)
    {
        (float, Vector3) best = (1e9f, Vector3.Up);
        for (int i = 0; i <= (reach > 0 ? 16 : 0); i++)
        {
            float k = i == 0 ? 0 : i <= 8 ? reach : reach * 0.5f;
            float x = p.X + MathF.Cos(i * MathF.PI / 4) * k, z = p.Z + MathF.Sin(i * MathF.PI / 4) * k;
            float h = Sample(x, z, out var n);
            if (float.IsNaN(h) || i > 0 && (p.X - x) * n.X + (p.Z - z) * n.Z <= 0) continue;
            float d = (p - new Vector3(x, h, z)).Dot(n);
            if (d < best.Item1) best = (d, n);
        }
        return best;
    }
}

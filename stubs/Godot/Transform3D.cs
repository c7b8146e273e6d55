// Stand-in for the Godot engine: Transform3D (a Basis and an Origin) and Aabb.
using System;

namespace Godot;

public partial struct Transform3D : IEquatable<Transform3D>
{
    public Basis Basis;
    public Vector3 Origin;

    public Transform3D(Basis basis, Vector3 origin) { Basis = basis; Origin = origin; }

    public static Transform3D Identity => new(Basis.Identity, Vector3.Zero);

    public readonly Transform3D AffineInverse()
    {
        Basis inv = Basis.Inverse();
        return new(inv, inv * -Origin);
    }

    public readonly Transform3D ScaledLocal(Vector3 scale) => new(Basis * Basis.FromScale(scale), Origin);
    public readonly Transform3D Translated(Vector3 offset) => new(Basis, Origin + offset);

    public static Transform3D operator *(Transform3D left, Transform3D right) =>
        new(left.Basis * right.Basis, left * right.Origin);
    public static Vector3 operator *(Transform3D transform, Vector3 vector) => transform.Basis * vector + transform.Origin;

    // The box around the eight transformed corners.
    public static Aabb operator *(Transform3D transform, Aabb aabb)
    {
        Vector3 lo = transform.Origin, hi = lo;
        Basis b = transform.Basis;
        Vector3 p = aabb.Position, q = aabb.End;
        Vector3[] cols = { b.X, b.Y, b.Z };
        float[] ps = { p.X, p.Y, p.Z }, qs = { q.X, q.Y, q.Z };
        for (int i = 0; i < 3; i++)
        {
            Vector3 e = cols[i] * ps[i], f = cols[i] * qs[i];
            lo += new Vector3(MathF.Min(e.X, f.X), MathF.Min(e.Y, f.Y), MathF.Min(e.Z, f.Z));
            hi += new Vector3(MathF.Max(e.X, f.X), MathF.Max(e.Y, f.Y), MathF.Max(e.Z, f.Z));
        }
        return new Aabb(lo, hi - lo);
    }

    public static bool operator ==(Transform3D left, Transform3D right) => left.Equals(right);
    public static bool operator !=(Transform3D left, Transform3D right) => !left.Equals(right);
    public readonly bool Equals(Transform3D other) => Basis == other.Basis && Origin == other.Origin;
    public override readonly bool Equals(object obj) => obj is Transform3D t && Equals(t);
    public override readonly int GetHashCode() => HashCode.Combine(Basis, Origin);
    public override readonly string ToString() => $"[X: {Basis.X}, Y: {Basis.Y}, Z: {Basis.Z}, O: {Origin}]";
}

public partial struct Aabb : IEquatable<Aabb>
{
    public Vector3 Position { readonly get; set; }
    public Vector3 Size { readonly get; set; }
    public Aabb(Vector3 position, Vector3 size) { Position = position; Size = size; }
    /// <summary>
    /// End is read-only here; in GodotSharp it can also be set, which changes Size.
    /// </summary>
    public readonly Vector3 End => Position + Size;
    public readonly Vector3 GetCenter() => Position + Size * 0.5f;

    public readonly Aabb Merge(Aabb with)
    {
        Vector3 a = Position, b = with.Position, e = End, f = with.End;
        var lo = new Vector3(MathF.Min(a.X, b.X), MathF.Min(a.Y, b.Y), MathF.Min(a.Z, b.Z));
        return new Aabb(lo, new Vector3(MathF.Max(e.X, f.X), MathF.Max(e.Y, f.Y), MathF.Max(e.Z, f.Z)) - lo);
    }

    public readonly bool Equals(Aabb other) => Position == other.Position && Size == other.Size;
    public override readonly bool Equals(object obj) => obj is Aabb a && Equals(a);
    public override readonly int GetHashCode() => HashCode.Combine(Position, Size);
    public override readonly string ToString() => $"{Position}, {Size}";
}

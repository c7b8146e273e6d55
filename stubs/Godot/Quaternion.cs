// Stand-in for the Godot engine: Quaternion (unit quaternions for rotations; GodotSharp's members).
using System;

namespace Godot;

public partial struct Quaternion : IEquatable<Quaternion>
{
    public float X, Y, Z, W;
    public Quaternion(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }

    /// <summary>
    /// Unlike GodotSharp, the axis is neither checked for unit length nor divided by its length, so
    /// a longer axis scales X, Y and Z, and a zero axis still gives W = cos(angle / 2) rather than
    /// an all-zero quaternion.
    /// </summary>
    public Quaternion(Vector3 axis, float angle)
    {
        float s = MathF.Sin(angle / 2);
        X = axis.X * s; Y = axis.Y * s; Z = axis.Z * s; W = MathF.Cos(angle / 2);
    }

    // The shortest arc from one unit vector to another; opposite vectors turn about Y.
    public Quaternion(Vector3 arcFrom, Vector3 arcTo)
    {
        float d = arcFrom.Dot(arcTo);
        if (d < -1 + 1e-5f)
        {
            X = 0; Y = 1; Z = 0; W = 0;
            return;
        }
        Vector3 c = arcFrom.Cross(arcTo);
        float s = MathF.Sqrt((1 + d) * 2);
        X = c.X / s; Y = c.Y / s; Z = c.Z / s; W = s / 2;
    }

    public static Quaternion Identity => new(0, 0, 0, 1);
    public readonly float Dot(Quaternion b) => X * b.X + Y * b.Y + Z * b.Z + W * b.W;
    public readonly Quaternion Inverse() => new(-X, -Y, -Z, W);

    public readonly Quaternion Normalized()
    {
        float l = MathF.Sqrt(Dot(this));
        return new(X / l, Y / l, Z / l, W / l);
    }

    public readonly Quaternion Slerp(Quaternion to, float weight)
    {
        float cos = Dot(to);
        if (cos < 0)
        {
            cos = -cos;
            to = -to;
        }
        float a = 1 - weight, b = weight;
        if (1 - cos > 1e-6f)
        {
            float omega = MathF.Acos(cos), sin = MathF.Sin(omega);
            a = MathF.Sin(a * omega) / sin;
            b = MathF.Sin(b * omega) / sin;
        }
        return new(a * X + b * to.X, a * Y + b * to.Y, a * Z + b * to.Z, a * W + b * to.W);
    }

    public static Quaternion operator *(Quaternion left, Quaternion right)
    {
        Quaternion l = left, r = right;
        return new(l.W * r.X + l.X * r.W + l.Y * r.Z - l.Z * r.Y, l.W * r.Y + l.Y * r.W + l.Z * r.X - l.X * r.Z,
            l.W * r.Z + l.Z * r.W + l.X * r.Y - l.Y * r.X, l.W * r.W - l.X * r.X - l.Y * r.Y - l.Z * r.Z);
    }

    public static Vector3 operator *(Quaternion quaternion, Vector3 vector)
    {
        var u = new Vector3(quaternion.X, quaternion.Y, quaternion.Z);
        Vector3 uv = u.Cross(vector);
        return vector + (uv * quaternion.W + u.Cross(uv)) * 2;
    }

    public static Quaternion operator -(Quaternion quat) => new(-quat.X, -quat.Y, -quat.Z, -quat.W);
    public static bool operator ==(Quaternion left, Quaternion right) => left.Equals(right);
    public static bool operator !=(Quaternion left, Quaternion right) => !left.Equals(right);

    public readonly bool Equals(Quaternion other) => X == other.X && Y == other.Y && Z == other.Z && W == other.W;
    public override readonly bool Equals(object obj) => obj is Quaternion q && Equals(q);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z, W);
    public override readonly string ToString() => FormattableString.Invariant($"({X}, {Y}, {Z}, {W})");
}

// Stand-in for the Godot engine: Basis, the 3x3 matrix whose columns X, Y, Z are the axes
// (Euler angles default to the order YXZ: B = Ry * Rx * Rz), and EulerOrder.
using System;

namespace Godot;

public enum EulerOrder : long { Xyz = 0, Xzy = 1, Yxz = 2, Yzx = 3, Zxy = 4, Zyx = 5 }

public partial struct Basis : IEquatable<Basis>
{
    public Vector3 X { readonly get; set; }
    public Vector3 Y { readonly get; set; }
    public Vector3 Z { readonly get; set; }

    public Basis(Vector3 column0, Vector3 column1, Vector3 column2) { X = column0; Y = column1; Z = column2; }

    public Basis(Vector3 axis, float angle)
    {
        float c = MathF.Cos(angle), s = MathF.Sin(angle), t = 1 - c, x = axis.X, y = axis.Y, z = axis.Z;
        X = new(t * x * x + c, t * x * y + s * z, t * x * z - s * y);
        Y = new(t * x * y - s * z, t * y * y + c, t * y * z + s * x);
        Z = new(t * x * z + s * y, t * y * z - s * x, t * z * z + c);
    }

    public Basis(Quaternion quaternion)
    {
        var q = quaternion;
        float s = 2 / q.Dot(q), xx = q.X * q.X * s, yy = q.Y * q.Y * s, zz = q.Z * q.Z * s,
            xy = q.X * q.Y * s, xz = q.X * q.Z * s, yz = q.Y * q.Z * s,
            wx = q.W * q.X * s, wy = q.W * q.Y * s, wz = q.W * q.Z * s;
        X = new(1 - yy - zz, xy + wz, xz - wy);
        Y = new(xy - wz, 1 - xx - zz, yz + wx);
        Z = new(xz + wy, yz - wx, 1 - xx - yy);
    }

    public static Basis Identity => new(Vector3.Right, Vector3.Up, Vector3.Back);
    public static Basis FromScale(Vector3 scale) => new(new(scale.X, 0, 0), new(0, scale.Y, 0), new(0, 0, scale.Z));

    public static Basis FromEuler(Vector3 euler, EulerOrder order = EulerOrder.Yxz)
    {
        Basis x = new(Vector3.Right, euler.X), y = new(Vector3.Up, euler.Y), z = new(Vector3.Back, euler.Z);
        return order switch
        {
            EulerOrder.Xyz => x * y * z,
            EulerOrder.Xzy => x * z * y,
            EulerOrder.Yzx => y * z * x,
            EulerOrder.Zxy => z * x * y,
            EulerOrder.Zyx => z * y * x,
            _ => y * x * z,
        };
    }

    public static Basis LookingAt(Vector3 target, Vector3? up = null, bool useModelFront = false)
    {
        Vector3 z = target.Normalized();
        if (!useModelFront)
            z = -z;
        Vector3 x = (up ?? Vector3.Up).Cross(z).Normalized();
        return new Basis(x, z.Cross(x), z);
    }

    public static Basis LookingAt(Vector3 target, Vector3 up) => LookingAt(target, up, false);

    public readonly Vector3 Scale =>
        new Vector3(X.Length(), Y.Length(), Z.Length()) * (Determinant() < 0 ? -1 : 1);

    // Only the default order YXZ is decomposed (the only one the game asks for).
    public readonly Vector3 GetEuler(EulerOrder order = EulerOrder.Yxz)
    {
        // Godot decomposes all six Euler orders here, while this stub throws for every order but
        // Yxz.
        if (order != EulerOrder.Yxz)
            throw new NotSupportedException("GetEuler: only EulerOrder.Yxz");
        float m12 = Z.Y, e = 1e-5f;
        if (m12 >= 1 - e)
            return new(-Mathf.Pi / 2, MathF.Atan2(-Y.X, X.X), 0);
        if (m12 <= -(1 - e))
            return new(Mathf.Pi / 2, MathF.Atan2(Y.X, X.X), 0);
        return new(MathF.Asin(-m12), MathF.Atan2(Z.X, Z.Z), MathF.Atan2(X.Y, Y.Y));
    }

    public readonly Quaternion GetRotationQuaternion()
    {
        Basis m = Orthonormalized();
        if (m.Determinant() < 0)
            m = new Basis(-m.X, -m.Y, -m.Z);
        float m00 = m.X.X, m11 = m.Y.Y, m22 = m.Z.Z, tr = m00 + m11 + m22, s;
        if (tr > 0)
        {
            s = MathF.Sqrt(tr + 1) * 2;
            return new((m.Y.Z - m.Z.Y) / s, (m.Z.X - m.X.Z) / s, (m.X.Y - m.Y.X) / s, s / 4);
        }
        if (m00 > m11 && m00 > m22)
        {
            s = MathF.Sqrt(1 + m00 - m11 - m22) * 2;
            return new(s / 4, (m.Y.X + m.X.Y) / s, (m.Z.X + m.X.Z) / s, (m.Y.Z - m.Z.Y) / s);
        }
        if (m11 > m22)
        {
            s = MathF.Sqrt(1 + m11 - m00 - m22) * 2;
            return new((m.Y.X + m.X.Y) / s, s / 4, (m.Z.Y + m.Y.Z) / s, (m.Z.X - m.X.Z) / s);
        }
        s = MathF.Sqrt(1 + m22 - m00 - m11) * 2;
        return new((m.Z.X + m.X.Z) / s, (m.Z.Y + m.Y.Z) / s, s / 4, (m.X.Y - m.Y.X) / s);
    }

    private readonly float Determinant() => X.Dot(Y.Cross(Z));

    public readonly Basis Transposed() => new(new(X.X, Y.X, Z.X), new(X.Y, Y.Y, Z.Y), new(X.Z, Y.Z, Z.Z));

    public readonly Basis Inverse()
    {
        // A singular basis (determinant zero) gives infinite or NaN entries here, unlike Godot's
        // C# Basis, which throws an InvalidOperationException.
        float d = 1 / Determinant();
        return new Basis(Y.Cross(Z) * d, Z.Cross(X) * d, X.Cross(Y) * d).Transposed();
    }

    public readonly Basis Orthonormalized()
    {
        Vector3 x = X.Normalized(), y = (Y - x * x.Dot(Y)).Normalized();
        return new Basis(x, y, (Z - x * x.Dot(Z) - y * y.Dot(Z)).Normalized());
    }

    // Scales in the parent frame: FromScale(scale) * this.
    public readonly Basis Scaled(Vector3 scale) => FromScale(scale) * this;

    public readonly Basis Slerp(Basis target, float weight)
    {
        var b = new Basis(GetRotationQuaternion().Slerp(target.GetRotationQuaternion(), weight));
        return new Basis(b.X * Mathf.Lerp(X.Length(), target.X.Length(), weight),
            b.Y * Mathf.Lerp(Y.Length(), target.Y.Length(), weight), b.Z * Mathf.Lerp(Z.Length(), target.Z.Length(), weight));
    }

    public static Basis operator *(Basis left, Basis right) => new(left * right.X, left * right.Y, left * right.Z);
    public static Vector3 operator *(Basis basis, Vector3 vector) => basis.X * vector.X + basis.Y * vector.Y + basis.Z * vector.Z;
    public static bool operator ==(Basis left, Basis right) => left.Equals(right);
    public static bool operator !=(Basis left, Basis right) => !left.Equals(right);

    public readonly bool Equals(Basis other) => X == other.X && Y == other.Y && Z == other.Z;
    public override readonly bool Equals(object obj) => obj is Basis b && Equals(b);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z);
    public override readonly string ToString() => $"[X: {X}, Y: {Y}, Z: {Z}]";
}

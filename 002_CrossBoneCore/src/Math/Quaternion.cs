namespace CrossBone.Core.Math;

/// <summary>
/// A rotation quaternion (x, y, z, w). <c>a * b</c> applies b first, then a.
/// Euler angles are in degrees. "XYZ" applies X first, then Y, then Z (q = qz * qy * qx);
/// the legacy "ZYX" order applies Z first (q = qx * qy * qz).
/// </summary>
public readonly struct Quaternion
{
    public static readonly Quaternion Identity = new(0f, 0f, 0f, 1f);

    public float X { get; }
    public float Y { get; }
    public float Z { get; }
    public float W { get; }

    public Quaternion(float x, float y, float z, float w)
    {
        X = x;
        Y = y;
        Z = z;
        W = w;
    }

    public Quaternion Conjugated() => new(-X, -Y, -Z, W);

    public Quaternion Normalized()
    {
        float n = MathF.Sqrt(X * X + Y * Y + Z * Z + W * W);
        return n < 1e-12f ? Identity : new Quaternion(X / n, Y / n, Z / n, W / n);
    }

    public static float Dot(Quaternion a, Quaternion b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z + a.W * b.W;

    public static Quaternion operator *(Quaternion a, Quaternion b) => new(
        a.W * b.X + a.X * b.W + a.Y * b.Z - a.Z * b.Y,
        a.W * b.Y - a.X * b.Z + a.Y * b.W + a.Z * b.X,
        a.W * b.Z + a.X * b.Y - a.Y * b.X + a.Z * b.W,
        a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z);

    /// <summary>Rotates <paramref name="v"/> by this (unit) quaternion.</summary>
    public Vec3 Rotate(Vec3 v)
    {
        // v' = v + 2w(q × v) + 2 q × (q × v)
        float cx = Y * v.Z - Z * v.Y, cy = Z * v.X - X * v.Z, cz = X * v.Y - Y * v.X;
        float ccx = Y * cz - Z * cy, ccy = Z * cx - X * cz, ccz = X * cy - Y * cx;
        return new Vec3(v.X + 2f * (W * cx + ccx), v.Y + 2f * (W * cy + ccy), v.Z + 2f * (W * cz + ccz));
    }

    /// <summary>Shortest-arc spherical interpolation; t = 0 gives a, t = 1 gives b.</summary>
    public static Quaternion Slerp(Quaternion a, Quaternion b, float t)
    {
        float dot = Dot(a, b);
        if (dot < 0f)
        {
            b = new Quaternion(-b.X, -b.Y, -b.Z, -b.W);
            dot = -dot;
        }
        float wa, wb;
        if (dot > 0.9995f)
        {
            wa = 1f - t;
            wb = t;
        }
        else
        {
            float theta = MathF.Acos(dot);
            float sin = MathF.Sin(theta);
            wa = MathF.Sin((1f - t) * theta) / sin;
            wb = MathF.Sin(t * theta) / sin;
        }
        return new Quaternion(a.X * wa + b.X * wb, a.Y * wa + b.Y * wb, a.Z * wa + b.Z * wb, a.W * wa + b.W * wb).Normalized();
    }

    public static Quaternion FromAxisAngle(float ax, float ay, float az, float degrees)
    {
        float half = degrees * MathF.PI / 360f;
        float s = MathF.Sin(half);
        return new Quaternion(ax * s, ay * s, az * s, MathF.Cos(half));
    }

    public static Quaternion FromEulerXyz(float x, float y, float z) =>
        FromAxisAngle(0, 0, 1, z) * FromAxisAngle(0, 1, 0, y) * FromAxisAngle(1, 0, 0, x);

    public static Quaternion FromEulerZyx(float x, float y, float z) =>
        FromAxisAngle(1, 0, 0, x) * FromAxisAngle(0, 1, 0, y) * FromAxisAngle(0, 0, 1, z);

    /// <summary>Degrees (x, y, z) with <see cref="FromEulerXyz"/> giving this rotation back.</summary>
    public (float X, float Y, float Z) ToEulerXyz()
    {
        var (r00, r01, _, r10, r11, _, r20, r21, r22) = Matrix();
        float sy = System.Math.Clamp(-r20, -1f, 1f);
        if (MathF.Abs(sy) > 0.99999f)
            return (0f, Deg(MathF.Asin(sy)), Deg(MathF.Atan2(-r01, r11)));
        return (Deg(MathF.Atan2(r21, r22)), Deg(MathF.Asin(sy)), Deg(MathF.Atan2(r10, r00)));
    }

    /// <summary>Degrees (x, y, z) with <see cref="FromEulerZyx"/> giving this rotation back.</summary>
    public (float X, float Y, float Z) ToEulerZyx()
    {
        var (r00, r01, r02, r10, r11, r12, _, _, r22) = Matrix();
        float sy = System.Math.Clamp(r02, -1f, 1f);
        if (MathF.Abs(sy) > 0.99999f)
            return (Deg(MathF.Atan2(r10 * sy, r11)), Deg(MathF.Asin(sy)), 0f);
        return (Deg(MathF.Atan2(-r12, r22)), Deg(MathF.Asin(sy)), Deg(MathF.Atan2(-r01, r00)));
    }

    private (float, float, float, float, float, float, float, float, float) Matrix()
    {
        var q = Normalized();
        float x = q.X, y = q.Y, z = q.Z, w = q.W;
        return (1 - 2 * (y * y + z * z), 2 * (x * y - z * w), 2 * (x * z + y * w),
                2 * (x * y + z * w), 1 - 2 * (x * x + z * z), 2 * (y * z - x * w),
                2 * (x * z - y * w), 2 * (y * z + x * w), 1 - 2 * (x * x + y * y));
    }

    private static float Deg(float radians) => radians * 180f / MathF.PI;
}

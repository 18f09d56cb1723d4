/*
 * An immutable 3D vector type with per-axis add and subtract, scalar scaling, length and linear
 * interpolation, which the skeleton and reduction code use for blends and error distances.
 */
namespace CrossBone.Core.Math;

/// <summary>A 3D vector in rig space (metres).</summary>
public readonly struct Vec3
{
    public static readonly Vec3 Zero = new(0f, 0f, 0f);

    public float X { get; }
    public float Y { get; }
    public float Z { get; }

    public Vec3(float x, float y, float z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public float Length() => MathF.Sqrt(X * X + Y * Y + Z * Z);

    /// <summary>
    /// t is not clamped, so t = 2 between (0, 0, 0) and (1, 0, 0) gives (2, 0, 0).
    /// </summary>
    public static Vec3 Lerp(Vec3 a, Vec3 b, float t) =>
        new(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, a.Z + (b.Z - a.Z) * t);

    public static Vec3 operator +(Vec3 a, Vec3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vec3 operator -(Vec3 a, Vec3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vec3 operator *(Vec3 a, float s) => new(a.X * s, a.Y * s, a.Z * s);

    /// <summary>Millimetre precision; adding 0 turns a rounded -0 into 0.</summary>
    public override string ToString() =>
        $"({MathF.Round(X, 3) + 0f}, {MathF.Round(Y, 3) + 0f}, {MathF.Round(Z, 3) + 0f})";
}

// The project's own thin binding over CSFML 2.5: sfVector2f / sfVector2i / sfVector2u (System/Vector2.h), with the arithmetic the callers use.
using System.Runtime.InteropServices;

namespace SFML.System;

[StructLayout(LayoutKind.Sequential)]
public struct Vector2f : IEquatable<Vector2f>
{
    public float X;
    public float Y;

    public Vector2f(float x, float y)
    {
        X = x;
        Y = y;
    }

    public static Vector2f operator +(Vector2f a, Vector2f b) => new(a.X + b.X, a.Y + b.Y);
    public static Vector2f operator -(Vector2f a, Vector2f b) => new(a.X - b.X, a.Y - b.Y);
    public static Vector2f operator -(Vector2f v) => new(-v.X, -v.Y);
    public static Vector2f operator *(Vector2f v, float factor) => new(v.X * factor, v.Y * factor);
    public static Vector2f operator /(Vector2f v, float divisor) => new(v.X / divisor, v.Y / divisor);
    public static bool operator ==(Vector2f a, Vector2f b) => a.Equals(b);
    public static bool operator !=(Vector2f a, Vector2f b) => !a.Equals(b);
    public static explicit operator Vector2f(Vector2i v) => new(v.X, v.Y);
    public static explicit operator Vector2f(Vector2u v) => new(v.X, v.Y);

    public bool Equals(Vector2f other) => X == other.X && Y == other.Y;
    public override bool Equals(object? obj) => obj is Vector2f other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(X, Y);
    public override string ToString() => $"[Vector2f] X({X}) Y({Y})";
}

/// <summary>
/// Unlike SFML.Net's Vector2i, which has arithmetic and equality operators and Equals and ToString
/// overrides, this stub has only the two fields and a constructor.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct Vector2i
{
    public int X;
    public int Y;

    public Vector2i(int x, int y)
    {
        X = x;
        Y = y;
    }
}

/// <summary>
/// SFML.Net's Vector2u also has arithmetic operators, which this stub lacks.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct Vector2u : IEquatable<Vector2u>
{
    public uint X;
    public uint Y;

    public Vector2u(uint x, uint y)
    {
        X = x;
        Y = y;
    }

    public static bool operator ==(Vector2u a, Vector2u b) => a.Equals(b);
    public static bool operator !=(Vector2u a, Vector2u b) => !a.Equals(b);

    public bool Equals(Vector2u other) => X == other.X && Y == other.Y;
    public override bool Equals(object? obj) => obj is Vector2u other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(X, Y);
    public override string ToString() => $"[Vector2u] X({X}) Y({Y})";
}

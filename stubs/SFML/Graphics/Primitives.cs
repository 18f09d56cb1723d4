// The project's own thin binding over CSFML 2.5: sfColor, sfFloatRect, sfIntRect, sfVertex and sfPrimitiveType (Graphics/Color.h, Rect.h, Vertex.h, PrimitiveType.h).
using System.Runtime.InteropServices;
using SFML.System;

namespace SFML.Graphics;

[StructLayout(LayoutKind.Sequential)]
public struct Color : IEquatable<Color>
{
    public byte R;
    public byte G;
    public byte B;
    public byte A;

    public Color(byte red, byte green, byte blue, byte alpha = 255)
    {
        R = red;
        G = green;
        B = blue;
        A = alpha;
    }

    public static readonly Color Black = new(0, 0, 0);
    public static readonly Color White = new(255, 255, 255);
    public static readonly Color Transparent = new(0, 0, 0, 0);

    public static bool operator ==(Color a, Color b) => a.Equals(b);
    public static bool operator !=(Color a, Color b) => !a.Equals(b);

    public bool Equals(Color other) => R == other.R && G == other.G && B == other.B && A == other.A;
    public override bool Equals(object? obj) => obj is Color other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(R, G, B, A);
    public override string ToString() => $"[Color] R({R}) G({G}) B({B}) A({A})";
}

[StructLayout(LayoutKind.Sequential)]
public struct FloatRect : IEquatable<FloatRect>
{
    public float Left;
    public float Top;
    public float Width;
    public float Height;

    public FloatRect(float left, float top, float width, float height)
    {
        Left = left;
        Top = top;
        Width = width;
        Height = height;
    }

    /// <summary>Whether the point lies inside; the right and bottom edges are outside. Negative sizes count from the far edge.</summary>
    public bool Contains(float x, float y)
    {
        float minX = Math.Min(Left, Left + Width), maxX = Math.Max(Left, Left + Width);
        float minY = Math.Min(Top, Top + Height), maxY = Math.Max(Top, Top + Height);
        return x >= minX && x < maxX && y >= minY && y < maxY;
    }

    /// <summary>Whether the two rectangles overlap with a non-empty area.</summary>
    public bool Intersects(FloatRect other)
    {
        float left = Math.Max(Math.Min(Left, Left + Width), Math.Min(other.Left, other.Left + other.Width));
        float top = Math.Max(Math.Min(Top, Top + Height), Math.Min(other.Top, other.Top + other.Height));
        float right = Math.Min(Math.Max(Left, Left + Width), Math.Max(other.Left, other.Left + other.Width));
        float bottom = Math.Min(Math.Max(Top, Top + Height), Math.Max(other.Top, other.Top + other.Height));
        return left < right && top < bottom;
    }

    public static bool operator ==(FloatRect a, FloatRect b) => a.Equals(b);
    public static bool operator !=(FloatRect a, FloatRect b) => !a.Equals(b);

    public bool Equals(FloatRect other) => Left == other.Left && Top == other.Top && Width == other.Width && Height == other.Height;
    public override bool Equals(object? obj) => obj is FloatRect other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(Left, Top, Width, Height);
    public override string ToString() => $"[FloatRect] Left({Left}) Top({Top}) Width({Width}) Height({Height})";
}

[StructLayout(LayoutKind.Sequential)]
public struct IntRect : IEquatable<IntRect>
{
    public int Left;
    public int Top;
    public int Width;
    public int Height;

    public IntRect(int left, int top, int width, int height)
    {
        Left = left;
        Top = top;
        Width = width;
        Height = height;
    }

    public static bool operator ==(IntRect a, IntRect b) => a.Equals(b);
    public static bool operator !=(IntRect a, IntRect b) => !a.Equals(b);

    public bool Equals(IntRect other) => Left == other.Left && Top == other.Top && Width == other.Width && Height == other.Height;
    public override bool Equals(object? obj) => obj is IntRect other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(Left, Top, Width, Height);
    public override string ToString() => $"[IntRect] Left({Left}) Top({Top}) Width({Width}) Height({Height})";
}

/// <summary>A point with colour and texture coordinates (texture pixels), 20 bytes as in sfVertex.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct Vertex
{
    public Vector2f Position;
    public Color Color;
    public Vector2f TexCoords;

    public Vertex(Vector2f position) : this(position, Color.White, default) { }

    public Vertex(Vector2f position, Color color) : this(position, color, default) { }

    public Vertex(Vector2f position, Vector2f texCoords) : this(position, Color.White, texCoords) { }

    public Vertex(Vector2f position, Color color, Vector2f texCoords)
    {
        Position = position;
        Color = color;
        TexCoords = texCoords;
    }
}

public enum PrimitiveType
{
    Points,
    Lines,
    LineStrip,
    Triangles,
    TriangleStrip,
    TriangleFan,
    Quads,
}

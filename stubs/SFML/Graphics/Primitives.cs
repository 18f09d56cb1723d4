// The project's own thin binding over CSFML 2.5: sfColor, sfFloatRect, sfIntRect, sfVertex and sfPrimitiveType (Graphics/Color.h, Rect.h, Vertex.h, PrimitiveType.h).
using System.Runtime.InteropServices;
using SFML.System;

namespace SFML.Graphics;

[StructLayout(LayoutKind.Sequential)]
public struct Color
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
}

[StructLayout(LayoutKind.Sequential)]
public struct FloatRect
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
}

[StructLayout(LayoutKind.Sequential)]
public struct IntRect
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
}

/// <summary>A point with colour and texture coordinates (texture pixels), 20 bytes as in sfVertex.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct Vertex
{
    public Vector2f Position;
    public Color Color;
    public Vector2f TexCoords;

    public Vertex(Vector2f position, Color color) : this(position, color, default) { }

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

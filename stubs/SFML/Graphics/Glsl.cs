// The project's own thin binding over CSFML 2.5: sfGlslVec2/3/4 (Graphics/Glsl.h), passed by value to the shader uniform setters.
using System.Runtime.InteropServices;

namespace SFML.Graphics.Glsl;

[StructLayout(LayoutKind.Sequential)]
public struct Vec2
{
    public float X;
    public float Y;

    public Vec2(float x, float y)
    {
        X = x;
        Y = y;
    }
}

[StructLayout(LayoutKind.Sequential)]
public struct Vec3
{
    public float X;
    public float Y;
    public float Z;

    public Vec3(float x, float y, float z)
    {
        X = x;
        Y = y;
        Z = z;
    }
}

[StructLayout(LayoutKind.Sequential)]
public struct Vec4
{
    public float X;
    public float Y;
    public float Z;
    public float W;

    public Vec4(float x, float y, float z, float w)
    {
        X = x;
        Y = y;
        Z = z;
        W = w;
    }

    /// <summary>A colour as GLSL sees it: each channel scaled to 0..1.</summary>
    public Vec4(Color color) : this(color.R / 255f, color.G / 255f, color.B / 255f, color.A / 255f) { }
}

// The project's own thin binding over CSFML 2.5: sfBlendMode, sfTransform and sfRenderStates (Graphics/BlendMode.h, Transform.h, RenderStates.h) and the Drawable contract.
using System.Runtime.InteropServices;
using SFML.System;

namespace SFML.Graphics;

/// <summary>sfBlendMode: six int enums (colour source/destination/equation, then alpha's).</summary>
[StructLayout(LayoutKind.Sequential)]
public struct BlendMode
{
    public enum Factor { Zero, One, SrcColor, OneMinusSrcColor, DstColor, OneMinusDstColor, SrcAlpha, OneMinusSrcAlpha, DstAlpha, OneMinusDstAlpha }

    public enum Equation { Add, Subtract, ReverseSubtract }

    public Factor ColorSrcFactor;
    public Factor ColorDstFactor;
    public Equation ColorEquation;
    public Factor AlphaSrcFactor;
    public Factor AlphaDstFactor;
    public Equation AlphaEquation;

    private BlendMode(Factor colorSource, Factor colorDestination, Equation colorEquation, Factor alphaSource, Factor alphaDestination, Equation alphaEquation)
    {
        ColorSrcFactor = colorSource;
        ColorDstFactor = colorDestination;
        ColorEquation = colorEquation;
        AlphaSrcFactor = alphaSource;
        AlphaDstFactor = alphaDestination;
        AlphaEquation = alphaEquation;
    }

    /// <summary>Source over destination by the source's alpha (sfBlendAlpha).</summary>
    public static readonly BlendMode Alpha = new(Factor.SrcAlpha, Factor.OneMinusSrcAlpha, Equation.Add, Factor.One, Factor.OneMinusSrcAlpha, Equation.Add);
    /// <summary>Source added onto destination (sfBlendAdd).</summary>
    public static readonly BlendMode Add = new(Factor.SrcAlpha, Factor.One, Equation.Add, Factor.One, Factor.One, Equation.Add);
    /// <summary>Destination multiplied by source (sfBlendMultiply).</summary>
    public static readonly BlendMode Multiply = new(Factor.DstColor, Factor.Zero, Equation.Add, Factor.DstColor, Factor.Zero, Equation.Add);
    /// <summary>Source overwrites destination (sfBlendNone).</summary>
    public static readonly BlendMode None = new(Factor.One, Factor.Zero, Equation.Add, Factor.One, Factor.Zero, Equation.Add);
}

/// <summary>sfTransform: a 3x3 row-major matrix; the arithmetic is CSFML's own.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct Transform
{
    private float a00, a01, a02, a10, a11, a12, a20, a21, a22;

    public static readonly Transform Identity = new() { a00 = 1f, a11 = 1f, a22 = 1f };

    public static Transform operator *(Transform left, Transform right)
    {
        sfTransform_combine(ref left, ref right);
        return left;
    }

    /// <summary>The axis-aligned box around the transformed rectangle.</summary>
    internal FloatRect TransformRect(FloatRect rectangle) => sfTransform_transformRect(ref this, rectangle);

    internal void Translate(float x, float y) => sfTransform_translate(ref this, x, y);
    internal void Rotate(float degrees) => sfTransform_rotate(ref this, degrees);
    internal void Scale(float x, float y) => sfTransform_scale(ref this, x, y);

    [DllImport(Native.GraphicsLib)] private static extern void sfTransform_combine(ref Transform transform, ref Transform other);
    [DllImport(Native.GraphicsLib)] private static extern FloatRect sfTransform_transformRect(ref Transform transform, FloatRect rectangle);
    [DllImport(Native.GraphicsLib)] private static extern void sfTransform_translate(ref Transform transform, float x, float y);
    [DllImport(Native.GraphicsLib)] private static extern void sfTransform_rotate(ref Transform transform, float angle);
    [DllImport(Native.GraphicsLib)] private static extern void sfTransform_scale(ref Transform transform, float scaleX, float scaleY);
}

/// <summary>How a draw call blends, transforms, textures and shades.</summary>
public struct RenderStates
{
    public BlendMode BlendMode;
    public Transform Transform;
    public Texture? Texture;
    public Shader? Shader;

    public RenderStates(BlendMode blendMode) : this(blendMode, Transform.Identity, null, null) { }

    public RenderStates(Texture texture) : this(BlendMode.Alpha, Transform.Identity, texture, null) { }

    public RenderStates(Shader shader) : this(BlendMode.Alpha, Transform.Identity, null, shader) { }

    public RenderStates(BlendMode blendMode, Transform transform, Texture? texture, Shader? shader)
    {
        BlendMode = blendMode;
        Transform = transform;
        Texture = texture;
        Shader = shader;
    }

    /// <summary>Alpha blending, no transform, texture or shader.</summary>
    public static RenderStates Default => new(BlendMode.Alpha);

    internal Marshalled ToNative() => new()
    {
        BlendMode = BlendMode,
        Transform = Transform,
        Texture = Texture?.CPointer ?? IntPtr.Zero,
        Shader = Shader?.CPointer ?? IntPtr.Zero,
    };

    /// <summary>sfRenderStates: blend mode @0, transform @24, texture @64, shader @72 (80 bytes on 64-bit).</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct Marshalled
    {
        public BlendMode BlendMode;
        public Transform Transform;
        public IntPtr Texture;
        public IntPtr Shader;
    }
}

/// <summary>Anything a render target can draw.</summary>
public interface Drawable
{
    void Draw(RenderTarget target, RenderStates states);
}

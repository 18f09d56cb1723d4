// The project's own thin binding over CSFML 2.5: position/rotation/scale/origin and the drawables built on them: sfRectangleShape, sfCircleShape, sfSprite (Graphics/Transformable.h, Shape headers, Sprite.h).
using System.Runtime.InteropServices;
using SFML.System;

namespace SFML.Graphics;

/// <summary>
/// Position, rotation (degrees), scale and origin of a drawable. They are kept here and composed with
/// CSFML's transform calls; the drawables hand the result to CSFML in the render states of each draw.
/// </summary>
public class Transformable : IDisposable
{
    public Vector2f Position { get; set; }
    public float Rotation { get; set; }
    public Vector2f Scale { get; set; } = new(1f, 1f);
    public Vector2f Origin { get; set; }

    /// <summary>Position * rotation * scale * (-origin).</summary>
    public Transform Transform
    {
        get
        {
            var transform = Transform.Identity;
            transform.Translate(Position.X, Position.Y);
            transform.Rotate(Rotation);
            transform.Scale(Scale.X, Scale.Y);
            transform.Translate(-Origin.X, -Origin.Y);
            return transform;
        }
    }

    public void Dispose()
    {
        Destroy();
        GC.SuppressFinalize(this);
    }

    ~Transformable() => Destroy();

    /// <summary>Frees the native object, once.</summary>
    private protected virtual void Destroy() { }

    // Draws one CSFML object of the given kind with this object's transform added to the states.
    private protected void DrawNative(RenderTarget target, string kind, IntPtr pointer, RenderStates states)
    {
        states.Transform *= Transform;
        ((RenderTargetBase)target).DrawObject(kind, pointer, states);
    }
}

/// <summary>
/// A filled, outlined, optionally textured shape. CSFML has one set of calls per shape kind
/// (sfRectangleShape_setFillColor, sfCircleShape_setFillColor, ...); they are looked up by the kind's name.
/// </summary>
public abstract unsafe class Shape : Transformable, Drawable
{
    private readonly string kind, prefix;
    private Texture? texture;

    internal IntPtr CPointer { get; private set; }

    private protected Shape(string kind)
    {
        this.kind = kind;
        prefix = $"sf{kind}_";
        CPointer = Native.Check(((delegate* unmanaged<IntPtr>)Fn("create"))(), "a " + kind);
    }

    private protected IntPtr Fn(string name) => Native.Export(Native.GraphicsLib, prefix, name);

    public Color FillColor
    {
        get => ((delegate* unmanaged<IntPtr, Color>)Fn("getFillColor"))(CPointer);
        set => ((delegate* unmanaged<IntPtr, Color, void>)Fn("setFillColor"))(CPointer, value);
    }

    public Color OutlineColor
    {
        get => ((delegate* unmanaged<IntPtr, Color>)Fn("getOutlineColor"))(CPointer);
        set => ((delegate* unmanaged<IntPtr, Color, void>)Fn("setOutlineColor"))(CPointer, value);
    }

    /// <summary>Outline width in pixels (negative grows inwards).</summary>
    public float OutlineThickness
    {
        get => ((delegate* unmanaged<IntPtr, float>)Fn("getOutlineThickness"))(CPointer);
        set => ((delegate* unmanaged<IntPtr, float, void>)Fn("setOutlineThickness"))(CPointer, value);
    }

    /// <summary>The texture, or null; a first texture on an empty rectangle takes the whole texture as its rectangle.</summary>
    public Texture? Texture
    {
        get => texture;
        set
        {
            texture = value;
            ((delegate* unmanaged<IntPtr, IntPtr, int, void>)Fn("setTexture"))(CPointer, value?.CPointer ?? IntPtr.Zero, 0);
        }
    }

    public IntRect TextureRect
    {
        get => ((delegate* unmanaged<IntPtr, IntRect>)Fn("getTextureRect"))(CPointer);
        set => ((delegate* unmanaged<IntPtr, IntRect, void>)Fn("setTextureRect"))(CPointer, value);
    }

    public void Draw(RenderTarget target, RenderStates states) => DrawNative(target, kind, CPointer, states);

    private protected override void Destroy()
    {
        if (CPointer != IntPtr.Zero) ((delegate* unmanaged<IntPtr, void>)Fn("destroy"))(CPointer);
        CPointer = IntPtr.Zero;
    }
}

public sealed unsafe class RectangleShape : Shape
{
    public RectangleShape() : base("RectangleShape") { }

    public RectangleShape(Vector2f size) : this() => Size = size;

    public Vector2f Size
    {
        get => ((delegate* unmanaged<IntPtr, Vector2f>)Fn("getSize"))(CPointer);
        set => ((delegate* unmanaged<IntPtr, Vector2f, void>)Fn("setSize"))(CPointer, value);
    }
}

public sealed unsafe class CircleShape : Shape
{
    /// <summary>A circle approximated by <paramref name="pointCount"/> points; its origin is the top-left of its bounding box.</summary>
    public CircleShape(float radius = 0f, uint pointCount = 30) : base("CircleShape")
    {
        Radius = radius;
        SetPointCount(pointCount);
    }

    public float Radius
    {
        get => ((delegate* unmanaged<IntPtr, float>)Fn("getRadius"))(CPointer);
        set => ((delegate* unmanaged<IntPtr, float, void>)Fn("setRadius"))(CPointer, value);
    }

    public void SetPointCount(uint count) => ((delegate* unmanaged<IntPtr, UIntPtr, void>)Fn("setPointCount"))(CPointer, (UIntPtr)count);
}

/// <summary>A textured rectangle showing <see cref="TextureRect"/> of its texture.</summary>
public sealed class Sprite : Transformable, Drawable
{
    internal IntPtr CPointer { get; private set; }

    /// <summary>A sprite showing the whole texture.</summary>
    public Sprite(Texture texture)
    {
        CPointer = Native.Check(sfSprite_create(), "a sprite");
        Texture = texture;
        sfSprite_setTexture(CPointer, texture.CPointer, true);
    }

    public Texture Texture { get; }

    public IntRect TextureRect { get => sfSprite_getTextureRect(CPointer); set => sfSprite_setTextureRect(CPointer, value); }

    /// <summary>Tint multiplied with the texture.</summary>
    public Color Color { get => sfSprite_getColor(CPointer); set => sfSprite_setColor(CPointer, value); }

    public FloatRect GetGlobalBounds() => Transform.TransformRect(sfSprite_getLocalBounds(CPointer));

    public void Draw(RenderTarget target, RenderStates states) => DrawNative(target, "Sprite", CPointer, states);

    private protected override void Destroy()
    {
        if (CPointer != IntPtr.Zero) sfSprite_destroy(CPointer);
        CPointer = IntPtr.Zero;
    }

    [DllImport(Native.GraphicsLib)] private static extern IntPtr sfSprite_create();
    [DllImport(Native.GraphicsLib)] private static extern void sfSprite_destroy(IntPtr sprite);
    [DllImport(Native.GraphicsLib)] private static extern void sfSprite_setTexture(IntPtr sprite, IntPtr texture, bool resetRect);
    [DllImport(Native.GraphicsLib)] private static extern void sfSprite_setTextureRect(IntPtr sprite, IntRect rectangle);
    [DllImport(Native.GraphicsLib)] private static extern IntRect sfSprite_getTextureRect(IntPtr sprite);
    [DllImport(Native.GraphicsLib)] private static extern void sfSprite_setColor(IntPtr sprite, Color color);
    [DllImport(Native.GraphicsLib)] private static extern Color sfSprite_getColor(IntPtr sprite);
    [DllImport(Native.GraphicsLib)] private static extern FloatRect sfSprite_getLocalBounds(IntPtr sprite);
}

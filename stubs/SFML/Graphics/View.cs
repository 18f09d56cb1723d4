// The project's own thin binding over CSFML 2.5: sfView (Graphics/View.h), the 2D camera of a render target.
using System.Runtime.InteropServices;
using SFML.System;

namespace SFML.Graphics;

/// <summary>A 2D camera. Views a render target lends out (its default view) are never destroyed here.</summary>
public sealed class View : IDisposable
{
    private readonly bool owned;

    internal IntPtr CPointer { get; private set; }

    public View(FloatRect viewRect) : this(Native.Check(sfView_createFromRect(viewRect), "a view")) { }

    public View(Vector2f center, Vector2f size) : this(Native.Check(sfView_create(), "a view"))
    {
        Center = center;
        Size = size;
    }

    internal View(IntPtr pointer, bool owned = true)
    {
        CPointer = pointer;
        this.owned = owned;
    }

    public Vector2f Center { get => sfView_getCenter(CPointer); set => sfView_setCenter(CPointer, value); }

    public Vector2f Size { get => sfView_getSize(CPointer); set => sfView_setSize(CPointer, value); }

    /// <summary>Rotation in degrees.</summary>
    public float Rotation { get => sfView_getRotation(CPointer); set => sfView_setRotation(CPointer, value); }

    /// <summary>The part of the target the view shows in, as fractions (0..1) of the target size.</summary>
    public FloatRect Viewport { get => sfView_getViewport(CPointer); set => sfView_setViewport(CPointer, value); }

    /// <summary>Shows exactly <paramref name="rectangle"/> and drops the rotation.</summary>
    public void Reset(FloatRect rectangle) => sfView_reset(CPointer, rectangle);

    /// <summary>Scales the view size (a factor above 1 shows more, zooming out).</summary>
    public void Zoom(float factor) => sfView_zoom(CPointer, factor);

    public void Dispose()
    {
        if (owned && CPointer != IntPtr.Zero) sfView_destroy(CPointer);
        CPointer = IntPtr.Zero;
        GC.SuppressFinalize(this);
    }

    ~View() => Dispose();

    [DllImport(Native.GraphicsLib)] private static extern IntPtr sfView_create();
    [DllImport(Native.GraphicsLib)] private static extern IntPtr sfView_createFromRect(FloatRect rectangle);
    [DllImport(Native.GraphicsLib)] private static extern void sfView_destroy(IntPtr view);
    [DllImport(Native.GraphicsLib)] private static extern void sfView_setCenter(IntPtr view, Vector2f center);
    [DllImport(Native.GraphicsLib)] private static extern void sfView_setSize(IntPtr view, Vector2f size);
    [DllImport(Native.GraphicsLib)] private static extern void sfView_setRotation(IntPtr view, float angle);
    [DllImport(Native.GraphicsLib)] private static extern void sfView_setViewport(IntPtr view, FloatRect viewport);
    [DllImport(Native.GraphicsLib)] private static extern void sfView_reset(IntPtr view, FloatRect rectangle);
    [DllImport(Native.GraphicsLib)] private static extern Vector2f sfView_getCenter(IntPtr view);
    [DllImport(Native.GraphicsLib)] private static extern Vector2f sfView_getSize(IntPtr view);
    [DllImport(Native.GraphicsLib)] private static extern float sfView_getRotation(IntPtr view);
    [DllImport(Native.GraphicsLib)] private static extern FloatRect sfView_getViewport(IntPtr view);
    [DllImport(Native.GraphicsLib)] private static extern void sfView_zoom(IntPtr view, float factor);
}

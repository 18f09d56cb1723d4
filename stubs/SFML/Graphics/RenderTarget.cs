// The project's own thin binding over CSFML 2.5: sfRenderWindow and sfRenderTexture (Graphics/RenderWindow.h, RenderTexture.h) behind one RenderTarget contract.
using System.Runtime.InteropServices;
using System.Text;
using SFML.System;
using SFML.Window;

namespace SFML.Graphics;

/// <summary>Something to draw on: a window or a render texture.</summary>
public interface RenderTarget
{
    void SetView(View view);
    void Clear(Color color);
    void Draw(Drawable drawable);
    void Draw(Drawable drawable, RenderStates states);
    void Draw(Vertex[] vertices, uint start, uint count, PrimitiveType type, RenderStates states);
}

/// <summary>
/// What sfRenderWindow and sfRenderTexture share. CSFML spells each call once per target
/// (sfRenderWindow_clear, sfRenderTexture_clear, ...), so the calls are looked up by the target's prefix.
/// </summary>
public abstract unsafe class RenderTargetBase : RenderTarget, IDisposable
{
    private readonly string prefix, drawPrefix;
    private View? defaultView;

    internal IntPtr CPointer { get; private set; }

    private protected RenderTargetBase(string prefix, IntPtr pointer)
    {
        this.prefix = prefix + "_";
        drawPrefix = prefix + "_draw";
        CPointer = pointer;
    }

    private IntPtr Fn(string name) => Native.Export(Native.GraphicsLib, prefix, name);

    public Vector2u Size => ((delegate* unmanaged<IntPtr, Vector2u>)Fn("getSize"))(CPointer);

    /// <summary>The view that shows the whole target 1:1 (owned by the target).</summary>
    public View DefaultView => defaultView ??= new View(((delegate* unmanaged<IntPtr, IntPtr>)Fn("getDefaultView"))(CPointer), owned: false);

    /// <summary>A copy of the view in use.</summary>
    public View GetView() => new(sfView_copy(((delegate* unmanaged<IntPtr, IntPtr>)Fn("getView"))(CPointer)));

    /// <summary>Uses <paramref name="view"/> from now on (the target keeps its own copy).</summary>
    public void SetView(View view) => ((delegate* unmanaged<IntPtr, IntPtr, void>)Fn("setView"))(CPointer, view.CPointer);

    public void Clear(Color color) => ((delegate* unmanaged<IntPtr, Color, void>)Fn("clear"))(CPointer, color);

    public Vector2f MapPixelToCoords(Vector2i point, View view) =>
        ((delegate* unmanaged<IntPtr, Vector2i, IntPtr, Vector2f>)Fn("mapPixelToCoords"))(CPointer, point, view.CPointer);

    public void Draw(Drawable drawable) => drawable.Draw(this, RenderStates.Default);

    public void Draw(Drawable drawable, RenderStates states) => drawable.Draw(this, states);

    /// <summary>Draws <paramref name="count"/> vertices from index <paramref name="start"/>.</summary>
    public void Draw(Vertex[] vertices, uint start, uint count, PrimitiveType type, RenderStates states)
    {
        if (checked(start + count) > vertices.Length) throw new ArgumentOutOfRangeException(nameof(count));
        var native = states.ToNative();
        fixed (Vertex* first = vertices)
            ((delegate* unmanaged<IntPtr, Vertex*, UIntPtr, PrimitiveType, RenderStates.Marshalled*, void>)Fn("drawPrimitives"))(
                CPointer, first + start, (UIntPtr)count, type, &native);
    }

    /// <summary>Draws one CSFML object of the given kind ("Sprite", "Text", "RectangleShape", "CircleShape").</summary>
    internal void DrawObject(string kind, IntPtr drawable, RenderStates states)
    {
        var native = states.ToNative();
        ((delegate* unmanaged<IntPtr, IntPtr, RenderStates.Marshalled*, void>)Native.Export(Native.GraphicsLib, drawPrefix, kind))(CPointer, drawable, &native);
    }

    public void Dispose()
    {
        if (CPointer != IntPtr.Zero) ((delegate* unmanaged<IntPtr, void>)Fn("destroy"))(CPointer);
        CPointer = IntPtr.Zero;
    }

    [DllImport(Native.GraphicsLib)] private static extern IntPtr sfView_copy(IntPtr view);
}

/// <summary>A texture to draw on off screen; its <see cref="Texture"/> then draws like any other.</summary>
public sealed class RenderTexture : RenderTargetBase
{
    private Texture? texture;

    /// <summary>Needs framebuffer support from the GL driver; throws when CSFML cannot create it.</summary>
    public RenderTexture(uint width, uint height)
        : base("sfRenderTexture", Native.Check(sfRenderTexture_create(width, height, false), $"a {width}x{height} render texture")) { }

    /// <summary>The target texture (owned by the render texture).</summary>
    public Texture Texture => texture ??= new Texture(sfRenderTexture_getTexture(CPointer), owned: false);

    public bool Smooth { get => sfRenderTexture_isSmooth(CPointer); set => sfRenderTexture_setSmooth(CPointer, value); }

    /// <summary>Finishes the frame so the texture holds what was drawn.</summary>
    public void Display() => sfRenderTexture_display(CPointer);

    [DllImport(Native.GraphicsLib)] private static extern IntPtr sfRenderTexture_create(uint width, uint height, bool depthBuffer);
    [DllImport(Native.GraphicsLib)] private static extern IntPtr sfRenderTexture_getTexture(IntPtr renderTexture);
    [DllImport(Native.GraphicsLib)] private static extern void sfRenderTexture_setSmooth(IntPtr renderTexture, bool smooth);
    [DllImport(Native.GraphicsLib)] private static extern bool sfRenderTexture_isSmooth(IntPtr renderTexture);
    [DllImport(Native.GraphicsLib)] private static extern void sfRenderTexture_display(IntPtr renderTexture);
}

/// <summary>An OS window with a GL context to draw on; <see cref="DispatchEvents"/> turns its queued events into the C# events below.</summary>
public sealed class RenderWindow : RenderTargetBase
{
    public RenderWindow(VideoMode mode, string title, Styles style, ContextSettings settings)
        : base("sfRenderWindow", Native.Check(sfRenderWindow_createUnicode(mode, Native.Utf32(title), style, ref settings), "a window (is a display available?)")) { }

    public event EventHandler? Closed;
    public event EventHandler<SizeEventArgs>? Resized;
    public event EventHandler? LostFocus;
    public event EventHandler? GainedFocus;
    public event EventHandler<TextEventArgs>? TextEntered;
    public event EventHandler<KeyEventArgs>? KeyPressed;
    public event EventHandler<KeyEventArgs>? KeyReleased;
    public event EventHandler<MouseWheelScrollEventArgs>? MouseWheelScrolled;
    public event EventHandler<MouseButtonEventArgs>? MouseButtonPressed;
    public event EventHandler<MouseButtonEventArgs>? MouseButtonReleased;

    public bool IsOpen => CPointer != IntPtr.Zero && sfRenderWindow_isOpen(CPointer);

    /// <summary>The client area size; setting it resizes the window.</summary>
    public new Vector2u Size { get => base.Size; set => sfRenderWindow_setSize(CPointer, value); }

    public void Close() => sfRenderWindow_close(CPointer);

    /// <summary>Shows what was drawn since the last call.</summary>
    public void Display() => sfRenderWindow_display(CPointer);

    public void SetVisible(bool visible) => sfRenderWindow_setVisible(CPointer, visible);

    public void SetVerticalSyncEnabled(bool enabled) => sfRenderWindow_setVerticalSyncEnabled(CPointer, enabled);

    public void SetKeyRepeatEnabled(bool enabled) => sfRenderWindow_setKeyRepeatEnabled(CPointer, enabled);

    /// <summary>Takes every queued event and raises the matching C# event; kinds nobody listens for are dropped.</summary>
    public void DispatchEvents()
    {
        while (CPointer != IntPtr.Zero && sfRenderWindow_pollEvent(CPointer, out var e))
        {
            switch (e.Type)
            {
                case 0: Closed?.Invoke(this, EventArgs.Empty); break;
                case 1: Resized?.Invoke(this, new SizeEventArgs((uint)e.Int4, (uint)e.Int8)); break;
                case 2: LostFocus?.Invoke(this, EventArgs.Empty); break;
                case 3: GainedFocus?.Invoke(this, EventArgs.Empty); break;
                case 4 when Rune.IsValid(e.Int4): TextEntered?.Invoke(this, new TextEventArgs(char.ConvertFromUtf32(e.Int4))); break;
                case 5: KeyPressed?.Invoke(this, new KeyEventArgs((Keyboard.Key)e.Int4)); break;
                case 6: KeyReleased?.Invoke(this, new KeyEventArgs((Keyboard.Key)e.Int4)); break;
                case 8: MouseWheelScrolled?.Invoke(this, new MouseWheelScrollEventArgs(e.Float8)); break;
                case 9: MouseButtonPressed?.Invoke(this, new MouseButtonEventArgs((Mouse.Button)e.Int4)); break;
                case 10: MouseButtonReleased?.Invoke(this, new MouseButtonEventArgs((Mouse.Button)e.Int4)); break;
            }
        }
    }

    [DllImport(Native.GraphicsLib)] private static extern IntPtr sfRenderWindow_createUnicode(VideoMode mode, uint[] title, Styles style, ref ContextSettings settings);
    [DllImport(Native.GraphicsLib)] private static extern void sfRenderWindow_close(IntPtr renderWindow);
    [DllImport(Native.GraphicsLib)] private static extern bool sfRenderWindow_isOpen(IntPtr renderWindow);
    [DllImport(Native.GraphicsLib)] private static extern bool sfRenderWindow_pollEvent(IntPtr renderWindow, out NativeEvent e);
    [DllImport(Native.GraphicsLib)] private static extern void sfRenderWindow_setSize(IntPtr renderWindow, Vector2u size);
    [DllImport(Native.GraphicsLib)] private static extern void sfRenderWindow_setVisible(IntPtr renderWindow, bool visible);
    [DllImport(Native.GraphicsLib)] private static extern void sfRenderWindow_setVerticalSyncEnabled(IntPtr renderWindow, bool enabled);
    [DllImport(Native.GraphicsLib)] private static extern void sfRenderWindow_setKeyRepeatEnabled(IntPtr renderWindow, bool enabled);
    [DllImport(Native.GraphicsLib)] private static extern void sfRenderWindow_display(IntPtr renderWindow);
}

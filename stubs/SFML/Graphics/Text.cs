// The project's own thin binding over CSFML 2.5: sfFont and sfText (Graphics/Font.h, Text.h).
using System.Runtime.InteropServices;

namespace SFML.Graphics;

/// <summary>A font loaded from a file (TTF, OTF, ...); glyphs are rendered into textures as text asks for them.</summary>
public sealed class Font : IDisposable
{
    internal IntPtr CPointer { get; private set; }

    /// <summary>
    /// A font that cannot be loaded throws InvalidOperationException here, unlike SFML.Net, which
    /// throws LoadingFailedException.
    /// </summary>
    public Font(string filename) => CPointer = Native.Check(sfFont_createFromFile(filename), $"a font from {filename}");

    /// <summary>
    /// Only Dispose frees the native font in this stub, unlike SFML.Net's Font, whose finalizer
    /// also frees it; a Font that is never disposed keeps its native object.
    /// </summary>
    public void Dispose()
    {
        if (CPointer != IntPtr.Zero) sfFont_destroy(CPointer);
        CPointer = IntPtr.Zero;
    }

    [DllImport(Native.GraphicsLib)] private static extern IntPtr sfFont_createFromFile(string filename);
    [DllImport(Native.GraphicsLib)] private static extern void sfFont_destroy(IntPtr font);
}

/// <summary>A string drawn in a font; the font must outlive the text.</summary>
public sealed class Text : Transformable, Drawable
{
    private string displayedString = "";
    private Font? font;

    internal IntPtr CPointer { get; private set; }

    public Text() => CPointer = Native.Check(sfText_create(), "a text");

    public string DisplayedString
    {
        // This stub returns the string last assigned instead of reading it back from CSFML as
        // SFML.Net does; a null assignment reads back as "".
        get => displayedString;
        set
        {
            displayedString = value ?? "";
            sfText_setUnicodeString(CPointer, Native.Utf32(displayedString));
        }
    }

    public Font? Font
    {
        get => font;
        set
        {
            font = value;
            sfText_setFont(CPointer, value?.CPointer ?? IntPtr.Zero);
        }
    }

    /// <summary>Glyph height in pixels.</summary>
    public uint CharacterSize { get => sfText_getCharacterSize(CPointer); set => sfText_setCharacterSize(CPointer, value); }

    public Color FillColor { get => sfText_getFillColor(CPointer); set => sfText_setFillColor(CPointer, value); }

    public Color OutlineColor { get => sfText_getOutlineColor(CPointer); set => sfText_setOutlineColor(CPointer, value); }

    public float OutlineThickness { get => sfText_getOutlineThickness(CPointer); set => sfText_setOutlineThickness(CPointer, value); }

    /// <summary>The transformed bounds; before the transform, Left/Top hold the glyphs' offset from the origin.</summary>
    public FloatRect GetGlobalBounds() => Transform.TransformRect(sfText_getLocalBounds(CPointer));

    public void Draw(RenderTarget target, RenderStates states) => DrawNative(target, "Text", CPointer, states);

    private protected override void Destroy()
    {
        if (CPointer != IntPtr.Zero) sfText_destroy(CPointer);
        CPointer = IntPtr.Zero;
    }

    [DllImport(Native.GraphicsLib)] private static extern IntPtr sfText_create();
    [DllImport(Native.GraphicsLib)] private static extern void sfText_destroy(IntPtr text);
    [DllImport(Native.GraphicsLib)] private static extern void sfText_setUnicodeString(IntPtr text, uint[] str);
    [DllImport(Native.GraphicsLib)] private static extern void sfText_setFont(IntPtr text, IntPtr font);
    [DllImport(Native.GraphicsLib)] private static extern void sfText_setCharacterSize(IntPtr text, uint size);
    [DllImport(Native.GraphicsLib)] private static extern uint sfText_getCharacterSize(IntPtr text);
    [DllImport(Native.GraphicsLib)] private static extern void sfText_setFillColor(IntPtr text, Color color);
    [DllImport(Native.GraphicsLib)] private static extern Color sfText_getFillColor(IntPtr text);
    [DllImport(Native.GraphicsLib)] private static extern void sfText_setOutlineColor(IntPtr text, Color color);
    [DllImport(Native.GraphicsLib)] private static extern Color sfText_getOutlineColor(IntPtr text);
    [DllImport(Native.GraphicsLib)] private static extern void sfText_setOutlineThickness(IntPtr text, float thickness);
    [DllImport(Native.GraphicsLib)] private static extern float sfText_getOutlineThickness(IntPtr text);
    [DllImport(Native.GraphicsLib)] private static extern FloatRect sfText_getLocalBounds(IntPtr text);
}

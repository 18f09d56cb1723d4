// The project's own thin binding over CSFML 2.5: sfTexture and sfImage (Graphics/Texture.h, Image.h).
using System.Runtime.InteropServices;
using SFML.System;

namespace SFML.Graphics;

/// <summary>An image on the GPU. Textures a render texture lends out are never destroyed here.</summary>
public sealed class Texture : IDisposable
{
    private readonly bool owned;

    internal IntPtr CPointer { get; private set; }

    public Texture(uint width, uint height) : this(Native.Check(sfTexture_create(width, height), $"a {width}x{height} texture")) { }

    public Texture(string filename) : this(Native.Check(sfTexture_createFromFile(filename, IntPtr.Zero), $"a texture from {filename}")) { }

    /// <summary>Loads only <paramref name="area"/> of the file (an empty area loads all of it).</summary>
    public unsafe Texture(string filename, IntRect area) : this(Native.Check(sfTexture_createFromFile(filename, (IntPtr)(&area)), $"a texture from {filename}")) { }

    public Texture(Image image) : this(Native.Check(sfTexture_createFromImage(image.CPointer, IntPtr.Zero), "a texture from an image")) { }

    internal Texture(IntPtr pointer, bool owned = true)
    {
        CPointer = pointer;
        this.owned = owned;
    }

    public Vector2u Size => sfTexture_getSize(CPointer);

    public bool Smooth { get => sfTexture_isSmooth(CPointer); set => sfTexture_setSmooth(CPointer, value); }

    public bool Repeated { get => sfTexture_isRepeated(CPointer); set => sfTexture_setRepeated(CPointer, value); }

    /// <summary>Builds the mipmap chain; false when the driver cannot.</summary>
    public bool GenerateMipmap() => sfTexture_generateMipmap(CPointer);

    /// <summary>Reads the texture back into a new image (a GPU to CPU copy).</summary>
    public Image CopyToImage() => new(Native.Check(sfTexture_copyToImage(CPointer), "an image from a texture"));

    /// <summary>Copies the window's current contents (what it will show at the next Display) into the texture.</summary>
    public void Update(RenderWindow window) => sfTexture_updateFromRenderWindow(CPointer, window.CPointer, 0, 0);

    public void Dispose()
    {
        if (owned && CPointer != IntPtr.Zero) sfTexture_destroy(CPointer);
        CPointer = IntPtr.Zero;
    }

    [DllImport(Native.GraphicsLib)] private static extern IntPtr sfTexture_create(uint width, uint height);
    [DllImport(Native.GraphicsLib)] private static extern IntPtr sfTexture_createFromFile(string filename, IntPtr area);
    [DllImport(Native.GraphicsLib)] private static extern IntPtr sfTexture_createFromImage(IntPtr image, IntPtr area);
    [DllImport(Native.GraphicsLib)] private static extern void sfTexture_destroy(IntPtr texture);
    [DllImport(Native.GraphicsLib)] private static extern Vector2u sfTexture_getSize(IntPtr texture);
    [DllImport(Native.GraphicsLib)] private static extern IntPtr sfTexture_copyToImage(IntPtr texture);
    [DllImport(Native.GraphicsLib)] private static extern void sfTexture_updateFromRenderWindow(IntPtr texture, IntPtr renderWindow, uint x, uint y);
    [DllImport(Native.GraphicsLib)] private static extern void sfTexture_setSmooth(IntPtr texture, bool smooth);
    [DllImport(Native.GraphicsLib)] private static extern bool sfTexture_isSmooth(IntPtr texture);
    [DllImport(Native.GraphicsLib)] private static extern void sfTexture_setRepeated(IntPtr texture, bool repeated);
    [DllImport(Native.GraphicsLib)] private static extern bool sfTexture_isRepeated(IntPtr texture);
    [DllImport(Native.GraphicsLib)] private static extern bool sfTexture_generateMipmap(IntPtr texture);
}

/// <summary>An image in memory (RGBA pixels).</summary>
public sealed class Image : IDisposable
{
    internal IntPtr CPointer { get; private set; }

    /// <summary>Decodes an encoded image (PNG, JPG, BMP, TGA, ...) held in memory.</summary>
    public Image(byte[] bytes) : this(Native.Check(sfImage_createFromMemory(bytes, (UIntPtr)bytes.Length), "an image from memory")) { }

    internal Image(IntPtr pointer) => CPointer = pointer;

    public Vector2u Size => sfImage_getSize(CPointer);

    /// <summary>Writes the image; the format follows the extension (png, bmp, tga, jpg). False on failure.</summary>
    public bool SaveToFile(string filename) => sfImage_saveToFile(CPointer, filename);

    public void Dispose()
    {
        if (CPointer != IntPtr.Zero) sfImage_destroy(CPointer);
        CPointer = IntPtr.Zero;
        GC.SuppressFinalize(this);
    }

    ~Image() => Dispose();

    [DllImport(Native.GraphicsLib)] private static extern IntPtr sfImage_createFromMemory(byte[] data, UIntPtr size);
    [DllImport(Native.GraphicsLib)] private static extern void sfImage_destroy(IntPtr image);
    [DllImport(Native.GraphicsLib)] private static extern bool sfImage_saveToFile(IntPtr image, string filename);
    [DllImport(Native.GraphicsLib)] private static extern Vector2u sfImage_getSize(IntPtr image);
}

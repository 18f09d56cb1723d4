// The project's own thin binding over CSFML 2.5: sfVideoMode, the window styles and sfContextSettings (Window/VideoMode.h, Window/Window.h).
using System.Runtime.InteropServices;

namespace SFML.Window;

[StructLayout(LayoutKind.Sequential)]
public struct VideoMode
{
    public uint Width;
    public uint Height;
    public uint BitsPerPixel;

    public VideoMode(uint width, uint height, uint bitsPerPixel = 32)
    {
        Width = width;
        Height = height;
        BitsPerPixel = bitsPerPixel;
    }

    /// <summary>The desktop's current mode (what a fullscreen window takes).</summary>
    public static VideoMode DesktopMode => sfVideoMode_getDesktopMode();

    [DllImport(Native.WindowLib)] private static extern VideoMode sfVideoMode_getDesktopMode();
}

[Flags]
public enum Styles : uint
{
    Resize = 1 << 1,
    Close = 1 << 2,
    Fullscreen = 1 << 3,
}

[StructLayout(LayoutKind.Sequential)]
public struct ContextSettings
{
    public uint DepthBits;
    public uint StencilBits;
    public uint AntialiasingLevel;
    public uint MajorVersion;
    public uint MinorVersion;
    public uint AttributeFlags;
    private int sRgbCapable;

    /// <summary>The defaults CSFML documents: any context version from 1.1, no depth, stencil or antialiasing.</summary>
    public ContextSettings()
    {
        MajorVersion = 1;
        MinorVersion = 1;
    }
}

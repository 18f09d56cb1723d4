// The project's own thin binding over CSFML 2.5: the sfEvent union (Window/Event.h) and the event arguments RenderWindow raises from it.
using System.Runtime.InteropServices;

namespace SFML.Window;

/// <summary>sfEvent: every member starts with the int type; the union is 24 bytes (room left to spare).</summary>
[StructLayout(LayoutKind.Explicit, Size = 32)]
internal struct NativeEvent
{
    [FieldOffset(0)] public int Type;
    [FieldOffset(4)] public int Int4;
    [FieldOffset(8)] public int Int8;
    [FieldOffset(8)] public float Float8;
}

public sealed class KeyEventArgs(Keyboard.Key code) : EventArgs
{
    public Keyboard.Key Code { get; } = code;
}

/// <summary>A typed character; <see cref="Unicode"/> is the character as a string (two UTF-16 units above U+FFFF).</summary>
public sealed class TextEventArgs(string unicode) : EventArgs
{
    public string Unicode { get; } = unicode;
}

public sealed class MouseButtonEventArgs(Mouse.Button button) : EventArgs
{
    public Mouse.Button Button { get; } = button;
}

public sealed class MouseWheelScrollEventArgs(float delta) : EventArgs
{
    public float Delta { get; } = delta;
}

public sealed class SizeEventArgs(uint width, uint height) : EventArgs
{
    public uint Width { get; } = width;
    public uint Height { get; } = height;
}

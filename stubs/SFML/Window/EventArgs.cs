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
    [FieldOffset(12)] public int Int12;
    [FieldOffset(16)] public int Int16;
    [FieldOffset(20)] public int Int20;
}

public sealed class KeyEventArgs(Keyboard.Key code, bool alt, bool control, bool shift, bool system) : EventArgs
{
    public Keyboard.Key Code { get; } = code;
    public bool Alt { get; } = alt;
    public bool Control { get; } = control;
    public bool Shift { get; } = shift;
    public bool System { get; } = system;
}

/// <summary>A typed character; <see cref="Unicode"/> is the character as a string (two UTF-16 units above U+FFFF).</summary>
public sealed class TextEventArgs(string unicode) : EventArgs
{
    public string Unicode { get; } = unicode;
}

public sealed class MouseButtonEventArgs(Mouse.Button button, int x, int y) : EventArgs
{
    public Mouse.Button Button { get; } = button;
    public int X { get; } = x;
    public int Y { get; } = y;
}

public sealed class MouseWheelScrollEventArgs(Mouse.Wheel wheel, float delta, int x, int y) : EventArgs
{
    public Mouse.Wheel Wheel { get; } = wheel;
    public float Delta { get; } = delta;
    public int X { get; } = x;
    public int Y { get; } = y;
}

public sealed class SizeEventArgs(uint width, uint height) : EventArgs
{
    public uint Width { get; } = width;
    public uint Height { get; } = height;
}

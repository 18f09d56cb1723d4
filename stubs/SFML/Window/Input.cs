// The project's own thin binding over CSFML 2.5: keyboard, mouse and joystick state (Window/Keyboard.h, Mouse.h, Joystick.h).
using System.Runtime.InteropServices;
using SFML.Graphics;
using SFML.System;

namespace SFML.Window;

public static class Keyboard
{
    /// <summary>sfKeyCode, in the header's order; two deprecated aliases keep their old names.</summary>
    public enum Key
    {
        Unknown = -1,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Num0, Num1, Num2, Num3, Num4, Num5, Num6, Num7, Num8, Num9,
        Escape, LControl, LShift, LAlt, LSystem, RControl, RShift, RAlt, RSystem, Menu,
        LBracket, RBracket, Semicolon, Comma, Period, Quote, Slash, Backslash, Tilde, Equal, Hyphen,
        Space, Enter, Backspace, Tab, PageUp, PageDown, End, Home, Insert, Delete,
        Add, Subtract, Multiply, Divide, Left, Right, Up, Down,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15, Pause,
        BackSpace = Backspace, Return = Enter,
    }
}

public static class Mouse
{
    public enum Button { Left, Right, Middle, XButton1, XButton2 }

    public static bool IsButtonPressed(Button button) => sfMouse_isButtonPressed(button);

    /// <summary>Cursor position in the window's pixel coordinates.</summary>
    public static Vector2i GetPosition(RenderWindow relativeTo) => sfMouse_getPositionRenderWindow(relativeTo.CPointer);

    [DllImport(Native.WindowLib)] private static extern bool sfMouse_isButtonPressed(Button button);
    [DllImport(Native.GraphicsLib)] private static extern Vector2i sfMouse_getPositionRenderWindow(IntPtr relativeTo);
}

public static class Joystick
{
    /// <summary>Refreshes the joystick states (windows do it while polling events).</summary>
    public static void Update() => sfJoystick_update();

    public static bool IsConnected(uint joystick) => sfJoystick_isConnected(joystick);

    public static bool IsButtonPressed(uint joystick, uint button) => sfJoystick_isButtonPressed(joystick, button);

    [DllImport(Native.WindowLib)] private static extern void sfJoystick_update();
    [DllImport(Native.WindowLib)] private static extern bool sfJoystick_isConnected(uint joystick);
    [DllImport(Native.WindowLib)] private static extern bool sfJoystick_isButtonPressed(uint joystick, uint button);
}

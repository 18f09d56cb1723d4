// The project's own thin binding over CSFML 2.5: sfTime and sfClock (System/Time.h, System/Clock.h).
using System.Runtime.InteropServices;

namespace SFML.System;

/// <summary>A span of time, held as CSFML holds it: whole microseconds.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct Time
{
    private long microseconds;

    public long AsMicroseconds() => microseconds;
}

public sealed class Clock : IDisposable
{
    private IntPtr pointer = Native.Check(sfClock_create(), "a clock");

    public Time ElapsedTime => sfClock_getElapsedTime(pointer);

    /// <summary>Starts over from zero and returns the time elapsed before.</summary>
    public Time Restart() => sfClock_restart(pointer);

    public void Dispose()
    {
        if (pointer != IntPtr.Zero) sfClock_destroy(pointer);
        pointer = IntPtr.Zero;
        GC.SuppressFinalize(this);
    }

    ~Clock() => Dispose();

    [DllImport(Native.SystemLib)] private static extern IntPtr sfClock_create();
    [DllImport(Native.SystemLib)] private static extern void sfClock_destroy(IntPtr clock);
    [DllImport(Native.SystemLib)] private static extern Time sfClock_getElapsedTime(IntPtr clock);
    [DllImport(Native.SystemLib)] private static extern Time sfClock_restart(IntPtr clock);
}

// The project's own thin binding over CSFML 2.5: sfSoundBuffer and sfSound (Audio/SoundBuffer.h, Sound.h).
using System.Runtime.InteropServices;

namespace SFML.Audio;

/// <summary>Decoded samples of a sound file (WAV, OGG, FLAC).</summary>
public sealed class SoundBuffer : IDisposable
{
    internal IntPtr CPointer { get; private set; }

    public SoundBuffer(string filename) => CPointer = Native.Check(sfSoundBuffer_createFromFile(filename), $"a sound buffer from {filename}");

    public void Dispose()
    {
        if (CPointer != IntPtr.Zero) sfSoundBuffer_destroy(CPointer);
        CPointer = IntPtr.Zero;
    }

    [DllImport(Native.AudioLib)] private static extern IntPtr sfSoundBuffer_createFromFile(string filename);
    [DllImport(Native.AudioLib)] private static extern void sfSoundBuffer_destroy(IntPtr soundBuffer);
}

/// <summary>Plays a sound buffer. Without an audio device CSFML plays into nothing (it reports once on stderr).</summary>
public sealed class Sound : IDisposable
{
    private SoundBuffer? buffer;

    internal IntPtr CPointer { get; private set; }

    public Sound() => CPointer = Native.Check(sfSound_create(), "a sound");

    public Sound(SoundBuffer buffer) : this() => SoundBuffer = buffer;

    /// <summary>The samples played; the buffer must outlive the sound.</summary>
    public SoundBuffer? SoundBuffer
    {
        get => buffer;
        set
        {
            buffer = value;
            sfSound_setBuffer(CPointer, value?.CPointer ?? IntPtr.Zero);
        }
    }

    /// <summary>0 (silent) .. 100 (full).</summary>
    public float Volume { get => sfSound_getVolume(CPointer); set => sfSound_setVolume(CPointer, value); }

    public void Play() => sfSound_play(CPointer);

    public void Stop() => sfSound_stop(CPointer);

    public void Dispose()
    {
        if (CPointer != IntPtr.Zero) sfSound_destroy(CPointer);
        CPointer = IntPtr.Zero;
    }

    [DllImport(Native.AudioLib)] private static extern IntPtr sfSound_create();
    [DllImport(Native.AudioLib)] private static extern void sfSound_destroy(IntPtr sound);
    [DllImport(Native.AudioLib)] private static extern void sfSound_setBuffer(IntPtr sound, IntPtr buffer);
    [DllImport(Native.AudioLib)] private static extern void sfSound_play(IntPtr sound);
    [DllImport(Native.AudioLib)] private static extern void sfSound_stop(IntPtr sound);
    [DllImport(Native.AudioLib)] private static extern void sfSound_setVolume(IntPtr sound, float volume);
    [DllImport(Native.AudioLib)] private static extern float sfSound_getVolume(IntPtr sound);
}

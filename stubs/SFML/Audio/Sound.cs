// The project's own thin binding over CSFML 2.5: sfSoundBuffer and sfSound (Audio/SoundBuffer.h, Sound.h).
using System.Runtime.InteropServices;

namespace SFML.Audio;

/// <summary>
/// Whether an audio output opens. CSFML has no such query and, without a device, reports every sound call
/// on stderr, so OpenAL (what CSFML plays through) is asked once; without a device sounds stay silent no-ops.
/// </summary>
internal static unsafe class AudioDevice
{
    private static readonly Lazy<bool> available = new(() =>
    {
        try
        {
            Native.Export(Native.AudioLib, "sfSound_", "create");
            if (!NativeLibrary.TryLoad("libopenal.so.1", out var openal)) return false;
            var device = ((delegate* unmanaged<IntPtr, IntPtr>)NativeLibrary.GetExport(openal, "alcOpenDevice"))(IntPtr.Zero);
            if (device == IntPtr.Zero) return false;
            ((delegate* unmanaged<IntPtr, byte>)NativeLibrary.GetExport(openal, "alcCloseDevice"))(device);
            return true;
        }
        catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException)
        {
            return false;
        }
    });

    internal static bool Available => available.Value;
}

/// <summary>Decoded samples of a sound file (WAV, OGG, FLAC); nothing is loaded where no audio device exists.</summary>
public sealed class SoundBuffer : IDisposable
{
    internal IntPtr CPointer { get; private set; }

    public SoundBuffer(string filename)
    {
        if (AudioDevice.Available) CPointer = Native.Check(sfSoundBuffer_createFromFile(filename), $"a sound buffer from {filename}");
    }

    public void Dispose()
    {
        if (CPointer != IntPtr.Zero) sfSoundBuffer_destroy(CPointer);
        CPointer = IntPtr.Zero;
    }

    [DllImport(Native.AudioLib)] private static extern IntPtr sfSoundBuffer_createFromFile(string filename);
    [DllImport(Native.AudioLib)] private static extern void sfSoundBuffer_destroy(IntPtr soundBuffer);
}

/// <summary>Plays a sound buffer; where no audio device exists every call does nothing.</summary>
public sealed class Sound : IDisposable
{
    // The samples played: kept here so the buffer outlives the sound.
    private readonly SoundBuffer buffer;
    private float volume = 100f;

    internal IntPtr CPointer { get; private set; }

    public Sound(SoundBuffer buffer)
    {
        this.buffer = buffer;
        if (AudioDevice.Available) CPointer = Native.Check(sfSound_create(), "a sound");
        if (CPointer != IntPtr.Zero) sfSound_setBuffer(CPointer, buffer.CPointer);
    }

    /// <summary>0 (silent) .. 100 (full).</summary>
    public float Volume
    {
        get => volume;
        set
        {
            volume = value;
            if (CPointer != IntPtr.Zero) sfSound_setVolume(CPointer, value);
        }
    }

    public void Play()
    {
        if (CPointer != IntPtr.Zero) sfSound_play(CPointer);
    }

    public void Dispose()
    {
        if (CPointer != IntPtr.Zero) sfSound_destroy(CPointer);
        CPointer = IntPtr.Zero;
    }

    [DllImport(Native.AudioLib)] private static extern IntPtr sfSound_create();
    [DllImport(Native.AudioLib)] private static extern void sfSound_destroy(IntPtr sound);
    [DllImport(Native.AudioLib)] private static extern void sfSound_setBuffer(IntPtr sound, IntPtr buffer);
    [DllImport(Native.AudioLib)] private static extern void sfSound_play(IntPtr sound);
    [DllImport(Native.AudioLib)] private static extern void sfSound_setVolume(IntPtr sound, float volume);
}

/*
 * Advances frame indices by elapsed time, with looping or a finished state. Maps an index to one
 * cell of a horizontal sprite strip.
 */
using SFML.Graphics;
using SFML.System;

namespace TalvoVia;

public sealed class FrameAnimation
{
    private float secondsIntoFrame;
    public FrameAnimation(int frameCount, float framesPerSecond, bool loop = true)
    {
        FrameCount = frameCount; FramesPerSecond = framesPerSecond; Loop = loop;
    }
    public int FrameCount { get; }
    public int CurrentFrame { get; private set; }
    public float FramesPerSecond { get; set; }
    public bool Loop { get; set; }
    public bool Finished { get; private set; }
    public void Reset() { CurrentFrame = 0; secondsIntoFrame = 0f; Finished = false; }
    internal bool Tick(float deltaSeconds)
    {
        // Paused (zero rate), finished or non-positive deltas change nothing.
        if (FramesPerSecond <= 0f || Finished || deltaSeconds <= 0f) return false;
        secondsIntoFrame += deltaSeconds;
        var frameSeconds = 1f / FramesPerSecond;
        // Moves at most one frame per call and keeps the leftover time. At 10 fps a 0.25 s tick
        // advances one frame and keeps 0.15 s.
        if (secondsIntoFrame < frameSeconds) return false;
        secondsIntoFrame -= frameSeconds;
        if (CurrentFrame + 1 < FrameCount) { CurrentFrame++; return true; }
        if (Loop) { CurrentFrame = 0; return true; }
        // A non-looping animation stays on its last frame.
        Finished = true; return false;
    }
}

internal static class FrameMath
{
    public static IntRect FrameRect(Vector2u textureSize, int frameCount, int frameIndex)
    {
        // Cells share the texture width by integer division: 100 pixels over 3 frames gives
        // 33-pixel cells, so frame 2 starts at x 66.
        var width = (int)(textureSize.X / (uint)frameCount);
        return new IntRect(frameIndex * width, 0, width, (int)textureSize.Y);
    }
}

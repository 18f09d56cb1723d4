/*
 * Maps a world Y coordinate to an integer draw depth by subtracting its scaled, rounded value from
 * a bias. Turns elapsed milliseconds into a count of whole fixed-length steps, carrying the
 * leftover time between calls.
 */
using System;

namespace TalvoVia;

public static class DepthSorting
{
    public static int DepthFromWorldY(float worldY, float scale = 1.0f, int bias = 0)
    {
        // NaN or infinite input returns the bias unchanged, so a NaN Y with bias 5 gives 5.
        if (!float.IsFinite(worldY) || !float.IsFinite(scale))
        {
            return bias;
        }

        // The whole value is computed before converting, then clamped to the int range.
        double depth = (double)bias - Math.Round((double)worldY * (double)scale, MidpointRounding.AwayFromZero);
        if (depth >= int.MaxValue)
        {
            return int.MaxValue;
        }
        if (depth <= int.MinValue)
        {
            return int.MinValue;
        }
        return (int)depth;
    }
}
public sealed class FixedTimestep
{
    private readonly double stepMs;
    private readonly double maxFrameMs;
    private double accumulator;
    public FixedTimestep(double stepsPerSecond, double maxFrameMs = 250.0)
    {
        stepMs = 1000.0 / stepsPerSecond;
        this.maxFrameMs = maxFrameMs;
    }
    public double StepSeconds => stepMs / 1000.0;
    public int Advance(double elapsedMs)
    {
        accumulator += elapsedMs;
        // The cap limits how many steps one call can return: at 50 steps per second (20 ms each),
        // a 1000 ms frame is cut to 250 ms and yields 12 steps, leaving 10 ms for the next call.
        if (accumulator > maxFrameMs)
        {
            accumulator = maxFrameMs;
        }

        int steps = 0;
        while (accumulator >= stepMs)
        {
            accumulator -= stepMs;
            steps++;
        }
        return steps;
    }
}

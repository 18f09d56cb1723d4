using SFML.Graphics;

namespace TalvoVia;

/// <summary>
/// Pure bar fill math, kept free of any draw or GL call so it can be unit tested without a GPU.
/// Fractions use 0 = empty and 1 = full.
/// </summary>
internal static class BarMath
{
    /// <summary>Clamps to the 0..1 fraction domain.</summary>
    public static float ClampFill(float fill)
    {
        if (fill < 0f)
        {
            return 0f;
        }

        return fill > 1f ? 1f : fill;
    }

    /// <summary>
    /// The visible sub-rectangle of a bar's pixel footprint for a fill: the leftmost
    /// <c>fill * Width</c> pixels.
    /// </summary>
    public static IntRect CroppedRect(IntRect fullRegion, float fill)
    {
        // Rounds rather than truncates: width 100 at fill 0.333 shows 33 pixels, and at 0.336
        // shows 34.
        int visibleWidth = (int)System.MathF.Round(fullRegion.Width * ClampFill(fill));
        return new IntRect(fullRegion.Left, fullRegion.Top, visibleWidth, fullRegion.Height);
    }

    /// <summary>
    /// One animation tick of the trailing "ghost" fill: while the ghost stands above the real fill
    /// it drains by <c>drainPerSecond * deltaSeconds</c>, never passing the real value. When the
    /// real fill is at or above the ghost, the ghost snaps to it immediately.
    /// </summary>
    public static float TickGhost(float ghost, float actual, float drainPerSecond, float deltaSeconds)
    {
        actual = ClampFill(actual);
        ghost = ClampFill(ghost);

        if (ghost <= actual)
        {
            return actual; // refill/other growth: move the ghost up instantly
        }

        // Max keeps a large delta from overshooting: ghost 0.8, actual 0.5, drain 0.5/s over 1 s
        // gives 0.5, not 0.3.
        return System.Math.Max(actual, ghost - drainPerSecond * deltaSeconds);
    }
}

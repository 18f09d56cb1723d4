using SFML.Graphics;
using SFML.System;

namespace TalvoVia;

/// <summary>
/// Pure camera math: <see cref="Camera"/> applies the results, and tests can cover these without a
/// render window. Shake amplitude scales the strength by remaining/total time, so a shake fades to
/// zero over its duration.
/// </summary>
internal static class CameraMath
{
    /// <summary>
    /// One frame of camera inertia: the remaining distance shrinks by
    /// <c>min(1, catchUpPerSecond * deltaSeconds)</c>. A gap of <paramref name="snapDistance"/> or
    /// more returns the target itself.
    /// </summary>
    public static Vector2f FollowStep(
        Vector2f center,
        Vector2f target,
        float deltaSeconds,
        float snapDistance,
        float catchUpPerSecond)
    {
        Vector2f delta = target - center;
        if (Vector.Length(delta) >= snapDistance)
        {
            return target;
        }

        // The fraction is capped at 1 so a long frame lands on the target instead of overshooting:
        // catch-up 5 at 0.25 s would be 1.25.
        float fraction = System.Math.Min(1f, catchUpPerSecond * deltaSeconds);
        return center + (delta * fraction);
    }

    /// <summary>
    /// Clamps a view center into a world bounds rectangle per axis: the view edge never passes the
    /// bounds edge; an axis where the view is wider/taller than the bounds centers instead.
    /// </summary>
    public static Vector2f ClampCenter(Vector2f center, Vector2f viewSize, FloatRect bounds)
    {
        return new Vector2f(
            ClampAxis(center.X, viewSize.X, bounds.Left, bounds.Width),
            ClampAxis(center.Y, viewSize.Y, bounds.Top, bounds.Height));
    }

    private static float ClampAxis(float center, float viewExtent, float boundsStart, float boundsExtent)
    {
        float half = viewExtent / 2f;
        if (viewExtent >= boundsExtent)
        {
            // A view at least as large as the bounds cannot fit, so the axis is centred; bounds
            // 0..100 with view 150 gives 50.
            return boundsStart + (boundsExtent / 2f);
        }

        // Bounds 0..1000 with view 200 keep the center within 100..900.
        return System.Math.Clamp(center, boundsStart + half, boundsStart + boundsExtent - half);
    }

    /// <summary>
    /// The world rectangle covered by a view rectangle once rotated: the axis-aligned bounding box
    /// of the rotated view. A zero rotation returns the view rectangle unchanged.
    /// </summary>
    public static FloatRect ViewBounds(Vector2f center, Vector2f size, float rotationDegrees)
    {
        float width = size.X;
        float height = size.Y;
        if (rotationDegrees != 0f)
        {
            float radians = rotationDegrees * System.MathF.PI / 180f;
            // The absolute values keep the bounding box size positive in every quadrant; at 90
            // degrees an 800x600 view covers 600x800.
            float cos = System.MathF.Abs(System.MathF.Cos(radians));
            float sin = System.MathF.Abs(System.MathF.Sin(radians));
            width = (size.X * cos) + (size.Y * sin);
            height = (size.X * sin) + (size.Y * cos);
        }

        return new FloatRect(
            center.X - (width / 2f),
            center.Y - (height / 2f),
            width,
            height);
    }

    /// <summary>
    /// Remaining shake amplitude. Remaining at or below zero, or a non-positive duration, means no
    /// shake.
    /// </summary>
    public static float ShakeAmplitude(float strength, float secondsLeft, float duration)
    {
        if (secondsLeft <= 0f || duration <= 0f)
        {
            return 0f;
        }

        // Strength 8 over 2 s with 0.5 s left gives 2.
        return strength * (secondsLeft / duration);
    }
}

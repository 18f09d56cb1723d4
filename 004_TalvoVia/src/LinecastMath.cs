using System;
using SFML.Graphics;
using SFML.System;

namespace TalvoVia;

/// <summary>
/// Segment-versus-shape tests that report the entry point as a fraction along start→end, 0 at start
/// and 1 at end, together with the outward normal of the face or curve that was entered.
/// </summary>
internal static class LinecastMath
{
    private const float Epsilon = 0.00001f;

    public static bool TryIntersect(
        Vector2f start,
        Vector2f end,
        FloatRect bounds,
        out float fraction,
        out Vector2f normal)
    {
        return TryIntersect(start, end, bounds, out fraction, out normal, out _);
    }

    public static bool TryIntersect(
        Vector2f start,
        Vector2f end,
        FloatRect bounds,
        out float fraction,
        out Vector2f normal,
        out bool startedInside)
    {
        Vector2f delta = end - start;

        // Starting inside a solid is reported as a hit at fraction zero, with a
        // normal facing against the direction of travel.
        startedInside = ContainsInclusive(bounds, start);
        if (startedInside)
        {
            fraction = 0f;
            normal = OpposingDirection(delta);
            return true;
        }

        // A zero-length segment that did not start inside cannot cross any face, so it misses
        // rather than dividing by a near-zero delta.
        if (MathF.Abs(delta.X) <= Epsilon && MathF.Abs(delta.Y) <= Epsilon)
        {
            fraction = 0f;
            normal = default;
            return false;
        }

        // Slab method: enter and exit narrow the parametric interval [0, 1] axis by axis. The
        // entry normal belongs to whichever axis set the latest entry.
        float enter = 0f;
        float exit = 1f;
        Vector2f enterNormal = default;

        if (!ClipAxis(start.X, delta.X, bounds.Left, bounds.Left + bounds.Width,
                new Vector2f(-1f, 0f), new Vector2f(1f, 0f), ref enter, ref exit, ref enterNormal)
            || !ClipAxis(start.Y, delta.Y, bounds.Top, bounds.Top + bounds.Height,
                new Vector2f(0f, -1f), new Vector2f(0f, 1f), ref enter, ref exit, ref enterNormal))
        {
            fraction = 0f;
            normal = default;
            return false;
        }

        // The per-axis checks are tolerant; the combined range is what says the
        // overlapping interval lies on the segment.
        if (enter < -Epsilon || enter > 1f + Epsilon)
        {
            fraction = 0f;
            normal = default;
            return false;
        }

        // Clamped because the tolerance above lets enter lie slightly outside [0, 1]. For example,
        // -0.000005 becomes 0.
        fraction = Math.Clamp(enter, 0f, 1f);
        normal = enterNormal;
        return true;
    }

    // -direction / |direction|, reused only when the source began inside the target.
    private static Vector2f OpposingDirection(Vector2f direction)
    {
        float length = MathF.Sqrt(direction.X * direction.X + direction.Y * direction.Y);
        // Written as !(length > Epsilon) so that a NaN length also takes the default branch.
        return !(length > Epsilon)
            ? default
            : new Vector2f(-direction.X / length, -direction.Y / length);
    }

    // Circle counterpart to TryIntersect, solving the standard quadratic for the
    // segment's entry into a circular solid. Kept separate rather than folded into
    // the AABB path so circle support neither approximates curves with axis-aligned
    // loss nor risks the existing rectangle behavior.
    public static bool TryIntersectCircle(
        Vector2f start,
        Vector2f end,
        Vector2f center,
        float radius,
        out float fraction,
        out Vector2f normal)
    {
        fraction = 0f;
        normal = default;
        if (radius <= 0f)
        {
            return false;
        }

        Vector2f offset = start - center;
        float radiusSquared = radius * radius;

        // A start inside or on the circle is a hit at fraction zero with a default normal, unlike
        // the rectangle path, which faces the normal against travel.
        if (offset.X * offset.X + offset.Y * offset.Y <= radiusSquared + Epsilon)
        {
            return true;
        }

        Vector2f delta = end - start;
        float deltaLengthSquared = delta.X * delta.X + delta.Y * delta.Y;
        if (deltaLengthSquared <= Epsilon)
        {
            return false;
        }

        float linear = 2f * (offset.X * delta.X + offset.Y * delta.Y);
        float constantTerm = offset.X * offset.X + offset.Y * offset.Y - radiusSquared;
        // The coefficients are a = |delta|², b = 2·offset·delta and c = |offset|² − r². A negative
        // discriminant means the infinite line never touches the circle.
        float discriminant = linear * linear - 4f * deltaLengthSquared * constantTerm;
        if (discriminant < 0f)
        {
            return false;
        }

        // Only the near root can be the first contact.
        float candidate = (-linear - MathF.Sqrt(discriminant)) / (2f * deltaLengthSquared);
        // A near root below zero cannot come from a start inside the circle, because that case
        // returned earlier. It means the circle lies behind the segment.
        if (candidate < -Epsilon || candidate > 1f + Epsilon)
        {
            return false;
        }

        candidate = Math.Clamp(candidate, 0f, 1f);

        Vector2f contact = start + delta * candidate - center;
        float contactLength = MathF.Sqrt(contact.X * contact.X + contact.Y * contact.Y);
        // The normal points from the center toward the contact point. It stays default if the
        // contact lands on the center.
        normal = !(contactLength > Epsilon)
            ? default
            : new Vector2f(contact.X / contactLength, contact.Y / contactLength);
        fraction = candidate;
        return true;
    }

    private static bool ClipAxis(
        float origin,
        float delta,
        float minimum,
        float maximum,
        Vector2f minimumNormal,
        Vector2f maximumNormal,
        ref float enter,
        ref float exit,
        ref Vector2f enterNormal)
    {
        if (MathF.Abs(delta) <= Epsilon)
        {
            // Deliberately tolerant: this clips against this axis only, so it says
            // nothing about the other axis; the combined range check in TryIntersect
            // filters the final result.
            return origin >= minimum - Epsilon && origin <= maximum + Epsilon;
        }

        // These are the parametric distances to each face. With a negative delta they come out
        // reversed, so they are swapped and the entry face becomes the maximum face.
        float distanceToMinimum = (minimum - origin) / delta;
        float distanceToMaximum = (maximum - origin) / delta;
        Vector2f faceNormal = minimumNormal;

        if (distanceToMinimum > distanceToMaximum)
        {
            (distanceToMinimum, distanceToMaximum) = (distanceToMaximum, distanceToMinimum);
            faceNormal = maximumNormal;
        }

        if (distanceToMinimum > enter)
        {
            enter = distanceToMinimum;
            enterNormal = faceNormal;
        }

        exit = Math.Min(exit, distanceToMaximum);
        // Fails as soon as the interval empties, which lets TryIntersect stop before checking the
        // second axis.
        return enter <= exit + Epsilon;
    }

    /// <summary>
    /// Edges count as inside, widened by Epsilon, so a start exactly on a face counts as starting
    /// inside.
    /// </summary>
    private static bool ContainsInclusive(FloatRect bounds, Vector2f point)
    {
        return point.X >= bounds.Left - Epsilon
            && point.X <= bounds.Left + bounds.Width + Epsilon
            && point.Y >= bounds.Top - Epsilon
            && point.Y <= bounds.Top + bounds.Height + Epsilon;
    }
}

/*
 * Finds the nearest collidable game object hit by the segment from start to end. Objects marked
 * for deletion, objects without collision, and objects rejected by the optional filter are
 * skipped. Each remaining object's collision-mask bounds is tested with LinecastMath.TryIntersect,
 * and the smallest fraction wins. Resolve then turns the winner into a LinecastHit.
 */
using System;
using System.Collections.Generic;
using SFML.System;

namespace TalvoVia;

// Keeps the nearest intersection rather than the first one encountered, since
// iteration order is the engine's own deterministic object order, not distance.
internal static class LinecastQuery
{
    public static bool TryNearest(
        IEnumerable<GameObject> candidates,
        Vector2f start,
        Vector2f end,
        out LinecastHit hit,
        Predicate<GameObject>? filter = null)
    {
        // A list goes to the indexed overload, which walks by index instead of through an
        // enumerator; both overloads pick the same object.
        if (candidates is IReadOnlyList<GameObject> indexed)
        {
            return TryNearest(indexed, start, end, out hit, filter);
        }

        GameObject? nearest = null;
        Vector2f nearestNormal = default;
        // Starting at infinity lets any hit win the first comparison. The strict less-than keeps
        // the earlier object when fractions are equal, so ties go to iteration order.
        float nearestFraction = float.PositiveInfinity;
        bool nearestStartedInside = false;

        foreach (GameObject candidate in candidates)
        {
            if (candidate.IsMarkedToBeDeleted || !candidate.HasCollision)
            {
                continue;
            }

            if (filter is not null && !filter(candidate))
            {
                continue;
            }

            // A start inside the bounds reports fraction 0, so that object wins unless an earlier
            // one also reported 0.
            if (LinecastMath.TryIntersect(start, end, candidate.CollisionMask.Bounds,
                    out float fraction, out Vector2f normal, out bool startedInside)
                && fraction < nearestFraction)
            {
                nearest = candidate;
                nearestFraction = fraction;
                nearestNormal = normal;
                nearestStartedInside = startedInside;
            }
        }

        return Resolve(nearest, start, end, nearestFraction, nearestNormal, nearestStartedInside, out hit);
    }

    public static bool TryNearest(
        IReadOnlyList<GameObject> candidates,
        Vector2f start,
        Vector2f end,
        out LinecastHit hit,
        Predicate<GameObject>? filter = null)
    {
        GameObject? nearest = null;
        Vector2f nearestNormal = default;
        float nearestFraction = float.PositiveInfinity;
        bool nearestStartedInside = false;

        for (int i = 0; i < candidates.Count; i++)
        {
            GameObject candidate = candidates[i];
            if (candidate.IsMarkedToBeDeleted || !candidate.HasCollision)
            {
                continue;
            }

            if (filter is not null && !filter(candidate))
            {
                continue;
            }

            // Same rule as the enumerable overload: a start inside the bounds reports fraction 0
            // and wins unless an earlier object also reported 0.
            if (LinecastMath.TryIntersect(start, end, candidate.CollisionMask.Bounds,
                    out float fraction, out Vector2f normal, out bool startedInside)
                && fraction < nearestFraction)
            {
                nearest = candidate;
                nearestFraction = fraction;
                nearestNormal = normal;
                nearestStartedInside = startedInside;
            }
        }

        return Resolve(nearest, start, end, nearestFraction, nearestNormal, nearestStartedInside, out hit);
    }

    private static bool Resolve(
        GameObject? nearest,
        Vector2f start,
        Vector2f end,
        float fraction,
        Vector2f normal,
        bool startedInside,
        out LinecastHit hit)
    {
        if (nearest is null)
        {
            hit = default;
            return false;
        }

        // The point is interpolated along the segment: from (0,0) to (10,0) with fraction 0.3, it
        // is (3,0).
        hit = new LinecastHit(nearest, start + (end - start) * fraction, normal, fraction)
            { StartedInside = startedInside };
        return true;
    }
}

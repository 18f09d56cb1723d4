using SFML.System;

namespace TalvoVia;

/// <summary>
/// Stateless steering primitives. Each returns a velocity for one frame.
/// </summary>
public static class Steering
{
    /// <summary>
    /// Direction from <paramref name="from"/> toward <paramref name="to"/>.
    /// </summary>
    /// <param name="from">Origin point.</param>
    /// <param name="to">Target point.</param>
    /// <returns>A normalized direction, or zero when the points coincide.</returns>
    public static Vector2f Direction(Vector2f from, Vector2f to) => Vector.Normalized(to - from);

    /// <summary>
    /// Velocity that moves fully toward a point at a fixed speed.
    /// </summary>
    /// <param name="from">Origin point.</param>
    /// <param name="to">Target point.</param>
    /// <param name="speed">Velocity magnitude.</param>
    /// <returns>A velocity toward the target.</returns>
    public static Vector2f Seek(Vector2f from, Vector2f to, float speed) =>
        Direction(from, to) * speed;

    /// <summary>
    /// Repulsion from nearby points, for crowd separation.
    /// </summary>
    /// <param name="self">This entity's position.</param>
    /// <param name="neighbours">Nearby positions to steer away from.</param>
    /// <param name="radius">Influence radius; neighbours beyond it are ignored.</param>
    /// <returns>An unscaled repulsion vector, summed over all neighbours.</returns>
    public static Vector2f Separation(
        Vector2f self, IReadOnlyList<Vector2f> neighbours, float radius)
    {
        var force = new Vector2f(0, 0);
        if (radius <= 0f)
        {
            return force;
        }
        for (int i = 0; i < neighbours.Count; i++)
        {
            Vector2f delta = self - neighbours[i];
            float distance = Vector.Length(delta);
            // Coincident points are skipped, since their direction is undefined and dividing by
            // near-zero would explode.
            if (distance > 0.0001f && distance < radius)
            {
                // The push is linear falloff: full unit strength at distance 0 and zero at the
                // radius, e.g. half strength at radius / 2.
                force += delta / distance * (1f - distance / radius);
            }
        }
        return force;
    }

    /// <summary>
    /// Circles around a target while holding a preferred distance.
    /// </summary>
    /// <param name="self">This entity's position.</param>
    /// <param name="target">Circled point.</param>
    /// <param name="preferredRange">Distance to hold from the target.</param>
    /// <param name="speed">Velocity magnitude.</param>
    /// <param name="clockwise">Circling direction.</param>
    /// <returns>A velocity, or zero when directly on the target.</returns>
    public static Vector2f Strafe(
        Vector2f self, Vector2f target, float preferredRange, float speed, bool clockwise)
    {
        Vector2f toward = target - self;
        float distance = Vector.Length(toward);
        if (distance < 0.0001f)
        {
            return new Vector2f(0, 0);
        }
        var towardDir = toward / distance;
        // Positive when farther than preferred (pull inward) and negative when too close (push
        // outward).
        float separation = distance - preferredRange;
        // Normalised by the range and clamped, so the radial pull never outweighs the unit
        // tangent. A non-positive range gives pure circling.
        float radial = preferredRange > 0f
            ? Math.Clamp(separation / preferredRange, -1f, 1f)
            : 0f;
        // Perpendicular to the target direction. This is (-y, x), which is clockwise on screen
        // with y pointing down.
        var tangent = new Vector2f(-towardDir.Y, towardDir.X);
        if (!clockwise)
        {
            tangent = -tangent;
        }
        Vector2f combined = towardDir * radial + tangent;
        // Normalised so the speed is the same whether the entity is circling or correcting
        // distance.
        return Vector.Normalized(combined) * speed;
    }
}

using SFML.System;

namespace TalvoVia;

/// <summary>
/// Stateless kinematics helpers.
/// </summary>
internal static class Motion
{
    /// <summary>
    /// The speed below which a damped vector is considered at rest and
    /// snapped to zero, in pixels per second.
    /// </summary>
    public const float RestSpeed = 1f;

    /// <summary>
    /// Advances <paramref name="velocity"/> one frame of exponential decay
    /// toward zero. Snaps to exactly zero once its magnitude drops under
    /// <see cref="RestSpeed"/>, so motion genuinely stops instead of
    /// asymptoting forever.
    /// </summary>
    /// <param name="velocity">Current velocity, pixels per second.</param>
    /// <param name="damping">Decay rate; higher decays faster, zero or
    /// less returns the velocity unchanged.</param>
    /// <param name="deltaSeconds">Elapsed frame time.</param>
    /// <returns>The damped velocity.</returns>
    public static Vector2f Damp(Vector2f velocity, float damping, float deltaSeconds)
    {
        // A non-positive rate would make the exponent zero or positive, so the velocity is
        // returned as is rather than held or grown.
        if (damping <= 0f) return velocity;
        // Scaling by exp(-damping * dt) is independent of frame rate: two 0.5 s steps at damping 2
        // give the same 0.37 factor as one 1 s step.
        float factor = MathF.Exp(-damping * deltaSeconds);
        Vector2f damped = velocity * factor;
        // Compares squared lengths against RestSpeed squared, which avoids a square root.
        return damped.X * damped.X + damped.Y * damped.Y < RestSpeed * RestSpeed
            ? new Vector2f(0f, 0f)
            : damped;
    }
}

using SFML.System;

namespace TalvoVia;

/// <summary>
/// Convenience randomness for gameplay. Uses the shared
/// <see cref="Random.Shared"/> instance, so it is thread-safe.
/// </summary>
public static class Rng
{
    /// <summary>
    /// Returns a random integer in the inclusive range.
    /// </summary>
    /// <param name="minInclusive">Lower bound, inclusive.</param>
    /// <param name="maxInclusive">Upper bound, inclusive.</param>
    /// <returns>A value between the bounds, inclusive.</returns>
    public static int Range(int minInclusive, int maxInclusive) =>
        Random.Shared.Next(minInclusive, maxInclusive + 1);

    /// <summary>
    /// Returns a random float in the range.
    /// </summary>
    /// <param name="min">Lower bound, inclusive.</param>
    /// <param name="max">Upper bound, exclusive.</param>
    /// <returns>A value between the bounds.</returns>
    public static float Range(float min, float max) =>
        min + Random.Shared.NextSingle() * (max - min);

    /// <summary>
    /// Rolls a weighted chance.
    /// </summary>
    /// <param name="probability">Chance in the 0 to 1 range.</param>
    /// <returns>True for a successful roll.</returns>
    public static bool Chance(float probability) =>
        probability > 0f && (probability >= 1f || Random.Shared.NextSingle() < probability);

    /// <summary>
    /// Picks one option uniformly.
    /// </summary>
    /// <typeparam name="T">Option type.</typeparam>
    /// <param name="options">Non-empty set of options.</param>
    /// <returns>A randomly selected option.</returns>
    public static T Choose<T>(params T[] options)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (options.Length == 0)
        {
            throw new ArgumentException("Choose requires at least one option.", nameof(options));
        }
        return options[Random.Shared.Next(options.Length)];
    }

    /// <summary>
    /// Returns a unit vector pointing in a random direction.
    /// </summary>
    /// <returns>A normalized vector at a random angle.</returns>
    public static Vector2f Direction()
    {
        // Uniform in angle over [0, 2π), so the result has unit length up to float rounding.
        float angle = Random.Shared.NextSingle() * MathF.PI * 2f;
        return new Vector2f(MathF.Cos(angle), MathF.Sin(angle));
    }
}

using SFML.Graphics;
using SFML.System;

namespace TalvoVia;

/// <summary>
/// Opt-in behavior for physics/steering machines: pure mechanism with no hidden policy.
/// </summary>
/// <typeparam name="T">
/// Runtime type of the instance this driver represents (e.g. <c>Enemy</c>).
/// </typeparam>
public interface IPushOutDriver<T>
{
    /// <summary>Axis-aligned extent for broad-phase collision.</summary>
    FloatRect GetBounds(T body);

    /// <summary>Collision weight.</summary>
    uint? GetWeight(T body);

    /// <summary>Dead machines are skipped by the broad phase.</summary>
    bool IsDead(T body);

    /// <summary>Applies a resolved-overlap displacement.</summary>
    void Displace(T body, Vector2f delta);

    /// <summary>Invoked for a colliding pair.</summary>
    void OnCollision(T self, T other);
}

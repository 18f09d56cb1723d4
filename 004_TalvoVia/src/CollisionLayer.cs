using System;

namespace TalvoVia;

/// <summary>
/// Bitmask names for engine collision layers, as the <see cref="NavigationGrid"/> stores them per
/// blocked cell.
/// </summary>
[Flags]
public enum CollisionLayer : uint
{
    /// <summary>
    /// Each named layer owns one bit, so layers combine with | and test with &amp;.
    /// </summary>
    None = 0u,
    Default = 1u << 0,
    World = 1u << 1,
    Player = 1u << 2,
    Enemy = 1u << 3,
    Projectile = 1u << 4,
    Trigger = 1u << 5,
    /// <summary>
    /// All sets every bit, including bits that no named layer uses yet.
    /// </summary>
    All = uint.MaxValue
}

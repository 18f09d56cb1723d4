/*
 * Holds an immutable circle radius, checked before it is stored, and passes the offset to
 * Collider.
 */
using System;
using SFML.System;

namespace TalvoVia;

[System.Obsolete("Experimental parallel physics facade; use CollisionMask + IPusher push-out (see docs/physics-roadmap.md).")]
public sealed record CircleCollider : Collider
{
    public CircleCollider(float radius, Vector2f offset = default) : base(offset)
    {
        // NaN, infinite, zero and negative radii all throw.
        if (!float.IsFinite(radius) || radius <= 0f)
            throw new ArgumentOutOfRangeException(nameof(radius));

        Radius = radius;
    }

    public float Radius { get; }
}

/*
 * Holds an immutable box size that is checked once in the vector constructor; the width-and-height
 * overload forwards there, and the offset goes to Collider.
 */
using System;
using System.Runtime.CompilerServices;
using SFML.System;

namespace TalvoVia;

[System.Obsolete("Experimental parallel physics facade; use CollisionMask + IPusher push-out (see docs/physics-roadmap.md).")]
public sealed record BoxCollider : Collider
{
    public BoxCollider(Vector2f size, Vector2f offset = default) : base(offset)
    {
        // Rejects NaN, infinity, zero or a negative value on either axis, so size (4, 0) throws
        // and Size stays finite and positive.
        if (!float.IsFinite(size.X) || !float.IsFinite(size.Y) || size.X <= 0f || size.Y <= 0f)
            throw new ArgumentOutOfRangeException(nameof(size), "Collider dimensions must be finite and positive.");

        Size = size;
    }

    public BoxCollider(float width, float height, Vector2f offset = default) : this(new Vector2f(width, height), offset) { }

    public Vector2f Size { get; }
}

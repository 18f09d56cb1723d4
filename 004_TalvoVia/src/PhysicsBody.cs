using SFML.System;

namespace TalvoVia;

/// <summary>A body of the experimental physics facade: where it is, its shape and how it moves.</summary>
[System.Obsolete("Experimental parallel physics facade; use CollisionMask + IPusher push-out (see docs/physics-roadmap.md).")]
public sealed record PhysicsBody(Vector2f Position, Collider Collider, BodyType BodyType);

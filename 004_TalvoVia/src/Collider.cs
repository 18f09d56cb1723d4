/*
 * Declares an abstract record whose only data is an Offset vector, marked obsolete.
 */
using System;
using SFML.System;

namespace TalvoVia;

/// <summary>
/// As a record, derived types compare by value, with Offset included in equality.
/// </summary>
[Obsolete("Experimental parallel physics facade; use CollisionMask + IPusher push-out (see docs/physics-roadmap.md).")]
public abstract record Collider(Vector2f Offset);

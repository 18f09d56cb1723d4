using System.Runtime.CompilerServices;

namespace TalvoVia;

/// <summary>Contact record between two bodies.</summary>
[System.Obsolete("Experimental parallel physics facade; use CollisionMask + IPusher push-out (see docs/physics-roadmap.md).")]
public sealed record CollisionContact(
    PhysicsBody A,
    PhysicsBody B,
    CollisionContactState State,
    bool IsSensor
);

using System;

namespace TalvoVia;

/// <summary>Classifies a physics body.</summary>
[Obsolete("Experimental parallel physics facade; use CollisionMask + IPusher push-out (see docs/physics-roadmap.md).")]
public enum BodyType
{
    /// <summary>Doesn't move. Used for walls / floors / immovable boundaries.</summary>
    Static,
    /// <summary>Script-driven position.</summary>
    Kinematic,
    /// <summary>Driven by velocity + gravity + impulses.</summary>
    Dynamic
}

/// <summary>State of a (A,B) pair across two consecutive ticks.</summary>
[Obsolete("Experimental parallel physics facade; use CollisionMask + IPusher push-out (see docs/physics-roadmap.md).")]
public enum CollisionContactState
{
    /// <summary>Pair wasn't overlapping last tick, is overlapping now.</summary>
    Started,
    /// <summary>Pair was overlapping last tick AND is overlapping now.</summary>
    Stayed,
    /// <summary>Pair was overlapping last tick, is NOT overlapping now.</summary>
    Ended
}

// Stand-in for the outside LufulusOnline simulation (creature AI states): written from its callers in 007/009.
namespace LufulusOnline.Shared.AI;

/// <summary>What a creature's brain is doing this tick.</summary>
public enum AIState : byte
{
    Idle = 0,
    Wander = 1,
    Chase = 2,
    Combat = 3,
    Attacking = 4,
    Leash = 5,
    Flee = 6,
    Dead = 7,
    /// <summary>Driven by a morale focus instead of its own choice of target.</summary>
    Possessed = 8,
}

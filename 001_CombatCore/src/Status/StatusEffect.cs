using CombatCore.Stats;


namespace CombatCore.Status;

public enum StatusEffectType : byte
{
    None = 0,
    Slow = 1,
    Burn = 2,
    Poison = 3,
    Stun = 4,
    Root = 5,
    Vulnerable = 6,

    // Beneficial buffs.
    Haste = 50,           // flat speed multiplier
    Shield = 51,          // damage-absorbing temp HP, magnitude = pool size
    Regen = 52,           // heal over time
    DamageBoost = 53,     // outgoing damage multiplier
    DamageReduction = 54, // incoming damage multiplier (negative)
}

/// <summary>
/// Picks how a repeat application combines with an effect already present.
/// </summary>
public enum StatusEffectStackMode : byte
{
    Refresh = 0,
    Stack = 1,
    Extend = 2,
}

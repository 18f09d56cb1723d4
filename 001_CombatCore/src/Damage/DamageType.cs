namespace CombatCore.Damage;

/// <summary>
/// Kind of damage. Physical is resisted by Defense, Magical by MagicResistance, the elements by
/// their own 0..1 resistance, and True by nothing (see CombatStatsComponent.GetResistance).
/// </summary>
public enum DamageType
{
    Physical = 0,
    Magical = 1,
    Fire = 2,
    Ice = 3,
    Lightning = 4,
    Poison = 5,
    Holy = 6,
    Shadow = 7,
    True = 8,
}

/// <summary>
/// Which caster output a skill-applied status effect scaled from (serialized as one byte).
/// </summary>
public enum DamageScalingMode : byte
{
    None = 0,
}

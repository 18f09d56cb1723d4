/*
 * Holds the string names that identify stats, so code that looks stats up by name can share one
 * spelling instead of repeating literals; each constant's value is identical to its own
 * identifier.
 */
namespace CombatCore.Stats;

/// <summary>
/// Canonical stat keys. Strings are the wire format; using these constants avoids
/// typos and makes adding new derived stats a one-line change in both ends.
/// </summary>
public static class StatKeys
{
    public const string Attack = "Attack";
    public const string Defense = "Defense";
    public const string MagicPower = "MagicPower";
    public const string MagicResistance = "MagicResistance";
    public const string CritChance = "CritChance";
    public const string CritMultiplier = "CritMultiplier";
    public const string AttackSpeed = "AttackSpeed";
    public const string LifeSteal = "LifeSteal";
    public const string ArmorPen = "ArmorPen";
    public const string SpellPen = "SpellPen";
    public const string DamageAmp = "DamageAmp";
    /// <summary>
    /// This string key is separate from the StatusEffectType.DamageReduction enum member: the
    /// status is a byte value of 54, while this is a stat name.
    /// </summary>
    public const string DamageReduction = "DamageReduction";
    public const string Thorns = "Thorns";
    public const string Heal = "Heal";
    public const string ManaRestore = "ManaRestore";
    public const string EnergyRestore = "EnergyRestore";
    public const string MaxHealth = "MaxHealth";
    public const string MaxMana = "MaxMana";
    public const string MaxEnergy = "MaxEnergy";
    public const string MoveSpeed = "MoveSpeed";
    /// <summary>
    /// ManaRegen and ManaRestore, like EnergyRegen and EnergyRestore, are different strings and so
    /// name different stats.
    /// </summary>
    public const string ManaRegen = "ManaRegen";
    public const string EnergyRegen = "EnergyRegen";

    // Elemental resist percentages, 0..1.
    public const string FireResist = "FireResist";
    public const string IceResist = "IceResist";
    public const string LightningResist = "LightningResist";
    public const string PoisonResist = "PoisonResist";
    public const string HolyResist = "HolyResist";
    /// <summary>
    /// The six elemental resist keys share the name-plus-Resist spelling.
    /// </summary>
    public const string ShadowResist = "ShadowResist";
}

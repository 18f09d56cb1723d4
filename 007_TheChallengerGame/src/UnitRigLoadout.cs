using CombatCore.Attacks;

namespace TheChallenger.Game;

/// <summary>
/// Equipment state a unit's rig kit is built from.
/// </summary>
/// <param name="IsPlayer">Player rig applies the equip-visibility policy; agents are tinted empty-handed geometry.</param>
/// <param name="AgentWeaponType">Hostile agents carry the preset's held-weapon frame for their weapon taxonomy.</param>
/// <param name="WeaponTemplateId">Equipped weapon template, 0 for bare hands.</param>
/// <param name="OffhandTemplateId">Equipped offhand template, 0 for empty.</param>
/// <param name="ArmorTemplateId">Equipped armor template, 0 for none.</param>
/// <param name="HelmetTemplateId">Equipped helmet template, 0 for none.</param>
public readonly record struct UnitRigLoadout(
    bool IsPlayer,
    WeaponType AgentWeaponType,
    int WeaponTemplateId,
    int OffhandTemplateId,
    int ArmorTemplateId,
    int HelmetTemplateId)
{
    /// <summary>
    /// Players always get WeaponType.Unarmed as the agent weapon type; their gear comes only from
    /// the four template ids, where 0 marks an empty slot.
    /// </summary>
    public static UnitRigLoadout Player(int weapon, int offhand, int armor, int helmet)
        => new(true, WeaponType.Unarmed, weapon, offhand, armor, helmet);

    /// <summary>
    /// Agents always have all template ids at 0, so only the weapon type tells agent loadouts
    /// apart.
    /// </summary>
    public static UnitRigLoadout Agent(WeaponType weaponType)
        => new(false, weaponType, 0, 0, 0, 0);
}

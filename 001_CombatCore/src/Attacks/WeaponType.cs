namespace CombatCore.Attacks;

/// <summary>
/// Weapon taxonomy of a combatant. The client maps Unarmed, Bow, Spear, Claw and Axe to their own
/// rig families and every other type to the sword family.
/// </summary>
public enum WeaponType : byte
{
    Unarmed = 0,
    Sword = 1,
    Dagger = 2,
    Axe = 3,
    Spear = 4,
    Bow = 5,
    Claw = 6,
}

/// <summary>
/// Whether a combatant fights in melee or at range. A bow is the ranged stance, so Bow and Ranged
/// are one value.
/// </summary>
public enum WeaponStance : byte
{
    Melee = 0,
    Ranged = 1,
    Bow = Ranged,
}

// Stand-in for the outside LufulusOnline simulation (equipment template ids): written from its callers in 007.
namespace LufulusOnline.Simulation.Equipment;

/// <summary>The item template a weapon type is drawn with.</summary>
public static class EquipmentTemplates
{
    public const int WeaponTemplateBase = 1000;

    public static int WeaponTemplateFor(CombatCore.Attacks.WeaponType weapon)
        => weapon == CombatCore.Attacks.WeaponType.Unarmed ? 0 : WeaponTemplateBase + (int)weapon;
}

using System.Collections.Generic;
using CombatCore.Attacks;

namespace TheChallenger.Game.Animation;

/// <summary>
/// The rig's weapon vocabulary: the family names the animation clips are keyed by.
/// </summary>
public static class WeaponFamily
{
    /// <summary>
    /// The empty mount: no weapon.
    /// </summary>
    public const string Unarmed = "";
    /// <summary>
    /// These strings must equal the family keys used in clip names and in Check, for example "bow".
    /// </summary>
    public const string Sword = "sword";
    public const string Dagger = "dagger";
    public const string Greatsword = "greatsword";
    public const string Axe = "axe";
    public const string Mace = "mace";
    public const string Spear = "spear";
    public const string Staff = "staff";
    public const string Bow = "bow";
    public const string Claw = "claw";

    /// <summary>
    /// Only five types map directly. Every other WeaponType, including dagger-like ones, falls back
    /// to Sword.
    /// </summary>
    public static string Of(WeaponType type) => type switch
    {
        WeaponType.Bow => Bow,
        WeaponType.Spear => Spear,
        WeaponType.Claw => Claw,
        WeaponType.Axe => Axe,
        WeaponType.Unarmed => Unarmed,
        _ => Sword,
    };

    /// <summary>
    /// A weapon's typed name mapped onto the rig vocabulary: every family name, whatever the case, plus
    /// the empty mount's own name. Null for a name that is not one of those.
    /// </summary>
    public static string? Parse(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        // The empty mount cannot be matched by name in All, so "unarmed" maps to it explicitly.
        if (string.Equals(name, "unarmed", System.StringComparison.OrdinalIgnoreCase)) return Unarmed;
        foreach (string family in All)
        {
            // The length test skips Unarmed, whose empty name could never match a non-blank input
            // anyway. Returns the canonical lower-case constant.
            if (family.Length > 0 && string.Equals(family, name, System.StringComparison.OrdinalIgnoreCase))
                return family;
        }
        return null;
    }

    /// <summary>
    /// True for the families held in the hand along the arm: sword, spear, staff, dagger, greatsword, axe
    /// and mace. Bow, claw and the empty mount are not.
    /// </summary>
    public static bool IsWielded(string family) => family switch
    {
        Sword or Spear or Staff or Dagger or Greatsword or Axe or Mace => true,
        _ => false,
    };

    /// <summary>
    /// Parse scans this list. A family added as a constant must also be added here to become
    /// parseable.
    /// </summary>
    public static IReadOnlyList<string> All { get; } =
    [
        Unarmed, Sword, Dagger, Greatsword, Axe, Mace, Spear, Staff, Bow, Claw,
    ];
}

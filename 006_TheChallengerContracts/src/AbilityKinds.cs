/*
 * Defines the eight ability-kind strings, gathers them into one read-only list, and checks whether
 * a given string is one of them by exact match.
 */
using System.Collections.Generic;
using System.Linq;

namespace TheChallenger.Contracts;

/// <summary>The fixed list of active-ability kinds.</summary>
public static class AbilityKinds
{
    public const string WarCry = "warCry";
    public const string Pounce = "pounce";
    public const string GroundSlam = "groundSlam";
    public const string Impale = "impale";
    public const string Volley = "volley";
    public const string PackCall = "packCall";
    public const string DeathBurst = "deathBurst";
    public const string StoneSkin = "stoneSkin";

    public static IReadOnlyList<string> All { get; } =
        [WarCry, Pounce, GroundSlam, Impale, Volley, PackCall, DeathBurst, StoneSkin];

    /// <summary>
    /// Comparison is ordinal, so case must match exactly: "warCry" is known but "WarCry" is not.
    /// </summary>
    public static bool IsKnown(string kind) => All.Contains(kind, System.StringComparer.Ordinal);
}

/*
 * Builds the default table of social event profiles, keyed by event name, that gives each kind of
 * event per-role metric vectors plus a few flags and bonuses. Every profile's Key equals its
 * dictionary key. Each profile sets a seven-component SocialMetricVector for up to four roles:
 * DirectTarget, DirectActor, WitnessToActor and WitnessToTarget. A role a profile leaves out keeps
 * whatever default SocialEventProfile gives it. The table is built anew on each call, so changing
 * one result does not affect what later callers receive.
 */
using System;
using System.Collections.Generic;

namespace RelationshipEngine.Core
{
    /// <summary>
    /// Central place to maintain default semantic calibration values for common game events.
    /// </summary>
    public static class SocialCalibrationCatalog
    {
        /// <summary>
        /// Each call allocates a new dictionary and new profile objects. The flags follow a pattern
        /// worth keeping when adding entries. Every PositiveEvent profile sets AllowBetrayalFreeze
        /// to false, and so does Proximity. FatalAngerBonus, FatalFearBonus and ExplosiveFearBonus
        /// appear only on TreatAsCombat profiles. WitnessBaseline is set only on Explosion,
        /// CommandPresence and WitnessedHarm. ContinuousIntensityMultiplier is set only on
        /// HealingPulse (0.4) and VirusExposure (0.6). WitnessedHarm sets only the two witness
        /// vectors. Proximity and TerritoryEnter set neither PositiveEvent nor TreatAsCombat.
        /// </summary>
        public static IReadOnlyDictionary<string, SocialEventProfile> CreateDefault()
        {
            // The comparer makes lookups ignore case, so "attack", "Attack" and "ATTACK" all find
            // the Attack profile. Entries use indexer assignment, so a repeated key would
            // overwrite the earlier profile instead of throwing. In the table, every TreatAsCombat
            // profile that sets DirectTarget has negative first and second components there, and
            // every PositiveEvent profile has positive ones.
            return new Dictionary<string, SocialEventProfile>(StringComparer.OrdinalIgnoreCase)
            {
                ["Attack"] = new()
                {
                    Key = "Attack",
                    TreatAsCombat = true,
                    DirectTarget = new SocialMetricVector(-0.18f, -0.3f, 0.1f, 0f, 0f, 0.34f, 0.26f),
                    DirectActor = new SocialMetricVector(-0.05f, -0.06f, 0f, 0.03f, 0f, 0.1f, 0.06f),
                    WitnessToActor = new SocialMetricVector(-0.08f, -0.14f, 0.06f, 0.02f, 0f, 0.18f, 0.2f),
                    WitnessToTarget = new SocialMetricVector(0.05f, 0.07f, 0.04f, 0.06f, 0.02f, 0f, 0f),
                    FatalAngerBonus = 0.1f,
                    FatalFearBonus = 0.04f
                },
                ["Explosion"] = new()
                {
                    Key = "Explosion",
                    TreatAsCombat = true,
                    DirectTarget = new SocialMetricVector(-0.2f, -0.32f, 0.28f, 0f, 0f, 0.24f, 0.3f),
                    DirectActor = new SocialMetricVector(-0.04f, -0.04f, 0f, 0.04f, 0f, 0.1f, 0.08f),
                    WitnessToActor = new SocialMetricVector(-0.1f, -0.14f, 0.18f, 0.02f, 0f, 0.18f, 0.24f),
                    WitnessToTarget = new SocialMetricVector(0.06f, 0.06f, 0.06f, 0.04f, 0f, 0f, 0f),
                    WitnessBaseline = 0.1f,
                    ExplosiveFearBonus = 0.12f,
                    FatalAngerBonus = 0.16f,
                    FatalFearBonus = 0.12f
                },
                ["FireDamage"] = new()
                {
                    Key = "FireDamage",
                    TreatAsCombat = true,
                    DirectTarget = new SocialMetricVector(-0.16f, -0.24f, 0.32f, 0f, 0f, 0.2f, 0.24f),
                    DirectActor = new SocialMetricVector(-0.03f, -0.04f, 0f, 0.02f, 0f, 0.08f, 0.06f),
                    WitnessToActor = new SocialMetricVector(-0.06f, -0.1f, 0.14f, 0f, 0f, 0.12f, 0.16f),
                    ExplosiveFearBonus = 0.08f,
                    FatalAngerBonus = 0.12f,
                    FatalFearBonus = 0.08f
                },
                ["Heal"] = new()
                {
                    Key = "Heal",
                    PositiveEvent = true,
                    DirectTarget = new SocialMetricVector(0.2f, 0.34f, -0.1f, 0.04f, 0.18f, -0.18f, -0.16f),
                    DirectActor = new SocialMetricVector(0.08f, 0.1f, 0f, 0.02f, 0.06f, -0.08f, -0.06f),
                    WitnessToActor = new SocialMetricVector(0.05f, 0.08f, 0f, 0.04f, 0.02f, -0.02f, -0.03f),
                    WitnessToTarget = new SocialMetricVector(0.04f, 0.06f, -0.04f, 0.02f, 0.04f, 0f, -0.02f),
                    AllowBetrayalFreeze = false
                },
                ["HealingPulse"] = new()
                {
                    Key = "HealingPulse",
                    PositiveEvent = true,
                    DirectTarget = new SocialMetricVector(0.14f, 0.24f, -0.06f, 0.02f, 0.16f, -0.1f, -0.08f),
                    DirectActor = new SocialMetricVector(0.05f, 0.06f, 0f, 0.02f, 0.04f, -0.04f, -0.02f),
                    WitnessToActor = new SocialMetricVector(0.03f, 0.04f, 0f, 0.02f, 0.02f, 0f, -0.02f),
                    ContinuousIntensityMultiplier = 0.4f,
                    AllowBetrayalFreeze = false
                },
                ["Gift"] = new()
                {
                    Key = "Gift",
                    PositiveEvent = true,
                    DirectTarget = new SocialMetricVector(0.14f, 0.18f, 0f, 0.04f, 0.26f, -0.08f, -0.08f),
                    DirectActor = new SocialMetricVector(0.06f, 0.06f, 0f, 0.02f, 0.06f, -0.03f, -0.02f),
                    AllowBetrayalFreeze = false
                },
                ["Rescue"] = new()
                {
                    Key = "Rescue",
                    PositiveEvent = true,
                    DirectTarget = new SocialMetricVector(0.24f, 0.28f, -0.18f, 0.18f, 0.26f, -0.12f, -0.12f),
                    DirectActor = new SocialMetricVector(0.06f, 0.08f, 0f, 0.08f, 0.08f, -0.04f, -0.03f),
                    WitnessToActor = new SocialMetricVector(0.04f, 0.05f, -0.02f, 0.06f, 0.03f, 0f, -0.02f),
                    AllowBetrayalFreeze = false
                },
                ["Intimidate"] = new()
                {
                    Key = "Intimidate",
                    TreatAsCombat = true,
                    DirectTarget = new SocialMetricVector(-0.08f, -0.1f, 0.24f, 0f, 0f, 0.1f, 0.18f),
                    DirectActor = new SocialMetricVector(-0.02f, -0.02f, 0f, 0.02f, 0f, 0.08f, 0.04f),
                    WitnessToActor = new SocialMetricVector(-0.04f, -0.05f, 0.08f, 0f, 0f, 0.06f, 0.1f)
                },
                ["CommandPresence"] = new()
                {
                    Key = "CommandPresence",
                    PositiveEvent = true,
                    DirectTarget = new SocialMetricVector(0.1f, 0.08f, -0.02f, 0.18f, 0.04f, -0.04f, -0.02f),
                    DirectActor = new SocialMetricVector(0.03f, 0.02f, 0f, 0.06f, 0f, 0f, 0f),
                    WitnessToActor = new SocialMetricVector(0.04f, 0.06f, -0.02f, 0.12f, 0.02f, -0.02f, -0.02f),
                    WitnessBaseline = 0.1f,
                    AllowBetrayalFreeze = false
                },
                ["Death"] = new()
                {
                    Key = "Death",
                    TreatAsCombat = true,
                    DirectTarget = new SocialMetricVector(-0.18f, -0.24f, 0.16f, 0f, 0f, 0.44f, 0.28f),
                    DirectActor = new SocialMetricVector(-0.02f, -0.02f, 0f, 0.06f, 0f, 0.12f, 0.08f),
                    WitnessToActor = new SocialMetricVector(-0.1f, -0.14f, 0.1f, 0f, 0f, 0.28f, 0.22f),
                    FatalAngerBonus = 0.2f,
                    FatalFearBonus = 0.1f
                },
                ["WitnessedHarm"] = new()
                {
                    Key = "WitnessedHarm",
                    TreatAsCombat = true,
                    WitnessToActor = new SocialMetricVector(-0.1f, -0.14f, 0.1f, 0f, 0f, 0.2f, 0.22f),
                    WitnessToTarget = new SocialMetricVector(0.08f, 0.1f, 0.04f, 0.04f, 0.02f, 0f, 0f),
                    WitnessBaseline = 0.1f,
                    FatalAngerBonus = 0.14f,
                    ExplosiveFearBonus = 0.06f
                },
                ["VirusExposure"] = new()
                {
                    Key = "VirusExposure",
                    TreatAsCombat = true,
                    DirectTarget = new SocialMetricVector(-0.1f, -0.14f, 0.24f, 0f, 0f, 0.1f, 0.22f),
                    DirectActor = new SocialMetricVector(-0.02f, -0.03f, 0f, 0f, 0f, 0.04f, 0.06f),
                    WitnessToActor = new SocialMetricVector(-0.04f, -0.06f, 0.12f, 0f, 0f, 0.06f, 0.12f),
                    ContinuousIntensityMultiplier = 0.6f
                },
                ["CrowdControl"] = new()
                {
                    Key = "CrowdControl",
                    TreatAsCombat = true,
                    DirectTarget = new SocialMetricVector(-0.08f, -0.12f, 0.12f, 0f, 0f, 0.1f, 0.12f),
                    DirectActor = new SocialMetricVector(-0.02f, -0.02f, 0f, 0.02f, 0f, 0.04f, 0.04f)
                },
                ["BuffApplied"] = new()
                {
                    Key = "BuffApplied",
                    PositiveEvent = true,
                    DirectTarget = new SocialMetricVector(0.1f, 0.12f, 0f, 0.06f, 0.1f, -0.04f, -0.04f),
                    DirectActor = new SocialMetricVector(0.02f, 0.02f, 0f, 0.02f, 0.04f, 0f, 0f),
                    AllowBetrayalFreeze = false
                },
                ["ResourceTransfer"] = new()
                {
                    Key = "ResourceTransfer",
                    PositiveEvent = true,
                    DirectTarget = new SocialMetricVector(0.08f, 0.12f, 0f, 0.02f, 0.14f, -0.04f, -0.04f),
                    DirectActor = new SocialMetricVector(0.02f, 0.03f, 0f, 0.01f, 0.04f, 0f, 0f),
                    AllowBetrayalFreeze = false
                },
                ["ProjectileFire"] = new()
                {
                    Key = "ProjectileFire",
                    TreatAsCombat = true,
                    DirectTarget = new SocialMetricVector(-0.04f, -0.06f, 0.06f, 0f, 0f, 0.02f, 0.08f),
                    DirectActor = new SocialMetricVector(0f, 0f, 0f, 0.02f, 0f, 0.04f, 0.04f)
                },
                ["Proximity"] = new()
                {
                    Key = "Proximity",
                    DirectTarget = new SocialMetricVector(0.02f, 0.02f, 0f, 0.01f, 0f, 0f, 0.02f),
                    DirectActor = new SocialMetricVector(0f, 0f, 0f, 0f, 0f, 0f, 0.01f),
                    AllowBetrayalFreeze = false
                },
                ["AllyNearby"] = new()
                {
                    Key = "AllyNearby",
                    PositiveEvent = true,
                    DirectTarget = new SocialMetricVector(0.04f, 0.04f, -0.02f, 0.04f, 0f, 0f, -0.01f),
                    AllowBetrayalFreeze = false
                },
                ["TerritoryEnter"] = new()
                {
                    Key = "TerritoryEnter",
                    DirectTarget = new SocialMetricVector(-0.04f, -0.04f, 0.04f, 0f, 0f, 0.02f, 0.1f),
                    DirectActor = new SocialMetricVector(0f, 0f, 0f, 0f, 0f, 0f, 0.02f)
                }
            };
        }
    }
}

/*
 * Tracks each skill's mastery and turns it into a rank and into per-profile multipliers. Mastery
 * is clamped to 0..100 whenever it is assigned, and four thresholds map it to rank 1..4.
 * SkillLevelScaling reads four-entry tables indexed by level to produce power, area, duration and
 * cooldown multipliers. The loadout keeps slot arrays and a dictionary of per-skill state structs,
 * which are handed out as copies, so any change must be stored back with SetState.
 */
using System;
using System.Collections.Generic;

namespace CombatCore.Skills
{
    public struct SkillRuntimeState
    {
        private int _masteryPoints;

        public int MasteryPoints
        {
            readonly get => _masteryPoints;
            // Every write is clamped, so 150 is stored as 100 and -5 as 0.
            set => _masteryPoints = SkillProgressionCurve.ClampMastery(value);
        }

        /// <summary>
        /// Level is always derived and never stored, so a default state with mastery 0 reports
        /// level 1.
        /// </summary>
        public readonly int Level => SkillProgressionCurve.GetRank(_masteryPoints);
        public int CooldownUntilTick;
        public bool IsToggled;
    }

    public static class SkillProgressionCurve
    {
        public const int MinimumMastery = 0;
        public const int MaximumMastery = 100;
        public const int MinimumRank = 1;
        public const int MaximumRank = 4;
        public const int Rank1Threshold = 0;
        public const int Rank2Threshold = 20;
        public const int Rank3Threshold = 60;
        public const int Rank4Threshold = 100;

        public static int ClampMastery(int masteryPoints)
        {
            return Math.Clamp(masteryPoints, MinimumMastery, MaximumMastery);
        }

        /// <summary>
        /// Input is clamped first, so out-of-range values map to rank 1 or rank 4. For example, 59
        /// gives rank 2, 60 gives rank 3 and 100 gives rank 4.
        /// </summary>
        public static int GetRank(int masteryPoints)
        {
            int clamped = ClampMastery(masteryPoints);
            if (clamped >= Rank4Threshold)
                return MaximumRank;
            if (clamped >= Rank3Threshold)
                return 3;
            if (clamped >= Rank2Threshold)
                return 2;
            return MinimumRank;
        }

        /// <summary>
        /// The rank is clamped before matching, so 0 gives the rank-1 threshold of 0 and 7 gives
        /// 100.
        /// </summary>
        public static int GetMasteryThreshold(int rank)
        {
            return Math.Clamp(rank, MinimumRank, MaximumRank) switch
            {
                2 => Rank2Threshold,
                3 => Rank3Threshold,
                4 => Rank4Threshold,
                _ => Rank1Threshold,
            };
        }

        /// <summary>
        /// Ranks 3 and 4 both return Rank4Threshold, so at full mastery the next threshold equals
        /// the current mastery of 100.
        /// </summary>
        public static int GetNextRankThreshold(int masteryPoints)
        {
            return GetRank(masteryPoints) switch
            {
                1 => Rank2Threshold,
                2 => Rank3Threshold,
                _ => Rank4Threshold,
            };
        }
    }

    public static class SkillLevelScaling
    {
        public const int MinimumLevel = SkillProgressionCurve.MinimumRank;
        public const int MaximumLevel = SkillProgressionCurve.MaximumRank;

        /// <summary>
        /// Each table holds one entry per level 1..4 and is read at index level - 1.
        /// </summary>
        private static readonly float[] OffensivePower = { 1.00f, 1.20f, 1.45f, 1.80f };
        private static readonly float[] OffensiveArea = { 1.00f, 1.05f, 1.10f, 1.15f };
        private static readonly float[] OffensiveCooldown = { 1.00f, 0.97f, 0.94f, 0.90f };
        private static readonly float[] UtilityPower = { 1.00f, 1.15f, 1.35f, 1.60f };
        private static readonly float[] UtilityDuration = { 1.00f, 1.10f, 1.20f, 1.35f };
        private static readonly float[] UtilityCooldown = { 1.00f, 0.95f, 0.90f, 0.85f };
        private static readonly float[] SustainPower = { 1.00f, 1.12f, 1.28f, 1.50f };

        public static int Clamp(int level)
        {
            return Math.Clamp(level, MinimumLevel, MaximumLevel);
        }

        /// <summary>
        /// Offensive and any unlisted profile use the offensive table, and Fixed is always 1. For
        /// example, Utility at level 3 gives 1.35.
        /// </summary>
        public static float Power(SkillLevelProfile profile, int level)
        {
            return profile switch
            {
                SkillLevelProfile.Utility => At(UtilityPower, level),
                SkillLevelProfile.Sustain => At(SustainPower, level),
                SkillLevelProfile.Fixed => 1f,
                _ => At(OffensivePower, level),
            };
        }

        public static float Area(SkillLevelProfile profile, int level)
        {
            return profile == SkillLevelProfile.Offensive ? At(OffensiveArea, level) : 1f;
        }

        public static float Duration(SkillLevelProfile profile, int level)
        {
            return profile == SkillLevelProfile.Utility ? At(UtilityDuration, level) : 1f;
        }

        /// <summary>
        /// Values below 1 shorten cooldowns, so Offensive at level 4 gives 0.90, and every other
        /// profile keeps 1.
        /// </summary>
        public static float Cooldown(SkillLevelProfile profile, int level)
        {
            return profile switch
            {
                SkillLevelProfile.Offensive => At(OffensiveCooldown, level),
                SkillLevelProfile.Utility => At(UtilityCooldown, level),
                _ => 1f,
            };
        }

        private static float At(float[] values, int level)
        {
            // Clamping keeps the index in 0..3, so level 0, which GetSkillLevel returns for
            // untracked skills, reads the level-1 entry.
            return values[Clamp(level) - 1];
        }
    }

    public sealed class SkillLoadoutComponent
    {
        public const int SlotCount = 5;
        public const int PassiveSlotCount = 2;

        public int[] Slots { get; } = new int[SlotCount];
        public int[] PassiveSlots { get; } = new int[PassiveSlotCount];
        public Dictionary<int, SkillRuntimeState> SkillStates { get; } = new();

        /// <summary>
        /// The returned struct is a copy, so changing it does not update the dictionary until it is
        /// passed to SetState.
        /// </summary>
        public SkillRuntimeState GetOrCreateState(int skillId)
        {
            if (!SkillStates.TryGetValue(skillId, out var state))
            {
                state = new SkillRuntimeState { MasteryPoints = 0 };
                SkillStates[skillId] = state;
            }
            return state;
        }

        public void SetState(int skillId, SkillRuntimeState state)
        {
            SkillStates[skillId] = state;
        }

        /// <summary>
        /// Returns 0 for a skill with no state, below the minimum rank of 1, and does not add an
        /// entry.
        /// </summary>
        public int GetSkillLevel(int skillId)
        {
            if (!SkillStates.TryGetValue(skillId, out var state))
                return 0;
            return state.Level;
        }
    }
}

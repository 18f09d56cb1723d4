using System;

namespace TheChallenger.Game
{
    /// <summary>
    /// Three fixed marks evenly along 0..100 (33 / 66 / 100) on the difficulty bar.
    /// </summary>
    public static class DifficultyMilestones
    {
        /// <summary>
        /// Changing this also moves the marks, because each mark sits at milestone / Count.
        /// </summary>
        public const int Count = 3;

        /// <summary>The milestone's fraction of the full bar.</summary>
        public static float Fraction(int milestone)
        {
            // Milestones are 1-based, from 1 to Count. For example, milestone 2 gives 2 / 3 ≈
            // 0.667 of the bar.
            ArgumentOutOfRangeException.ThrowIfLessThan(milestone, 1);
            ArgumentOutOfRangeException.ThrowIfGreaterThan(milestone, Count);
            return milestone / (float)Count;
        }

        /// <summary>Whether a difficulty percentage (0–100) has reached a milestone (1–3).</summary>
        public static bool Reached(float percent, int milestone) =>
            float.IsFinite(percent) && percent / 100f >= Fraction(milestone);
    }
}

/*
 * Holds tunable weights that turn a social metric vector and a kill count into a threat score
 * clamped to the range 0 to 1. Default and Clone each return a new instance, so a caller can
 * change weights without affecting any other holder.
 */
using RelationshipEngine.Core;
using System;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace RelationshipEngine.Social
{
    public class SocialThreatConfig
    {
        public float AngerWeight { get; set; } = 0.40f;

        public float SuspicionWeight { get; set; } = 0.24f;

        public float FearWeight { get; set; } = 0.10f;

        public float RespectWeight { get; set; } = 0.16f;

        public float KillCountWeight { get; set; } = 0.05f;

        public float KillContributionCap { get; set; } = 0.25f;

        public static SocialThreatConfig Default
        {
            get
            {
                return new SocialThreatConfig();
            }
        }

        public SocialThreatConfig Clone()
        {
            return new SocialThreatConfig()
            {
                AngerWeight = AngerWeight,
                SuspicionWeight = SuspicionWeight,
                FearWeight = FearWeight,
                RespectWeight = RespectWeight,
                KillCountWeight = KillCountWeight,
                KillContributionCap = KillContributionCap
            };
        }

        public float Calculate(SocialMetricVector metrics, int killCount)
        {
            // A negative kill count counts as zero, and the bonus stops at the cap. With the
            // defaults, 3 kills give 0.15, and 5 or more give 0.25.
            float killContribution = Math.Min(KillContributionCap, Math.Max(0, killCount) * KillCountWeight);
            // The four default metric weights sum to 0.90. For example, all four metrics at 0.5
            // with 3 kills give 0.45 + 0.15 = 0.60, before clamping.
            return Math.Clamp(metrics.Anger * AngerWeight + metrics.Suspicion * SuspicionWeight + metrics.Fear * FearWeight + metrics.Respect * RespectWeight + killContribution, 0.0f, 1.0f);
        }
    }
}

using System;
using System.Collections.Generic;
using RelationshipEngine.Social;

namespace RelationshipEngine.Core
{
    /// <summary>
    /// Read-only snapshot of a relationship at a point in time.
    /// </summary>
    public sealed record RelationshipView(
        ulong SourceId,
        ulong TargetId,
        RelationshipStateType State,
        float StateStrength,
        EmotionalAffinity Emotions,
        StatusTag Status,
        float Threat,
        int HelpfulActs,
        int HostileActs,
        int Betrayals,
        int KillCount,
        bool IsFrozen,
        DateTime LastStimulusTime,
        DateTime LastCombatTime,
        DateTime LastStateChangeTime,
        SocialMetricVector Metrics,
        IReadOnlyList<SocialDeltaRecord> RecentChanges
    )
    {
        /// <summary>
        /// Gets bond value (from metric vector).
        /// </summary>
        public float Bond => Metrics.Bond;

        /// <summary>
        /// Gets trust value (from metric vector).
        /// </summary>
        public float Trust => Metrics.Trust;

        /// <summary>
        /// Gets fear value (from metric vector).
        /// </summary>
        public float Fear => Metrics.Fear;

        /// <summary>
        /// Gets respect value (from metric vector).
        /// </summary>
        public float Respect => Metrics.Respect;

        /// <summary>
        /// Gets gratitude value (from metric vector).
        /// </summary>
        public float Gratitude => Metrics.Gratitude;

        /// <summary>
        /// Gets anger value (from metric vector).
        /// </summary>
        public float Anger => Metrics.Anger;

        /// <summary>
        /// Gets suspicion value (from metric vector).
        /// </summary>
        public float Suspicion => Metrics.Suspicion;

        /// <summary>
        /// Gets the underlying metric vector.
        /// </summary>
        /// <returns>The metric vector.</returns>
        public SocialMetricVector GetMetrics() => Metrics;
    }
}

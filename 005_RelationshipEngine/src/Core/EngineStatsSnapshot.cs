using System.Collections.Generic;
using RelationshipEngine.Social;

namespace RelationshipEngine.Core
{
    /// <summary>
    /// Represents a snapshot of the engine's runtime operational statistics.
    /// This record captures the state of the engine at a moment in time, providing
    /// insights into its throughput and connectivity metrics.
    /// </summary>  
    public sealed record EngineStatsSnapshot(
        long ProcessedEventCount,
        long DroppedEventCount,
        long CappedEventCount,
        long DecayPassCount,
        long AdvanceCallCount,
        int ActiveRelationshipCount,
        int TotalRelationshipCount,
        int EntityCount,
        IReadOnlyDictionary<string, long> EventsPerProfile,
        SocialMetricVector RecentMetricTotals
    );
}

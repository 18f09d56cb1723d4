/*
 * Keeps the engine's running counters and a per-profile event tally, combines them with
 * relationship-store counts into an EngineStatsSnapshot, and can load them back from a snapshot or
 * reset them. The counters are plain settable properties, so callers elsewhere change them; only
 * the profile tally is updated here.
 */
using RelationshipEngine.Social;

namespace RelationshipEngine.Core;

internal sealed class EngineTelemetry
{
    /// <summary>
    /// Profile keys compare without regard to case, so "Ally" and "ally" share one count.
    /// </summary>
    private readonly Dictionary<string, long> _eventsPerProfile = new(StringComparer.OrdinalIgnoreCase);

    public long ProcessedEventCount { get; set; }

    public long DroppedEventCount { get; set; }

    public long CappedEventCount { get; set; }

    public long DecayPassCount { get; set; }

    public long AdvanceCallCount { get; set; }

    public SocialMetricVector RecentMetricTotals { get; set; } = SocialMetricVector.Zero;

    public void IncrementProfile(string profileKey)
    {
        // A key seen for the first time starts at 1, and each later call adds 1 to its count.
        _eventsPerProfile[profileKey] = _eventsPerProfile.TryGetValue(profileKey, out long current)
            ? current + 1L
            : 1L;
    }

    public EngineStatsSnapshot CreateStatsSnapshot(RelationshipStore store)
    {
        return new EngineStatsSnapshot(
            ProcessedEventCount,
            DroppedEventCount,
            CappedEventCount,
            DecayPassCount,
            AdvanceCallCount,
            store.ActiveRelationshipCount,
            store.TotalRelationshipCount,
            store.CountNonEmptyLayers(),
            new Dictionary<string, long>(_eventsPerProfile, StringComparer.OrdinalIgnoreCase),
            RecentMetricTotals);
    }

    public void Restore(EngineStatsSnapshot snapshot)
    {
        ProcessedEventCount = snapshot.ProcessedEventCount;
        DroppedEventCount = snapshot.DroppedEventCount;
        CappedEventCount = snapshot.CappedEventCount;
        DecayPassCount = snapshot.DecayPassCount;
        AdvanceCallCount = snapshot.AdvanceCallCount;
        RecentMetricTotals = snapshot.RecentMetricTotals;

        // Clearing first means profiles missing from the snapshot end with no entry instead of
        // keeping their old counts.
        _eventsPerProfile.Clear();
        foreach (KeyValuePair<string, long> pair in snapshot.EventsPerProfile)
        {
            _eventsPerProfile[pair.Key] = pair.Value;
        }
    }

    public void Clear()
    {
        ProcessedEventCount = 0L;
        DroppedEventCount = 0L;
        CappedEventCount = 0L;
        DecayPassCount = 0L;
        AdvanceCallCount = 0L;
        RecentMetricTotals = SocialMetricVector.Zero;
        _eventsPerProfile.Clear();
    }
}

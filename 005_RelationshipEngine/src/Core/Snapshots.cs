/*
 * Positional records that hold one source-target relationship's state, counters, timestamps,
 * metrics and histories, plus an engine-level record grouping many of them with simulation time
 * and stats.
 */
namespace RelationshipEngine.Core;

/// <summary>
/// Generated record equality compares the array members by reference, so two snapshots whose arrays
/// have equal contents still compare unequal.
/// </summary>
public record RelationshipSnapshot(
    ulong SourceId,
    ulong TargetId,
    Social.RelationshipStateType State,
    float StateStrength,
    Social.EmotionalAffinity Emotions,
    float Threat,
    int HelpfulActs,
    int HostileActs,
    int Betrayals,
    int KillCount,
    bool IsFrozen,
    Social.StatusTag Status,
    DateTime LastStimulusTime,
    DateTime LastCombatTime,
    DateTime LastStateChangeTime,
    DateTime FirstInteractionTime,
    SocialMetricVector Metrics,
    SocialDeltaRecord[] RecentChanges,
    Social.RelationshipStateHistoryEntry[] StateHistory,
    Social.MemoryEntry[] MemoryEntries);

public record EngineSnapshot(RelationshipSnapshot[] Relationships, DateTime SimulationTime, EngineStatsSnapshot Stats);

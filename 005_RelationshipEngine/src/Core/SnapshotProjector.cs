/*
 * Turns the live relationship store into an EngineSnapshot and writes such a snapshot back into
 * the store. CreateSnapshot walks every relationship in every source layer and captures its
 * fields, history, change log and memory as arrays. It sorts them by source and then target, and
 * attaches stats built by telemetry. RestoreSnapshot goes the other way: it restores telemetry
 * first, then reuses or creates each relationship and overwrites its state. It rebuilds history,
 * change log and memory before tracking the relationship as active and invalidating its source's
 * threat cache. Both methods work on the store and telemetry held in the fields.
 */
using System;
using System.Collections.Generic;
using RelationshipEngine.Social;

namespace RelationshipEngine.Core
{
    /// <summary>
    /// Owns snapshot/statistics projection and warm-restore logic.
    /// </summary>
    internal sealed class SnapshotProjector
    {
        private readonly RelationshipStore _store;
        private readonly EngineTelemetry _telemetry;
        /// <summary>
        /// _memoryConfig and _decayConfig are read only by RestoreSnapshot. The first sizes and
        /// enables recreated memories, and the second is passed on when a relationship is tracked
        /// as active.
        /// </summary>
        private readonly MemoryConfig _memoryConfig;
        private readonly DecayConfig _decayConfig;

        public SnapshotProjector(
            RelationshipStore store,
            EngineTelemetry telemetry,
            MemoryConfig memoryConfig,
            DecayConfig decayConfig)
        {
            _store = store;
            _telemetry = telemetry;
            _memoryConfig = memoryConfig;
            _decayConfig = decayConfig;
        }

        /// <summary>
        /// Hands the store to telemetry to build the stats. CreateSnapshot calls this after
        /// collecting relationships, so the stats come from the same store it just walked.
        /// </summary>
        public EngineStatsSnapshot BuildStatsSnapshot() =>
            _telemetry.CreateStatsSnapshot(_store);

        public EngineSnapshot CreateSnapshot(DateTime simulationTime)
        {
            // Capacity is preset to the store's relationship count so the list does not need to
            // grow while every layer is walked.
            List<RelationshipSnapshot> relationships = new(_store.TotalRelationshipCount);
            foreach (RelationshipLayer source in _store.LayersBySource.Values)
            {
                foreach (RelationshipInstance rel in source.Values)
                {
                    // Collections are taken as arrays for the snapshot. A relationship with no
                    // memory object gets an empty memory array rather than null, and
                    // RestoreSnapshot treats that empty array as having no entries.
                    RelationshipStateHistoryEntry[] historyCopy = rel.StateHistory.ToArray();
                    SocialDeltaRecord[] changesCopy = rel.RecentChangeLog.ToArray();
                    MemoryEntry[] memoryCopy = rel.Memory?.ToArray() ?? Array.Empty<MemoryEntry>();
                    relationships.Add(
                        new RelationshipSnapshot(
                            rel.SourceId,
                            rel.TargetId,
                            rel.State,
                            rel.StateStrength,
                            rel.Emotions,
                            rel.Threat,
                            rel.HelpfulActs,
                            rel.HostileActs,
                            rel.Betrayals,
                            rel.KillCount,
                            rel.IsFrozen,
                            rel.Status,
                            rel.LastStimulusTime,
                            rel.LastCombatTime,
                            rel.LastStateChangeTime,
                            rel.FirstInteractionTime,
                            rel.GetMetrics(),
                            changesCopy,
                            historyCopy,
                            memoryCopy
                        )
                    );
                }
            }

            // Sorting by SourceId and then TargetId makes the output order independent of how the
            // store's dictionaries enumerate. For example, pairs (2,1), (1,5) and (1,3) come out
            // as (1,3), (1,5), (2,1).
            relationships.Sort((left, right) =>
            {
                int byId = left.SourceId.CompareTo(right.SourceId);
                return byId != 0 ? byId : left.TargetId.CompareTo(right.TargetId);
            });

            EngineStatsSnapshot stats = BuildStatsSnapshot();
            return new EngineSnapshot(relationships.ToArray(), simulationTime, stats);
        }

        public void RestoreSnapshot(EngineSnapshot snapshot, DateTime simulationTime)
        {
            // Telemetry is restored before any relationship is touched. Relationships already in
            // the store but absent from the snapshot are not removed or changed by this loop.
            _telemetry.Restore(snapshot.Stats);
            foreach (RelationshipSnapshot relationshipSnapshot in snapshot.Relationships)
            {
                // An existing pair is reused, and a missing one is created at simulationTime. The
                // assignments below then replace whatever values it had.
                RelationshipInstance relationship = _store.GetOrCreateRelationship(
                    relationshipSnapshot.SourceId,
                    relationshipSnapshot.TargetId,
                    simulationTime
                );

                relationship.State = relationshipSnapshot.State;
                relationship.StateStrength = relationshipSnapshot.StateStrength;
                relationship.Emotions = relationshipSnapshot.Emotions;
                relationship.Threat = relationshipSnapshot.Threat;
                relationship.HelpfulActs = relationshipSnapshot.HelpfulActs;
                relationship.HostileActs = relationshipSnapshot.HostileActs;
                relationship.Betrayals = relationshipSnapshot.Betrayals;
                relationship.KillCount = relationshipSnapshot.KillCount;
                relationship.IsFrozen = relationshipSnapshot.IsFrozen;
                relationship.Status = relationshipSnapshot.Status;
                relationship.LastStimulusTime = relationshipSnapshot.LastStimulusTime;
                relationship.LastCombatTime = relationshipSnapshot.LastCombatTime;
                relationship.LastStateChangeTime = relationshipSnapshot.LastStateChangeTime;
                relationship.FirstInteractionTime = relationshipSnapshot.FirstInteractionTime;
                // History is cleared and refilled. An empty snapshot history is replaced by one
                // entry built from the snapshot's State and LastStateChangeTime, so the restored
                // history is never empty.
                relationship.StateHistory.Clear();
                if (relationshipSnapshot.StateHistory.Length > 0)
                {
                    relationship.StateHistory.AddRange(relationshipSnapshot.StateHistory);
                }
                else
                {
                    relationship.StateHistory.Add(
                        new RelationshipStateHistoryEntry(
                            relationshipSnapshot.State,
                            relationshipSnapshot.LastStateChangeTime
                        )
                    );
                }

                relationship.RecentChangeLog.Clear();
                relationship.RecentChangeLog.AddRange(relationshipSnapshot.RecentChanges);
                // When the snapshot has memory entries, they are restored into the existing memory
                // or into a new one sized by MaxEntries, even if memory is disabled in config.
                // With no entries, any existing memory is dropped and replaced by an empty one, or
                // by null when memory is disabled.
                if (relationshipSnapshot.MemoryEntries.Length > 0)
                {
                    relationship.Memory ??= new RelationshipMemory(_memoryConfig.MaxEntries);
                    relationship.Memory.Restore(relationshipSnapshot.MemoryEntries);
                }
                else
                {
                    relationship.Memory = _memoryConfig.Enabled
                        ? new RelationshipMemory(_memoryConfig.MaxEntries)
                        : null;
                }

                // Metrics are applied with recordHistory false so the restored history gets no
                // extra entry.
                relationship.SetMetrics(
                    relationshipSnapshot.Metrics,
                    relationshipSnapshot.LastStimulusTime,
                    recordHistory: false
                );
                // These four values are written again after SetMetrics, so they end up equal to
                // the snapshot's whatever SetMetrics changed.
                relationship.State = relationshipSnapshot.State;
                relationship.StateStrength = relationshipSnapshot.StateStrength;
                relationship.Emotions = relationshipSnapshot.Emotions;
                relationship.Threat = relationshipSnapshot.Threat;
                // Only once its fields are final is the relationship registered as active for
                // decay and its source's threat cache invalidated.
                _store.TrackActive(relationship, simulationTime, _decayConfig);
                _store.InvalidateThreatCache(relationship.SourceId);
            }
        }
    }
}

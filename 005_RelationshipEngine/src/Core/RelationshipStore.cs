/*
 * Holds every relationship in a per-source layer and keeps a reverse index from each target to the
 * sources that hold a relationship to it. It also keeps a sorted set of relationships that
 * currently have social activity. GetOrCreateRelationship is the way in: it creates the layer and
 * instance if needed, stamps first-contact times, attaches the threat config and memory, and
 * records the reverse link. TrackActive and DecayActive maintain the active set, and DecayActive
 * decays only members of that set, reporting changes through a callback. RemoveEntity drops an
 * entity's outbound and inbound relationships from layers, the index, the active set and the total
 * count.
 */
using RelationshipEngine.Social;

namespace RelationshipEngine.Core;

internal sealed class RelationshipStore
{
    private readonly MemoryConfig _memoryConfig;
    private readonly RelationshipObservationConfig _observationConfig;
    /// <summary>
    /// This buffer is reused on each DecayActive call so that entries are removed after the
    /// enumeration ends; removing from the SortedDictionary while enumerating its Values would
    /// throw.
    /// </summary>
    private readonly List<RelationshipInstance> _deactivationBuffer = [];
    private readonly Dictionary<ulong, RelationshipLayer> _layers = [];
    /// <summary>
    /// Sorted by (source, target), so DecayActive visits relationships and raises change callbacks
    /// in a deterministic order.
    /// </summary>
    private readonly SortedDictionary<(ulong SourceId, ulong TargetId), RelationshipInstance> _activeRelationships = new();
    /// <summary>
    /// Maps a target id to the source ids that hold a relationship to it, so RemoveEntity can find
    /// inbound relationships without scanning every layer.
    /// </summary>
    private readonly Dictionary<ulong, HashSet<ulong>> _reverseIndex = [];
    private readonly RelationshipStateConfig _stateConfig;
    private readonly SocialThreatConfig _socialThreatConfig;

    public RelationshipStore(
        SocialThreatConfig socialThreatConfig,
        MemoryConfig memoryConfig,
        RelationshipStateConfig stateConfig,
        RelationshipObservationConfig observationConfig)
    {
        _socialThreatConfig = socialThreatConfig;
        _memoryConfig = memoryConfig;
        _stateConfig = stateConfig;
        _observationConfig = observationConfig;
    }

    /// <summary>
    /// Incremented only when a layer reports a newly created relationship, lowered by RemoveEntity
    /// with a floor of 0, and reset by Clear.
    /// </summary>
    public int TotalRelationshipCount { get; private set; }

    public int ActiveRelationshipCount => _activeRelationships.Count;

    /// <summary>
    /// Returns the live dictionary rather than a copy, so changes made through it bypass the
    /// reverse index and the counters.
    /// </summary>
    public Dictionary<ulong, RelationshipLayer> LayersBySource => _layers;

    public RelationshipLayer GetOrCreateLayer(ulong sourceId)
    {
        if (!_layers.TryGetValue(sourceId, out var layer))
        {
            layer = new RelationshipLayer(
                sourceId,
                _stateConfig,
                _observationConfig);
            _layers[sourceId] = layer;
        }

        return layer;
    }

    public bool TryGetLayer(ulong sourceId, out RelationshipLayer? layer)
    {
        return _layers.TryGetValue(sourceId, out layer);
    }

    public bool HasRelationship(ulong sourceId, ulong targetId)
    {
        return _layers.TryGetValue(sourceId, out var layer) && layer.HasRelationship(targetId);
    }

    public bool TryGetRelationship(ulong sourceId, ulong targetId, out RelationshipInstance? relationship)
    {
        if (_layers.TryGetValue(sourceId, out var layer))
        {
            return layer.TryGet(targetId, out relationship);
        }

        relationship = null;
        return false;
    }

    public RelationshipInstance GetOrCreateRelationship(ulong sourceId, ulong targetId, DateTime simulationTime)
    {
        var layer = GetOrCreateLayer(sourceId);
        var relationship = layer.GetOrCreate(targetId, out var created);

        if (created)
        {
            TotalRelationshipCount++;
        }

        // MinValue marks a relationship that has never been stimulated; both times start at first
        // contact so later elapsed-time measurements do not run from DateTime.MinValue.
        if (relationship.LastStimulusTime == DateTime.MinValue)
        {
            relationship.LastStimulusTime = simulationTime;
            relationship.LastStateChangeTime = simulationTime;
        }

        if (relationship.FirstInteractionTime == DateTime.MinValue)
        {
            relationship.FirstInteractionTime = simulationTime;
        }

        // Reassigned on every call, not only when the relationship is created.
        relationship.SocialThreatConfig = _socialThreatConfig;
        // The index holds a HashSet, so repeated calls for the same pair add nothing.
        TrackReverseIndex(sourceId, targetId);
        EnsureMemoryConfigured(relationship);

        return relationship;
    }

    public void EnsureMemoryConfigured(RelationshipInstance relationship)
    {
        // Memory is created once; an existing memory is kept as is, and disabling memory does not
        // remove it.
        if (_memoryConfig.Enabled && relationship.Memory == null)
        {
            relationship.Memory = new RelationshipMemory(_memoryConfig.MaxEntries);
        }
    }

    public void TrackActive(
        RelationshipInstance relationship,
        DateTime simulationTime,
        DecayConfig decayConfig)
    {
        var key = (relationship.SourceId, relationship.TargetId);
        // Membership follows activity alone: an active relationship is added or overwritten, and
        // an inactive one is removed, which does nothing if it was never tracked.
        if (relationship.HasSocialActivity(simulationTime, decayConfig))
        {
            _activeRelationships[key] = relationship;
            return;
        }

        _activeRelationships.Remove(key);
    }

    public void DecayActive(
        DateTime now,
        DecayConfig decayConfig,
        Action<RelationshipInstance, RelationshipStateType, EmotionalAffinity, float> onChanged)
    {
        if (_activeRelationships.Count == 0)
        {
            return;
        }

        _deactivationBuffer.Clear();
        foreach (var relationship in _activeRelationships.Values)
        {
            var oldState = relationship.State;
            var oldEmotions = relationship.Emotions;
            var oldThreat = relationship.Threat;
            relationship.Decay(now, decayConfig);

            // A change is reported when the state or the emotions differ, or when the threat moved
            // by more than BroadcastThreatEpsilon; with an epsilon of 0.01, a move from 0.50 to
            // 0.505 is not reported. The cache is invalidated before the callback runs.
            if (oldState != relationship.State
                || oldEmotions != relationship.Emotions
                || Math.Abs(oldThreat - relationship.Threat)
                > _observationConfig.BroadcastThreatEpsilon)
            {
                InvalidateThreatCache(relationship.SourceId);
                onChanged(relationship, oldState, oldEmotions, oldThreat);
            }

            // A relationship that has gone quiet is still decayed on this pass and then leaves the
            // set; only TrackActive can add it again.
            if (!relationship.HasSocialActivity(now, decayConfig))
            {
                _deactivationBuffer.Add(relationship);
            }
        }

        foreach (var relationship in _deactivationBuffer)
        {
            _activeRelationships.Remove((relationship.SourceId, relationship.TargetId));
        }
    }

    public void InvalidateThreatCache(ulong sourceId)
    {
        if (_layers.TryGetValue(sourceId, out var layer))
        {
            layer.InvalidateThreatCache();
        }
    }

    public void InvalidateThreatCachesForSignal(Signal signal)
    {
        InvalidateThreatCache(signal.GetSourceId());
        if (signal.GetTargetId() is { } targetId)
        {
            InvalidateThreatCache(targetId);
        }
    }

    public bool TryGetInboundSources(ulong targetId, out HashSet<ulong>? sources)
    {
        return _reverseIndex.TryGetValue(targetId, out sources);
    }

    public void Clear()
    {
        _layers.Clear();
        _activeRelationships.Clear();
        _reverseIndex.Clear();
        _deactivationBuffer.Clear();
        TotalRelationshipCount = 0;
    }

    public int CountNonEmptyLayers()
    {
        var count = 0;
        foreach (var layer in _layers.Values)
        {
            if (layer.Count > 0)
            {
                count++;
            }
        }

        return count;
    }

    public void RemoveEntity(ulong entityId)
    {
        var removedCount = 0;

        if (_layers.TryGetValue(entityId, out var outboundLayer))
        {
            // Active entries are removed and the count is taken while the outbound layer is still
            // at hand.
            foreach (var relationship in outboundLayer.Values)
            {
                _activeRelationships.Remove((relationship.SourceId, relationship.TargetId));
            }

            removedCount += outboundLayer.Count;
            _layers.Remove(entityId);

            // The layer object keeps its relationships after its dictionary entry is removed, so
            // its targets can still be unlinked; each target's source set loses this entity, and
            // an empty set is deleted.
            foreach (var relationship in outboundLayer.Values)
            {
                if (_reverseIndex.TryGetValue(relationship.TargetId, out var sources))
                {
                    sources.Remove(entityId);
                    if (sources.Count == 0)
                    {
                        _reverseIndex.Remove(relationship.TargetId);
                    }
                }
            }
        }

        if (_reverseIndex.TryGetValue(entityId, out var inboundSources))
        {
            foreach (var sourceId in new List<ulong>(inboundSources))
            {
                if (_layers.TryGetValue(sourceId, out var layer))
                {
                    if (layer.TryGet(entityId, out var existing) && existing != null)
                    {
                        _activeRelationships.Remove((existing.SourceId, existing.TargetId));
                    }

                    // A source layer that this removal leaves empty is dropped from _layers; other
                    // layers stay even when they have no entries.
                    if (layer.Remove(entityId))
                    {
                        removedCount++;
                        if (layer.Count == 0)
                        {
                            _layers.Remove(sourceId);
                        }
                    }
                }
            }

            // The entity's own inbound entry goes last, after every source layer that pointed at
            // it has been cleaned.
            _reverseIndex.Remove(entityId);
        }

        // The floor keeps the total from going negative if more relationships are removed than
        // were counted as created.
        TotalRelationshipCount = Math.Max(0, TotalRelationshipCount - removedCount);
    }

    private void TrackReverseIndex(ulong sourceId, ulong targetId)
    {
        if (!_reverseIndex.TryGetValue(targetId, out var sources))
        {
            sources = [];
            _reverseIndex[targetId] = sources;
        }

        sources.Add(sourceId);
    }
}

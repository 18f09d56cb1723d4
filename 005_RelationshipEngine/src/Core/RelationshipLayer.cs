/*
 * Keeps one owner's outgoing relationships keyed by target id and hands them out sorted by threat.
 * GetOrCreate builds each new instance with the owner as source, the MinValue start time and the
 * layer's shared configs. GetByThreat caches its sorted list until the cache is invalidated.
 * Adding or removing an entry invalidates it, but a threat change made on an instance is not seen
 * until InvalidateThreatCache is called.
 */
namespace RelationshipEngine.Core;

sealed class RelationshipLayer
{
    readonly Dictionary<ulong, RelationshipInstance> _relations = new();
    readonly ulong _ownerId;
    readonly RelationshipStateConfig _stateConfig;
    readonly RelationshipObservationConfig _observationConfig;
    /// <summary>
    /// Null until first built and after Clear; it is reused while _threatCacheDirty is false.
    /// </summary>
    List<RelationshipInstance> _threatCache;
    bool _threatCacheDirty;

    /// <summary>
    /// Configs are not checked here; a null one surfaces as ArgumentNullException from the
    /// RelationshipInstance constructor on the first GetOrCreate.
    /// </summary>
    public RelationshipLayer(ulong ownerId, RelationshipStateConfig stateConfig, RelationshipObservationConfig observationConfig)
    {
        _ownerId = ownerId;
        _stateConfig = stateConfig;
        _observationConfig = observationConfig;
    }

    public ulong OwnerId => _ownerId;
    public int Count => _relations.Count;

    public Dictionary<ulong, RelationshipInstance>.ValueCollection Values => _relations.Values;

    public RelationshipInstance GetOrCreate(ulong targetId, out bool created)
    {
        if (_relations.TryGetValue(targetId, out RelationshipInstance? relationship))
        {
            created = false;
            return relationship;
        }

        relationship = new RelationshipInstance(
            _ownerId,
            targetId,
            DateTime.MinValue,
            _stateConfig,
            _observationConfig);
        _relations[targetId] = relationship;
        InvalidateThreatCache();
        created = true;
        return relationship;
    }

    public bool TryGet(ulong targetId, out RelationshipInstance relationship)
    {
        return _relations.TryGetValue(targetId, out relationship!);
    }

    public bool HasRelationship(ulong targetId)
    {
        return _relations.ContainsKey(targetId);
    }

    public bool Remove(ulong targetId)
    {
        bool removed = _relations.Remove(targetId);
        if (removed)
            InvalidateThreatCache();

        return removed;
    }

    /// <summary>
    /// Sorts by highest threat first, breaking ties by ascending target id. For example, threats
    /// 0.4 (id 7), 0.9 (id 5) and 0.4 (id 3) sort as 5, 3, 7. Repeated calls return the same cached
    /// list object.
    /// </summary>
    public IReadOnlyList<RelationshipInstance> GetByThreat()
    {
        if (_relations.Count == 0)
            return Array.Empty<RelationshipInstance>();

        if (_threatCache is not null && !_threatCacheDirty)
            return _threatCache;

        List<RelationshipInstance> list = new(_relations.Count);
        foreach (RelationshipInstance relation in _relations.Values)
            list.Add(relation);

        list.Sort((a, b) =>
        {
            int compare = b.Threat.CompareTo(a.Threat);
            return compare != 0 ? compare : a.TargetId.CompareTo(b.TargetId);
        });

        _threatCache = list;
        _threatCacheDirty = false;
        return list;
    }

    /// <summary>
    /// With no relations the cache is dropped, so the next non-empty query rebuilds it.
    /// </summary>
    public void InvalidateThreatCache()
    {
        if (_relations.Count == 0)
        {
            _threatCache = null;
            _threatCacheDirty = false;
            return;
        }

        _threatCacheDirty = true;
    }

    public void Clear()
    {
        _relations.Clear();
        _threatCache = null;
        _threatCacheDirty = false;
    }
}

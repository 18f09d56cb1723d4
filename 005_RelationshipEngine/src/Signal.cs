/*
 * Abstract base for engine signals. It holds the type, timestamp, priority and processing flags,
 * plus an identity Guid that is assigned lazily. Subclasses supply the source and target ids and
 * may override Apply, which does nothing by default.
 */
using System;
using RelationshipEngine.Social;

namespace RelationshipEngine;

/// <summary>
/// Base class for all signals recorded by the engine.
/// </summary>
public abstract class Signal
{
    private Guid _id;

    public abstract ulong GetSourceId();
    public abstract ulong? GetTargetId();

    public SignalType Type { get; }
    public DateTime Timestamp { get; internal set; }
    public Guid Id => _id;
    public int Priority { get; set; }
    public bool IsProcessed { get; internal set; }
    public bool StoreInHistory { get; set; } = true;

    protected Signal(SignalType type)
    {
        Type = type;
        Timestamp = DateTime.UnixEpoch;
        _id = Guid.Empty;
        Priority = 0;
        IsProcessed = false;
    }

    /// <summary>
    /// The identity stays empty until the first call; after that, calls do nothing. Explicitly
    /// passing Guid.Empty throws.
    /// </summary>
    internal void EnsureIdentityAllocated(Guid? identity = null)
    {
        if (_id != Guid.Empty)
            return;

        _id = identity ?? Guid.NewGuid();
        if (_id == Guid.Empty)
            throw new InvalidOperationException("A generated signal identity cannot be empty.");
    }

    public virtual void Apply(Core.ISocialRelationshipEngine engine)
    {
    }
}

/*
 * Defines three v1 signals, each with a fixed SignalType and with EntityId as its source. The
 * target differs: the spawner, the instigator, or none. Only StatusChangeSignal does something in
 * Apply, by sending the new status to the engine.
 */
using RelationshipEngine.Core;
using RelationshipEngine.GameFramework;
using RelationshipEngine.Social;

namespace RelationshipEngine;

/// <summary>
/// v1 Spawn signal for entity spawns.
/// </summary>
public class SpawnSignal : Signal
{
    public ulong EntityId { get; }
    public ulong SpawnerId { get; }
    public string EntityType { get; }
    public int FactionId { get; }

    public SpawnSignal(
        ulong entityId,
        ulong spawnerId = 0,
        string entityType = "unit",
        int factionId = 0) 
        : base(SignalType.Spawn)
    {
        EntityId = entityId;
        SpawnerId = spawnerId;
        // A null entity type falls back to "unit", the same value as the parameter default.
        EntityType = entityType ?? "unit";
        FactionId = factionId;
    }

    public override ulong GetSourceId() => EntityId;
    /// <summary>
    /// A spawner id of 0 means there is no spawner, which gives a null target.
    /// EntityLifecycleManager.Spawn always passes 0.
    /// </summary>
    public override ulong? GetTargetId() => SpawnerId == 0 ? null : SpawnerId;
}

/// <summary>
/// v1 FactionChange signal for faction changes.
/// </summary>
public class FactionChangeSignal : Signal
{
    public ulong EntityId { get; }
    public int OldFactionId { get; }
    public int NewFactionId { get; }
    public FactionChangeReason Reason { get; }
    public ulong? InstigatorId { get; }

    public FactionChangeSignal(
        ulong entityId,
        int oldFactionId,
        int newFactionId,
        FactionChangeReason reason,
        ulong? instigatorId = null)
        : base(SignalType.FactionChange)
    {
        EntityId = entityId;
        OldFactionId = oldFactionId;
        NewFactionId = newFactionId;
        Reason = reason;
        InstigatorId = instigatorId;
    }

    public override ulong GetSourceId() => EntityId;
    /// <summary>
    /// A null instigator means the signal has no target.
    /// </summary>
    public override ulong? GetTargetId() => InstigatorId;

    /// <summary>
    /// This override is empty, so applying a faction change changes nothing in the engine.
    /// </summary>
    public override void Apply(Core.ISocialRelationshipEngine engine)
    {
    }
}

/// <summary>
/// v1 StatusChange signal for status transitions.
/// </summary>
public class StatusChangeSignal : Signal
{
    public ulong EntityId { get; }
    public StatusTag PreviousStatus { get; }
    public StatusTag NewStatus { get; }

    public StatusChangeSignal(
        ulong entityId,
        StatusTag newStatus,
        StatusTag previousStatus = StatusTag.None)
        : base(SignalType.StatusChange)
    {
        EntityId = entityId;
        NewStatus = newStatus;
        PreviousStatus = previousStatus;
    }

    public override ulong GetSourceId() => EntityId;
    public override ulong? GetTargetId() => null;
    
    public override void Apply(Core.ISocialRelationshipEngine engine)
    {
        // Only NewStatus reaches the engine; PreviousStatus is carried on the signal but not used
        // here.
        engine.UpdateEntityStatus(EntityId, NewStatus);
    }
}

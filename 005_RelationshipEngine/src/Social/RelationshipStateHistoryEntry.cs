using System;

namespace RelationshipEngine.Social;

/// <summary>Records a relationship state at a point in time.</summary>
public readonly record struct RelationshipStateHistoryEntry(
    RelationshipStateType State,
    DateTime Time);

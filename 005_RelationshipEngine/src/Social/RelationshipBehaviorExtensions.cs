/*
 * Adds GetBehaviorHint to a relationship view, which passes an optional personality to
 * RelationshipBehaviorHintCalculator, and to an engine by source and target ids.
 */
using System;
using RelationshipEngine.Core;

namespace RelationshipEngine.Social;

public static class RelationshipBehaviorExtensions
{
    public static RelationshipBehaviorHint GetBehaviorHint(
        this RelationshipView relationship,
        Personality? personality = null)
    {
        ArgumentNullException.ThrowIfNull(relationship);
        return RelationshipBehaviorHintCalculator.Calculate(relationship, personality);
    }

    public static RelationshipBehaviorHint GetBehaviorHint(
        this ISocialRelationshipEngine engine,
        ulong sourceId,
        ulong targetId)
    {
        ArgumentNullException.ThrowIfNull(engine);
        // A missing pair throws InvalidOperationException instead of returning a default hint.
        if (!engine.TryCalculateHint(sourceId, targetId, null, out var hint))
        {
            throw new InvalidOperationException($"Relationship {sourceId}->{targetId} does not exist.");
        }

        return hint;
    }
}

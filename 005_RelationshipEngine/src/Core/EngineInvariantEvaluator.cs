/*
 * Checks a relationship-engine snapshot against a fixed set of consistency rules and gathers every
 * breach into a report instead of stopping at the first one. The engine overload asks the engine
 * for a snapshot and passes it to the snapshot overload. That overload runs the stats checks and
 * then the per-relationship checks, and both append to one shared violation list. The report is
 * marked as passed only when that list ends up empty, so its flag and violation count always
 * agree.
 */
using RelationshipEngine.Social;

namespace RelationshipEngine.Core;

public static class EngineInvariantEvaluator
{
    public static EngineInvariantReport Evaluate(ISocialRelationshipEngine engine)
    {
        ArgumentNullException.ThrowIfNull(engine);
        // Every check after this point reads the snapshot returned here, not the live engine.
        return Evaluate(engine.CreateSnapshot());
    }

    public static EngineInvariantReport Evaluate(EngineSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        var violations = new List<EngineInvariantViolation>();
        ValidateStats(snapshot, violations);
        ValidateRelationships(snapshot.Relationships, violations);

        return new EngineInvariantReport(
            Passed: violations.Count == 0,
            RelationshipCount: snapshot.Relationships.Length,
            ViolationCount: violations.Count,
            Violations: violations);
    }

    private static void ValidateStats(EngineSnapshot snapshot, List<EngineInvariantViolation> violations)
    {
        // The total must equal the array length exactly, and duplicate edges count toward that
        // length.
        if (snapshot.Stats.TotalRelationshipCount != snapshot.Relationships.Length)
        {
            violations.Add(new EngineInvariantViolation(
                RuleKey: "stats.total_relationship_count_mismatch",
                Message: $"Stats total relationship count {snapshot.Stats.TotalRelationshipCount} does not match snapshot relationship count {snapshot.Relationships.Length}.",
                SourceId: null,
                TargetId: null));
        }

        if (snapshot.Stats.ActiveRelationshipCount < 0)
        {
            violations.Add(new EngineInvariantViolation(
                RuleKey: "stats.active_negative",
                Message: $"Active relationship count must be non-negative, found {snapshot.Stats.ActiveRelationshipCount}.",
                SourceId: null,
                TargetId: null));
            // Returning here skips the active-exceeds-total check, so a negative active count
            // reports one stats violation for this rule rather than two.
            return;
        }

        if (snapshot.Stats.ActiveRelationshipCount > snapshot.Relationships.Length)
        {
            violations.Add(new EngineInvariantViolation(
                RuleKey: "stats.active_exceeds_total",
                Message: $"Active relationship count {snapshot.Stats.ActiveRelationshipCount} exceeds total relationships {snapshot.Relationships.Length}.",
                SourceId: null,
                TargetId: null));
        }
    }

    private static void ValidateRelationships(RelationshipSnapshot[] relationships, List<EngineInvariantViolation> violations)
    {
        // The key is an ordered pair, so A->B and B->A count as separate edges. Only an exact
        // repeat is flagged, and a pair seen three times produces two violations.
        var edges = new HashSet<(ulong SourceId, ulong TargetId)>();
        for (var i = 0; i < relationships.Length; i++)
        {
            var relationship = relationships[i];
            var edge = (relationship.SourceId, relationship.TargetId);
            if (!edges.Add(edge))
            {
                violations.Add(new EngineInvariantViolation(
                    RuleKey: "relationship.duplicate_edge",
                    Message: $"Duplicate relationship edge {relationship.SourceId}->{relationship.TargetId}.",
                    SourceId: relationship.SourceId,
                    TargetId: relationship.TargetId));
            }

            // Range checks run for every entry, duplicates included, and before the history check,
            // so a relationship with an empty history still reports its range problems.
            ValidateFiniteRange("state_strength", relationship.StateStrength, 0f, 1f, relationship, violations);
            // With float.MaxValue as the ceiling, this rule in practice rejects only negative, NaN
            // or infinite threat values.
            ValidateFiniteRange("threat", relationship.Threat, 0f, float.MaxValue, relationship, violations);
            ValidateFiniteRange("metric.bond", relationship.Metrics.Bond, 0f, 1f, relationship, violations);
            ValidateFiniteRange("metric.trust", relationship.Metrics.Trust, 0f, 1f, relationship, violations);
            ValidateFiniteRange("metric.fear", relationship.Metrics.Fear, 0f, 1f, relationship, violations);
            ValidateFiniteRange("metric.respect", relationship.Metrics.Respect, 0f, 1f, relationship, violations);
            ValidateFiniteRange("metric.gratitude", relationship.Metrics.Gratitude, 0f, 1f, relationship, violations);
            ValidateFiniteRange("metric.anger", relationship.Metrics.Anger, 0f, 1f, relationship, violations);
            ValidateFiniteRange("metric.suspicion", relationship.Metrics.Suspicion, 0f, 1f, relationship, violations);

            if (relationship.StateHistory.Length == 0)
            {
                violations.Add(new EngineInvariantViolation(
                    RuleKey: "relationship.state_history_empty",
                    Message: "State history must contain at least one entry.",
                    SourceId: relationship.SourceId,
                    TargetId: relationship.TargetId));
                // Skipping ahead is required because [^1] on an empty array would throw
                // IndexOutOfRangeException.
                continue;
            }

            // Only the newest history entry is compared with the current state, and earlier
            // entries are never checked.
            var tail = relationship.StateHistory[^1];
            if (tail.State != relationship.State)
            {
                violations.Add(new EngineInvariantViolation(
                    RuleKey: "relationship.state_history_tail_mismatch",
                    Message: $"Latest state history entry ({tail.State}) does not match current state ({relationship.State}).",
                    SourceId: relationship.SourceId,
                    TargetId: relationship.TargetId));
            }
        }
    }

    private static void ValidateFiniteRange(
        string key,
        float value,
        float min,
        float max,
        RelationshipSnapshot relationship,
        List<EngineInvariantViolation> violations)
    {
        // Both bounds are inclusive, so 0 and 1 pass while 1.0001 fails. IsFinite rejects NaN and
        // both infinities.
        if (float.IsFinite(value) && value >= min && value <= max)
        {
            return;
        }

        // The key is built into the rule name, so "metric.trust" becomes
        // "relationship.metric.trust_out_of_range". A [0, 1] range prints as "[0, 1]".
        violations.Add(new EngineInvariantViolation(
            RuleKey: $"relationship.{key}_out_of_range",
            Message: $"{key} must be finite and within [{min:0.###}, {max:0.###}], found {value}.",
            SourceId: relationship.SourceId,
            TargetId: relationship.TargetId));
    }
}

/*
 * Compares a starting and ending engine snapshot from one authored scene and turns the differences
 * into balance findings, an overall status, a summary and up to three recommendations. Evaluate is
 * the only public entry point. It picks a fixed threshold set by profile and derives counts and
 * ratios: edges changed, witness updates, updates per event, active links per entity and the
 * hostile-or-frozen share. It then tests each value against its band and adds a finding when the
 * value falls outside it. GetChangedRelationships and HasRelationshipChanged find the moved
 * directed edges by matching source/target pairs across the two snapshots, and the class keeps no
 * state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RelationshipEngine.Core;
using RelationshipEngine.Social;

namespace RelationshipEngine.Diagnostics;

public static class BalanceAssessmentEvaluator
{
    /// <summary>
    /// These two keys are summed from PerspectiveCounts to get the witness update count; any other
    /// perspective key plays no part in the witness check.
    /// </summary>
    private const string WitnessToActorPerspective = "witnessToActor";
    private const string WitnessToTargetPerspective = "witnessToTarget";
    /// <summary>
    /// A threat or metric value counts as changed only if it moves by more than this, so 0.5000 to
    /// 0.5004 is unchanged while 0.5000 to 0.5006 is changed.
    /// </summary>
    private const float MetricEpsilon = 0.0005f;

    public static BalanceAssessment Evaluate(BalanceAssessmentInput input)
    {
        // The snapshots and perspective counts are dereferenced below without further null checks,
        // so a null here throws ArgumentNullException up front.
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(input.InitialSnapshot);
        ArgumentNullException.ThrowIfNull(input.FinalSnapshot);
        ArgumentNullException.ThrowIfNull(input.PerspectiveCounts);

        BalanceThresholds thresholds = GetThresholds(input.Profile);
        // Negative counts are clamped to zero so the derived ratios cannot go negative.
        int authoredEvents = Math.Max(0, input.AuthoredEvents);
        int relationshipUpdates = Math.Max(0, input.RelationshipUpdates);
        int witnessRelevantUpdates = GetCount(input.PerspectiveCounts, WitnessToActorPerspective) +
                                     GetCount(input.PerspectiveCounts, WitnessToTargetPerspective);
        // With no authored events the ratio falls back to the raw update count, but both ratio
        // checks require authoredEvents > 0, so that value is never reported; 7 updates over 2
        // events gives 3.5.
        float updatesPerEvent = authoredEvents > 0 ? (float)relationshipUpdates / authoredEvents : relationshipUpdates;
        int entityCount = ResolveEntityCount(input.FinalSnapshot);
        // For example, 6 active links among 5 entities gives 1.2, which is inside every profile's
        // band.
        float activeLinksPerUnit = entityCount > 0 ? (float)input.FinalSnapshot.Stats.ActiveRelationshipCount / entityCount : 0f;
        List<RelationshipSnapshot> changedRelationships = GetChangedRelationships(input.InitialSnapshot, input.FinalSnapshot);
        // The caller's count can raise the diffed count but never lower it, so an input of 1 with
        // 3 diffed edges gives 3; only the low-spread check uses this merged value.
        int changedRelationshipCount = Math.Max(Math.Max(0, input.ChangedRelationships), changedRelationships.Count);
        // Only changed edges are counted, judged by their final state, and an edge that is both
        // frozen and hostile counts once.
        int hostileOrFrozenCount = changedRelationships.Count(relationship =>
            relationship.IsFrozen ||
            relationship.State is RelationshipStateType.Hostile or RelationshipStateType.Rage);
        float hostileOrFrozenRatio = changedRelationships.Count > 0 ? (float)hostileOrFrozenCount / changedRelationships.Count : 0f;

        List<BalanceFinding> findings = new List<BalanceFinding>();

        // Each check below is independent and adds at most one finding, so the findings list
        // follows the order of the checks.
        if (changedRelationshipCount < thresholds.MinChangedRelationships)
        {
            findings.Add(new BalanceFinding(
                Id: "low-edge-spread",
                Severity: BalanceFindingSeverity.Warning,
                Title: "Low Edge Spread",
                Detail: $"Only {changedRelationshipCount.ToString(System.Globalization.CultureInfo.InvariantCulture)} relationship edge(s) moved; " +
                        $"{DescribeProfile(input.Profile)} scenes should usually move at least {thresholds.MinChangedRelationships.ToString(System.Globalization.CultureInfo.InvariantCulture)}.",
                Recommendation: "Add another reacting participant, visible witness, or second authored beat so more directed edges move."));
        }

        // Fires only when witnesses were authored but neither witness perspective key recorded an
        // update.
        if (input.PotentialWitnessCount > 0 && witnessRelevantUpdates == 0)
        {
            findings.Add(new BalanceFinding(
                Id: "no-witness-fallout",
                Severity: BalanceFindingSeverity.Warning,
                Title: "No Witness Fallout",
                Detail: "This run authored " +
                        input.PotentialWitnessCount.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                        " witness slot(s) but recorded no witness-to-actor or witness-to-target updates.",
                Recommendation: "Raise visibility, improve attribution, or move witnesses closer so social fallout reaches observers."));
        }

        // The low and high cases exclude each other, and low is only Advisory while high is a
        // Warning; for Crowd, 7 updates from 1 event gives 7.0 > 6.5, so high fires.
        if (authoredEvents > 0 && updatesPerEvent < thresholds.MinUpdatesPerEvent)
        {
            findings.Add(new BalanceFinding(
                Id: "update-ratio-low",
                Severity: BalanceFindingSeverity.Advisory,
                Title: "Low Update Ratio",
                Detail: $"{DescribeProfile(input.Profile)} scenes normally produce at least {thresholds.MinUpdatesPerEvent.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)} " +
                        $"relationship updates per authored event; this run produced {updatesPerEvent.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)}.",
                Recommendation: "Increase witness reach, add a follow-up beat, or use a stronger authored profile so each event moves more than one edge."));
        }
        else if (authoredEvents > 0 && updatesPerEvent > thresholds.MaxUpdatesPerEvent)
        {
            findings.Add(new BalanceFinding(
                Id: "update-ratio-high",
                Severity: BalanceFindingSeverity.Warning,
                Title: "High Update Ratio",
                Detail: $"{DescribeProfile(input.Profile)} scenes usually stay below {thresholds.MaxUpdatesPerEvent.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)} " +
                        $"relationship updates per authored event; this run produced {updatesPerEvent.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)}.",
                Recommendation: "Reduce witness reach, split the scene into smaller beats, or lower magnitude so one authored event does not over-splash the graph."));
        }

        // One finding covers both ends of the density band, and isLow picks its id and
        // recommendation; the check is skipped when there are no entities, since density is then
        // 0.
        if (entityCount > 0 &&
            (activeLinksPerUnit < thresholds.MinActiveLinksPerUnit ||
             activeLinksPerUnit > thresholds.MaxActiveLinksPerUnit))
        {
            bool isLow = activeLinksPerUnit < thresholds.MinActiveLinksPerUnit;
            findings.Add(new BalanceFinding(
                Id: isLow ? "active-link-density-low" : "active-link-density-high",
                Severity: BalanceFindingSeverity.Warning,
                Title: "Active Link Density Out Of Band",
                Detail: $"{DescribeProfile(input.Profile)} scenes usually stay between " +
                        $"{thresholds.MinActiveLinksPerUnit.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)} and " +
                        $"{thresholds.MaxActiveLinksPerUnit.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)} active links per unit; " +
                        $"this run landed at {activeLinksPerUnit.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}.",
                Recommendation: isLow
                    ? "Add another social beat, increase witness reach, or seed one more meaningful baseline relationship."
                    : "Trim extra witnesses, reduce crowd size, or simplify the authored setup so fewer links stay hot at once."));
        }

        // The minimum edge count keeps a tiny sample from raising the Critical finding: for
        // Combat, 2 hostile changed edges is 100% but below the minimum of 3, so nothing fires,
        // while 5 of 5 gives 1.0 > 0.8 and fires.
        if (changedRelationships.Count >= thresholds.MinChangedRelationshipsForSaturation &&
            hostileOrFrozenRatio > thresholds.MaxHostileOrFrozenRatio)
        {
            findings.Add(new BalanceFinding(
                Id: "hostility-freeze-saturation",
                Severity: BalanceFindingSeverity.Critical,
                Title: "Hostility / Freeze Saturation",
                Detail: $"{DescribeProfile(input.Profile)} scenes should keep hostile-or-frozen changed edges below " +
                        $"{(thresholds.MaxHostileOrFrozenRatio * 100f).ToString("0", System.Globalization.CultureInfo.InvariantCulture)}%; " +
                        $"this run reached {(hostileOrFrozenRatio * 100f).ToString("0", System.Globalization.CultureInfo.InvariantCulture)}%.",
                Recommendation: "Reduce stacked hostility, soften betrayal escalation, or add stabilizing support so the whole scene does not collapse into frozen or rage-heavy outcomes."));
        }

        // The critical count drives both the status and the Alert summary text.
        int criticalCount = findings.Count(finding => finding.Severity == BalanceFindingSeverity.Critical);
        // Any Critical finding makes the status Alert. Only Warning or Advisory findings make it
        // Review, and no findings makes it Stable.
        BalanceAssessmentStatus status = findings.Count == 0
            ? BalanceAssessmentStatus.Stable
            : criticalCount > 0
                ? BalanceAssessmentStatus.Alert
                : BalanceAssessmentStatus.Review;

        // The summary wording follows the status, and only the Alert form reports the critical
        // count.
        string summary = status switch
        {
            BalanceAssessmentStatus.Stable => $"{DescribeProfile(input.Profile)} balance stayed within the expected bands.",
            BalanceAssessmentStatus.Alert => $"{DescribeProfile(input.Profile)} balance needs attention. {findings.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)} finding(s) fired, including {criticalCount.ToString(System.Globalization.CultureInfo.InvariantCulture)} critical issue(s).",
            _ => $"{DescribeProfile(input.Profile)} balance warrants review. {findings.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)} finding(s) fired."
        };

        // Recommendations are ranked Critical, then Warning, then Advisory, with ties broken by
        // title ignoring case; identical texts collapse before three are taken, so fewer come back
        // when fewer distinct ones exist.
        string[] topRecommendations = findings
            .OrderByDescending(finding => GetSeverityRank(finding.Severity))
            .ThenBy(finding => finding.Title, StringComparer.OrdinalIgnoreCase)
            .Select(finding => finding.Recommendation)
            .Distinct(StringComparer.Ordinal)
            .Take(3)
            .ToArray();

        return new BalanceAssessment(
            input.Profile,
            status,
            summary,
            findings.Count,
            criticalCount,
            findings,
            topRecommendations);
    }

    /// <summary>
    /// A missing key reads as zero, and a negative stored count is clamped to zero.
    /// </summary>
    private static int GetCount(IReadOnlyDictionary<string, int> values, string key)
        => values.TryGetValue(key, out int count) ? Math.Max(0, count) : 0;

    /// <summary>
    /// Uses the snapshot's entity stat when it is positive; otherwise it counts the distinct ids
    /// that appear as a source or target, so edges 1→2 and 2→3 give 3 and an entity with no edges
    /// is not counted.
    /// </summary>
    private static int ResolveEntityCount(EngineSnapshot snapshot)
    {
        if (snapshot.Stats.EntityCount > 0)
        {
            return snapshot.Stats.EntityCount;
        }

        return snapshot.Relationships
            .SelectMany(relationship => new[] { relationship.SourceId, relationship.TargetId })
            .Distinct()
            .Count();
    }

    /// <summary>
    /// Before-edges are keyed by directed pair, and an edge that is new in the final snapshot
    /// counts as changed; edges present only in the initial snapshot are not reported, and a
    /// duplicate pair in the initial snapshot makes ToDictionary throw.
    /// </summary>
    private static List<RelationshipSnapshot> GetChangedRelationships(EngineSnapshot before, EngineSnapshot after)
    {
        Dictionary<(ulong SourceId, ulong TargetId), RelationshipSnapshot> beforeByKey =
            before.Relationships.ToDictionary(GetRelationshipKey);

        List<RelationshipSnapshot> changed = new List<RelationshipSnapshot>();
        foreach (RelationshipSnapshot afterRelationship in after.Relationships)
        {
            (ulong SourceId, ulong TargetId) key = GetRelationshipKey(afterRelationship);
            if (!beforeByKey.TryGetValue(key, out RelationshipSnapshot? beforeRelationship) ||
                HasRelationshipChanged(beforeRelationship, afterRelationship))
            {
                changed.Add(afterRelationship);
            }
        }

        return changed;
    }

    /// <summary>
    /// State, emotions and the frozen flag are compared exactly first; then threat and the seven
    /// metrics are compared with the epsilon tolerance.
    /// </summary>
    private static bool HasRelationshipChanged(RelationshipSnapshot before, RelationshipSnapshot after)
    {
        if (before.State != after.State ||
            before.Emotions != after.Emotions ||
            before.IsFrozen != after.IsFrozen)
        {
            return true;
        }

        if (Math.Abs(before.Threat - after.Threat) > MetricEpsilon)
        {
            return true;
        }

        return Math.Abs(before.Metrics.Bond - after.Metrics.Bond) > MetricEpsilon ||
               Math.Abs(before.Metrics.Trust - after.Metrics.Trust) > MetricEpsilon ||
               Math.Abs(before.Metrics.Fear - after.Metrics.Fear) > MetricEpsilon ||
               Math.Abs(before.Metrics.Respect - after.Metrics.Respect) > MetricEpsilon ||
               Math.Abs(before.Metrics.Gratitude - after.Metrics.Gratitude) > MetricEpsilon ||
               Math.Abs(before.Metrics.Anger - after.Metrics.Anger) > MetricEpsilon ||
               Math.Abs(before.Metrics.Suspicion - after.Metrics.Suspicion) > MetricEpsilon;
    }

    /// <summary>
    /// The key keeps direction, so (1,2) and (2,1) are separate edges.
    /// </summary>
    private static (ulong SourceId, ulong TargetId) GetRelationshipKey(RelationshipSnapshot relationship)
        => (relationship.SourceId, relationship.TargetId);

    /// <summary>
    /// Any profile value not listed here is described as Combat.
    /// </summary>
    private static string DescribeProfile(BalanceAssessmentProfile profile)
        => profile switch
        {
            BalanceAssessmentProfile.Support => "Support",
            BalanceAssessmentProfile.Crowd => "Crowd",
            BalanceAssessmentProfile.TrustBreak => "Trust-break",
            _ => "Combat"
        };

    /// <summary>
    /// Used only to order recommendations; Advisory and any unlisted severity share rank 1.
    /// </summary>
    private static int GetSeverityRank(BalanceFindingSeverity severity)
        => severity switch
        {
            BalanceFindingSeverity.Critical => 3,
            BalanceFindingSeverity.Warning => 2,
            _ => 1
        };

    /// <summary>
    /// Any unlisted profile gets the last threshold set, which matches the Combat label. TrustBreak
    /// tolerates a hostile-or-frozen share of up to 0.85, while Support allows only 0.4.
    /// </summary>
    private static BalanceThresholds GetThresholds(BalanceAssessmentProfile profile)
        => profile switch
        {
            BalanceAssessmentProfile.Support =>
                new BalanceThresholds(
                    MinChangedRelationships: 2,
                    MinChangedRelationshipsForSaturation: 2,
                    MinUpdatesPerEvent: 1f,
                    MaxUpdatesPerEvent: 4.5f,
                    MinActiveLinksPerUnit: 0.35f,
                    MaxActiveLinksPerUnit: 1.3f,
                    MaxHostileOrFrozenRatio: 0.4f),
            BalanceAssessmentProfile.Crowd =>
                new BalanceThresholds(
                    MinChangedRelationships: 3,
                    MinChangedRelationshipsForSaturation: 3,
                    MinUpdatesPerEvent: 1.8f,
                    MaxUpdatesPerEvent: 6.5f,
                    MinActiveLinksPerUnit: 0.55f,
                    MaxActiveLinksPerUnit: 1.8f,
                    MaxHostileOrFrozenRatio: 0.45f),
            BalanceAssessmentProfile.TrustBreak =>
                new BalanceThresholds(
                    MinChangedRelationships: 2,
                    MinChangedRelationshipsForSaturation: 3,
                    MinUpdatesPerEvent: 1.4f,
                    MaxUpdatesPerEvent: 5.5f,
                    MinActiveLinksPerUnit: 0.4f,
                    MaxActiveLinksPerUnit: 1.6f,
                    MaxHostileOrFrozenRatio: 0.85f),
            _ =>
                new BalanceThresholds(
                    MinChangedRelationships: 2,
                    MinChangedRelationshipsForSaturation: 3,
                    MinUpdatesPerEvent: 1.3f,
                    MaxUpdatesPerEvent: 5.5f,
                    MinActiveLinksPerUnit: 0.4f,
                    MaxActiveLinksPerUnit: 1.6f,
                    MaxHostileOrFrozenRatio: 0.8f)
        };

    /// <summary>
    /// All checks compare with strict &lt; or &gt;, so a value exactly on a bound raises no
    /// finding; for example, 2 changed edges with a minimum of 2 passes.
    /// </summary>
    private sealed record BalanceThresholds(
        int MinChangedRelationships,
        int MinChangedRelationshipsForSaturation,
        float MinUpdatesPerEvent,
        float MaxUpdatesPerEvent,
        float MinActiveLinksPerUnit,
        float MaxActiveLinksPerUnit,
        float MaxHostileOrFrozenRatio);
}

/*
 * Turns a list of simulation trace entries into commentary lines prefixed with "Analyst:", one for
 * each entry that yields a non-blank description. Build walks the trace in order and passes each
 * entry to TryDescribe, which picks a Describe method by the entry's kind. Those methods return an
 * empty string to drop an entry whose required ids or before/after values are missing, or whose
 * change is too small. Entity labels come from the optional resolver given to the constructor.
 * Numbers are formatted with the invariant culture, so the text does not depend on the current
 * culture.
 */
namespace RelationshipEngine.Diagnostics;

using System.Globalization;

/// <summary>
/// Translates canonical simulation trace steps into readable developer commentary.
/// This layer dramatizes the existing trace surface instead of proposing new model
/// authority, so the narrated output stays closer to the one-way pipeline spine.
/// </summary>
public sealed class SimulationNarrator
{
    /// <summary>
    /// Optional. When it is null, or when it returns null for an id, DescribeEntity falls back to
    /// "Entity {id}".
    /// </summary>
    private readonly Func<ulong, string>? _entityNameResolver;

    /// <summary>
    /// Creates an enriched narrator. Identity naming remains diagnostic-only and
    /// should be backed by authored/query-owned entity labels rather than becoming
    /// model authority.
    /// </summary>
    public SimulationNarrator(Func<ulong, string>? entityNameResolver = null)
    {
        _entityNameResolver = entityNameResolver;
    }
    /// <summary>
    /// Example:
    /// <code>
    /// IReadOnlyList&lt;string&gt; commentary = new SimulationNarrator().Build(trace);
    /// </code>
    /// </summary>
    public IReadOnlyList<string> Build(IReadOnlyList<SimulationTraceEntry> trace)
    {
        ArgumentNullException.ThrowIfNull(trace);

        // The trace count is only an upper bound, because skipped entries add nothing. An empty
        // trace yields an empty list.
        var commentary = new List<string>(trace.Count);
        for (var index = 0; index < trace.Count; index++)
        {
            // Order of the output follows the trace order, minus any entries that TryDescribe
            // rejects.
            if (TryDescribe(trace[index], out var line))
            {
                commentary.Add($"Analyst: {line}");
            }
        }

        return commentary;
    }

    private bool TryDescribe(SimulationTraceEntry entry, out string line)
    {
        // Unknown kinds map to an empty string, which makes TryDescribe return false so that Build
        // leaves them out.
        line = entry.Kind switch
        {
            SimulationTraceKind.AuthoredEvent => DescribeAuthoredEvent(entry),
            SimulationTraceKind.SignalProcessed => DescribeSignal(entry),
            SimulationTraceKind.RelationshipChange => DescribeRelationshipChange(entry),
            SimulationTraceKind.StateTransition => DescribeStateTransition(entry),
            SimulationTraceKind.EmotionChanged => DescribeEmotionChange(entry),
            SimulationTraceKind.ThreatChanged => DescribeThreatChange(entry),
            SimulationTraceKind.FreezeChanged => DescribeFreezeChange(entry),
            SimulationTraceKind.RunCompleted => DescribeRunCompleted(entry),
            _ => string.Empty
        };

        // Whitespace-only text counts as no description, as well as the empty string.
        return !string.IsNullOrWhiteSpace(line);
    }

    private string DescribeAuthoredEvent(SimulationTraceEntry entry)
    {
        var actor = DescribeEntity(entry.SourceId);
        // Only the target is checked here. A missing SourceId still reaches DescribeEntity, which
        // renders it as "unknown".
        var target = entry.TargetId.HasValue ? DescribeEntity(entry.TargetId.Value) : "no direct target";
        var witnesses = entry.WitnessIds.Length == 0
            ? "no witnesses"
            : $"witnesses {string.Join(", ", entry.WitnessIds.Select(id => DescribeEntity(id)))}";
        var reason = string.IsNullOrWhiteSpace(entry.Reason) ? "no authored reason" : entry.Reason;
        // A missing reason shows placeholder text here, whereas relationship changes leave the
        // reason out entirely.
        return $"{FormatAt(entry.AtSeconds)} authored {entry.ProfileKey} from {actor} toward {target} with {witnesses}. Reason: {reason}.";
    }

    private string DescribeSignal(SimulationTraceEntry entry)
    {
        var actor = DescribeEntity(entry.SourceId);
        var target = entry.TargetId.HasValue ? DescribeEntity(entry.TargetId.Value) : "the world";
        return $"{FormatAt(entry.AtSeconds)} processed {entry.SignalType} for {actor} toward {target}.";
    }

    private string DescribeRelationshipChange(SimulationTraceEntry entry)
    {
        // A relationship line needs both ends of the pair. Without them the entry is dropped.
        if (!entry.SourceId.HasValue || !entry.TargetId.HasValue)
        {
            return string.Empty;
        }

        var pairLabel = $"{DescribeEntity(entry.SourceId)} -> {DescribeEntity(entry.TargetId)}";
        var perspective = DescribePerspective(entry.Perspective);
        var metrics = FormatMetricSummary(entry.Delta);
        var profile = string.IsNullOrWhiteSpace(entry.ProfileKey) ? "relationship change" : entry.ProfileKey;
        // The leading space and trailing period let the reason follow the metrics sentence
        // directly. With no reason, nothing is appended.
        var reason = string.IsNullOrWhiteSpace(entry.Reason) ? string.Empty : $" Reason: {entry.Reason}.";
        return $"{FormatAt(entry.AtSeconds)} {perspective} on {pairLabel} via {profile}. {metrics}.{reason}";
    }

    private string DescribeStateTransition(SimulationTraceEntry entry)
    {
        // All four values must be present, or the transition is dropped.
        if (!entry.SourceId.HasValue || !entry.TargetId.HasValue || !entry.BeforeState.HasValue || !entry.AfterState.HasValue)
        {
            return string.Empty;
        }

        return $"{FormatAt(entry.AtSeconds)} {DescribeEntity(entry.SourceId)} -> {DescribeEntity(entry.TargetId)} shifted from {entry.BeforeState} to {entry.AfterState}.";
    }

    private string DescribeEmotionChange(SimulationTraceEntry entry)
    {
        if (!entry.SourceId.HasValue || !entry.TargetId.HasValue || !entry.BeforeEmotions.HasValue || !entry.AfterEmotions.HasValue)
        {
            return string.Empty;
        }

        return $"{FormatAt(entry.AtSeconds)} {DescribeEntity(entry.SourceId)} -> {DescribeEntity(entry.TargetId)} emotions moved from {FormatFlags(entry.BeforeEmotions.Value)} to {FormatFlags(entry.AfterEmotions.Value)}.";
    }

    private string DescribeThreatChange(SimulationTraceEntry entry)
    {
        if (!entry.SourceId.HasValue || !entry.TargetId.HasValue || !entry.BeforeThreat.HasValue || !entry.AfterThreat.HasValue)
        {
            return string.Empty;
        }

        // Threat moves smaller than 0.02 in absolute size are dropped. For example, 0.50 -> 0.51
        // gives no line, while 0.50 -> 0.55 gives "0.5 -> 0.55".
        if (Math.Abs(entry.AfterThreat.Value - entry.BeforeThreat.Value) < 0.02f)
        {
            return string.Empty;
        }

        return $"{FormatAt(entry.AtSeconds)} {DescribeEntity(entry.SourceId)} -> {DescribeEntity(entry.TargetId)} threat shifted {FormatFloat(entry.BeforeThreat.Value)} -> {FormatFloat(entry.AfterThreat.Value)}.";
    }

    private string DescribeFreezeChange(SimulationTraceEntry entry)
    {
        if (!entry.SourceId.HasValue || !entry.TargetId.HasValue || !entry.BeforeFrozen.HasValue || !entry.AfterFrozen.HasValue)
        {
            return string.Empty;
        }

        // Only AfterFrozen picks the verb. BeforeFrozen just has to be present.
        var transition = entry.AfterFrozen.Value ? "froze" : "thawed";
        return $"{FormatAt(entry.AtSeconds)} {DescribeEntity(entry.SourceId)} -> {DescribeEntity(entry.TargetId)} {transition}.";
    }

    private string DescribeRunCompleted(SimulationTraceEntry entry)
    {
        // Message is appended as it is, so an empty or null message leaves just "run completed.".
        return $"{FormatAt(entry.AtSeconds)} run completed. {entry.Message}";
    }

    private string DescribeEntity(ulong? entityId)
    {
        if (!entityId.HasValue)
        {
            return "unknown";
        }

        // The raw id is always appended in the same form. With no resolver, id 42 renders as
        // "Entity 42 (#42)".
        var displayName = _entityNameResolver?.Invoke(entityId.Value) ?? $"Entity {entityId.Value}";
        return $"{displayName} (#{entityId.Value.ToString(CultureInfo.InvariantCulture)})";
    }

    private static string DescribePerspective(string perspective)
    {
        // The match ignores case through ToLowerInvariant, so "DirectTarget" maps too.
        // Unrecognised text passes through unchanged, and blank text becomes a generic label.
        return perspective.ToLowerInvariant() switch
        {
            "directtarget" => "direct-target fallout",
            "directactor" => "direct-actor fallout",
            "witnesstotarget" => "witness fallout toward the target",
            "witnesstoactor" => "witness fallout toward the actor",
            "decay" => "decay follow-through",
            _ => string.IsNullOrWhiteSpace(perspective) ? "relationship fallout" : perspective
        };
    }

    private static string FormatMetricSummary(RelationshipEngine.Core.SocialMetricVector delta)
    {
        // Keeps at most three components whose size is at least 0.02, largest first, with ties
        // ordered by name. For example, bond 0.1, trust -0.3, fear 0.01 and anger 0.1 give "trust
        // -0.3, anger +0.1, bond +0.1", and fear is dropped.
        var components = new[]
        {
            ("bond", delta.Bond),
            ("trust", delta.Trust),
            ("fear", delta.Fear),
            ("respect", delta.Respect),
            ("gratitude", delta.Gratitude),
            ("anger", delta.Anger),
            ("suspicion", delta.Suspicion)
        }
        .Where(component => Math.Abs(component.Item2) >= 0.02f)
        .OrderByDescending(component => Math.Abs(component.Item2))
        .ThenBy(component => component.Item1, StringComparer.Ordinal)
        .Take(3)
        .Select(component => $"{component.Item1} {FormatSignedFloat(component.Item2)}")
        .ToArray();

        // When every component falls below the threshold, a fixed phrase replaces the list.
        return components.Length == 0
            ? "metrics barely moved"
            : $"metrics moved: {string.Join(", ", components)}";
    }

    private static string FormatFlags(RelationshipEngine.Social.EmotionalAffinity value)
    {
        // A zero value is shown as "None". Any other value uses the enum's own ToString text.
        return value == 0 ? "None" : value.ToString();
    }

    private static string FormatAt(float seconds)
    {
        // Always three decimals, so 1.5 becomes "t=1.500s".
        return $"t={seconds.ToString("0.000", CultureInfo.InvariantCulture)}s";
    }

    private static string FormatSignedFloat(float value)
    {
        // Zero and positive values get an explicit plus, e.g. "+0.1". Negative values keep the
        // minus that FormatFloat already writes.
        return value >= 0 ? $"+{FormatFloat(value)}" : FormatFloat(value);
    }

    private static string FormatFloat(float value)
    {
        // Up to three decimals, with trailing zeros dropped, so 0.25 becomes "0.25" and 1.0
        // becomes "1".
        return value.ToString("0.###", CultureInfo.InvariantCulture);
    }
}

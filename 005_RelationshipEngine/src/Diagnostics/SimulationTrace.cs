/*
 * Defines init-only records for structured simulation tracing: SimulationTraceEntry holds one
 * traced event with optional indices, participants and before/after state, while
 * SimulationTraceReport bundles the run result, initial and final snapshots, the entries, an
 * analyst log and a signature.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using RelationshipEngine.Core;
using RelationshipEngine.Social;

namespace RelationshipEngine.Diagnostics;

/// <summary>
/// Typed trace entries keep archive evidence structured. Renderers may turn these into prose later,
/// but machine invariant checks should never have to scrape a log message.
/// </summary>
public sealed record SimulationTraceEntry
{
    public int Sequence { get; init; }
    public SimulationTraceKind Kind { get; init; }
    public float AtSeconds { get; init; }
    public DateTime SimulationTime { get; init; }
    /// <summary>
    /// Index fields are nullable, so an entry can leave any of them unset instead of recording a
    /// misleading zero index.
    /// </summary>
    public int? StepIndex { get; init; }
    public int? RepetitionIndex { get; init; }
    public int? GlobalEventIndex { get; init; }
    public int? TickIndexWithinRepetition { get; init; }
    public int? GlobalTickIndex { get; init; }
    public ulong? SourceId { get; init; }
    public ulong? TargetId { get; init; }
    /// <summary>
    /// Defaults to an empty array so readers can enumerate without a null check; record equality
    /// compares this array by reference, so two entries with identical witness lists are not equal.
    /// </summary>
    public ulong[] WitnessIds { get; init; } = Array.Empty<ulong>();
    public string ProfileKey { get; init; } = string.Empty;
    public string Perspective { get; init; } = string.Empty;
    public string Reason { get; init; } = string.Empty;
    public string SignalType { get; init; } = string.Empty;
    public SocialMetricVector Delta { get; init; } = default!;
    public SocialDeltaRecord? ChangeRecord { get; init; }
    /// <summary>
    /// Each Before/After pair stays null unless the entry sets it, which separates "not recorded"
    /// from a recorded default value.
    /// </summary>
    public RelationshipStateType? BeforeState { get; init; }
    public RelationshipStateType? AfterState { get; init; }
    public EmotionalAffinity? BeforeEmotions { get; init; }
    public EmotionalAffinity? AfterEmotions { get; init; }
    public float? BeforeThreat { get; init; }
    public float? AfterThreat { get; init; }
    public bool? BeforeFrozen { get; init; }
    public bool? AfterFrozen { get; init; }
    public string Message { get; init; } = string.Empty;
}

public sealed record SimulationTraceReport
{
    public required DeterministicSimulationResult Result { get; init; }
    public required EngineSnapshot InitialSnapshot { get; init; }
    public required EngineSnapshot FinalSnapshot { get; init; }
    public required IReadOnlyList<SimulationTraceEntry> Trace { get; init; }
    public required IReadOnlyList<string> AnalystLog { get; init; }
    public required string Signature { get; init; }
}

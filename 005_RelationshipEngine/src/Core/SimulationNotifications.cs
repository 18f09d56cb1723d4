/*
 * Immutable records for a scripted simulation run: the steps that drive it, notifications for
 * events and ticks, a summary of the finished run, and a report of invariant violations.
 * Notifications locate themselves by step, repetition and global index alongside simulated time.
 */
using System;
using System.Collections.Generic;

namespace RelationshipEngine.Core;

/// <summary>One authored event of a scripted run, recorded Repetitions times with IntervalSeconds of ticks after each.</summary>
public sealed record DeterministicSimulationStep(SocialEventContext Event, int Repetitions = 1, float IntervalSeconds = 0f);

public sealed record SimulationEventNotification(
    int StepIndex,
    int RepetitionIndex,
    int GlobalEventIndex,
    SocialEventContext EventContext,
    DateTime SimulationTime);

public sealed record SimulationTickNotification(
    int StepIndex,
    int RepetitionIndex,
    int TickIndexWithinRepetition,
    int GlobalTickIndex,
    DateTime SimulationTime);

public sealed record DeterministicSimulationResult(
    int TickRate,
    int TotalTicks,
    int AuthoredEventCount,
    float SimulatedSeconds,
    DateTime StartTime,
    DateTime EndTime);

/// <summary>
/// SourceId and TargetId are optional and default to null.
/// </summary>
public sealed record EngineInvariantViolation(
    string RuleKey,
    string Message,
    ulong? SourceId = null,
    ulong? TargetId = null);

/// <summary>
/// Passed and ViolationCount are stored separately from Violations, so nothing in this record keeps
/// them consistent with the list.
/// </summary>
public sealed record EngineInvariantReport(
    bool Passed,
    int RelationshipCount,
    int ViolationCount,
    IReadOnlyList<EngineInvariantViolation> Violations);

/*
 * Runs a deterministic simulation against a relationship engine and turns what it sees into an
 * ordered trace, a narrated analyst log and a SHA-256 signature of both. Run subscribes a private
 * observer for engine callbacks. It also wraps the caller's event and tick callbacks so that each
 * one records an entry and compares a fresh engine snapshot with the previous one. A single
 * ReportingSession owns the trace list, the sequence counter and the per-relationship baselines
 * used for that comparison, so entries from every source share one numbering. The session is
 * seeded from the initial snapshot before the run and gets one last capture after it, and the
 * observer is unsubscribed in a finally block whether or not the run throws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using RelationshipEngine.Core;
using RelationshipEngine.Social;

namespace RelationshipEngine.Diagnostics;

/// <summary>
/// Each call to Run builds its own session and observer, so the only state kept between runs is the
/// narrator.
/// </summary>
public sealed class DeterministicSimulationReporter
{
    /// <summary>
    /// Turns the finished trace into the analyst log. Its output is hashed into the signature, so
    /// any change to its wording changes every signature.
    /// </summary>
    private readonly SimulationNarrator _narrator;

    /// <summary>
    /// The optional resolver is handed straight to the narrator; this class never calls it itself.
    /// </summary>
    public DeterministicSimulationReporter(Func<ulong, string>? entityNameResolver = null)
    {
        _narrator = new SimulationNarrator(entityNameResolver);
    }

    public SimulationTraceReport Run(
        ISocialRelationshipEngine engine,
        IReadOnlyList<DeterministicSimulationStep> steps,
        DeterministicSimulationOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(engine);
        ArgumentNullException.ThrowIfNull(steps);

        // A null options argument falls back to defaults. The caller's own callbacks, if any, are
        // still invoked from the wrapped ones below.
        DeterministicSimulationOptions requestedOptions = options ?? new DeterministicSimulationOptions();
        // The initial snapshot seeds the session's baselines, so changes already in the engine
        // before the run are not reported as new.
        EngineSnapshot initialSnapshot = engine.CreateSnapshot();
        var session = new ReportingSession(initialSnapshot);
        var observer = new ReportingObserver(engine, session);
        // Subscribing before the runner starts places emotion, threat and signal callbacks in the
        // trace between the authored-event and tick entries around them.
        engine.Subscribe(observer);

        try
        {
            // Recorded before anything else so it takes sequence number 1.
            session.RecordRunStarted(steps.Count);

            // Only TickRate and the two callbacks are set here, so the runner uses the caller's
            // tick rate but the reporter's callbacks.
            DeterministicSimulationOptions instrumentedOptions = new()
            {
                TickRate = requestedOptions.TickRate,
                OnEventRecorded = notification =>
                {
                    // The event entry is added before the snapshot comparison, so the relationship
                    // changes it caused follow it in sequence order. The caller's callback runs
                    // last, after the trace is up to date.
                    session.RecordAuthoredEvent(notification);
                    session.CaptureSnapshot(engine.CreateSnapshot(), notification, null);
                    requestedOptions.OnEventRecorded?.Invoke(notification);
                },
                OnTickAdvanced = notification =>
                {
                    // Same order as for events: tick entry, then the changes and freeze flips
                    // found in the post-tick snapshot, then the caller's callback.
                    session.RecordTick(notification);
                    session.CaptureSnapshot(engine.CreateSnapshot(), null, notification);
                    requestedOptions.OnTickAdvanced?.Invoke(notification);
                }
            };

            // The runner drives the engine and fires the wrapped callbacks. Any exception it
            // throws propagates once the finally block has unsubscribed the observer.
            DeterministicSimulationResult result = DeterministicSimulationRunner.Run(engine, steps, instrumentedOptions);
            EngineSnapshot finalSnapshot = engine.CreateSnapshot();
            // A final capture with no event or tick context picks up changes that appeared after
            // the last callback; their step and tick fields stay null.
            session.CaptureSnapshot(finalSnapshot, null, null);
            session.RecordRunCompleted(result);

            // The narrator reads the finished trace, so the trace must be taken after the final
            // capture and the RunCompleted entry.
            IReadOnlyList<SimulationTraceEntry> trace = session.GetTrace();
            IReadOnlyList<string> analystLog = _narrator.Build(trace);
            // The signature covers the result totals, every trace entry and every analyst line, so
            // two runs match only if all three render to the same text.
            string signature = ComputeSignature(result, trace, analystLog);

            return new SimulationTraceReport
            {
                Result = result,
                InitialSnapshot = initialSnapshot,
                FinalSnapshot = finalSnapshot,
                Trace = trace,
                AnalystLog = analystLog,
                Signature = signature
            };
        }
        finally
        {
            // Runs on success and on exception, so the engine stops calling into a session that is
            // no longer used.
            engine.Unsubscribe(observer);
        }
    }

    /// <summary>
    /// Builds one pipe-separated header line from the result, then one line per trace entry and one
    /// per analyst line prefixed with A|. It returns the uppercase hexadecimal SHA-256 of the UTF-8
    /// text, which is 64 characters long.
    /// </summary>
    private static string ComputeSignature(
        DeterministicSimulationResult result,
        IReadOnlyList<SimulationTraceEntry> trace,
        IReadOnlyList<string> analystLog)
    {
        // The capacity is only a starting size; the builder grows as needed.
        var builder = new StringBuilder(1024 + (trace.Count * 64));
        builder
            .Append(result.TickRate).Append('|')
            .Append(result.TotalTicks).Append('|')
            .Append(result.AuthoredEventCount).Append('|')
            .Append(FormatFloat(result.SimulatedSeconds)).Append('|')
            .Append(result.StartTime.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture)).Append('|')
            .Append(result.EndTime.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture));

        for (int i = 0; i < trace.Count; i++)
        {
            SimulationTraceEntry entry = trace[i];
            // Field order is fixed, and an absent optional value renders as an empty field rather
            // than being skipped. This gives every entry line the same number of separators, so a
            // value cannot shift into a neighbouring column.
            builder
                .Append('\n')
                .Append(entry.Sequence).Append('|')
                .Append(entry.Kind).Append('|')
                .Append(FormatFloat(entry.AtSeconds)).Append('|')
                .Append(entry.SimulationTime.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture)).Append('|')
                .Append(entry.StepIndex?.ToString(CultureInfo.InvariantCulture) ?? string.Empty).Append('|')
                .Append(entry.RepetitionIndex?.ToString(CultureInfo.InvariantCulture) ?? string.Empty).Append('|')
                .Append(entry.GlobalEventIndex?.ToString(CultureInfo.InvariantCulture) ?? string.Empty).Append('|')
                .Append(entry.TickIndexWithinRepetition?.ToString(CultureInfo.InvariantCulture) ?? string.Empty).Append('|')
                .Append(entry.GlobalTickIndex?.ToString(CultureInfo.InvariantCulture) ?? string.Empty).Append('|')
                .Append(entry.SourceId?.ToString(CultureInfo.InvariantCulture) ?? string.Empty).Append('|')
                .Append(entry.TargetId?.ToString(CultureInfo.InvariantCulture) ?? string.Empty).Append('|')
                .Append(string.Join(",", entry.WitnessIds.Select(id => id.ToString(CultureInfo.InvariantCulture)))).Append('|')
                .Append(entry.ProfileKey).Append('|')
                .Append(entry.Perspective).Append('|')
                .Append(entry.Reason).Append('|')
                .Append(entry.SignalType).Append('|')
                .Append(FormatVector(entry.Delta)).Append('|')
                .Append(entry.BeforeState?.ToString() ?? string.Empty).Append('|')
                .Append(entry.AfterState?.ToString() ?? string.Empty).Append('|')
                .Append(entry.BeforeEmotions?.ToString() ?? string.Empty).Append('|')
                .Append(entry.AfterEmotions?.ToString() ?? string.Empty).Append('|')
                .Append(entry.BeforeThreat.HasValue ? FormatFloat(entry.BeforeThreat.Value) : string.Empty).Append('|')
                .Append(entry.AfterThreat.HasValue ? FormatFloat(entry.AfterThreat.Value) : string.Empty).Append('|')
                .Append(entry.BeforeFrozen?.ToString() ?? string.Empty).Append('|')
                .Append(entry.AfterFrozen?.ToString() ?? string.Empty).Append('|')
                .Append(entry.Message);
        }

        for (int i = 0; i < analystLog.Count; i++)
        {
            // The A| prefix keeps analyst lines apart from trace lines that happen to hold the
            // same text.
            builder.Append("\nA|").Append(analystLog[i]);
        }

        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(builder.ToString()));
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// Renders the seven metrics in a fixed order, comma-separated, each through FormatFloat. For
    /// example, bond 0.5 with all other metrics 0 gives 0.5,0,0,0,0,0,0.
    /// </summary>
    private static string FormatVector(SocialMetricVector value)
    {
        return string.Join(",", new[]
        {
            FormatFloat(value.Bond),
            FormatFloat(value.Trust),
            FormatFloat(value.Fear),
            FormatFloat(value.Respect),
            FormatFloat(value.Gratitude),
            FormatFloat(value.Anger),
            FormatFloat(value.Suspicion)
        });
    }

    /// <summary>
    /// Rounds to at most three decimals, drops trailing zeros and uses an invariant decimal point:
    /// 0.12345 becomes 0.123, 2.0 becomes 2, and 1.5 stays 1.5. Values that differ by less than the
    /// rounding step give the same text and so the same signature.
    /// </summary>
    private static string FormatFloat(float value)
        => value.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// Forwards engine callbacks to the session. Each one is stamped with the engine's simulation
    /// time at the moment the callback fires, not with a snapshot time.
    /// </summary>
    private sealed class ReportingObserver : IRelationshipEngineObserver
    {
        private readonly ISocialRelationshipEngine _engine;
        private readonly ReportingSession _session;

        public ReportingObserver(ISocialRelationshipEngine engine, ReportingSession session)
        {
            _engine = engine;
            _session = session;
        }

        public void OnEmotionChanged(RelationshipView relationship, EmotionalAffinity oldEmotions, EmotionalAffinity newEmotions)
        {
            _session.RecordEmotionChange(_engine.SimulationTime, relationship, oldEmotions, newEmotions);
        }

        public void OnThreatUpdated(RelationshipView relationship, float oldThreat, float newThreat)
        {
            _session.RecordThreatChange(_engine.SimulationTime, relationship, oldThreat, newThreat);
        }

        /// <summary>
        /// Takes the timestamp from the engine passed with the callback rather than the stored one.
        /// </summary>
        public void OnSignalProcessed(Signal signal, ISocialRelationshipEngine engine)
        {
            _session.RecordSignalProcessed(engine.SimulationTime, signal);
        }
    }

    /// <summary>
    /// Holds all mutable state for one run: the growing trace, the next sequence number, and, per
    /// source and target pair, the last seen change log and relationship snapshot that
    /// CaptureSnapshot compares against.
    /// </summary>
    private sealed class ReportingSession
    {
        /// <summary>
        /// Zero point for every AtSeconds value, taken from the initial snapshot's simulation time.
        /// </summary>
        private readonly System.DateTime _runStart;
        private readonly List<SimulationTraceEntry> _trace = [];
        /// <summary>
        /// Logs are stored after the Baseline filter, so each comparison runs on the same filtered
        /// view.
        /// </summary>
        private readonly Dictionary<(ulong SourceId, ulong TargetId), SocialDeltaRecord[]> _lastSeenLogs = [];
        private readonly Dictionary<(ulong SourceId, ulong TargetId), RelationshipSnapshot> _lastSnapshots = [];

        /// <summary>
        /// Sequence numbers start at 1 and grow by one per added entry, including entries from
        /// observer callbacks.
        /// </summary>
        private int _nextSequence = 1;

        public ReportingSession(EngineSnapshot initialSnapshot)
        {
            _runStart = initialSnapshot.SimulationTime;
            SeedBaseline(initialSnapshot);
        }

        public void RecordRunStarted(int stepCount)
        {
            AddEntry(new SimulationTraceEntry
            {
                Kind = SimulationTraceKind.RunStarted,
                AtSeconds = 0f,
                SimulationTime = _runStart,
                Message = $"Started deterministic run with {stepCount.ToString(CultureInfo.InvariantCulture)} step(s)."
            });
        }

        /// <summary>
        /// AtSeconds runs from the initial snapshot time to the result's end time, so it reflects
        /// simulated time rather than wall-clock time.
        /// </summary>
        public void RecordRunCompleted(DeterministicSimulationResult result)
        {
            AddEntry(new SimulationTraceEntry
            {
                Kind = SimulationTraceKind.RunCompleted,
                AtSeconds = GetAtSeconds(result.EndTime),
                SimulationTime = result.EndTime,
                Message = $"Authored {result.AuthoredEventCount.ToString(CultureInfo.InvariantCulture)} event(s), advanced {result.TotalTicks.ToString(CultureInfo.InvariantCulture)} ticks, simulated {FormatFloat(result.SimulatedSeconds)}s."
            });
        }

        /// <summary>
        /// Null witness lists become empty arrays, and null profile keys and reasons become empty
        /// strings. Later formatting and hashing therefore see no nulls in these fields.
        /// </summary>
        public void RecordAuthoredEvent(SimulationEventNotification notification)
        {
            AddEntry(new SimulationTraceEntry
            {
                Kind = SimulationTraceKind.AuthoredEvent,
                AtSeconds = GetAtSeconds(notification.SimulationTime),
                SimulationTime = notification.SimulationTime,
                StepIndex = notification.StepIndex,
                RepetitionIndex = notification.RepetitionIndex,
                GlobalEventIndex = notification.GlobalEventIndex,
                SourceId = notification.EventContext.SourceId,
                TargetId = notification.EventContext.TargetId,
                WitnessIds = notification.EventContext.WitnessIds?.ToArray() ?? [],
                ProfileKey = notification.EventContext.ProfileKey ?? string.Empty,
                Reason = notification.EventContext.Reason ?? string.Empty,
                Message = BuildAuthoredEventMessage(notification)
            });
        }

        /// <summary>
        /// GlobalEventIndex stays null on tick entries; TickIndexWithinRepetition and
        /// GlobalTickIndex identify the tick.
        /// </summary>
        public void RecordTick(SimulationTickNotification notification)
        {
            AddEntry(new SimulationTraceEntry
            {
                Kind = SimulationTraceKind.TickAdvanced,
                AtSeconds = GetAtSeconds(notification.SimulationTime),
                SimulationTime = notification.SimulationTime,
                StepIndex = notification.StepIndex,
                RepetitionIndex = notification.RepetitionIndex,
                TickIndexWithinRepetition = notification.TickIndexWithinRepetition,
                GlobalTickIndex = notification.GlobalTickIndex,
                Message = $"Tick {notification.GlobalTickIndex.ToString(CultureInfo.InvariantCulture)} advanced."
            });
        }

        /// <summary>
        /// Entries from observer callbacks carry no step, repetition or tick indices because the
        /// callback does not supply them.
        /// </summary>
        public void RecordSignalProcessed(System.DateTime simulationTime, Signal signal)
        {
            AddEntry(new SimulationTraceEntry
            {
                Kind = SimulationTraceKind.SignalProcessed,
                AtSeconds = GetAtSeconds(simulationTime),
                SimulationTime = simulationTime,
                SourceId = signal.GetSourceId(),
                TargetId = signal.GetTargetId(),
                SignalType = signal.Type.ToString(),
                Message = BuildSignalMessage(signal)
            });
        }

        public void RecordEmotionChange(System.DateTime simulationTime, RelationshipView relationship, EmotionalAffinity oldEmotions, EmotionalAffinity newEmotions)
        {
            AddEntry(new SimulationTraceEntry
            {
                Kind = SimulationTraceKind.EmotionChanged,
                AtSeconds = GetAtSeconds(simulationTime),
                SimulationTime = simulationTime,
                SourceId = relationship.SourceId,
                TargetId = relationship.TargetId,
                BeforeEmotions = oldEmotions,
                AfterEmotions = newEmotions,
                Message = $"Emotion flags moved {FormatFlags(oldEmotions)} -> {FormatFlags(newEmotions)}."
            });
        }

        public void RecordThreatChange(System.DateTime simulationTime, RelationshipView relationship, float oldThreat, float newThreat)
        {
            AddEntry(new SimulationTraceEntry
            {
                Kind = SimulationTraceKind.ThreatChanged,
                AtSeconds = GetAtSeconds(simulationTime),
                SimulationTime = simulationTime,
                SourceId = relationship.SourceId,
                TargetId = relationship.TargetId,
                BeforeThreat = oldThreat,
                AfterThreat = newThreat,
                Message = $"Threat shifted {FormatFloat(oldThreat)} -> {FormatFloat(newThreat)}."
            });
        }

        /// <summary>
        /// Compares a fresh snapshot with the previous baselines. For each relationship it reports
        /// change-log records not seen before, plus a freeze or thaw if IsFrozen flipped, and tags
        /// them with the event or tick context that triggered the capture. Step and repetition come
        /// from the event when there is one, otherwise from the tick.
        /// </summary>
        public void CaptureSnapshot(EngineSnapshot snapshot, SimulationEventNotification? eventContext, SimulationTickNotification? tickContext)
        {
            var logsByPair = new Dictionary<(ulong SourceId, ulong TargetId), SocialDeltaRecord[]>();
            var currentSnapshots = new Dictionary<(ulong SourceId, ulong TargetId), RelationshipSnapshot>();

            foreach (RelationshipSnapshot relationship in snapshot.Relationships)
            {
                (ulong SourceId, ulong TargetId) pairKey = ToRelationshipKey(relationship.SourceId, relationship.TargetId);
                // The new log is kept even when empty, so it replaces the stored baseline for this
                // pair.
                SocialDeltaRecord[] currentLog = FilterTraceableChanges(relationship.RecentChanges);
                logsByPair[pairKey] = currentLog;
                currentSnapshots[pairKey] = relationship;

                // A pair missing from the baseline, whether new or absent from the previous
                // capture, has no previous log, so every record in its current log is reported.
                _lastSeenLogs.TryGetValue(pairKey, out SocialDeltaRecord[]? previousLog);
                foreach (SocialDeltaRecord change in GetNewRecords(previousLog ?? [], currentLog))
                {
                    RecordRelationshipChange(snapshot.SimulationTime, change, eventContext, tickContext);
                }

                // A freeze change needs a previous snapshot, so a pair seen for the first time
                // gets change entries but no FreezeChanged entry.
                if (_lastSnapshots.TryGetValue(pairKey, out RelationshipSnapshot previousSnapshot)
                    && previousSnapshot.IsFrozen != relationship.IsFrozen)
                {
                    AddEntry(new SimulationTraceEntry
                    {
                        Kind = SimulationTraceKind.FreezeChanged,
                        AtSeconds = GetAtSeconds(snapshot.SimulationTime),
                        SimulationTime = snapshot.SimulationTime,
                        StepIndex = eventContext?.StepIndex ?? tickContext?.StepIndex,
                        RepetitionIndex = eventContext?.RepetitionIndex ?? tickContext?.RepetitionIndex,
                        GlobalEventIndex = eventContext?.GlobalEventIndex,
                        TickIndexWithinRepetition = tickContext?.TickIndexWithinRepetition,
                        GlobalTickIndex = tickContext?.GlobalTickIndex,
                        SourceId = relationship.SourceId,
                        TargetId = relationship.TargetId,
                        BeforeFrozen = previousSnapshot.IsFrozen,
                        AfterFrozen = relationship.IsFrozen,
                        Message = relationship.IsFrozen ? "Relationship froze." : "Relationship thawed."
                    });
                }
            }

            // The baselines are replaced as a whole rather than merged, so a pair absent from this
            // snapshot is forgotten and treated as new if it reappears. They are updated only
            // after the loop, so every pair is compared with the state from before this capture.
            _lastSeenLogs.Clear();
            foreach (KeyValuePair<(ulong SourceId, ulong TargetId), SocialDeltaRecord[]> pair in logsByPair)
            {
                _lastSeenLogs[pair.Key] = pair.Value;
            }

            _lastSnapshots.Clear();
            foreach (KeyValuePair<(ulong SourceId, ulong TargetId), RelationshipSnapshot> pair in currentSnapshots)
            {
                _lastSnapshots[pair.Key] = pair.Value;
            }
        }

        public IReadOnlyList<SimulationTraceEntry> GetTrace()
        {
            // Returns a copy, so entries added later do not appear in a list already handed out.
            return _trace.ToArray();
        }

        /// <summary>
        /// Fills the baselines without adding trace entries, so the first capture reports only what
        /// changed after the run began.
        /// </summary>
        private void SeedBaseline(EngineSnapshot snapshot)
        {
            foreach (RelationshipSnapshot relationship in snapshot.Relationships)
            {
                (ulong SourceId, ulong TargetId) pairKey = ToRelationshipKey(relationship.SourceId, relationship.TargetId);
                _lastSeenLogs[pairKey] = FilterTraceableChanges(relationship.RecentChanges);
                _lastSnapshots[pairKey] = relationship;
            }
        }

        /// <summary>
        /// Adds a RelationshipChange entry for a delta record. When the record's old and new state
        /// differ, it adds a StateTransition entry straight after it with the next sequence number.
        /// </summary>
        private void RecordRelationshipChange(
            System.DateTime simulationTime,
            SocialDeltaRecord change,
            SimulationEventNotification? eventContext,
            SimulationTickNotification? tickContext)
        {
            AddEntry(new SimulationTraceEntry
            {
                Kind = SimulationTraceKind.RelationshipChange,
                AtSeconds = GetAtSeconds(change.Timestamp == System.DateTime.UnixEpoch ? simulationTime : change.Timestamp),
                SimulationTime = simulationTime,
                StepIndex = eventContext?.StepIndex ?? tickContext?.StepIndex,
                RepetitionIndex = eventContext?.RepetitionIndex ?? tickContext?.RepetitionIndex,
                GlobalEventIndex = eventContext?.GlobalEventIndex,
                TickIndexWithinRepetition = tickContext?.TickIndexWithinRepetition,
                GlobalTickIndex = tickContext?.GlobalTickIndex,
                SourceId = change.SourceId,
                TargetId = change.TargetId,
                ProfileKey = change.ProfileKey ?? string.Empty,
                Perspective = change.Perspective ?? string.Empty,
                Reason = change.Reason ?? string.Empty,
                Delta = change.Delta,
                ChangeRecord = change,
                BeforeState = change.OldState,
                AfterState = change.NewState,
                BeforeEmotions = change.OldEmotions,
                AfterEmotions = change.NewEmotions,
                BeforeThreat = change.OldThreat,
                AfterThreat = change.NewThreat,
                Message = BuildRelationshipChangeMessage(change)
            });

            if (change.OldState != change.NewState)
            {
                AddEntry(new SimulationTraceEntry
                {
                    Kind = SimulationTraceKind.StateTransition,
                    AtSeconds = GetAtSeconds(change.Timestamp == System.DateTime.UnixEpoch ? simulationTime : change.Timestamp),
                    SimulationTime = simulationTime,
                    StepIndex = eventContext?.StepIndex ?? tickContext?.StepIndex,
                    RepetitionIndex = eventContext?.RepetitionIndex ?? tickContext?.RepetitionIndex,
                    GlobalEventIndex = eventContext?.GlobalEventIndex,
                    TickIndexWithinRepetition = tickContext?.TickIndexWithinRepetition,
                    GlobalTickIndex = tickContext?.GlobalTickIndex,
                    SourceId = change.SourceId,
                    TargetId = change.TargetId,
                    ProfileKey = change.ProfileKey ?? string.Empty,
                    Perspective = change.Perspective ?? string.Empty,
                    Reason = change.Reason ?? string.Empty,
                    BeforeState = change.OldState,
                    AfterState = change.NewState,
                    Message = $"State changed {change.OldState} -> {change.NewState}."
                });
            }
        }

        /// <summary>
        /// Entries are built without a Sequence and stamped here through a with copy, so the
        /// counter is the only source of ordering.
        /// </summary>
        private void AddEntry(SimulationTraceEntry entry)
        {
            _trace.Add(entry with { Sequence = _nextSequence++ });
        }

        /// <summary>
        /// Gives seconds since the run start, rounded to three decimals. A timestamp 1.23456 s
        /// after the start gives 1.235, and one before the start gives a negative value.
        /// </summary>
        private float GetAtSeconds(System.DateTime timestamp)
        {
            return MathF.Round((float)(timestamp - _runStart).TotalSeconds, 3);
        }

        /// <summary>
        /// With profile Gift, source 7, target 9 and two witnesses this gives "Authored Gift from 7
        /// to 9 with 2 witness(es).". A null or empty witness list, or a missing target, drops that
        /// suffix.
        /// </summary>
        private static string BuildAuthoredEventMessage(SimulationEventNotification notification)
        {
            string witnessSuffix = notification.EventContext.WitnessIds?.Count > 0
                ? $" with {notification.EventContext.WitnessIds.Count.ToString(CultureInfo.InvariantCulture)} witness(es)"
                : string.Empty;
            string targetSuffix = notification.EventContext.TargetId.HasValue
                ? $" to {notification.EventContext.TargetId.Value.ToString(CultureInfo.InvariantCulture)}"
                : string.Empty;

            return $"Authored {notification.EventContext.ProfileKey} from {notification.EventContext.SourceId.ToString(CultureInfo.InvariantCulture)}{targetSuffix}{witnessSuffix}.";
        }

        /// <summary>
        /// A signal with source 3 and no target renders as "Processed" followed by its type and
        /// "from 3.".
        /// </summary>
        private static string BuildSignalMessage(Signal signal)
        {
            string targetSuffix = signal.GetTargetId().HasValue
                ? $" to {signal.GetTargetId()!.Value.ToString(CultureInfo.InvariantCulture)}"
                : string.Empty;

            return $"Processed {signal.Type} from {signal.GetSourceId().ToString(CultureInfo.InvariantCulture)}{targetSuffix}.";
        }

        /// <summary>
        /// Joins the perspective, the profile key and the nonzero deltas, for example "Self via
        /// Gift: trust +0.25, anger -0.5".
        /// </summary>
        private static string BuildRelationshipChangeMessage(SocialDeltaRecord change)
        {
            return $"{change.Perspective} via {change.ProfileKey}: {FormatDelta(change.Delta)}";
        }

        /// <summary>
        /// Drops records whose profile key is Baseline in any letter case. Records with a null key
        /// are kept, because comparing null with Baseline gives false.
        /// </summary>
        private static SocialDeltaRecord[] FilterTraceableChanges(IReadOnlyList<SocialDeltaRecord> records)
        {
            return records
                .Where(change => !string.Equals(change.ProfileKey, "Baseline", System.StringComparison.OrdinalIgnoreCase))
                .ToArray();
        }

        /// <summary>
        /// Finds the longest suffix of the previous log that equals a prefix of the current log and
        /// yields only the records after that overlap. This copes with a log that loses old records
        /// from its front while gaining new ones at its end. For example, previous A,B,C and
        /// current B,C,D fail at overlap 3 (A against B), match at overlap 2 and yield only D.
        /// </summary>
        private static IEnumerable<SocialDeltaRecord> GetNewRecords(
            SocialDeltaRecord[] previous,
            SocialDeltaRecord[] current)
        {
            // An empty current log has nothing new, whatever the previous log held.
            if (current.Length == 0)
            {
                yield break;
            }

            // Trying the largest overlap first picks the reading with the fewest new records.
            // Overlap 0 always matches, so when nothing lines up the whole current log is yielded.
            for (int overlap = System.Math.Min(previous.Length, current.Length); overlap >= 0; overlap--)
            {
                bool matches = true;

                for (int i = 0; i < overlap; i++)
                {
                    // Records are compared with the type's != operator, so two records that
                    // compare equal at the boundary count as the same one.
                    if (previous[previous.Length - overlap + i] != current[i])
                    {
                        matches = false;
                        break;
                    }
                }

                if (!matches)
                {
                    continue;
                }

                for (int i = overlap; i < current.Length; i++)
                {
                    yield return current[i];
                }

                yield break;
            }

            for (int i = 0; i < current.Length; i++)
            {
                yield return current[i];
            }
        }

        /// <summary>
        /// Keys are ordered pairs, so A toward B and B toward A are tracked separately.
        /// </summary>
        private static (ulong SourceId, ulong TargetId) ToRelationshipKey(ulong sourceId, ulong targetId)
        {
            return (sourceId, targetId);
        }

        /// <summary>
        /// The empty flag value is written as None; other values use the enum's own text.
        /// </summary>
        private static string FormatFlags(EmotionalAffinity value)
        {
            return value == EmotionalAffinity.None ? "None" : value.ToString();
        }

        /// <summary>
        /// Same rounding as the outer FormatFloat, so messages and the signature show numbers the
        /// same way.
        /// </summary>
        private static string FormatFloat(float value)
            => value.ToString("0.###", CultureInfo.InvariantCulture);

        /// <summary>
        /// Lists the metrics in a fixed order and skips near-zero ones. When all seven are skipped,
        /// the text is "no metric movement".
        /// </summary>
        private static string FormatDelta(SocialMetricVector delta)
        {
            var pieces = new List<string>(capacity: 7);
            AddDeltaPiece(pieces, "bond", delta.Bond);
            AddDeltaPiece(pieces, "trust", delta.Trust);
            AddDeltaPiece(pieces, "fear", delta.Fear);
            AddDeltaPiece(pieces, "respect", delta.Respect);
            AddDeltaPiece(pieces, "gratitude", delta.Gratitude);
            AddDeltaPiece(pieces, "anger", delta.Anger);
            AddDeltaPiece(pieces, "suspicion", delta.Suspicion);

            return pieces.Count == 0
                ? "no metric movement"
                : string.Join(", ", pieces);
        }

        private static void AddDeltaPiece(List<string> pieces, string label, float value)
        {
            // Magnitudes under 0.001 are dropped, so 0.0004 disappears while 0.001 is shown.
            // Positive values get an explicit plus sign, so 0.25 renders as +0.25 and -0.5 as
            // -0.5.
            if (System.Math.Abs(value) < 0.001f)
            {
                return;
            }

            pieces.Add($"{label} {(value >= 0f ? "+" : string.Empty)}{FormatFloat(value)}");
        }
    }
}

/*
 * Gathers relationship changes, processed signals and removed entity ids during a possibly nested
 * mutation, and broadcasts them once the outermost mutation ends successfully. Begin and End must
 * be paired on the same thread: each thread has its own depth counter and batch, and only the
 * outer End drains the batch into events and observers. A pending update keeps the old state,
 * emotions and threat from a pair's first change and the latest captured values, so several
 * changes to one pair in a batch produce one notification comparing start to end. Observers live
 * in a locked list whose count is also read without the lock.
 */
using RelationshipEngine.Social;

namespace RelationshipEngine.Core;

internal sealed class PendingRelationshipUpdate
{
    public required ulong SourceId { get; init; }
    public required ulong TargetId { get; init; }
    public required RelationshipStateType OldState { get; set; }
    public required RelationshipStateType NewState { get; set; }
    public required EmotionalAffinity OldEmotions { get; set; }
    public required EmotionalAffinity NewEmotions { get; set; }
    public required float OldThreat { get; set; }
    public required float NewThreat { get; set; }
    public float StateStrength { get; private set; }
    public StatusTag Status { get; private set; }
    public int HelpfulActs { get; private set; }
    public int HostileActs { get; private set; }
    public int Betrayals { get; private set; }
    public int KillCount { get; private set; }
    public bool IsFrozen { get; private set; }
    public DateTime LastStimulusTime { get; private set; }
    public DateTime LastCombatTime { get; private set; }
    public DateTime LastStateChangeTime { get; private set; }
    public SocialMetricVector Metrics { get; private set; }
    public SocialDeltaRecord[] RecentChanges { get; private set; } = [];
    public int RecentChangeCount { get; private set; }

    /// <summary>
    /// Overwrites only the New and current-value fields with the relationship's present values; the
    /// Old fields keep what was set when the pending entry was created.
    /// </summary>
    public void Capture(RelationshipInstance relationship)
    {
        NewState          = relationship.State;
        NewEmotions       = relationship.Emotions;
        NewThreat         = relationship.Threat;
        StateStrength     = relationship.StateStrength;
        Status            = relationship.Status;
        HelpfulActs       = relationship.HelpfulActs;
        HostileActs       = relationship.HostileActs;
        Betrayals         = relationship.Betrayals;
        KillCount         = relationship.KillCount;
        IsFrozen          = relationship.IsFrozen;
        LastStimulusTime  = relationship.LastStimulusTime;
        LastCombatTime    = relationship.LastCombatTime;
        LastStateChangeTime = relationship.LastStateChangeTime;
        Metrics           = relationship.GetMetrics();

        int changeCount = relationship.RecentChangeLog.Count;
        // The buffer is reused across captures and replaced only when too small, and then it is
        // sized to the log's capacity. For example, with capacity 16 a count of 3 allocates 16
        // slots, and a later count of 10 reuses them.
        if (RecentChanges.Length < changeCount)
            RecentChanges = new SocialDeltaRecord[relationship.RecentChangeLog.Capacity];
        relationship.RecentChangeLog.CopyTo(RecentChanges.AsSpan());
        RecentChangeCount = changeCount;
    }

    public RelationshipView CreateFinalView()
    {
        // The view is an ArraySegment over this entry's buffer limited to the first
        // RecentChangeCount items, not a separate array.
        IReadOnlyList<SocialDeltaRecord> deltaView = RecentChangeCount == 0
            ? Array.Empty<SocialDeltaRecord>()
            : new ArraySegment<SocialDeltaRecord>(RecentChanges, 0, RecentChangeCount);

        return new RelationshipView(
            SourceId, TargetId, NewState,
            StateStrength, NewEmotions, Status, NewThreat,
            HelpfulActs, HostileActs, Betrayals, KillCount,
            IsFrozen, LastStimulusTime, LastCombatTime, LastStateChangeTime,
            Metrics, deltaView);
    }
}

internal sealed class MutationBatch
{
    /// <summary>
    /// Keyed by the directed (source, target) pair, so repeated updates to one pair collapse into a
    /// single entry.
    /// </summary>
    public Dictionary<(ulong SourceId, ulong TargetId), PendingRelationshipUpdate> Updates { get; } = new();
    public List<Signal> ProcessedSignals { get; } = new();
    public List<ulong> RemovedEntityIds { get; } = new();
}

internal sealed class MutationDispatcher : IDisposable
{
    private readonly RelationshipObservationConfig _observationConfig;
    /// <summary>
    /// ThreadLocal gives each thread its own nesting depth and batch, so mutations on different
    /// threads never share pending updates.
    /// </summary>
    private readonly ThreadLocal<DispatcherMutationState?> _mutationState = new();
    private readonly object _observerLock = new();
    private readonly List<IRelationshipEngineObserver> _observers = new();
    /// <summary>
    /// Mirrors _observers.Count so hot paths can test for observers with a volatile read instead of
    /// taking the lock.
    /// </summary>
    private int _observerCount;

    public MutationDispatcher(RelationshipObservationConfig observationConfig)
    {
        _observationConfig = observationConfig ?? throw new ArgumentNullException(nameof(observationConfig));
    }

    public event Action<RelationshipView, RelationshipStateType, RelationshipStateType>? RelationshipChanged;
    public event Action<ulong>? EntityRemoved;
    public event Action<RelationshipView, EmotionalAffinity, EmotionalAffinity>? EmotionChanged;
    public event Action<RelationshipView, float, float>? ThreatUpdated;
    public event Action<Signal>? SignalProcessed;

    /// <summary>
    /// isOuter is true only for the call that finds depth 0. Nested calls get the same batch back,
    /// and End emits it later.
    /// </summary>
    public MutationBatch Begin(out bool isOuter)
    {
        DispatcherMutationState state = _mutationState.Value ??= new DispatcherMutationState();
        isOuter = state.Depth == 0;
        state.Depth++;
        return state.Batch ??= new MutationBatch();
    }

    public void End(bool isOuter, bool succeeded, ISocialRelationshipEngine engine)
    {
        DispatcherMutationState? state = _mutationState.Value;
        if (state == null)
            return;

        // A failed outer mutation throws away the whole thread state, including what nested calls
        // accumulated, so nothing from it is emitted.
        if (!succeeded && isOuter)
        {
            _mutationState.Value = null;
            return;
        }

        state.Depth = Math.Max(0, state.Depth - 1);
        // Nested ends only unwind the depth. Emission happens only when the outer call brings the
        // depth back to 0.
        if (!isOuter || state.Depth != 0)
            return;

        MutationBatch? batch = state.Batch;
        // Clearing the thread state before emitting means a handler that starts another mutation
        // begins a fresh batch at depth 0 instead of nesting into the one being emitted.
        _mutationState.Value = null;
        if (batch != null)
            Emit(batch, engine);
    }

    public void Subscribe(IRelationshipEngineObserver observer)
    {
        ArgumentNullException.ThrowIfNull(observer);
        lock (_observerLock)
        {
            _observers.Add(observer);
            _observerCount = _observers.Count;
        }
    }

    public void Unsubscribe(IRelationshipEngineObserver observer)
    {
        ArgumentNullException.ThrowIfNull(observer);
        lock (_observerLock)
        {
            _observers.Remove(observer);
            _observerCount = _observers.Count;
        }
    }

    public void AccumulateRelationshipUpdate(
        MutationBatch batch,
        RelationshipInstance relationship,
        RelationshipStateType oldState,
        EmotionalAffinity oldEmotions,
        float oldThreat)
    {
        // With no relationship event handler and no observer, nothing is recorded. A listener
        // added later in the same batch will not see this change.
        if (!HasRelationshipListeners())
            return;

        var key = (relationship.SourceId, relationship.TargetId);
        if (!batch.Updates.TryGetValue(key, out PendingRelationshipUpdate? pending))
        {
            // Old values are fixed only by a pair's first change in the batch, and later calls
            // just recapture. A state path of Neutral, then Friendly, then Hostile is therefore
            // reported once as Neutral to Hostile. The New values set here are overwritten right
            // away by Capture.
            pending = new PendingRelationshipUpdate
            {
                SourceId   = relationship.SourceId,
                TargetId   = relationship.TargetId,
                OldState   = oldState,
                NewState   = relationship.State,
                OldEmotions = oldEmotions,
                NewEmotions = relationship.Emotions,
                OldThreat  = oldThreat,
                NewThreat  = relationship.Threat,
            };
            pending.Capture(relationship);
            batch.Updates[key] = pending;
        }
        else
        {
            pending.Capture(relationship);
        }
    }

    public void RecordProcessedSignal(MutationBatch batch, Signal signal)
    {
        // Signals are kept only if the event handler or an observer exists when the signal is
        // recorded.
        if (SignalProcessed != null || Volatile.Read(ref _observerCount) != 0)
            batch.ProcessedSignals.Add(signal);
    }

    public void EmitEntityRemoved(ulong entityId)
    {
        EntityRemoved?.Invoke(entityId);
    }

    private void Emit(MutationBatch batch, ISocialRelationshipEngine engine)
    {
        // Observers are copied once under the lock, so subscribing or unsubscribing inside a
        // callback does not change the list being iterated.
        IRelationshipEngineObserver[] observers = GetObserversSnapshot();

        foreach (PendingRelationshipUpdate pending in batch.Updates.Values)
        {
            RelationshipView finalView = pending.CreateFinalView();

            // State and emotion changes fire on any difference, but threat fires only when the
            // change exceeds BroadcastThreatEpsilon. With epsilon 0.01, a move from 0.50 to 0.505
            // stays silent while 0.50 to 0.52 is reported. Each category goes to the event first
            // and then to observers in subscription order.
            if (pending.OldState != pending.NewState)
            {
                RelationshipChanged?.Invoke(finalView, pending.OldState, pending.NewState);
                for (int i = 0; i < observers.Length; i++)
                    observers[i].OnRelationshipChanged(finalView, pending.OldState, pending.NewState);
            }

            if (pending.OldEmotions != pending.NewEmotions)
            {
                EmotionChanged?.Invoke(finalView, pending.OldEmotions, pending.NewEmotions);
                for (int i = 0; i < observers.Length; i++)
                    observers[i].OnEmotionChanged(finalView, pending.OldEmotions, pending.NewEmotions);
            }

            if (Math.Abs(pending.OldThreat - pending.NewThreat) > _observationConfig.BroadcastThreatEpsilon)
            {
                ThreatUpdated?.Invoke(finalView, pending.OldThreat, pending.NewThreat);
                for (int i = 0; i < observers.Length; i++)
                    observers[i].OnThreatUpdated(finalView, pending.OldThreat, pending.NewThreat);
            }
        }

        // Signals are emitted after all relationship notifications and in recorded order. Removed
        // entities come last and are raised only through the EntityRemoved event, never to
        // observers.
        for (int i = 0; i < batch.ProcessedSignals.Count; i++)
        {
            Signal signal = batch.ProcessedSignals[i];
            SignalProcessed?.Invoke(signal);
            for (int j = 0; j < observers.Length; j++)
                observers[j].OnSignalProcessed(signal, engine);
        }

        for (int i = 0; i < batch.RemovedEntityIds.Count; i++)
            EntityRemoved?.Invoke(batch.RemovedEntityIds[i]);
    }

    private IRelationshipEngineObserver[] GetObserversSnapshot()
    {
        if (Volatile.Read(ref _observerCount) == 0)
            return Array.Empty<IRelationshipEngineObserver>();

        lock (_observerLock)
            return _observers.ToArray();
    }

    private bool HasRelationshipListeners()
    {
        return RelationshipChanged   != null ||
               EmotionChanged        != null ||
               ThreatUpdated         != null ||
               Volatile.Read(ref _observerCount) != 0;
    }

    public void Dispose()
    {
        _mutationState.Dispose();
    }

    private sealed class DispatcherMutationState
    {
        public MutationBatch? Batch { get; set; }
        public int Depth { get; set; }
    }
}

/*
 * Holds one directed relationship from SourceId to TargetId. It keeps seven social metrics, each
 * clamped to 0..1, along with a discrete state and emotion flags resolved from those metrics, a
 * threat score, act counters and timestamps. Every path that writes metrics ends with
 * RefreshDerivedState followed by a threat recalculation, so state, emotions and Threat always
 * track the current metrics. SeedMetrics, ApplyDelta and Decay first snapshot the old metrics,
 * state, emotions and threat, then append a SocialDeltaRecord to the bounded RecentChangeLog only
 * when HasObservableChange finds a difference. SetBaselineForState logs unconditionally. State
 * transitions are appended to StateHistory, and CreateView packs everything into a
 * RelationshipView.
 */
using RelationshipEngine.Social;

namespace RelationshipEngine.Core;

sealed class RelationshipInstance
{
    /// <summary>
    /// Passed to RelationshipStatePolicy for state resolution and baselines.
    /// </summary>
    readonly RelationshipStateConfig _stateConfig;
    /// <summary>
    /// Sizes the two bounded buffers and supplies the threat epsilon used by HasObservableChange.
    /// </summary>
    readonly RelationshipObservationConfig _observationConfig;

    public ulong SourceId { get; }
    public ulong TargetId { get; }
    public RelationshipStateType State { get; set; }
    public float StateStrength { get; set; }
    public EmotionalAffinity Emotions { get; set; }
    public StatusTag Status { get; set; }
    public float Threat { get; set; }

    public int HelpfulActs { get; set; }
    public int HostileActs { get; set; }
    public int Betrayals { get; set; }
    public int KillCount { get; set; }

    /// <summary>
    /// Set by ApplyDelta on a betrayal when both the profile and the decay config allow freezing.
    /// While set, Decay returns immediately and HasSocialActivity reports true. Nothing in this
    /// class clears the flag.
    /// </summary>
    public bool IsFrozen { get; set; }

    /// <summary>
    /// The metrics have private setters, so every write goes through Clamp01 in SetMetrics or
    /// ApplyDelta, keeping each value within [0,1].
    /// </summary>
    public float Bond { get; private set; }
    public float Trust { get; private set; }
    public float Fear { get; private set; }
    public float Respect { get; private set; }
    public float Gratitude { get; private set; }
    public float Anger { get; private set; }
    public float Suspicion { get; private set; }

    /// <summary>
    /// DateTime.MinValue means no interaction has happened yet; NormalizeInteractionTime and
    /// GetRelationshipDuration test for it.
    /// </summary>
    public DateTime FirstInteractionTime { get; set; }
    public DateTime LastStimulusTime { get; set; }
    public DateTime LastCombatTime { get; set; }
    public DateTime LastStateChangeTime { get; set; }

    public BoundedBuffer<RelationshipStateHistoryEntry> StateHistory { get; }
    public BoundedBuffer<SocialDeltaRecord> RecentChangeLog { get; }
    public RelationshipEngine.Social.RelationshipMemory Memory { get; set; }
    public SocialThreatConfig SocialThreatConfig { get; set; } = SocialThreatConfig.Default;

    /// <summary>
    /// Starts with the MinValue sentinel as its time and fresh default configs.
    /// </summary>
    public RelationshipInstance(ulong sourceId, ulong targetId)
        : this(sourceId, targetId, DateTime.MinValue, new RelationshipStateConfig(), new RelationshipObservationConfig())
    {
    }

    public RelationshipInstance(
        ulong sourceId,
        ulong targetId,
        DateTime initialTime,
        RelationshipStateConfig stateConfig,
        RelationshipObservationConfig observationConfig)
    {
        _stateConfig = stateConfig ?? throw new ArgumentNullException(nameof(stateConfig));
        _observationConfig = observationConfig ?? throw new ArgumentNullException(nameof(observationConfig));

        SourceId = sourceId;
        TargetId = targetId;
        // Buffer capacities are fixed here from the observation config, so later changes to that
        // config do not resize existing relationships.
        StateHistory = new BoundedBuffer<RelationshipStateHistoryEntry>(_observationConfig.StateHistoryCapacity);
        RecentChangeLog = new BoundedBuffer<SocialDeltaRecord>(_observationConfig.RecentChangeCapacity);

        Status = StatusTag.Attackable;
        FirstInteractionTime = initialTime;
        LastStimulusTime = initialTime;
        LastCombatTime = DateTime.MinValue;
        LastStateChangeTime = initialTime;
        State = RelationshipStateType.Neutral;
        StateStrength = 0.5f;
        Emotions = EmotionalAffinity.None;
        Threat = 0f;

        // Runs with recordHistory false, so if zero metrics resolve to a state other than Neutral,
        // only LastStateChangeTime moves. The next line then adds exactly one entry for whatever
        // state resulted, so history always begins with one entry.
        SetMetrics(SocialMetricVector.Zero, initialTime, recordHistory: false);
        StateHistory.Add(new RelationshipStateHistoryEntry(State, LastStateChangeTime));
    }

    public SocialMetricVector GetMetrics()
    {
        return new SocialMetricVector(Bond, Trust, Fear, Respect, Gratitude, Anger, Suspicion);
    }

    /// <summary>
    /// Returns zero both before any interaction and when now is not after the first interaction, so
    /// a clock that runs backwards never yields a negative span.
    /// </summary>
    public TimeSpan GetRelationshipDuration(DateTime now)
    {
        if (FirstInteractionTime == DateTime.MinValue)
            return TimeSpan.Zero;

        return now > FirstInteractionTime ? now - FirstInteractionTime : TimeSpan.Zero;
    }

    internal RelationshipView CreateView()
    {
        return new RelationshipView(
            SourceId,
            TargetId,
            State,
            StateStrength,
            Emotions,
            Status,
            Threat,
            HelpfulActs,
            HostileActs,
            Betrayals,
            KillCount,
            IsFrozen,
            LastStimulusTime,
            LastCombatTime,
            LastStateChangeTime,
            GetMetrics(),
            RecentChangeLog.ToArray());
    }

    /// <summary>
    /// Each metric is clamped before the derived state is resolved. For example, NaN becomes 0, 1.3
    /// becomes 1 and -0.2 becomes 0. The state is then resolved from the clamped values, and Threat
    /// is recomputed from metrics and KillCount.
    /// </summary>
    public void SetMetrics(SocialMetricVector metrics, DateTime now, bool recordHistory = true)
    {
        Bond = Clamp01(metrics.Bond);
        Trust = Clamp01(metrics.Trust);
        Fear = Clamp01(metrics.Fear);
        Respect = Clamp01(metrics.Respect);
        Gratitude = Clamp01(metrics.Gratitude);
        Anger = Clamp01(metrics.Anger);
        Suspicion = Clamp01(metrics.Suspicion);
        RefreshDerivedState(now, recordHistory);
        Threat = CalculateThreatFromMetrics();
    }

    /// <summary>
    /// Replaces metrics outright rather than adding to them. FirstInteractionTime is set only if it
    /// is still the sentinel, so an existing start time survives. A blank or null reason falls back
    /// to "manual seed".
    /// </summary>
    public void SeedMetrics(SocialMetricVector metrics, DateTime now, string reason = "manual seed")
    {
        SocialMetricVector oldMetrics = GetMetrics();
        RelationshipStateType oldState = State;
        EmotionalAffinity oldEmotions = Emotions;
        float oldThreat = Threat;

        // Uses the default recordHistory of true, so a state change made by seeding is added to
        // StateHistory.
        SetMetrics(metrics, now);
        FirstInteractionTime = NormalizeInteractionTime(now);
        LastStimulusTime = now;

        SocialMetricVector newMetrics = GetMetrics();
        if (HasObservableChange(oldMetrics, newMetrics, oldState, State, oldEmotions, Emotions, oldThreat, Threat))
        {
            AddRecentChange(new SocialDeltaRecord(
                now,
                "ManualSeed",
                "manualSeed",
                string.IsNullOrWhiteSpace(reason) ? "manual seed" : reason,
                SourceId,
                TargetId,
                SourceId,
                TargetId,
                newMetrics.Subtract(oldMetrics),
                oldState,
                State,
                oldEmotions,
                Emotions,
                oldThreat,
                Threat));
        }
    }

    /// <summary>
    /// Unlike SeedMetrics, this always writes a change record, even when nothing changed. The
    /// record's delta field holds the baseline vector itself, not new minus old.
    /// </summary>
    public void SetBaselineForState(RelationshipStateType state, DateTime now, string reason = "baseline")
    {
        RelationshipStateType oldState = State;
        EmotionalAffinity oldEmotions = Emotions;
        float oldThreat = Threat;
        SocialMetricVector baseline = RelationshipStatePolicy.GetBaselineMetrics(state, _stateConfig);

        SetMetrics(baseline, now);
        FirstInteractionTime = NormalizeInteractionTime(now);
        LastStimulusTime = now;

        AddRecentChange(new SocialDeltaRecord(
            now,
            "Baseline",
            "baseline",
            reason,
            SourceId,
            TargetId,
            SourceId,
            TargetId,
            baseline,
            oldState,
            State,
            oldEmotions,
            Emotions,
            oldThreat,
            Threat));
    }

    /// <summary>
    /// Steps run in a fixed order: count the act, add the delta and clamp, apply betrayal
    /// penalties, then fatal and explosive bonuses, and only then resolve state and threat. The
    /// penalties therefore act on already-clamped values and are clamped again. Memory and the
    /// change log see the final result.
    /// </summary>
    public void ApplyDelta(
        SocialMetricVector delta,
        DateTime now,
        SocialEventContext context,
        SocialEventProfile profile,
        string perspective,
        DecayConfig decayConfig,
        bool recordKill = false,
        bool countBetrayal = true)
    {
        SocialMetricVector oldMetrics = GetMetrics();
        RelationshipStateType oldState = State;
        EmotionalAffinity oldEmotions = Emotions;
        float oldThreat = Threat;

        // Counters are based on the raw delta, so one delta that both helps and harms can bump
        // both counters.
        if (delta.IsHelpful())
            HelpfulActs++;

        if (delta.IsHostile())
            HostileActs++;

        // Requires both the caller's recordKill flag and a Fatal tag; either one alone leaves
        // KillCount unchanged.
        if (recordKill && (context.Tags & SocialEventTag.Fatal) != 0)
            KillCount++;

        FirstInteractionTime = NormalizeInteractionTime(now);

        // For example, Anger 0.9 plus a delta of 0.3 gives 1.2, which clamps to 1.
        SocialMetricVector updated = GetMetrics().Add(delta);
        Bond = Clamp01(updated.Bond);
        Trust = Clamp01(updated.Trust);
        Fear = Clamp01(updated.Fear);
        Respect = Clamp01(updated.Respect);
        Gratitude = Clamp01(updated.Gratitude);
        Anger = Clamp01(updated.Anger);
        Suspicion = Clamp01(updated.Suspicion);

        if (profile.TreatAsCombat || (context.Tags & (SocialEventTag.Explosive | SocialEventTag.Fatal)) != 0)
            LastCombatTime = now;

        LastStimulusTime = now;

        // Reads the state captured before this delta, so an event that drops the relationship out
        // of Ally still counts as hitting an Ally.
        bool wasAlly = oldState is RelationshipStateType.Ally;
        bool betrayal = (context.Tags & (SocialEventTag.Betrayal | SocialEventTag.AlliedFire)) != 0;
        // A non-positive hostile act against someone regarded as an Ally also counts as
        // betrayal.
        bool hostileBetrayal = !profile.PositiveEvent && delta.IsHostile() && wasAlly;

        if (betrayal || hostileBetrayal)
        {
            // Emotions still holds the pre-refresh flags here. An explicit Betrayal or AlliedFire
            // tag counts every time, while an implicit hostile betrayal counts only when the
            // Betrayed flag is not already set.
            if (countBetrayal && (!Emotions.HasFlag(EmotionalAffinity.Betrayed) || betrayal))
                Betrayals++;

            // The flag is set before RefreshDerivedState, and Resolve receives the current
            // Emotions, so the resolved state can see the betrayal.
            Emotions |= EmotionalAffinity.Betrayed;
            Bond = Clamp01(Bond - profile.BetrayalBondPenalty);
            Trust = Clamp01(Trust - profile.BetrayalTrustPenalty);
            Fear = Clamp01(Fear + profile.BetrayalFearBonus);
            Anger = Clamp01(Anger + profile.BetrayalAngerBonus);
            Suspicion = Clamp01(Suspicion + profile.BetrayalSuspicionBonus);

            if (profile.AllowBetrayalFreeze && decayConfig.BetrayalFreezesRelationship)
                IsFrozen = true;
        }

        // Perspective strings are compared ordinally, so the match is exact and case-sensitive.
        bool fatalToTarget = string.Equals(perspective, "directTarget", StringComparison.Ordinal);
        bool fatalWitnessToActor = string.Equals(perspective, "witnessToActor", StringComparison.Ordinal);

        // Rage escalation needs a Fatal tag, a profile that allows it, a non-positive event, and
        // one of the two perspectives.
        if ((context.Tags & SocialEventTag.Fatal) != 0 && profile.FatalEscalatesToRage && !profile.PositiveEvent &&
            (fatalToTarget || fatalWitnessToActor))
        {
            Anger = Clamp01(Anger + profile.FatalAngerBonus);
            Fear = Clamp01(Fear + profile.FatalFearBonus);
        }

        // Unlike the fatal bonus, this applies regardless of PositiveEvent, but only for the
        // directTarget perspective.
        if ((context.Tags & SocialEventTag.Explosive) != 0 && fatalToTarget)
            Fear = Clamp01(Fear + profile.ExplosiveFearBonus);

        RefreshDerivedState(now);
        Threat = CalculateThreatFromMetrics();

        // A missing Memory simply skips recording. The signal type falls back to Positive or
        // Negative from the profile, and the magnitude comes from the raw delta, not from the
        // post-penalty change.
        if (Memory is not null)
        {
            Memory.Record(new MemoryEntry(
                now,
                context.LegacySignalType ?? (profile.PositiveEvent ? SignalType.Positive : SignalType.Negative),
                delta.MaxMagnitude(),
                delta.IsHelpful(),
                Emotions,
                State));
        }

        SocialMetricVector newMetrics = GetMetrics();
        // The logged delta is the caller's delta; the betrayal and fatal adjustments appear only
        // in the old and new state, emotion and threat fields.
        if (HasObservableChange(oldMetrics, newMetrics, oldState, State, oldEmotions, Emotions, oldThreat, Threat))
        {
            AddRecentChange(new SocialDeltaRecord(
                now,
                profile.Key,
                perspective,
                context.Reason,
                SourceId,
                TargetId,
                context.SourceId,
                context.TargetId,
                delta,
                oldState,
                State,
                oldEmotions,
                Emotions,
                oldThreat,
                Threat));
        }
    }

    /// <summary>
    /// The guards run in order: a frozen relationship, Rage without RageCanDecay, an interval not
    /// yet elapsed, then combat immunity. Any one of them leaves everything untouched, including
    /// the log.
    /// </summary>
    public void Decay(DateTime now, DecayConfig config)
    {
        if (IsFrozen)
            return;

        if (State == RelationshipStateType.Rage && !config.RageCanDecay)
            return;

        // LastStimulusTime is not updated by decay, so elapsed time keeps growing across calls and
        // the interval check passes again on each call.
        if (now - LastStimulusTime < config.DecayInterval)
            return;

        if (DecayCalculator.IsCombatImmune(config, LastCombatTime, now))
            return;

        // Flooring the strength at MinimumStateStrength keeps a weak state from producing too
        // small an input to the decay calculation.
        float effectiveStrength = Math.Max(config.MinimumStateStrength, StateStrength);
        float decay = DecayCalculator.CalculateDecayAmount(
            config,
            effectiveStrength,
            now - LastStimulusTime,
            State == RelationshipStateType.Ally);

        // Bond strengthening applies only when a Memory is attached and the relationship has
        // lasted longer than the threshold. Because GetRelationshipDuration returns zero before
        // the first interaction, a relationship that never interacted never qualifies.
        if (config.BondStrengtheningEnabled && Memory is not null &&
            GetRelationshipDuration(now) > config.BondStrengtheningThreshold)
        {
            decay *= config.BondStrengtheningMultiplier;
        }

        // Each metric moves by its weight times the decay. For example, an Anger weight of 0.5
        // with a decay of 0.1 lowers Anger by 0.05 before clamping.
        SocialMetricVector metricDelta = config.MetricDecayWeights.Scale(-decay);
        SocialMetricVector oldMetrics = GetMetrics();
        RelationshipStateType oldState = State;
        EmotionalAffinity oldEmotions = Emotions;
        float oldThreat = Threat;
        SetMetrics(GetMetrics().Add(metricDelta), now);
        Threat = CalculateThreatFromMetrics();

        SocialMetricVector newMetrics = GetMetrics();
        if (HasObservableChange(oldMetrics, newMetrics, oldState, State, oldEmotions, Emotions, oldThreat, Threat))
        {
            AddRecentChange(new SocialDeltaRecord(
                now,
                "Decay",
                "decay",
                "deterministic decay",
                SourceId,
                TargetId,
                SourceId,
                TargetId,
                metricDelta,
                oldState,
                State,
                oldEmotions,
                Emotions,
                oldThreat,
                Threat));
        }
    }

    /// <summary>
    /// Resolve receives the current emotion flags as input, so flags such as Betrayed can carry
    /// through. LastStateChangeTime moves only on an actual state change, and history records it
    /// only when recordHistory is true.
    /// </summary>
    public void RefreshDerivedState(DateTime now, bool recordHistory = true)
    {
        RelationshipStateType oldState = State;
        (RelationshipStateType resolvedState, float strength, EmotionalAffinity resolvedEmotions) =
            RelationshipStatePolicy.Resolve(GetMetrics(), Emotions, _stateConfig);
        State = resolvedState;
        StateStrength = strength;
        Emotions = resolvedEmotions;

        if (oldState != State)
        {
            LastStateChangeTime = now;
            if (recordHistory)
                StateHistory.Add(new RelationshipStateHistoryEntry(State, LastStateChangeTime));
        }
    }

    /// <summary>
    /// Returns true as soon as any sign of activity is found: frozen, a non-Neutral state, any
    /// emotion flag, kills, recent combat or stimulus, or any metric strictly above the residual
    /// threshold.
    /// </summary>
    public bool HasSocialActivity(DateTime now, DecayConfig decayConfig)
    {
        ArgumentNullException.ThrowIfNull(decayConfig);

        if (IsFrozen)
            return true;

        if (State != RelationshipStateType.Neutral || Emotions != EmotionalAffinity.None || KillCount > 0)
            return true;

        // With LastCombatTime still at DateTime.MinValue, the elapsed span is huge, so a
        // relationship that has never seen combat does not pass on combat alone.
        if (now - LastCombatTime < decayConfig.CombatImmunityDuration ||
            now - LastStimulusTime < decayConfig.SocialActivityWindow)
        {
            return true;
        }

        float threshold = decayConfig.ResidualActivityThreshold;
        return Bond > threshold ||
               Trust > threshold ||
               Fear > threshold ||
               Respect > threshold ||
               Gratitude > threshold ||
               Anger > threshold ||
               Suspicion > threshold;
    }

    void AddRecentChange(SocialDeltaRecord record)
    {
        RecentChangeLog.Add(record);
    }

    /// <summary>
    /// Depends only on metrics and KillCount, so ApplyDelta's KillCount increment is already
    /// reflected when it recalculates.
    /// </summary>
    float CalculateThreatFromMetrics()
    {
        return SocialThreatConfig.Calculate(GetMetrics(), KillCount);
    }

    /// <summary>
    /// Returns the stored first time once it has been set, so only the first interaction fixes it.
    /// </summary>
    DateTime NormalizeInteractionTime(DateTime now)
    {
        return FirstInteractionTime == DateTime.MinValue ? now : FirstInteractionTime;
    }

    /// <summary>
    /// Metrics compare exactly, but threat uses an epsilon. With the default 0.0005, a threat move
    /// from 0.3000 to 0.3004 alone does not count as a change.
    /// </summary>
    bool HasObservableChange(
        SocialMetricVector oldMetrics,
        SocialMetricVector newMetrics,
        RelationshipStateType oldState,
        RelationshipStateType newState,
        EmotionalAffinity oldEmotions,
        EmotionalAffinity newEmotions,
        float oldThreat,
        float newThreat)
    {
        return !oldMetrics.Equals(newMetrics) ||
               oldState != newState ||
               oldEmotions != newEmotions ||
               Math.Abs(oldThreat - newThreat) > _observationConfig.ObservableThreatEpsilon;
    }

    /// <summary>
    /// Non-finite inputs, including NaN and both infinities, become 0 rather than being clamped
    /// toward a bound.
    /// </summary>
    static float Clamp01(float value) => Math.Clamp(float.IsFinite(value) ? value : 0f, 0f, 1f);
}

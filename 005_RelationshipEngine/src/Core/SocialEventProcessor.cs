/*
 * Turns incoming signals and the social events they carry into relationship changes between pairs
 * of entities, collecting every resulting update in the caller's MutationBatch. ProcessSignal
 * stamps the signal, asks the pipeline whether to continue, then either splits it into social
 * events or lets it apply itself to the engine, and finishes with post-processing, threat-cache
 * invalidation and recording the signal. ProcessEvent looks up the event's profile, derives an
 * effective magnitude, and sends scaled deltas through ApplyPerspective for the target, the actor
 * and each accepted witness. ApplyPerspective adjusts each delta for personality and memory before
 * changing the relationship, and DecayActive sends decay-driven changes into the same batch.
 */
using RelationshipEngine.Social;

namespace RelationshipEngine.Core;

internal sealed class SocialEventProcessor
{
    private readonly SocialRelationshipEngine _engine;
    private readonly RelationshipStore _store;
    private readonly MutationDispatcher _dispatcher;
    private readonly EngineTelemetry _telemetry;
    private readonly SignalPipeline _pipeline;
    private readonly SignalHistory _history;
    private readonly IReadOnlyDictionary<string, SocialEventProfile> _profiles;
    private readonly DecayConfig _decayConfig;
    private readonly MemoryConfig _memoryConfig;
    private readonly IPersonalityProvider? _personalityProvider;
    private readonly SocialEventProcessingConfig _processingConfig;

    public SocialEventProcessor(
        SocialRelationshipEngine engine,
        RelationshipStore store,
        MutationDispatcher dispatcher,
        EngineTelemetry telemetry,
        SignalPipeline pipeline,
        SignalHistory history,
        IReadOnlyDictionary<string, SocialEventProfile> profiles,
        DecayConfig decayConfig,
        MemoryConfig memoryConfig,
        IPersonalityProvider? personalityProvider,
        SocialEventProcessingConfig processingConfig)
    {
        _engine = engine;
        _store = store;
        _dispatcher = dispatcher;
        _telemetry = telemetry;
        _pipeline = pipeline;
        _history = history;
        _profiles = profiles;
        _decayConfig = decayConfig;
        _memoryConfig = memoryConfig;
        _personalityProvider = personalityProvider;
        _processingConfig = processingConfig;
    }

    public void ProcessSignal(Signal signal, MutationBatch batch, DateTime simulationTime)
    {
        // Stamping happens before PreProcess, so a signal left at UnixEpoch already carries the
        // simulation time at every later step.
        StampSignal(signal, simulationTime);

        // A false result drops the signal with no effect: no post-processing, no cache
        // invalidation and no record in the batch.
        if (!_pipeline.PreProcess(signal))
            return;

        // Each social event derived from the signal is processed in list order into the same
        // batch.
        if (signal is ISocialEventSignal socialEventSignal)
        {
            var events = socialEventSignal.ToSocialEvents();
            for (var index = 0; index < events.Count; index++)
                ProcessEvent(events[index], batch, simulationTime);
        }
        else
        {
            signal.Apply(_engine);
        }

        _pipeline.PostProcess(signal);
        _store.InvalidateThreatCachesForSignal(signal);
        _dispatcher.RecordProcessedSignal(batch, signal);
    }

    public void ProcessEvent(SocialEventContext context, MutationBatch batch, DateTime simulationTime)
    {
        // A missing, blank or unknown profile key counts as a dropped event and changes nothing.
        if (string.IsNullOrWhiteSpace(context.ProfileKey) || !_profiles.TryGetValue(context.ProfileKey, out var profile))
        {
            _telemetry.DroppedEventCount++;
            return;
        }

        _telemetry.ProcessedEventCount++;
        _telemetry.IncrementProfile(profile.Key);

        // UnixEpoch marks an unset timestamp, so the event falls back to the simulation time.
        var eventTime = context.Timestamp == DateTime.UnixEpoch ? simulationTime : context.Timestamp;
        var magnitude = GetEffectiveMagnitude(context, profile);
        // A magnitude of zero or less drops the event, for example a NaN magnitude or a Blocked
        // event whose multiplier is 0. ProcessedEventCount was already incremented, so such an
        // event counts as both processed and dropped.
        if (magnitude <= 0f)
        {
            _telemetry.DroppedEventCount++;
            return;
        }

        var totalAppliedDelta = SocialMetricVector.Zero;

        // Direct perspectives exist only when the event has a target. The target's view of the
        // source always gets the scaled DirectTarget vector.
        if (context.TargetId is ulong targetId)
        {
            totalAppliedDelta = totalAppliedDelta.Add(ApplyPerspective(
                context,
                profile,
                targetId,
                context.SourceId,
                profile.DirectTarget.Scale(magnitude),
                "directTarget",
                eventTime,
                simulationTime,
                false,
                batch));

            // The source's view of the target records a kill only for Fatal events. Betrayal is
            // not counted when source and target are the same entity.
            if (!profile.DirectActor.IsZero())
            {
                totalAppliedDelta = totalAppliedDelta.Add(ApplyPerspective(
                    context,
                    profile,
                    context.SourceId,
                    context.TargetId.Value,
                    profile.DirectActor.Scale(magnitude),
                    "directActor",
                    eventTime,
                    simulationTime,
                    (context.Tags & SocialEventTag.Fatal) != 0,
                    batch,
                    context.SourceId != context.TargetId.Value));
            }
        }

        // The set is allocated only once a witness passes the source/target filter. A witness
        // listed twice is applied only once.
        HashSet<ulong>? acceptedWitnesses = null;

        for (var index = 0; index < context.WitnessIds.Count; index++)
        {
            var witnessId = context.WitnessIds[index];
            if (witnessId == context.SourceId || witnessId == context.TargetId)
                continue;

            acceptedWitnesses ??= [];
            if (!acceptedWitnesses.Add(witnessId))
                continue;

            // Importance multiplies the magnitude, so a magnitude of 0.5 with an importance of 0.4
            // scales the witness vectors by 0.2.
            var importance = GetWitnessImportance(
                witnessId,
                context.TargetId,
                context.Visibility,
                profile);

            if (importance <= 0f)
                continue;

            if (!profile.WitnessToActor.IsZero())
            {
                totalAppliedDelta = totalAppliedDelta.Add(ApplyPerspective(
                    context,
                    profile,
                    witnessId,
                    context.SourceId,
                    profile.WitnessToActor.Scale(magnitude * importance),
                    "witnessToActor",
                    eventTime,
                    simulationTime,
                    false,
                    batch));
            }

            // Betrayal counting is suppressed only when the target is the source and
            // WitnessToActor is non-zero. Both calls then update the same witness-to-source
            // relationship, and only the first one counts betrayal.
            if (context.TargetId is ulong witnessTargetId && !profile.WitnessToTarget.IsZero())
            {
                totalAppliedDelta = totalAppliedDelta.Add(ApplyPerspective(
                    context,
                    profile,
                    witnessId,
                    witnessTargetId,
                    profile.WitnessToTarget.Scale(magnitude * importance),
                    "witnessToTarget",
                    eventTime,
                    simulationTime,
                    false,
                    batch,
                    context.SourceId != witnessTargetId || profile.WitnessToActor.IsZero()));
            }
        }

        // Deltas are summed across perspectives before Abs, so opposing changes within one event
        // can cancel in telemetry, while totals from separate events only accumulate.
        _telemetry.RecentMetricTotals = _telemetry.RecentMetricTotals.Add(totalAppliedDelta.Abs());
    }

    public void DecayActive(DateTime now, MutationBatch batch)
    {
        // The store calls back once for each relationship it decays, passing the prior state,
        // emotions and threat so the dispatcher can diff them.
        _store.DecayActive(now, _decayConfig, (relationship, oldState, oldEmotions, oldThreat) =>
        {
            _dispatcher.AccumulateRelationshipUpdate(batch, relationship, oldState, oldEmotions, oldThreat);
        });
    }

    private SocialMetricVector ApplyPerspective(
        SocialEventContext context,
        SocialEventProfile profile,
        ulong perspectiveSourceId,
        ulong perspectiveTargetId,
        SocialMetricVector delta,
        string perspective,
        DateTime eventTime,
        DateTime simulationTime,
        bool recordKill,
        MutationBatch batch,
        bool countBetrayal = true)
    {
        // An early return on a zero delta means an empty profile vector never creates a
        // relationship record.
        if (delta.IsZero())
            return SocialMetricVector.Zero;

        var relationship = _store.GetOrCreateRelationship(perspectiveSourceId, perspectiveTargetId, simulationTime);
        // The prior values are captured before any change, because the dispatcher compares them
        // with the updated relationship.
        var oldState = relationship.State;
        var oldEmotions = relationship.Emotions;
        var oldThreat = relationship.Threat;

        // Personality scaling runs first and the memory multiplier second. The adjusted delta is
        // returned, so ProcessEvent's totals reflect what was actually applied.
        delta = ApplyPersonality(delta, profile, perspectiveSourceId);
        delta = MemoryWeightCalculator.ApplyMemoryMultiplier(relationship, delta, _memoryConfig);

        relationship.ApplyDelta(
            delta,
            eventTime,
            context,
            profile,
            perspective,
            _decayConfig,
            recordKill,
            countBetrayal);

        _store.TrackActive(relationship, simulationTime, _decayConfig);
        // Only the threat cache of the perspective's source is invalidated.
        _store.InvalidateThreatCache(perspectiveSourceId);

        _dispatcher.AccumulateRelationshipUpdate(batch, relationship, oldState, oldEmotions, oldThreat);
        return delta;
    }

    private SocialMetricVector ApplyPersonality(
        SocialMetricVector delta,
        SocialEventProfile profile,
        ulong perspectiveSourceId)
    {
        // Without a provider, or without a personality for this id, the delta passes through
        // unchanged.
        if (_personalityProvider == null)
            return delta;

        var personality = _personalityProvider.GetPersonality(perspectiveSourceId);
        if (personality == null)
            return delta;

        var multiplier = PersonalityCalculator.GetDeltaMultiplier(
            personality,
            delta,
            profile,
            _processingConfig);

        return delta.Scale(multiplier);
    }

    private float GetWitnessImportance(
        ulong witnessId,
        ulong? targetId,
        float visibility,
        SocialEventProfile profile)
    {
        // A non-finite visibility becomes 0, and any visibility is clamped to [0, 1].
        var visibilityWeight = Math.Clamp(float.IsFinite(visibility) ? visibility : 0f, 0f, 1f);
        var baseline = profile.WitnessBaseline;

        // TryGetRelationship does not create a record, so a witness with no relationship to the
        // target keeps only the profile baseline. With the default weights, Bond 0.5, Trust 0.5
        // and Respect 0 give 0.05 + 0.275 + 0.1 = 0.425 before the state bias is added.
        if (targetId is ulong actualTargetId && _store.TryGetRelationship(witnessId, actualTargetId, out var relationship) && relationship != null)
        {
            baseline += relationship.Bond * profile.WitnessBondWeight;
            baseline += relationship.Trust * profile.WitnessTrustWeight;
            baseline += relationship.Respect * profile.WitnessRespectWeight;
            baseline += relationship.State switch
            {
                RelationshipStateType.Ally => _processingConfig.AllyWitnessBias,
                RelationshipStateType.Friendly => _processingConfig.FriendlyWitnessBias,
                RelationshipStateType.Hostile or RelationshipStateType.Rage => _processingConfig.HostileWitnessBias,
                _ => 0f
            };
        }

        if (_personalityProvider != null)
        {
            var personality = _personalityProvider.GetPersonality(witnessId);
            if (personality != null)
            {
                baseline *= _processingConfig.WitnessPersonalityBase
                    + (personality.Openness * _processingConfig.WitnessOpennessWeight)
                    + (personality.Agreeableness * _processingConfig.WitnessAgreeablenessWeight);
            }
        }

        // Both the base and the exponent have configured floors. With visibility 0.5 and exponent
        // 1, when the floors are lower, this halves the importance.
        baseline *= MathF.Pow(
            Math.Max(_processingConfig.MinimumVisibilityBase, visibilityWeight),
            Math.Max(_processingConfig.MinimumVisibilityExponent, profile.WitnessVisibilityExponent));

        // A negative result becomes 0, which makes ProcessEvent skip the witness.
        return Math.Clamp(baseline, 0f, profile.WitnessMaxWeight);
    }

    private void StampSignal(Signal signal, DateTime simulationTime)
    {
        if (signal.Timestamp == DateTime.UnixEpoch)
            signal.Timestamp = simulationTime;

        // A signal gets an identity only when history keeps records and the signal asks to be
        // stored.
        if (_history.MaxSize > 0 && signal.StoreInHistory)
            _engine.EnsureSignalIdentity(signal);
    }

    private float GetEffectiveMagnitude(SocialEventContext context, SocialEventProfile profile)
    {
        // The raw magnitude is clamped to [0, 1] and set to 0 if not finite before the tag
        // multipliers stack. With the default profile values, magnitude 1 tagged Critical and
        // Blocked gives 1.2 × 0.35 = 0.42.
        var magnitude = Math.Clamp(float.IsFinite(context.Magnitude) ? context.Magnitude : 0f, 0f, 1f);

        if ((context.Tags & SocialEventTag.Critical) != 0)
            magnitude *= profile.CriticalIntensityMultiplier;

        if ((context.Tags & SocialEventTag.Blocked) != 0)
            magnitude *= profile.BlockedIntensityMultiplier;

        if ((context.Tags & SocialEventTag.Continuous) != 0)
            magnitude *= profile.ContinuousIntensityMultiplier;

        // The final cap lets Critical push the magnitude above 1, but never past
        // MaximumStackedMagnitude.
        return Math.Clamp(magnitude, 0f, _processingConfig.MaximumStackedMagnitude);
    }
}

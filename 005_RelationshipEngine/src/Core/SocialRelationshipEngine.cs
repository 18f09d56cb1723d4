/*
 * Keeps directed relationships between entities identified by ulong ids, changes them through
 * definitions, metric seeds, social events, signals and simulated time, and reports the changes
 * through a mutation dispatcher. Every mutating public method follows the same order: check
 * disposal, open a mutation batch, take the single write lock, change the store directly or
 * through SocialEventProcessor, release the lock, then end the batch with a success flag. Read
 * methods take the read lock and return views built from the live relationships, most of them
 * sorted by target id. The constructor validates the options and clones every config, so later
 * edits to the caller's options object do not reach the engine, and each config property hands out
 * a fresh clone. Simulation time starts at the Unix epoch, moves forward in Advance, and is reset
 * by Clear and RestoreFromSnapshot.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using RelationshipEngine.Social;

namespace RelationshipEngine.Core
{
    /// <summary>
    /// Public engine type. It owns the store, the telemetry, the signal pipeline and the lock, and
    /// it hands the store to the event processor and the snapshot projector, which work on it while
    /// this class holds the lock.
    /// </summary>
    public class SocialRelationshipEngine : ISocialRelationshipEngine, ISocialRelationshipReader, IDisposable
    {
        /// <summary>
        /// Private clone of the validated options. The Options property returns a further clone, so
        /// callers can never change this instance.
        /// </summary>
        private readonly SocialRelationshipEngineOptions _options;
        private readonly RelationshipStore _store;
        private readonly MutationDispatcher _mutationDispatcher;
        private readonly EngineTelemetry _telemetry;
        private readonly SocialEventProcessor _eventProcessor;
        private readonly SnapshotProjector _snapshotProjector;
        /// <summary>
        /// Profile lookup copied from ProfileCatalog with a case-insensitive comparer, so "Greet"
        /// and "greet" resolve to the same profile.
        /// </summary>
        private readonly Dictionary<string, SocialEventProfile> _profiles;
        private readonly SocialThreatConfig _socialThreatConfig;
        private readonly DecayConfig _decayConfig;
        private readonly RelationshipStateConfig _relationshipStateConfig;
        private readonly SocialEventProcessingConfig _eventProcessingConfig;
        private readonly BehaviorHintConfig _behaviorHintConfig;
        private readonly RelationshipObservationConfig _observationConfig;
        private readonly MemoryConfig _memoryConfig;
        private readonly TickConfig _tickConfig;
        /// <summary>
        /// Not cloned: the engine keeps the same provider reference that the options carried.
        /// </summary>
        private readonly IPersonalityProvider? _personalityProvider;

        /// <summary>
        /// 0 while live and 1 once disposed. It is written with Interlocked.Exchange and read with
        /// Volatile.Read, so Dispose takes effect once even when called from several threads.
        /// </summary>
        private int _disposed;

        /// <summary>
        /// Current simulated clock. It is stamped onto relationships created through
        /// GetOrCreateRelationshipUnsafe and passed to every event and signal the processor
        /// handles.
        /// </summary>
        private DateTime _simulationTime;
        /// <summary>
        /// Point in simulated time up to which decay passes have been run when
        /// TickConfig.DecayCheckInterval is positive. Advance moves it forward in whole intervals.
        /// </summary>
        private DateTime _lastDecayCheck;
        /// <summary>
        /// Counter behind deterministic signal ids. It is reset to 0 together with the store, so
        /// replaying the same signals after Clear or RestoreFromSnapshot produces the same id
        /// sequence.
        /// </summary>
        private long _signalIdentitySequence;

        /// <summary>
        /// Returns a copy each time, so changing the returned object has no effect on the running
        /// engine.
        /// </summary>
        public SocialRelationshipEngineOptions Options => _options.Clone();
        /// <summary>
        /// Registered in Pipeline after Filter during construction. Clear and RestoreFromSnapshot
        /// empty it.
        /// </summary>
        public SignalHistory History { get; }
        public SignalFilter Filter { get; }
        public SocialThreatConfig SocialThreatConfig => _socialThreatConfig.Clone();
        public DecayConfig DecayConfig => _decayConfig.Clone();
        public RelationshipStateConfig RelationshipStateConfig => _relationshipStateConfig.Clone();
        public SocialEventProcessingConfig EventProcessingConfig => _eventProcessingConfig.Clone();
        public BehaviorHintConfig BehaviorHintConfig => _behaviorHintConfig.Clone();
        public RelationshipObservationConfig ObservationConfig => _observationConfig.Clone();
        public IPersonalityProvider? PersonalityProvider => _personalityProvider;
        public MemoryConfig MemoryConfig => _memoryConfig.Clone();
        public TickConfig TickConfig => _tickConfig.Clone();
        public DateTime SimulationTime => _simulationTime;

        /// <summary>
        /// The engine stores no delegates itself: adding and removing handlers go straight to the
        /// dispatcher's event, so handlers are raised by the dispatcher and not by this class.
        /// </summary>
        public event Action<RelationshipView, RelationshipStateType, RelationshipStateType>? OnRelationshipChanged
        {
            add => _mutationDispatcher.RelationshipChanged += value;
            remove => _mutationDispatcher.RelationshipChanged -= value;
        }

        public event Action<ulong>? OnEntityRemoved
        {
            add => _mutationDispatcher.EntityRemoved += value;
            remove => _mutationDispatcher.EntityRemoved -= value;
        }

        public event Action<RelationshipView, EmotionalAffinity, EmotionalAffinity>? OnEmotionChanged
        {
            add => _mutationDispatcher.EmotionChanged += value;
            remove => _mutationDispatcher.EmotionChanged -= value;
        }

        public event Action<RelationshipView, float, float>? OnThreatUpdated
        {
            add => _mutationDispatcher.ThreatUpdated += value;
            remove => _mutationDispatcher.ThreatUpdated -= value;
        }

        public event Action<Signal>? OnSignalProcessed
        {
            add => _mutationDispatcher.SignalProcessed += value;
            remove => _mutationDispatcher.SignalProcessed -= value;
        }

        /// <summary>
        /// Builds the engine with default options, which still pass through the same validation and
        /// cloning.
        /// </summary>
        public SocialRelationshipEngine() : this(new SocialRelationshipEngineOptions())
        {
        }

        /// <summary>
        /// Recursion is allowed so that a thread already holding the lock can enter it again, for
        /// example take the read lock while holding the write lock. Without this policy, such a
        /// nested entry throws LockRecursionException. Field initializers run before the
        /// constructor body, so the lock already exists when the constructor runs.
        /// </summary>
        private readonly ReaderWriterLockSlim _rwLock = new(LockRecursionPolicy.SupportsRecursion);

        /// <summary>
        /// Created by its initializer before the constructor body runs, so AddProcessor below can
        /// be called on it.
        /// </summary>
        public SignalPipeline Pipeline { get; } = new();

        public SocialRelationshipEngine(SocialRelationshipEngineOptions options)
        {
            // A null argument is replaced by defaults, so the null check inside ValidateOptions
            // never fires on this path.
            var resolvedOptions = options ?? new SocialRelationshipEngineOptions();
            ValidateOptions(resolvedOptions);
            // Validation runs on the caller's object before any cloning. The sub-configs are then
            // cloned again from the engine's own copy, so the fields and _options do not share
            // config instances.
            _options = resolvedOptions.Clone();
            _socialThreatConfig = _options.SocialThreatConfig.Clone();
            _decayConfig = _options.DecayConfig.Clone();
            _relationshipStateConfig = _options.RelationshipStateConfig.Clone();
            _eventProcessingConfig = _options.EventProcessingConfig.Clone();
            _behaviorHintConfig = _options.BehaviorHintConfig.Clone();
            _observationConfig = _options.ObservationConfig.Clone();
            _memoryConfig = _options.MemoryConfig.Clone();
            _tickConfig = _options.TickConfig.Clone();
            _personalityProvider = _options.PersonalityProvider;
            // The clock and the decay bookmark start equal, so the first Advance schedules its
            // first decay pass one DecayCheckInterval after the epoch.
            _simulationTime = DateTime.UnixEpoch;
            _lastDecayCheck = _simulationTime;
            // If the catalog holds two names that differ only in letter case, this copy throws
            // ArgumentException, because the case-insensitive comparer sees them as the same key.
            _profiles = new Dictionary<string, SocialEventProfile>(
                _options.ProfileCatalog,
                StringComparer.OrdinalIgnoreCase);
            // The store, the dispatcher, the projector and the processor get the same config
            // instances as the engine fields, not further clones.
            _store = new RelationshipStore(_socialThreatConfig, _memoryConfig, _relationshipStateConfig, _observationConfig);
            _mutationDispatcher = new MutationDispatcher(_observationConfig);
            _telemetry = new EngineTelemetry();
            // The history is created with the configured capacity, and MaxSize is then set to 0
            // when TrackSignalHistory is off.
            History = new SignalHistory(_options.MaxSignalHistory);
            Filter = new SignalFilter();
            Pipeline.AddProcessor(Filter);
            Pipeline.AddProcessor(History);
            History.MaxSize = _options.TrackSignalHistory
                ? _options.MaxSignalHistory
                : 0;
            // The projector shares the store and the telemetry with the processor, so snapshots
            // and statistics see exactly what events and decay have written.
            _snapshotProjector = new SnapshotProjector(
                _store,
                _telemetry,
                _memoryConfig,
                _decayConfig);
            // The processor is handed the engine instance itself together with the shared store,
            // dispatcher, telemetry, pipeline, history and profile table. The engine calls it only
            // while holding the write lock.
            _eventProcessor = new SocialEventProcessor(
                this,
                _store,
                _mutationDispatcher,
                _telemetry,
                Pipeline,
                History,
                _profiles,
                _decayConfig,
                _memoryConfig,
                _personalityProvider,
                _eventProcessingConfig);
        }

        /// <summary>
        /// Only the first call gets past the exchange. Later and concurrent calls see 1 and return
        /// without disposing the lock or the dispatcher a second time.
        /// </summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 1)
            {
                return;
            }

            _rwLock.Dispose();
            _mutationDispatcher.Dispose();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Every public method, except the obsolete forwarders (which reach it through the methods
        /// they call) and the configuration properties, runs this check first, so use after Dispose
        /// throws ObjectDisposedException instead of touching the disposed lock.
        /// </summary>
        private void ThrowIfDisposed()
        {
            if (Volatile.Read(ref _disposed) == 1)
            {
                throw new ObjectDisposedException(nameof(SocialRelationshipEngine));
            }
        }

        /// <summary>
        /// Registration is delegated entirely to the dispatcher. The engine lock is not taken.
        /// </summary>
        public void Subscribe(IRelationshipEngineObserver observer)
        {
            ThrowIfDisposed();
            _mutationDispatcher.Subscribe(observer);
        }

        public void Unsubscribe(IRelationshipEngineObserver observer)
        {
            ThrowIfDisposed();
            _mutationDispatcher.Unsubscribe(observer);
        }

        /// <summary>
        /// Forwards through an explicit cast. If the object does not also implement
        /// IRelationshipEngineObserver, the cast throws InvalidCastException.
        /// </summary>
        [Obsolete("Use Subscribe(IRelationshipEngineObserver) instead.")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void Subscribe(ISignalEvent observer) => Subscribe((IRelationshipEngineObserver)observer);

        [Obsolete("Use Unsubscribe(IRelationshipEngineObserver) instead.")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void Unsubscribe(ISignalEvent observer) => Unsubscribe((IRelationshipEngineObserver)observer);

        /// <summary>
        /// In this class it is called only while the write lock is held. A new relationship gets
        /// the current simulation time as its creation time.
        /// </summary>
        private RelationshipInstance GetOrCreateRelationshipUnsafe(ulong sourceId, ulong targetId)
            => _store.GetOrCreateRelationship(sourceId, targetId, _simulationTime);

        /// <summary>
        /// Opens or joins the dispatcher's batch. The isOuter value it yields must be passed back
        /// unchanged to EndMutation in the matching finally block.
        /// </summary>
        private MutationBatch BeginMutation(out bool isOuter)
            => _mutationDispatcher.Begin(out isOuter);

        /// <summary>
        /// Passes the success flag and this engine to the dispatcher. Every mutating method calls
        /// it after the write lock has been released.
        /// </summary>
        private void EndMutation(bool isOuter, bool succeeded)
            => _mutationDispatcher.End(isOuter, succeeded, this);

        /// <summary>
        /// Validation stops at the first bad value and throws. No engine state exists yet at that
        /// point, so a failed construction leaves nothing behind.
        /// </summary>
        private static void ValidateOptions(SocialRelationshipEngineOptions options)
        {
            ArgumentNullException.ThrowIfNull(options);
            if (options.MaxSignalHistory < 0)
                throw new ArgumentOutOfRangeException(nameof(options.MaxSignalHistory), "MaxSignalHistory must be non-negative.");
            ValidateTickConfig(options.TickConfig);
            ValidateMemoryConfig(options.MemoryConfig);
            ValidateDecayConfig(options.DecayConfig);
            ValidateSocialThreatConfig(options.SocialThreatConfig);
            ValidateRelationshipStateConfig(options.RelationshipStateConfig);
            ValidateEventProcessingConfig(options.EventProcessingConfig);
            ValidateBehaviorHintConfig(options.BehaviorHintConfig);
            ValidateObservationConfig(options.ObservationConfig);
        }

        /// <summary>
        /// TickRate must be a real, non-negative number; NaN, infinities and -1 are all rejected. A
        /// MaxSignalsPerTick of 0 and a DecayCheckInterval of zero are both allowed, and each has a
        /// special meaning in RecordEvents, RecordSignals and Advance.
        /// </summary>
        private static void ValidateTickConfig(TickConfig config)
        {
            ArgumentNullException.ThrowIfNull(config);
            if (!float.IsFinite(config.TickRate) || config.TickRate < 0)
                throw new ArgumentOutOfRangeException(nameof(config.TickRate), "TickRate must be finite and non-negative.");
            if (config.MaxSignalsPerTick < 0)
                throw new ArgumentOutOfRangeException(nameof(config.MaxSignalsPerTick), "MaxSignalsPerTick must be non-negative.");
            if (config.DecayCheckInterval < TimeSpan.Zero)
                throw new ArgumentOutOfRangeException(nameof(config.DecayCheckInterval), "DecayCheckInterval must be non-negative.");
        }

        /// <summary>
        /// Both multiplier bounds must be finite and non-negative, and the lower bound may not
        /// exceed the upper one. For example, minimum 1.5 with maximum 1.2 is rejected, while equal
        /// bounds are accepted.
        /// </summary>
        private static void ValidateMemoryConfig(MemoryConfig config)
        {
            ArgumentNullException.ThrowIfNull(config);
            if (config.MaxEntries < 0)
                throw new ArgumentOutOfRangeException(nameof(config.MaxEntries), "MaxEntries must be non-negative.");
            if (config.ShortTermWindow < TimeSpan.Zero)
                throw new ArgumentOutOfRangeException(nameof(config.ShortTermWindow), "ShortTermWindow must be non-negative.");
            EnsureFiniteNonNegative(config.RecentInteractionBonus, nameof(config.RecentInteractionBonus));
            EnsureFiniteNonNegative(config.LongTermBondMultiplier, nameof(config.LongTermBondMultiplier));
            if (config.RecentInteractionCountThreshold < 0)
                throw new ArgumentOutOfRangeException(nameof(config.RecentInteractionCountThreshold));
            EnsureFiniteNonNegative(config.MinimumMultiplier, nameof(config.MinimumMultiplier));
            EnsureFiniteNonNegative(config.MaximumMultiplier, nameof(config.MaximumMultiplier));
            if (config.MinimumMultiplier > config.MaximumMultiplier)
                throw new ArgumentException("MinimumMultiplier cannot exceed MaximumMultiplier.", nameof(config));
            if (config.LongTermThreshold < TimeSpan.Zero)
                throw new ArgumentOutOfRangeException(nameof(config.LongTermThreshold), "LongTermThreshold must be non-negative.");
        }

        /// <summary>
        /// A zero DecayInterval is accepted for every curve except Logarithmic, which requires a
        /// strictly positive interval.
        /// </summary>
        private static void ValidateDecayConfig(DecayConfig config)
        {
            ArgumentNullException.ThrowIfNull(config);
            if (config.DecayInterval < TimeSpan.Zero)
                throw new ArgumentOutOfRangeException(nameof(config.DecayInterval), "DecayInterval must be non-negative.");
            if (config.Curve == DecayCurve.Logarithmic && config.DecayInterval <= TimeSpan.Zero)
                throw new ArgumentOutOfRangeException(nameof(config.DecayInterval), "DecayInterval must be greater than zero when using logarithmic decay.");
            EnsureNormalized(config.DecayAmount, nameof(config.DecayAmount));
            EnsureNormalized(config.MinimumStateStrength, nameof(config.MinimumStateStrength));
            ValidateNormalizedVector(config.MetricDecayWeights, nameof(config.MetricDecayWeights));
            // Checked by hand rather than through EnsureNormalized, but with the same range: 0 and
            // 1 are accepted, and 1.01 or NaN are rejected.
            if (!float.IsFinite(config.ExponentialFactor) || config.ExponentialFactor < 0 || config.ExponentialFactor > 1)
                throw new ArgumentOutOfRangeException(nameof(config.ExponentialFactor), "ExponentialFactor must be finite and between 0 and 1.");
            if (config.CombatImmunityDuration < TimeSpan.Zero)
                throw new ArgumentOutOfRangeException(nameof(config.CombatImmunityDuration), "CombatImmunityDuration must be non-negative.");
            EnsureNormalized(config.AllyDecayMultiplier, nameof(config.AllyDecayMultiplier));
            EnsureNormalized(config.BondStrengtheningMultiplier, nameof(config.BondStrengtheningMultiplier));
            if (config.BondStrengtheningThreshold < TimeSpan.Zero)
                throw new ArgumentOutOfRangeException(nameof(config.BondStrengtheningThreshold), "BondStrengtheningThreshold must be non-negative.");
            if (config.SocialActivityWindow < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(config.SocialActivityWindow));
            EnsureNormalized(config.ResidualActivityThreshold, nameof(config.ResidualActivityThreshold));
        }

        /// <summary>
        /// Weights and the kill cap only need to be finite and non-negative, so values above 1 are
        /// accepted here.
        /// </summary>
        private static void ValidateSocialThreatConfig(SocialThreatConfig config)
        {
            ArgumentNullException.ThrowIfNull(config);
            EnsureFiniteNonNegative(config.AngerWeight, nameof(config.AngerWeight));
            EnsureFiniteNonNegative(config.SuspicionWeight, nameof(config.SuspicionWeight));
            EnsureFiniteNonNegative(config.FearWeight, nameof(config.FearWeight));
            EnsureFiniteNonNegative(config.RespectWeight, nameof(config.RespectWeight));
            EnsureFiniteNonNegative(config.KillCountWeight, nameof(config.KillCountWeight));
            EnsureFiniteNonNegative(config.KillContributionCap, nameof(config.KillContributionCap));
        }

        /// <summary>
        /// Every baseline vector and every threshold must lie in [0, 1]. The check at the end then
        /// enforces the ordering between related thresholds.
        /// </summary>
        private static void ValidateRelationshipStateConfig(RelationshipStateConfig config)
        {
            ArgumentNullException.ThrowIfNull(config);
            ValidateNormalizedVector(config.NeutralBaseline, nameof(config.NeutralBaseline));
            ValidateNormalizedVector(config.FriendlyBaseline, nameof(config.FriendlyBaseline));
            ValidateNormalizedVector(config.AllyBaseline, nameof(config.AllyBaseline));
            ValidateNormalizedVector(config.SuspiciousBaseline, nameof(config.SuspiciousBaseline));
            ValidateNormalizedVector(config.HostileBaseline, nameof(config.HostileBaseline));
            ValidateNormalizedVector(config.RageBaseline, nameof(config.RageBaseline));
            ValidateNormalizedVector(config.PositivityWeights, nameof(config.PositivityWeights));
            ValidateNormalizedVector(config.HostilityWeights, nameof(config.HostilityWeights));
            EnsureNormalized(config.TrustEmotionThreshold, nameof(config.TrustEmotionThreshold));
            EnsureNormalized(config.SuspicionEmotionThreshold, nameof(config.SuspicionEmotionThreshold));
            EnsureNormalized(config.LoyaltyEmotionThreshold, nameof(config.LoyaltyEmotionThreshold));
            EnsureNormalized(config.FearEmotionThreshold, nameof(config.FearEmotionThreshold));
            EnsureNormalized(config.AggressionEmotionThreshold, nameof(config.AggressionEmotionThreshold));
            EnsureNormalized(config.RespectEmotionThreshold, nameof(config.RespectEmotionThreshold));
            EnsureNormalized(config.GratitudeEmotionThreshold, nameof(config.GratitudeEmotionThreshold));
            EnsureNormalized(config.BetrayedRageAngerThreshold, nameof(config.BetrayedRageAngerThreshold));
            EnsureNormalized(config.RageAngerThreshold, nameof(config.RageAngerThreshold));
            EnsureNormalized(config.RageSuspicionThreshold, nameof(config.RageSuspicionThreshold));
            EnsureNormalized(config.BetrayedHostilityThreshold, nameof(config.BetrayedHostilityThreshold));
            EnsureNormalized(config.HostilityThreshold, nameof(config.HostilityThreshold));
            EnsureNormalized(config.AllyPositivityThreshold, nameof(config.AllyPositivityThreshold));
            EnsureNormalized(config.AllyMaximumHostility, nameof(config.AllyMaximumHostility));
            EnsureNormalized(config.FriendlyPositivityThreshold, nameof(config.FriendlyPositivityThreshold));
            EnsureNormalized(config.FriendlyMaximumHostility, nameof(config.FriendlyMaximumHostility));
            EnsureNormalized(config.SuspiciousMetricThreshold, nameof(config.SuspiciousMetricThreshold));
            EnsureNormalized(config.SuspiciousFearThreshold, nameof(config.SuspiciousFearThreshold));
            EnsureNormalized(config.SuspiciousHostilityThreshold, nameof(config.SuspiciousHostilityThreshold));
            EnsureNormalized(config.HostileStrengthBase, nameof(config.HostileStrengthBase));
            EnsureNormalized(config.HostileStrengthScale, nameof(config.HostileStrengthScale));
            EnsureNormalized(config.AllyStrengthBase, nameof(config.AllyStrengthBase));
            EnsureNormalized(config.AllyStrengthScale, nameof(config.AllyStrengthScale));
            EnsureNormalized(config.FriendlyStrengthBase, nameof(config.FriendlyStrengthBase));
            EnsureNormalized(config.FriendlyStrengthScale, nameof(config.FriendlyStrengthScale));
            EnsureNormalized(config.SuspiciousStrengthBase, nameof(config.SuspiciousStrengthBase));
            EnsureNormalized(config.SuspiciousStrengthScale, nameof(config.SuspiciousStrengthScale));
            EnsureNormalized(config.NeutralStrength, nameof(config.NeutralStrength));
            // Ally must demand at least as much positivity as Friendly and tolerate no more
            // hostility, and the rage and hostility thresholds must be at least as high as their
            // betrayed counterparts. For example, AllyPositivityThreshold 0.6 with
            // FriendlyPositivityThreshold 0.7 is rejected, while equal values pass.
            if (config.AllyPositivityThreshold < config.FriendlyPositivityThreshold
                || config.AllyMaximumHostility > config.FriendlyMaximumHostility
                || config.RageAngerThreshold < config.BetrayedRageAngerThreshold
                || config.HostilityThreshold < config.BetrayedHostilityThreshold)
            {
                throw new ArgumentException("Relationship transition thresholds are not consistently ordered.", nameof(config));
            }
        }

        /// <summary>
        /// Personality bases and weights must be in [0, 1], while the two personality multiplier
        /// bounds only need to be finite, non-negative and ordered.
        /// </summary>
        private static void ValidateEventProcessingConfig(SocialEventProcessingConfig config)
        {
            ArgumentNullException.ThrowIfNull(config);
            EnsureNormalized(config.PositivePersonalityBase, nameof(config.PositivePersonalityBase));
            EnsureNormalized(config.PositiveAgreeablenessWeight, nameof(config.PositiveAgreeablenessWeight));
            EnsureNormalized(config.PositiveOpennessWeight, nameof(config.PositiveOpennessWeight));
            EnsureNormalized(config.HostilePersonalityBase, nameof(config.HostilePersonalityBase));
            EnsureNormalized(config.HostileNeuroticismWeight, nameof(config.HostileNeuroticismWeight));
            EnsureNormalized(config.HostileInverseAgreeablenessWeight, nameof(config.HostileInverseAgreeablenessWeight));
            EnsureNormalized(config.FearPersonalityBase, nameof(config.FearPersonalityBase));
            EnsureNormalized(config.FearNeuroticismWeight, nameof(config.FearNeuroticismWeight));
            EnsureFiniteNonNegative(config.MinimumPersonalityMultiplier, nameof(config.MinimumPersonalityMultiplier));
            EnsureFiniteNonNegative(config.MaximumPersonalityMultiplier, nameof(config.MaximumPersonalityMultiplier));
            if (config.MinimumPersonalityMultiplier > config.MaximumPersonalityMultiplier)
            {
                throw new ArgumentException("MinimumPersonalityMultiplier cannot exceed MaximumPersonalityMultiplier.", nameof(config));
            }
            // Witness biases are only checked for being finite, so negative values are allowed.
            EnsureFinite(config.AllyWitnessBias, nameof(config.AllyWitnessBias));
            EnsureFinite(config.FriendlyWitnessBias, nameof(config.FriendlyWitnessBias));
            EnsureFinite(config.HostileWitnessBias, nameof(config.HostileWitnessBias));
            EnsureNormalized(config.WitnessPersonalityBase, nameof(config.WitnessPersonalityBase));
            EnsureNormalized(config.WitnessOpennessWeight, nameof(config.WitnessOpennessWeight));
            EnsureNormalized(config.WitnessAgreeablenessWeight, nameof(config.WitnessAgreeablenessWeight));
            EnsureNormalized(config.MinimumVisibilityBase, nameof(config.MinimumVisibilityBase));
            EnsureNormalized(config.MinimumVisibilityExponent, nameof(config.MinimumVisibilityExponent));
            EnsureFiniteNonNegative(config.MaximumStackedMagnitude, nameof(config.MaximumStackedMagnitude));
        }

        private static void ValidateBehaviorHintConfig(BehaviorHintConfig config)
        {
            ArgumentNullException.ThrowIfNull(config);
            ArgumentNullException.ThrowIfNull(config.AffinityByState);
            ArgumentNullException.ThrowIfNull(config.HostilityByState);
            // Only the dictionary values are range-checked. The keys are not inspected, and empty
            // dictionaries pass.
            foreach (float affinity in config.AffinityByState.Values) EnsureNormalized(affinity, nameof(config.AffinityByState));
            foreach (float hostility in config.HostilityByState.Values) EnsureNormalized(hostility, nameof(config.HostilityByState));
            EnsureNormalized(config.UnknownStateAffinity, nameof(config.UnknownStateAffinity));
            EnsureNormalized(config.UnknownStateHostility, nameof(config.UnknownStateHostility));
            EnsureNormalized(config.DefaultPersonalityTrait, nameof(config.DefaultPersonalityTrait));
            // A whitespace-only key is rejected just like a null or empty one.
            if (string.IsNullOrWhiteSpace(config.CourageTraitKey)) throw new ArgumentException("CourageTraitKey is required.", nameof(config));
            ValidateHintWeights(config.CooperationWeights, nameof(config.CooperationWeights));
            ValidateHintWeights(config.ProtectionWeights, nameof(config.ProtectionWeights));
            ValidateHintWeights(config.AggressionWeights, nameof(config.AggressionWeights));
            ValidateHintWeights(config.AvoidanceWeights, nameof(config.AvoidanceWeights));
            ValidateHintWeights(config.ConfidenceWeights, nameof(config.ConfidenceWeights));
            EnsureNormalized(config.ProtectThreshold, nameof(config.ProtectThreshold));
            EnsureNormalized(config.ProtectCooperationThreshold, nameof(config.ProtectCooperationThreshold));
            EnsureNormalized(config.AvoidThreshold, nameof(config.AvoidThreshold));
            EnsureNormalized(config.AttackThreshold, nameof(config.AttackThreshold));
            EnsureNormalized(config.AttackMaximumAvoidance, nameof(config.AttackMaximumAvoidance));
        }

        /// <summary>
        /// Hint weights only need to be finite, so negative weights and weights above 1 are
        /// accepted. Every error reports the weight set's name rather than the field's name.
        /// </summary>
        private static void ValidateHintWeights(BehaviorHintWeights weights, string name)
        {
            ArgumentNullException.ThrowIfNull(weights, name);
            EnsureFinite(weights.Affinity, name);
            EnsureFinite(weights.Hostility, name);
            EnsureFinite(weights.Trust, name);
            EnsureFinite(weights.Gratitude, name);
            EnsureFinite(weights.Respect, name);
            EnsureFinite(weights.Fear, name);
            EnsureFinite(weights.Anger, name);
            EnsureFinite(weights.Suspicion, name);
            EnsureFinite(weights.Betrayal, name);
            EnsureFinite(weights.Agreeableness, name);
            EnsureFinite(weights.Conscientiousness, name);
            EnsureFinite(weights.Neuroticism, name);
            EnsureFinite(weights.Courage, name);
            EnsureFinite(weights.PositiveCommitment, name);
            EnsureFinite(weights.Cooperation, name);
        }

        private static void ValidateObservationConfig(RelationshipObservationConfig config)
        {
            ArgumentNullException.ThrowIfNull(config);
            // Capacities of 0 pass. Both capacities are reported under the config's name.
            if (config.StateHistoryCapacity < 0 || config.RecentChangeCapacity < 0)
                throw new ArgumentOutOfRangeException(nameof(config), "History capacities must be non-negative.");
            EnsureFiniteNonNegative(config.ObservableThreatEpsilon, nameof(config.ObservableThreatEpsilon));
            EnsureFiniteNonNegative(config.BroadcastThreatEpsilon, nameof(config.BroadcastThreatEpsilon));
            // The observable epsilon may equal the broadcast epsilon but not exceed it. For
            // example, 0.01 and 0.05 pass, while 0.05 and 0.01 throw.
            if (config.ObservableThreatEpsilon > config.BroadcastThreatEpsilon)
                throw new ArgumentException("ObservableThreatEpsilon cannot exceed BroadcastThreatEpsilon.", nameof(config));
        }

        /// <summary>
        /// Each of the seven components must be in [0, 1], and any failure is reported under the
        /// vector's name, not the component's name.
        /// </summary>
        private static void ValidateNormalizedVector(SocialMetricVector vector, string name)
        {
            EnsureNormalized(vector.Bond, name);
            EnsureNormalized(vector.Trust, name);
            EnsureNormalized(vector.Fear, name);
            EnsureNormalized(vector.Respect, name);
            EnsureNormalized(vector.Gratitude, name);
            EnsureNormalized(vector.Anger, name);
            EnsureNormalized(vector.Suspicion, name);
        }

        /// <summary>
        /// float.IsFinite rejects NaN and both infinities before the range test. The bounds are
        /// inclusive, so 0 and 1 pass and 1.0001 fails.
        /// </summary>
        private static void EnsureNormalized(float value, string paramName)
        {
            if (!float.IsFinite(value) || value < 0 || value > 1)
            {
                throw new ArgumentOutOfRangeException(paramName, "Value must be finite and between 0 and 1.");
            }
        }

        private static void EnsureFinite(float value, string paramName)
        {
            if (!float.IsFinite(value))
            {
                throw new ArgumentOutOfRangeException(paramName, "Value must be finite.");
            }
        }

        private static void EnsureFiniteNonNegative(float value, string paramName)
        {
            if (!float.IsFinite(value) || value < 0)
            {
                throw new ArgumentOutOfRangeException(paramName, "Value must be finite and non-negative.");
            }
        }

        /// <summary>
        /// Returns early when no relationship is active, so DecayPassCount counts only the passes
        /// that had work to hand to the processor.
        /// </summary>
        private void DecayActiveUnsafe(DateTime now, MutationBatch batch)
        {
            if (_store.ActiveRelationshipCount == 0)
            {
                return;
            }

            _telemetry.DecayPassCount++;
            _eventProcessor.DecayActive(now, batch);
        }

        /// <summary>
        /// Marks the relationship as active in the store at the current simulation time, using the
        /// decay config.
        /// </summary>
        private void TrackActive(RelationshipInstance relationship)
            => _store.TrackActive(relationship, _simulationTime, _decayConfig);

        /// <summary>
        /// Receives the state, emotions and threat captured before the change, so the dispatcher
        /// can compare them with the relationship's values after the change.
        /// </summary>
        private void AccumulateRelationshipUpdate(MutationBatch batch, RelationshipInstance relationship,
            RelationshipStateType oldState, EmotionalAffinity oldEmotions, float oldThreat)
            => _mutationDispatcher.AccumulateRelationshipUpdate(batch, relationship, oldState, oldEmotions, oldThreat);

        /// <summary>
        /// Creates the pair if it is missing, or overwrites an existing one. It unfreezes the
        /// relationship and resets it to the baseline of the given state.
        /// </summary>
        public void DefineRelationship(ulong sourceId, ulong targetId, RelationshipStateType initial)
        {
            ThrowIfDisposed();
            // succeeded becomes true only after the locked block has finished without throwing, so
            // an exception reaches EndMutation with false while the finally block still closes the
            // batch.
            var batch = BeginMutation(out bool isOuter);
            bool succeeded = false;
            try
            {
                _rwLock.EnterWriteLock();
                try
                {
                    var relationship = GetOrCreateRelationshipUnsafe(sourceId, targetId);
                    var oldState = relationship.State;
                    var oldEmotions = relationship.Emotions;
                    float oldThreat = relationship.Threat;
                    // Cleared before the baseline is applied, so a defined relationship is never
                    // left frozen.
                    relationship.IsFrozen = false;
                    relationship.SetBaselineForState(initial, _simulationTime, "defined relationship");
                    TrackActive(relationship);
                    AccumulateRelationshipUpdate(batch, relationship, oldState, oldEmotions, oldThreat);
                }
                finally
                {
                    _rwLock.ExitWriteLock();
                }

                succeeded = true;
            }
            finally
            {
                EndMutation(isOuter, succeeded);
            }
        }

        /// <summary>
        /// An empty span returns before any batch is opened. Otherwise all definitions share one
        /// write lock and one batch. If a pair appears twice, the later definition is applied over
        /// the earlier one, and its old values are the ones the earlier definition left.
        /// </summary>
        public void DefineRelationships(ReadOnlySpan<RelationshipDefinition> definitions)
        {
            ThrowIfDisposed();
            if (definitions.IsEmpty)
            {
                return;
            }

            var batch = BeginMutation(out bool isOuter);
            bool succeeded = false;
            try
            {
                _rwLock.EnterWriteLock();
                try
                {
                    for (int i = 0; i < definitions.Length; i++)
                    {
                        var definition = definitions[i];
                        var relationship = GetOrCreateRelationshipUnsafe(definition.SourceId, definition.TargetId);
                        var oldState = relationship.State;
                        var oldEmotions = relationship.Emotions;
                        float oldThreat = relationship.Threat;
                        relationship.IsFrozen = false;
                        relationship.SetBaselineForState(definition.InitialState, _simulationTime, "defined relationship");
                        TrackActive(relationship);
                        AccumulateRelationshipUpdate(batch, relationship, oldState, oldEmotions, oldThreat);
                    }
                }
                finally
                {
                    _rwLock.ExitWriteLock();
                }

                succeeded = true;
            }
            finally
            {
                EndMutation(isOuter, succeeded);
            }
        }

        /// <summary>
        /// Unlike DefineRelationship, this leaves IsFrozen as it was and hands the metrics and
        /// reason to SeedMetrics. The relationship is created first if it does not exist.
        /// </summary>
        public void SetRelationshipMetrics(ulong sourceId, ulong targetId, SocialMetricVector metrics, string reason = "manual seed")
        {
            ThrowIfDisposed();
            var batch = BeginMutation(out bool isOuter);
            bool succeeded = false;
            try
            {
                _rwLock.EnterWriteLock();
                try
                {
                    var relationship = GetOrCreateRelationshipUnsafe(sourceId, targetId);
                    var oldState = relationship.State;
                    var oldEmotions = relationship.Emotions;
                    float oldThreat = relationship.Threat;
                    relationship.SeedMetrics(metrics, _simulationTime, reason);
                    TrackActive(relationship);
                    AccumulateRelationshipUpdate(batch, relationship, oldState, oldEmotions, oldThreat);
                }
                finally
                {
                    _rwLock.ExitWriteLock();
                }

                succeeded = true;
            }
            finally
            {
                EndMutation(isOuter, succeeded);
            }
        }

        /// <summary>
        /// Internal and without a disposal check. It resets the pair to the given state's baseline,
        /// unless preservePersonalEscalation is set and the pair is in Rage or carries the Betrayed
        /// flag.
        /// </summary>
        internal void AlignRelationshipToState(
            ulong sourceId,
            ulong targetId,
            RelationshipStateType state,
            string reason,
            bool preservePersonalEscalation)
        {
            var batch = BeginMutation(out bool isOuter);
            bool succeeded = false;
            try
            {
                _rwLock.EnterWriteLock();
                try
                {
                    // The pair is created even when the escalation check below then skips the
                    // change.
                    var relationship = GetOrCreateRelationshipUnsafe(sourceId, targetId);
                    if (preservePersonalEscalation
                        && (relationship.State == RelationshipStateType.Rage
                            || (relationship.Emotions & EmotionalAffinity.Betrayed) != 0))
                    {
                        // Skipping counts as success: succeeded is set before the return, so the
                        // finally block ends the batch normally.
                        succeeded = true;
                        return;
                    }

                    var oldState = relationship.State;
                    var oldEmotions = relationship.Emotions;
                    float oldThreat = relationship.Threat;
                    relationship.IsFrozen = false;
                    relationship.SetBaselineForState(state, _simulationTime, reason);
                    TrackActive(relationship);
                    AccumulateRelationshipUpdate(batch, relationship, oldState, oldEmotions, oldThreat);
                }
                finally
                {
                    _rwLock.ExitWriteLock();
                }

                succeeded = true;
            }
            finally
            {
                EndMutation(isOuter, succeeded);
            }
        }

        /// <summary>
        /// A null context throws before any batch is opened. The event itself is handled by the
        /// processor at the current simulation time.
        /// </summary>
        public void RecordEvent(SocialEventContext context)
        {
            ThrowIfDisposed();
            ArgumentNullException.ThrowIfNull(context);
            var batch = BeginMutation(out bool isOuter);
            bool succeeded = false;
            try
            {
                _rwLock.EnterWriteLock();
                try
                {
                    ProcessEventUnsafe(context, batch);
                }
                finally
                {
                    _rwLock.ExitWriteLock();
                }

                succeeded = true;
            }
            finally
            {
                EndMutation(isOuter, succeeded);
            }
        }

        /// <summary>
        /// Processes the list in order under one lock and one batch.
        /// </summary>
        public void RecordEvents(IReadOnlyList<SocialEventContext> contexts)
        {
            ThrowIfDisposed();
            ArgumentNullException.ThrowIfNull(contexts);
            if (contexts.Count == 0)
            {
                return;
            }

            var batch = BeginMutation(out bool isOuter);
            bool succeeded = false;
            try
            {
                _rwLock.EnterWriteLock();
                try
                {
                    // A MaxSignalsPerTick of 0 or less means no cap. With a cap of 4 and 10
                    // contexts, items 0 to 3 are processed and 6 are added to CappedEventCount.
                    // The rest are dropped, not queued.
                    int count = _tickConfig.MaxSignalsPerTick <= 0
                        ? contexts.Count
                        : Math.Min(contexts.Count, _tickConfig.MaxSignalsPerTick);
                    if (count < contexts.Count)
                    {
                        _telemetry.CappedEventCount += contexts.Count - count;
                    }
                    for (int i = 0; i < count; i++)
                    {
                        var context = contexts[i];
                        // Null entries are skipped but still use up places within the cap.
                        if (context == null) continue;
                        ProcessEventUnsafe(context, batch);
                    }
                }
                finally
                {
                    _rwLock.ExitWriteLock();
                }

                succeeded = true;
            }
            finally
            {
                EndMutation(isOuter, succeeded);
            }
        }

        /// <summary>
        /// Same order as RecordEvent, but the signal goes to the processor's signal path.
        /// </summary>
        public void RecordSignal(Signal signal)
        {
            ThrowIfDisposed();
            ArgumentNullException.ThrowIfNull(signal);
            var batch = BeginMutation(out bool isOuter);
            bool succeeded = false;
            try
            {
                _rwLock.EnterWriteLock();
                try
                {
                    ProcessSignalUnsafe(signal, batch);
                }
                finally
                {
                    _rwLock.ExitWriteLock();
                }

                succeeded = true;
            }
            finally
            {
                EndMutation(isOuter, succeeded);
            }
        }

        public void RecordSignals(IReadOnlyList<Signal> signals)
        {
            ThrowIfDisposed();
            ArgumentNullException.ThrowIfNull(signals);
            if (signals.Count == 0)
            {
                return;
            }

            var batch = BeginMutation(out bool isOuter);
            bool succeeded = false;
            try
            {
                _rwLock.EnterWriteLock();
                try
                {
                    // Same cap rule as RecordEvents: 0 or less means unlimited, and signals past
                    // the cap are counted in CappedEventCount and not processed.
                    int count = _tickConfig.MaxSignalsPerTick <= 0
                        ? signals.Count
                        : Math.Min(signals.Count, _tickConfig.MaxSignalsPerTick);
                    if (count < signals.Count)
                    {
                        _telemetry.CappedEventCount += signals.Count - count;
                    }
                    for (int i = 0; i < count; i++)
                    {
                        var signal = signals[i];
                        if (signal == null) continue;
                        ProcessSignalUnsafe(signal, batch);
                    }
                }
                finally
                {
                    _rwLock.ExitWriteLock();
                }

                succeeded = true;
            }
            finally
            {
                EndMutation(isOuter, succeeded);
            }
        }

        [Obsolete("Use RecordSignals instead.")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void RecordSignalsBatch(IReadOnlyList<Signal> signals) => RecordSignals(signals);

        /// <summary>
        /// Moves simulation time forward and runs decay passes in the same write lock and batch.
        /// </summary>
        public void Advance(TimeSpan delta)
        {
            ThrowIfDisposed();
            var batch = BeginMutation(out bool isOuter);
            bool succeeded = false;
            try
            {
                _rwLock.EnterWriteLock();
                try
                {
                    // A negative delta is treated as zero, so time never moves backward. Decay
                    // checks still run for the elapsed time.
                    var effectiveDelta = delta < TimeSpan.Zero ? TimeSpan.Zero : delta;
                    _simulationTime = _simulationTime.Add(effectiveDelta);
                    _telemetry.AdvanceCallCount++;

                    // With no check interval, every Advance runs exactly one pass at the new time,
                    // even if the delta was zero.
                    if (_tickConfig.DecayCheckInterval <= TimeSpan.Zero)
                    {
                        DecayActiveUnsafe(_simulationTime, batch);
                        _lastDecayCheck = _simulationTime;
                    }
                    else
                    {
                        // One pass per whole interval, each at its own boundary time. With a 1 s
                        // interval, a last check at 0 s and an advance of 2.5 s, passes run at 1 s
                        // and 2 s, the bookmark ends at 2 s, and the leftover 0.5 s carries over
                        // to the next call.
                        while (_simulationTime - _lastDecayCheck >= _tickConfig.DecayCheckInterval)
                        {
                            _lastDecayCheck = _lastDecayCheck.Add(_tickConfig.DecayCheckInterval);
                            DecayActiveUnsafe(_lastDecayCheck, batch);
                        }
                    }
                }
                finally
                {
                    _rwLock.ExitWriteLock();
                }

                succeeded = true;
            }
            finally
            {
                EndMutation(isOuter, succeeded);
            }
        }

        [Obsolete("Use Advance instead.")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void Tick(TimeSpan delta) => Advance(delta);

        /// <summary>
        /// Changes the status stored on every relationship that points at this entity, meaning the
        /// other entities' views of it, not the entity's own outgoing relationships. No
        /// relationship is created, and an unknown entity changes nothing.
        /// </summary>
        public void UpdateEntityStatus(ulong entityId, StatusTag newStatus)
        {
            ThrowIfDisposed();
            var batch = BeginMutation(out bool isOuter);
            bool succeeded = false;
            try
            {
                _rwLock.EnterWriteLock();
                try
                {
                    if (_store.TryGetInboundSources(entityId, out var inboundSources) && inboundSources != null)
                    {
                        foreach (ulong relationshipSourceId in inboundSources)
                        {
                            if (!_store.TryGetLayer(relationshipSourceId, out var layer) || layer == null)
                            {
                                continue;
                            }

                            if (!layer.TryGet(entityId, out var relationship) || relationship == null)
                            {
                                continue;
                            }

                            var oldState = relationship.State;
                            var oldEmotions = relationship.Emotions;
                            float oldThreat = relationship.Threat;
                            relationship.Status = newStatus;
                            TrackActive(relationship);
                            AccumulateRelationshipUpdate(batch, relationship, oldState, oldEmotions, oldThreat);
                        }
                    }
                }
                finally
                {
                    _rwLock.ExitWriteLock();
                }

                succeeded = true;
            }
            finally
            {
                EndMutation(isOuter, succeeded);
            }
        }

        /// <summary>
        /// The store removal runs under the write lock. The id is then added to the batch's removal
        /// list whether or not the store held anything for it.
        /// </summary>
        public void RemoveEntity(ulong entityId)
        {
            ThrowIfDisposed();
            var batch = BeginMutation(out bool isOuter);
            bool succeeded = false;
            try
            {
                _rwLock.EnterWriteLock();
                try
                {
                    _store.RemoveEntity(entityId);
                }
                finally
                {
                    _rwLock.ExitWriteLock();
                }

                // Added only if the locked removal did not throw, and before succeeded is set.
                batch.RemovedEntityIds.Add(entityId);
                succeeded = true;
            }
            finally
            {
                EndMutation(isOuter, succeeded);
            }
        }

        /// <summary>
        /// Records every entity that has an outgoing relationship as removed, then resets the
        /// store, telemetry, clock and id sequence to the epoch and empties History. Profiles,
        /// Filter and the pipeline are left as they are.
        /// </summary>
        public void Clear()
        {
            ThrowIfDisposed();
            var batch = BeginMutation(out bool isOuter);
            bool succeeded = false;
            try
            {
                _rwLock.EnterWriteLock();
                try
                {
                    // Has to run before the reset, or the store would already be empty when the
                    // removed ids are collected.
                    CaptureTrackedEntitiesUnsafe(batch);
                    ResetEngineStateUnsafe(DateTime.UnixEpoch);
                    History.Clear();
                }
                finally
                {
                    _rwLock.ExitWriteLock();
                }

                succeeded = true;
            }
            finally
            {
                EndMutation(isOuter, succeeded);
            }
        }

        /// <summary>
        /// Callers must hold the write lock. The processor gets the current simulation time, not a
        /// time taken from the signal.
        /// </summary>
        private void ProcessSignalUnsafe(Signal signal, MutationBatch buffer)
            => _eventProcessor.ProcessSignal(signal, buffer, _simulationTime);

        private void ProcessEventUnsafe(SocialEventContext context, MutationBatch buffer)
            => _eventProcessor.ProcessEvent(context, buffer, _simulationTime);

        /// <summary>
        /// A pure read under the read lock. Unlike the mutating methods, it never creates the pair.
        /// </summary>
        public bool HasRelationship(ulong sourceId, ulong targetId)
        {
            ThrowIfDisposed();
            _rwLock.EnterReadLock();
            try
            {
                return _store.HasRelationship(sourceId, targetId);
            }
            finally
            {
                _rwLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Returns a view built while the read lock is held, not the live instance, and null when
        /// the pair does not exist.
        /// </summary>
        public bool TryGetRelationship(ulong sourceId, ulong targetId, out RelationshipView? relationship)
        {
            ThrowIfDisposed();
            _rwLock.EnterReadLock();
            try
            {
                if (_store.TryGetRelationship(sourceId, targetId, out var rel) && rel != null)
                {
                    relationship = rel.CreateView();
                    return true;
                }

                relationship = null;
                return false;
            }
            finally
            {
                _rwLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Returns false with a default hint when the pair does not exist, without creating it.
        /// </summary>
        public bool TryCalculateHint(ulong sourceId, ulong targetId, Personality? personality, out RelationshipBehaviorHint hint)
        {
            ThrowIfDisposed();
            _rwLock.EnterReadLock();
            try
            {
                if (!_store.TryGetRelationship(sourceId, targetId, out var relationship) || relationship == null)
                {
                    hint = default;
                    return false;
                }

                // The provider is asked only when the caller passed no personality. If neither
                // supplies one, the calculator receives null.
                personality ??= _personalityProvider?.GetPersonality(sourceId);

                hint = RelationshipBehaviorHintCalculator.Calculate(relationship, personality, _behaviorHintConfig);
                return true;
            }
            finally
            {
                _rwLock.ExitReadLock();
            }
        }

        /// <summary>
        /// One view per target, sorted by ascending TargetId. A source with no relationships gets a
        /// shared empty array.
        /// </summary>
        public IReadOnlyList<RelationshipView> GetRelationships(ulong sourceId)
        {
            ThrowIfDisposed();
            _rwLock.EnterReadLock();
            try
            {
                if (!_store.TryGetLayer(sourceId, out var layer) || layer == null)
                {
                    return Array.Empty<RelationshipView>();
                }

                return CreateViews(layer.Values, layer.Count);
            }
            finally
            {
                _rwLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Only sources with at least one outgoing relationship count, so an entity that appears
        /// only as a target is not listed. The result is in ascending id order.
        /// </summary>
        public IReadOnlyList<ulong> GetEntityIds()
        {
            ThrowIfDisposed();
            _rwLock.EnterReadLock();
            try
            {
                if (_store.LayersBySource.Count == 0)
                {
                    return Array.Empty<ulong>();
                }

                var ids = new List<ulong>(_store.LayersBySource.Count);
                foreach (var (sourceId, layer) in _store.LayersBySource)
                {
                    if (layer.Count > 0)
                    {
                        ids.Add(sourceId);
                    }
                }
                ids.Sort();

                return ids.Count > 0 ? ids : Array.Empty<ulong>();
            }
            finally
            {
                _rwLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Hostile and Rage both count. The views are sorted by TargetId.
        /// </summary>
        public IReadOnlyList<RelationshipView> GetHostiles(ulong sourceId)
        {
            ThrowIfDisposed();
            _rwLock.EnterReadLock();
            try
            {
                if (!_store.TryGetLayer(sourceId, out var layer) || layer == null)
                {
                    return Array.Empty<RelationshipView>();
                }

                return CreateFilteredViews(layer, RelationshipStateType.Hostile, RelationshipStateType.Rage);
            }
            finally
            {
                _rwLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Friendly and Ally both count. The views are sorted by TargetId.
        /// </summary>
        public IReadOnlyList<RelationshipView> GetFriendlies(ulong sourceId)
        {
            ThrowIfDisposed();
            _rwLock.EnterReadLock();
            try
            {
                if (!_store.TryGetLayer(sourceId, out var layer) || layer == null)
                {
                    return Array.Empty<RelationshipView>();
                }

                return CreateFilteredViews(layer, RelationshipStateType.Friendly, RelationshipStateType.Ally);
            }
            finally
            {
                _rwLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Only the Suspicious state matches.
        /// </summary>
        public IReadOnlyList<RelationshipView> GetSuspicious(ulong sourceId)
        {
            ThrowIfDisposed();
            _rwLock.EnterReadLock();
            try
            {
                if (!_store.TryGetLayer(sourceId, out var layer) || layer == null)
                {
                    return Array.Empty<RelationshipView>();
                }

                return CreateFilteredViews(layer, RelationshipStateType.Suspicious);
            }
            finally
            {
                _rwLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Keeps the order returned by the layer's GetByThreat and does not sort by target id.
        /// </summary>
        public IReadOnlyList<RelationshipView> GetByThreat(ulong sourceId)
        {
            ThrowIfDisposed();
            _rwLock.EnterReadLock();
            try
            {
                if (!_store.TryGetLayer(sourceId, out var layer) || layer == null)
                {
                    return Array.Empty<RelationshipView>();
                }
                return CreateViews(layer.GetByThreat());
            }
            finally
            {
                _rwLock.ExitReadLock();
            }
        }

        [Obsolete("Use GetEntityIds instead.")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public IReadOnlyList<ulong> GetAllEntityIds() => GetEntityIds();

        /// <summary>
        /// Store total read under the read lock.
        /// </summary>
        public int GetTotalRelationshipCount()
        {
            ThrowIfDisposed();
            _rwLock.EnterReadLock();
            try
            {
                return _store.TotalRelationshipCount;
            }
            finally
            {
                _rwLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Number of relationships currently tracked as active in the store. Decay passes are
        /// skipped when it is zero.
        /// </summary>
        public int GetActiveRelationshipCount()
        {
            ThrowIfDisposed();
            _rwLock.EnterReadLock();
            try
            {
                return _store.ActiveRelationshipCount;
            }
            finally
            {
                _rwLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Counts non-empty layers, the same rule GetEntityIds uses to list sources.
        /// </summary>
        public int GetEntityCount()
        {
            ThrowIfDisposed();
            _rwLock.EnterReadLock();
            try
            {
                return _store.CountNonEmptyLayers();
            }
            finally
            {
                _rwLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Built under the read lock, so the statistics are consistent with one another.
        /// </summary>
        public EngineStatsSnapshot GetStatsSnapshot()
        {
            ThrowIfDisposed();
            _rwLock.EnterReadLock();
            try
            {
                return _snapshotProjector.BuildStatsSnapshot();
            }
            finally
            {
                _rwLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Captured at the current simulation time while writers are blocked.
        /// </summary>
        public EngineSnapshot CreateSnapshot()
        {
            ThrowIfDisposed();
            _rwLock.EnterReadLock();
            try
            {
                return _snapshotProjector.CreateSnapshot(_simulationTime);
            }
            finally
            {
                _rwLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Replaces the whole engine state with the snapshot's. Entities present before the restore
        /// are reported as removed, and time jumps to the snapshot's simulation time.
        /// </summary>
        public void RestoreFromSnapshot(EngineSnapshot snapshot)
        {
            ThrowIfDisposed();
            ArgumentNullException.ThrowIfNull(snapshot);
            var batch = BeginMutation(out bool isOuter);
            bool succeeded = false;
            try
            {
                _rwLock.EnterWriteLock();
                try
                {
                    // Captured before the reset, as in Clear. If RestoreSnapshot then throws, the
                    // store has already been emptied and succeeded stays false.
                    CaptureTrackedEntitiesUnsafe(batch);
                    ResetEngineStateUnsafe(snapshot.SimulationTime);
                    _snapshotProjector.RestoreSnapshot(snapshot, _simulationTime);
                    History.Clear();
                }
                finally
                {
                    _rwLock.ExitWriteLock();
                }

                succeeded = true;
            }
            finally
            {
                EndMutation(isOuter, succeeded);
            }
        }

        /// <summary>
        /// Copies a layer's values into views sorted by TargetId. A negative capacity hint is
        /// clamped to 0 instead of making the List constructor throw.
        /// </summary>
        private static IReadOnlyList<RelationshipView> CreateViews(
            Dictionary<ulong, RelationshipInstance>.ValueCollection relationships,
            int capacityHint)
        {
            if (relationships.Count == 0)
            {
                return Array.Empty<RelationshipView>();
            }

            var views = new List<RelationshipView>(Math.Max(0, capacityHint));
            foreach (var relationship in relationships)
            {
                views.Add(relationship.CreateView());
            }
            views.Sort((left, right) => left.TargetId.CompareTo(right.TargetId));
            return views;
        }

        /// <summary>
        /// Keeps the input order, which is how GetByThreat preserves the layer's threat ordering.
        /// </summary>
        private static IReadOnlyList<RelationshipView> CreateViews(IReadOnlyList<RelationshipInstance> relationships)
        {
            if (relationships.Count == 0)
            {
                return Array.Empty<RelationshipView>();
            }

            var views = new List<RelationshipView>(relationships.Count);
            for (int i = 0; i < relationships.Count; i++)
            {
                views.Add(relationships[i].CreateView());
            }
            return views;
        }

        /// <summary>
        /// Keeps relationships whose state matches the primary state, or the secondary state when
        /// one is given, and sorts them by TargetId. When nothing matches, it returns the shared
        /// empty array instead of the empty list.
        /// </summary>
        private static IReadOnlyList<RelationshipView> CreateFilteredViews(
            RelationshipLayer layer,
            RelationshipStateType primaryState,
            RelationshipStateType? secondaryState = null)
        {
            if (layer.Count == 0)
            {
                return Array.Empty<RelationshipView>();
            }

            var views = new List<RelationshipView>(layer.Count);
            foreach (var relationship in layer.Values)
            {
                if (relationship.State == primaryState || (secondaryState.HasValue && relationship.State == secondaryState.Value))
                {
                    views.Add(relationship.CreateView());
                }
            }

            views.Sort((left, right) => left.TargetId.CompareTo(right.TargetId));
            return views.Count > 0 ? views : Array.Empty<RelationshipView>();
        }

        /// <summary>
        /// Leaves signals that already have a non-empty id untouched. Otherwise it takes the next
        /// sequence number atomically, even when deterministic ids are off.
        /// </summary>
        internal void EnsureSignalIdentity(Signal signal)
        {
            if (signal.Id != Guid.Empty) return;
            long sequence = Interlocked.Increment(ref _signalIdentitySequence);
            // In deterministic mode the configured factory builds the id from the sequence. With
            // no factory, the sequence's eight bytes from BitConverter fill the last eight bytes
            // of a Guid whose other fields are zero, so sequence 1 and sequence 2 give distinct
            // ids.
            signal.EnsureIdentityAllocated(!_options.UseDeterministicSignalIds ? null
                : _options.SignalIdFactory?.Invoke(sequence) ?? new Guid(0, 0, 0, BitConverter.GetBytes(sequence)));
        }

        /// <summary>
        /// Callers must hold the write lock. History is not touched here, and both callers clear it
        /// themselves.
        /// </summary>
        private void ResetEngineStateUnsafe(DateTime simulationTime)
        {
            _store.Clear();
            _telemetry.Clear();
            _simulationTime = simulationTime;
            _lastDecayCheck = simulationTime;
            _signalIdentitySequence = 0;
        }

        /// <summary>
        /// Adds every source with at least one relationship to the batch's removal list and then
        /// sorts the whole list ascending, so removals are reported in id order.
        /// </summary>
        private void CaptureTrackedEntitiesUnsafe(MutationBatch buffer)
        {
            foreach (var (sourceId, layer) in _store.LayersBySource)
            {
                if (layer.Count > 0)
                {
                    buffer.RemovedEntityIds.Add(sourceId);
                }
            }
            buffer.RemovedEntityIds.Sort();
        }
    }
}

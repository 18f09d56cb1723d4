/*
 * Defines the per-event calibration profile and the options object that configures one
 * relationship engine instance. The options keep a case-insensitive profile catalog seeded from
 * the default calibration catalog, along with config objects for threat, decay, state thresholds,
 * event processing, behavior hints, observation, memory and ticks. The copy constructor clones
 * each config object but shares the personality provider, the id factory and the profile
 * instances. Profiles are validated only when added through RegisterProfile or ReplaceProfiles'
 * own list; defaults loaded by the constructor or re-seeded by ReplaceProfiles are not checked.
 */
using RelationshipEngine.Social;
using DecayConfig = RelationshipEngine.Social.DecayConfig;
using MemoryConfig = RelationshipEngine.Social.MemoryConfig;
using SocialThreatConfig = RelationshipEngine.Social.SocialThreatConfig;

namespace RelationshipEngine.Core;

/// <summary>
/// Event relationship profile.
/// </summary>
public sealed class SocialEventProfile
{
    /// <summary>
    /// Catalog lookups ignore case, so keys that differ only in case replace one another.
    /// </summary>
    public required string Key { get; init; }
    public bool PositiveEvent { get; init; }
    /// <summary>
    /// Each vector is a base delta scaled by the event magnitude for one perspective. A zero vector
    /// means that perspective applies no change and creates no relationship.
    /// </summary>
    public SocialMetricVector DirectTarget { get; init; } = SocialMetricVector.Zero;
    public SocialMetricVector DirectActor { get; init; } = SocialMetricVector.Zero;
    public SocialMetricVector WitnessToActor { get; init; } = SocialMetricVector.Zero;
    public SocialMetricVector WitnessToTarget { get; init; } = SocialMetricVector.Zero;
    public bool TreatAsCombat { get; init; }
    public bool AllowBetrayalFreeze { get; init; } = true;
    public bool FatalEscalatesToRage { get; init; } = true;

    /// <summary>
    /// A witness's importance is this baseline plus the bond, trust and respect terms and a state
    /// bias. The sum is then scaled by personality and a visibility power and clamped to
    /// WitnessMaxWeight.
    /// </summary>
    public float WitnessBaseline { get; init; } = 0.05f;
    public float WitnessBondWeight { get; init; } = 0.55f;
    public float WitnessTrustWeight { get; init; } = 0.20f;
    public float WitnessRespectWeight { get; init; } = 0.10f;
    public float WitnessVisibilityExponent { get; init; } = 1f;
    public float WitnessMaxWeight { get; init; } = 1.2f;

    /// <summary>
    /// The intensity multipliers stack when several tags are set, and the result is capped by the
    /// processing config.
    /// </summary>
    public float CriticalIntensityMultiplier { get; init; } = 1.2f;
    public float BlockedIntensityMultiplier { get; init; } = 0.35f;
    public float ContinuousIntensityMultiplier { get; init; } = 0.45f;

    public float BetrayalBondPenalty { get; init; } = 0.28f;
    public float BetrayalTrustPenalty { get; init; } = 0.36f;
    public float BetrayalFearBonus { get; init; } = 0.08f;
    public float BetrayalAngerBonus { get; init; } = 0.40f;
    public float BetrayalSuspicionBonus { get; init; } = 0.22f;
    public float FatalFearBonus { get; init; }
    public float FatalAngerBonus { get; init; }
    public float ExplosiveFearBonus { get; init; }
}

public class SocialRelationshipEngineOptions
{
    /// <summary>
    /// Keys are compared with OrdinalIgnoreCase in both constructors.
    /// </summary>
    private readonly Dictionary<string, SocialEventProfile> _profileCatalog;

    public IPersonalityProvider? PersonalityProvider { get; set; }

    /// <summary>
    /// Social-threat policy owned by this engine instance.
    /// </summary>
    public SocialThreatConfig SocialThreatConfig { get; set; } = SocialThreatConfig.Default;

    /// <summary>
    /// Instance-scoped emotional decay and accumulator cleanup policy.
    /// </summary>
    public DecayConfig DecayConfig { get; set; } = DecayConfig.Default;

    /// <summary>
    /// Instance-scoped state thresholds.
    /// </summary>
    public RelationshipStateConfig RelationshipStateConfig { get; set; } = new();

    /// <summary>
    /// Instance-scoped event propagation and witness limits.
    /// </summary>
    public SocialEventProcessingConfig EventProcessingConfig { get; set; } = new();

    /// <summary>
    /// Instance-scoped behavior hint configuration.
    /// </summary>
    public BehaviorHintConfig BehaviorHintConfig { get; set; } = new();

    /// <summary>
    /// Zero-or-bounded logical-state observation retention and actuation fanout.
    /// </summary>
    public RelationshipObservationConfig ObservationConfig { get; set; } = new();

    /// <summary>
    /// Instance-scoped memory and repetition policy.
    /// </summary>
    public MemoryConfig MemoryConfig { get; set; } = MemoryConfig.Default;

    /// <summary>
    /// Instance-scoped frame budget and priority relationship refresh policy.
    /// </summary>
    public TickConfig TickConfig { get; set; } = TickConfig.Default;

    public bool TrackSignalHistory { get; set; } = true;

    /// <summary>Maximum signal records retained; zero disables history.</summary>
    public int MaxSignalHistory { get; set; } = 1000;

    /// <summary>Deterministic signal identifiers instead of random event ids.</summary>
    public bool UseDeterministicSignalIds { get; set; }

    /// <summary>Optional source for deterministic signal identity.</summary>
    public Func<long, Guid>? SignalIdFactory { get; set; }

    /// <summary>
    /// Exposes the live dictionary through a read-only interface, so later RegisterProfile or
    /// ReplaceProfiles calls show through.
    /// </summary>
    public IReadOnlyDictionary<string, SocialEventProfile> ProfileCatalog => _profileCatalog;

    public SocialRelationshipEngineOptions()
    {
        // The defaults are copied into a new dictionary. Default keys that differ only in case
        // would make this copy throw.
        _profileCatalog = new Dictionary<string, SocialEventProfile>(
            SocialCalibrationCatalog.CreateDefault(),
            StringComparer.OrdinalIgnoreCase);
    }

    public SocialRelationshipEngineOptions(SocialRelationshipEngineOptions other)
    {
        ArgumentNullException.ThrowIfNull(other);
        // Config objects are cloned so that editing the copy leaves the source unchanged. The
        // personality provider and SignalIdFactory are shared by reference.
        SocialThreatConfig = other.SocialThreatConfig.Clone();
        DecayConfig = other.DecayConfig.Clone();
        RelationshipStateConfig = other.RelationshipStateConfig.Clone();
        EventProcessingConfig = other.EventProcessingConfig.Clone();
        BehaviorHintConfig = other.BehaviorHintConfig.Clone();
        ObservationConfig = other.ObservationConfig.Clone();
        PersonalityProvider = other.PersonalityProvider;
        MemoryConfig = other.MemoryConfig.Clone();
        TickConfig = other.TickConfig.Clone();
        TrackSignalHistory = other.TrackSignalHistory;
        MaxSignalHistory = other.MaxSignalHistory;
        UseDeterministicSignalIds = other.UseDeterministicSignalIds;
        SignalIdFactory = other.SignalIdFactory;
        // The copy gets its own dictionary but holds the same profile objects, whose properties
        // are init-only.
        _profileCatalog = new Dictionary<string, SocialEventProfile>(
            other._profileCatalog,
            StringComparer.OrdinalIgnoreCase);
    }

    public SocialRelationshipEngineOptions Clone() => new(this);

    public SocialRelationshipEngineOptions RegisterProfile(SocialEventProfile profile)
    {
        ValidateProfile(profile);
        // A profile whose key matches an existing one, in any case, overwrites it. Returning this
        // allows chained calls.
        _profileCatalog[profile.Key] = profile;
        return this;
    }

    public SocialRelationshipEngineOptions ReplaceProfiles(
        IEnumerable<SocialEventProfile> profiles,
        bool includeDefaults = true)
    {
        ArgumentNullException.ThrowIfNull(profiles);
        // The catalog is cleared before any validation, so a profile that fails midway leaves the
        // defaults and the profiles registered before it.
        _profileCatalog.Clear();
        if (includeDefaults)
        {
            // Re-seeded defaults skip ValidateProfile, and a caller profile with the same key
            // overwrites the default one.
            foreach (var defaultProfile in SocialCalibrationCatalog.CreateDefault())
                _profileCatalog[defaultProfile.Key] = defaultProfile.Value;
        }
        foreach (var profile in profiles)
            RegisterProfile(profile);
        return this;
    }

    private static void ValidateProfile(SocialEventProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // Only the key and the nine witness and intensity numbers are checked.
        if (string.IsNullOrWhiteSpace(profile.Key))
            throw new ArgumentException("Profile key is required.", nameof(profile));
        EnsureFiniteNonNegative(profile.WitnessBaseline, nameof(profile.WitnessBaseline));
        EnsureFiniteNonNegative(profile.WitnessBondWeight, nameof(profile.WitnessBondWeight));
        EnsureFiniteNonNegative(profile.WitnessTrustWeight, nameof(profile.WitnessTrustWeight));
        EnsureFiniteNonNegative(profile.WitnessRespectWeight, nameof(profile.WitnessRespectWeight));
        EnsureFiniteNonNegative(profile.WitnessVisibilityExponent, nameof(profile.WitnessVisibilityExponent));
        EnsureFiniteNonNegative(profile.WitnessMaxWeight, nameof(profile.WitnessMaxWeight));
        EnsureFiniteNonNegative(profile.CriticalIntensityMultiplier, nameof(profile.CriticalIntensityMultiplier));
        EnsureFiniteNonNegative(profile.BlockedIntensityMultiplier, nameof(profile.BlockedIntensityMultiplier));
        EnsureFiniteNonNegative(profile.ContinuousIntensityMultiplier, nameof(profile.ContinuousIntensityMultiplier));
    }

    private static void EnsureFiniteNonNegative(float value, string name)
    {
        // NaN and infinities fail the check and zero passes, so a BlockedIntensityMultiplier of 0
        // makes every Blocked event drop.
        if (!float.IsFinite(value) || value < 0f)
            throw new ArgumentOutOfRangeException(name, "Value must be finite and non-negative.");
    }
}

/*
 * Supplies the baseline vectors, metric weights, thresholds and strength constants that
 * RelationshipInstance passes to RelationshipStatePolicy for resolving states and choosing
 * baselines. Clone makes a per-engine copy when given to the builder.
 */
namespace RelationshipEngine.Core;

/// <summary>
/// Tunes how normalized social metrics are interpreted as discrete relationship states.
/// Metrics are direction-neutral pressures; perspective belongs to event profiles, not state formulas.
/// </summary>
public sealed class RelationshipStateConfig
{
    /// <summary>
    /// Shallow copy; SocialMetricVector is a struct, so its members are copied by value.
    /// </summary>
    public RelationshipStateConfig Clone() => (RelationshipStateConfig)MemberwiseClone();

    /// <summary>
    /// Vector components follow the order Bond, Trust, Fear, Respect, Gratitude, Anger, Suspicion.
    /// AllyBaseline, for example, is Bond 0.92, Trust 0.88, Respect 0.72 and Gratitude 0.62, with
    /// the rest zero.
    /// </summary>
    public SocialMetricVector NeutralBaseline { get; set; } = SocialMetricVector.Zero;
    public SocialMetricVector FriendlyBaseline { get; set; } = new(0.45f, 0.52f, 0f, 0.16f, 0.18f, 0f, 0f);
    public SocialMetricVector AllyBaseline { get; set; } = new(0.92f, 0.88f, 0f, 0.72f, 0.62f, 0f, 0f);
    public SocialMetricVector SuspiciousBaseline { get; set; } = new(0.02f, 0.08f, 0.14f, 0.04f, 0f, 0.18f, 0.58f);
    public SocialMetricVector HostileBaseline { get; set; } = new(0f, 0.02f, 0.2f, 0.04f, 0f, 0.84f, 0.78f);
    public SocialMetricVector RageBaseline { get; set; } = new(0f, 0f, 0.24f, 0f, 0f, 1f, 0.82f);

    /// <summary>
    /// Each weight vector sums to 1: positivity is 0.4+0.3+0.15+0.15 and hostility is
    /// 0.15+0.55+0.3.
    /// </summary>
    public SocialMetricVector PositivityWeights { get; set; } = new(0.4f, 0.3f, 0f, 0.15f, 0.15f, 0f, 0f);
    public SocialMetricVector HostilityWeights { get; set; } = new(0f, 0f, 0.15f, 0f, 0f, 0.55f, 0.3f);

    public float TrustEmotionThreshold { get; set; } = 0.28f;
    public float SuspicionEmotionThreshold { get; set; } = 0.28f;
    public float LoyaltyEmotionThreshold { get; set; } = 0.4f;
    public float FearEmotionThreshold { get; set; } = 0.3f;
    public float AggressionEmotionThreshold { get; set; } = 0.3f;
    public float RespectEmotionThreshold { get; set; } = 0.28f;
    public float GratitudeEmotionThreshold { get; set; } = 0.28f;

    /// <summary>
    /// The betrayed variants sit below their plain counterparts: 0.82 versus 0.9 for rage anger,
    /// and 0.45 versus 0.68 for hostility.
    /// </summary>
    public float BetrayedRageAngerThreshold { get; set; } = 0.82f;
    public float RageAngerThreshold { get; set; } = 0.9f;
    public float RageSuspicionThreshold { get; set; } = 0.65f;
    public float BetrayedHostilityThreshold { get; set; } = 0.45f;
    public float HostilityThreshold { get; set; } = 0.68f;
    public float AllyPositivityThreshold { get; set; } = 0.78f;
    public float AllyMaximumHostility { get; set; } = 0.32f;
    public float FriendlyPositivityThreshold { get; set; } = 0.38f;
    public float FriendlyMaximumHostility { get; set; } = 0.42f;
    public float SuspiciousMetricThreshold { get; set; } = 0.24f;
    public float SuspiciousFearThreshold { get; set; } = 0.36f;
    public float SuspiciousHostilityThreshold { get; set; } = 0.26f;

    /// <summary>
    /// Strength is Base plus Scale times a score; each pair adds to at most 1 (0.68+0.32,
    /// 0.45+0.45).
    /// </summary>
    public float HostileStrengthBase { get; set; } = 0.68f;
    /// <summary>
    /// Ally also reaches 1 (0.72+0.28), while Friendly tops out at 0.85 (0.5+0.35).
    /// </summary>
    public float HostileStrengthScale { get; set; } = 0.32f;
    public float AllyStrengthBase { get; set; } = 0.72f;
    public float AllyStrengthScale { get; set; } = 0.28f;
    public float FriendlyStrengthBase { get; set; } = 0.5f;
    public float FriendlyStrengthScale { get; set; } = 0.35f;
    public float SuspiciousStrengthBase { get; set; } = 0.45f;
    public float SuspiciousStrengthScale { get; set; } = 0.45f;
    /// <summary>
    /// Matches the 0.5 StateStrength that a new RelationshipInstance starts with.
    /// </summary>
    public float NeutralStrength { get; set; } = 0.5f;
}

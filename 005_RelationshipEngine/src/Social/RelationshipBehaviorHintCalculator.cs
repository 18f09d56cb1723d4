/*
 * Derives five behavior scores for one relationship from its state, emotion flags and social
 * metrics, optionally shaded by the source entity's personality. Every entry point validates its
 * inputs and feeds the same core. The core looks up affinity and hostility for the state and fills
 * in the traits. It then scores each behavior as a weighted sum, using weights from
 * BehaviorHintConfig, clamped to 0 to 1. Cooperation is scored first and becomes an input to the
 * other four scores.
 */
using System;
using RelationshipEngine.Core;

namespace RelationshipEngine.Social;

/// <summary>Calculates explainable cooperation, protection, aggression, avoidance, and confidence hints.</summary>
public static class RelationshipBehaviorHintCalculator
{
    /// <summary>
    /// A single shared instance used by the overload that takes no config. Being private, it cannot
    /// be changed by callers.
    /// </summary>
    private static readonly BehaviorHintConfig DefaultConfig = new();

    /// <summary>Calculates hints using a default-constructed <see cref="BehaviorHintConfig"/>.</summary>
    public static RelationshipBehaviorHint Calculate(RelationshipView relationship, Personality? sourcePersonality = null)
    {
        ArgumentNullException.ThrowIfNull(relationship);
        return Calculate(relationship, sourcePersonality, DefaultConfig);
    }

    /// <summary>Calculates hints using an explicit configuration.</summary>
    public static RelationshipBehaviorHint Calculate(RelationshipView relationship, Personality? sourcePersonality, BehaviorHintConfig config)
    {
        ArgumentNullException.ThrowIfNull(relationship); ArgumentNullException.ThrowIfNull(config);
        return CalculateCore(relationship.State, relationship.Emotions, relationship.Metrics, sourcePersonality, config);
    }

    /// <summary>
    /// Takes the live instance and reads its metrics through GetMetrics. The scoring is the same as
    /// for a view.
    /// </summary>
    internal static RelationshipBehaviorHint Calculate(RelationshipInstance relationship, Personality? sourcePersonality, BehaviorHintConfig config)
    {
        ArgumentNullException.ThrowIfNull(relationship); ArgumentNullException.ThrowIfNull(config);
        return CalculateCore(relationship.State, relationship.Emotions, relationship.GetMetrics(), sourcePersonality, config);
    }

    private static RelationshipBehaviorHint CalculateCore(RelationshipStateType state, EmotionalAffinity emotions,
        SocialMetricVector metrics, Personality? sourcePersonality, BehaviorHintConfig config)
    {
        // States missing from either config map fall back to the unknown-state values instead of
        // throwing.
        float affinity = config.AffinityByState.TryGetValue(state, out var stateAffinity) ? stateAffinity : config.UnknownStateAffinity;
        float hostility = config.HostilityByState.TryGetValue(state, out var stateHostility) ? stateHostility : config.UnknownStateHostility;
        float neutralTrait = config.DefaultPersonalityTrait;
        // Without a personality, every trait takes DefaultPersonalityTrait.
        float agreeableness = sourcePersonality?.Agreeableness ?? neutralTrait;
        float conscientiousness = sourcePersonality?.Conscientiousness ?? neutralTrait;
        float neuroticism = sourcePersonality?.Neuroticism ?? neutralTrait;
        // A courage value stored under CourageTraitKey wins. Otherwise courage is one minus
        // neuroticism, so neuroticism 0.3 gives 0.7. A null personality makes the comparison null,
        // not true, so it takes the fallback.
        float courage = sourcePersonality?.CustomTraits.TryGetValue(config.CourageTraitKey, out var customCourage) == true
            ? customCourage : 1f - neuroticism;
        // Betrayal is a 0-or-1 input taken only from the Betrayed flag, whatever other flags are
        // set.
        float betrayal = (emotions & EmotionalAffinity.Betrayed) != 0 ? 1f : 0f;
        // An alliance feeds the positive-commitment input of every score.
        float positiveCommitment = state is RelationshipStateType.Ally ? 1f : 0f;
        // Cooperation receives 0 for its own input, so the cooperation weight in
        // CooperationWeights has no effect. The four later scores receive the finished cooperation
        // value.
        float cooperation = Score(config.CooperationWeights, affinity, hostility, metrics, betrayal, agreeableness, conscientiousness,
            neuroticism, courage, positiveCommitment, 0f);
        float protection = Score(config.ProtectionWeights, affinity, hostility, metrics, betrayal, agreeableness, conscientiousness,
            neuroticism, courage, positiveCommitment, cooperation);
        float aggression = Score(config.AggressionWeights, affinity, hostility, metrics, betrayal, agreeableness, conscientiousness,
            neuroticism, courage, positiveCommitment, cooperation);
        float avoidance = Score(config.AvoidanceWeights, affinity, hostility, metrics, betrayal, agreeableness, conscientiousness,
            neuroticism, courage, positiveCommitment, cooperation);
        float confidence = Score(config.ConfidenceWeights, affinity, hostility, metrics, betrayal, agreeableness, conscientiousness,
            neuroticism, courage, positiveCommitment, cooperation);
        return new RelationshipBehaviorHint(cooperation, protection, aggression, avoidance, confidence);
    }

    private static float Score(BehaviorHintWeights weights, float affinity, float hostility, SocialMetricVector metrics,
        float betrayal, float agreeableness, float conscientiousness, float neuroticism, float courage, float positiveCommitment, float cooperation)
        => Clamp01(weights.Affinity * affinity + weights.Hostility * hostility + weights.Trust * metrics.Trust +
            weights.Gratitude * metrics.Gratitude + weights.Respect * metrics.Respect + weights.Fear * metrics.Fear +
            weights.Anger * metrics.Anger + weights.Suspicion * metrics.Suspicion + weights.Betrayal * betrayal +
            weights.Agreeableness * agreeableness + weights.Conscientiousness * conscientiousness + weights.Neuroticism * neuroticism +
            weights.Courage * courage + weights.PositiveCommitment * positiveCommitment + weights.Cooperation * cooperation);

    /// <summary>
    /// NaN or infinite sums become 0 before clamping, so a bad weight or metric gives a score of 0
    /// instead of spreading through the result.
    /// </summary>
    private static float Clamp01(float value) => Math.Clamp(float.IsFinite(value) ? value : 0, 0, 1);
}

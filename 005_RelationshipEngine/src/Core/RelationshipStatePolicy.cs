/*
 * Supplies the baseline metric vector for each relationship state and turns a metric vector into a
 * state, a strength in [0,1] and a set of emotion flags. Resolve keeps only the Betrayed and Envy
 * flags from the old emotions and sets the others from per-metric thresholds. It then folds the
 * metrics into clamped positivity and hostility scores and tests the states in a fixed priority:
 * Rage, Hostile, Ally, Friendly, Suspicious, then Neutral. The class holds no state, and every
 * threshold, weight and strength term comes from the config.
 */
using RelationshipEngine.Social;

namespace RelationshipEngine.Core;

internal static class RelationshipStatePolicy
{
    public static SocialMetricVector GetBaselineMetrics(
        RelationshipStateType state,
        RelationshipStateConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);

        // Neutral and any value without its own arm both get NeutralBaseline.
        return state switch
        {
            RelationshipStateType.Friendly => config.FriendlyBaseline,
            RelationshipStateType.Ally => config.AllyBaseline,
            RelationshipStateType.Suspicious => config.SuspiciousBaseline,
            RelationshipStateType.Hostile => config.HostileBaseline,
            RelationshipStateType.Rage => config.RageBaseline,
            _ => config.NeutralBaseline
        };
    }

    public static (RelationshipStateType State, float Strength, EmotionalAffinity Emotions) Resolve(
        SocialMetricVector metrics,
        EmotionalAffinity existingEmotions,
        RelationshipStateConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);

        // Only Betrayed and Envy carry over, and every other flag is rebuilt from the current
        // metrics, so a Fear flag disappears once Fear drops below its threshold.
        var emotions = existingEmotions
                       & (EmotionalAffinity.Betrayed | EmotionalAffinity.Envy);

        if (metrics.Trust >= config.TrustEmotionThreshold)
        {
            emotions |= EmotionalAffinity.Trust;
        }

        if (metrics.Suspicion >= config.SuspicionEmotionThreshold)
        {
            emotions |= EmotionalAffinity.Suspicion;
        }

        if (metrics.Bond >= config.LoyaltyEmotionThreshold)
        {
            emotions |= EmotionalAffinity.Loyalty;
        }

        if (metrics.Fear >= config.FearEmotionThreshold)
        {
            emotions |= EmotionalAffinity.Fear;
        }

        if (metrics.Anger >= config.AggressionEmotionThreshold)
        {
            emotions |= EmotionalAffinity.Aggression;
        }

        if (metrics.Respect >= config.RespectEmotionThreshold)
        {
            emotions |= EmotionalAffinity.Respect;
        }

        if (metrics.Gratitude >= config.GratitudeEmotionThreshold)
        {
            emotions |= EmotionalAffinity.Gratitude;
        }

        var positivity = CalculateWeighted(
            metrics,
            config.PositivityWeights);
        var hostility = CalculateWeighted(
            metrics,
            config.HostilityWeights);

        // && binds tighter than ||, so this is Rage when (Betrayed and Anger at or above
        // BetrayedRageAngerThreshold) or (Anger at or above RageAngerThreshold and Suspicion at or
        // above RageSuspicionThreshold); Rage always has strength 1.
        if ((emotions & EmotionalAffinity.Betrayed) != 0
            && metrics.Anger >= config.BetrayedRageAngerThreshold
            || metrics.Anger >= config.RageAngerThreshold
            && metrics.Suspicion >= config.RageSuspicionThreshold)
        {
            return (RelationshipStateType.Rage, 1f, emotions);
        }

        // Either condition is enough: a Betrayed relationship is compared with
        // BetrayedHostilityThreshold as well as with the ordinary HostilityThreshold.
        if ((emotions & EmotionalAffinity.Betrayed) != 0
            && hostility >= config.BetrayedHostilityThreshold
            || hostility >= config.HostilityThreshold)
        {
            return (
                RelationshipStateType.Hostile,
                Clamp01(
                    config.HostileStrengthBase
                    + hostility * config.HostileStrengthScale),
                emotions);
        }

        // Ally is tested before Friendly, so a vector that passes both tests becomes Ally; with
        // base 0.2, scale 1 and positivity 0.9 the strength is 1.1, which is clamped to 1.
        if (positivity >= config.AllyPositivityThreshold
            && hostility < config.AllyMaximumHostility)
        {
            return (
                RelationshipStateType.Ally,
                Clamp01(
                    config.AllyStrengthBase
                    + positivity * config.AllyStrengthScale),
                emotions);
        }

        if (positivity >= config.FriendlyPositivityThreshold
            && hostility < config.FriendlyMaximumHostility)
        {
            return (
                RelationshipStateType.Friendly,
                Clamp01(
                    config.FriendlyStrengthBase
                    + positivity * config.FriendlyStrengthScale),
                emotions);
        }

        // The strength follows whichever of Suspicion, Fear and hostility is largest, the same
        // three values that can trigger this state.
        if (metrics.Suspicion >= config.SuspiciousMetricThreshold
            || metrics.Fear >= config.SuspiciousFearThreshold
            || hostility >= config.SuspiciousHostilityThreshold)
        {
            return (
                RelationshipStateType.Suspicious,
                Clamp01(
                    config.SuspiciousStrengthBase
                    + Math.Max(
                        metrics.Suspicion,
                        Math.Max(metrics.Fear, hostility))
                    * config.SuspiciousStrengthScale),
                emotions);
        }

        return (
            RelationshipStateType.Neutral,
            config.NeutralStrength,
            emotions);
    }

    private static float CalculateWeighted(
        SocialMetricVector metrics,
        SocialMetricVector weights)
    {
        // The weights use the metric vector type, so each metric has its own weight, and negative
        // weights can pull the sum down before it is clamped to [0,1].
        var value =
            (metrics.Bond * weights.Bond)
            + (metrics.Trust * weights.Trust)
            + (metrics.Fear * weights.Fear)
            + (metrics.Respect * weights.Respect)
            + (metrics.Gratitude * weights.Gratitude)
            + (metrics.Anger * weights.Anger)
            + (metrics.Suspicion * weights.Suspicion);

        return Clamp01(value);
    }

    private static float Clamp01(float value)
    {
        // NaN and infinities become 0 before clamping, so +Infinity yields 0 rather than 1.
        return Math.Clamp(
            float.IsFinite(value) ? value : 0f,
            0f,
            1f);
    }
}

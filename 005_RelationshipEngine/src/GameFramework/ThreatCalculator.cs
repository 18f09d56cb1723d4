namespace RelationshipEngine.GameFramework;

/// <summary>
/// Controls ThreatCalculator's multipliers, caps, and no-line-of-sight behavior without changing
/// its static API.
/// </summary>
public sealed class ThreatCalculationConfig
{
    /// <summary>
    /// Each access builds a new instance, so callers can never mutate a shared default.
    /// </summary>
    public static ThreatCalculationConfig Default => new();

    /// <summary>
    /// Kill count that grants the maximum reputation bonus (default: 20).
    /// </summary>
    public int ReputationKillCap { get; init; } = 20;

    /// <summary>
    /// Linear reputation bonus added per kill until <see cref="ReputationKillCap" /> is reached
    /// (default: 0.1).
    /// </summary>
    public float ReputationPerKill { get; init; } = 0.1f;

    /// <summary>
    /// Threat factor applied when line-of-sight is unavailable (default: 0.3).
    /// </summary>
    public float NoLineOfSightMultiplier { get; init; } = 0.3f;

    /// <summary>
    /// Threat multiplier applied when the fear affinity is present (default: 0.7).
    /// </summary>
    public float FearMultiplier { get; init; } = 0.7f;

    /// <summary>
    /// Threat multiplier applied when the respect affinity is present (default: 1.15).
    /// </summary>
    public float RespectMultiplier { get; init; } = 1.15f;

    /// <summary>
    /// Threat multiplier applied when the aggression affinity is present (default: 1.2).
    /// </summary>
    public float AggressionMultiplier { get; init; } = 1.2f;

    /// <summary>
    /// Threat multiplier applied when the betrayed affinity is present (default: 1.4).
    /// </summary>
    public float BetrayalMultiplier { get; init; } = 1.4f;

    /// <summary>
    /// This runs on every calculation, so an invalid config throws ArgumentOutOfRangeException at
    /// use rather than at construction.
    /// </summary>
    internal void Validate()
    {
        if (ReputationKillCap < 0)
            throw new ArgumentOutOfRangeException(nameof(ReputationKillCap));

        ValidateFiniteNonNegative(ReputationPerKill, nameof(ReputationPerKill));

        // The no-line-of-sight factor is bounded to 0..1, so losing sight can only lower the
        // position term, never raise it.
        if (!float.IsFinite(NoLineOfSightMultiplier) || NoLineOfSightMultiplier < 0f || NoLineOfSightMultiplier > 1f)
            throw new ArgumentOutOfRangeException(nameof(NoLineOfSightMultiplier));

        ValidateFiniteNonNegative(FearMultiplier, nameof(FearMultiplier));
        ValidateFiniteNonNegative(RespectMultiplier, nameof(RespectMultiplier));
        ValidateFiniteNonNegative(AggressionMultiplier, nameof(AggressionMultiplier));
        ValidateFiniteNonNegative(BetrayalMultiplier, nameof(BetrayalMultiplier));
    }

    private static void ValidateFiniteNonNegative(float value, string name)
    {
        if (!float.IsFinite(value) || value < 0f)
            throw new ArgumentOutOfRangeException(name);
    }
}

/// <summary>
/// Calculates threat scores from various factors.
/// </summary>
public static class ThreatCalculator
{
    /// <summary>
    /// NaN and infinities become 0 before clamping. Math.Clamp would otherwise pass NaN straight
    /// through.
    /// </summary>
    private static float Clamp01(float value) => Math.Clamp(float.IsFinite(value) ? value : 0f, 0f, 1f);

    /// <summary>
    /// This holds the default values used by every overload that takes no config.
    /// </summary>
    private static readonly ThreatCalculationConfig LegacyConfig = new();

    /// <summary>
    /// Calculates position factor based on distance to entity.
    /// Closer entities have higher threat.
    /// </summary>
    public static float CalculatePositionFactor(float distance, float maxRange)
    {
        // A zero or negative range gives 0, which avoids a division by zero.
        if (maxRange <= 0f) return 0f;
        // Example: distance 25 with maxRange 100 gives 0.75. Any distance at or beyond maxRange
        // gives 0.
        return 1f - Math.Clamp(distance / maxRange, 0f, 1f);
    }

    /// <summary>
    /// Calculates line of sight modifier.
    /// Entities without line of sight are less threatening.
    /// </summary>
    public static float CalculateLineOfSightModifier(bool hasLineOfSight)
    {
        return CalculateLineOfSightModifier(hasLineOfSight, LegacyConfig);
    }

    /// <summary>
    /// Calculates line of sight modifier using the provided configuration.
    /// </summary>
    public static float CalculateLineOfSightModifier(bool hasLineOfSight, ThreatCalculationConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        config.Validate();

        return hasLineOfSight ? 1f : config.NoLineOfSightMultiplier;
    }

    /// <summary>
    /// Calculates reputation multiplier based on kill count.
    /// More kills = higher threat.
    /// </summary>
    public static float CalculateReputationMultiplier(int killCount)
    {
        return CalculateReputationMultiplier(killCount, LegacyConfig);
    }

    /// <summary>
    /// Calculates reputation multiplier using the provided configuration.
    /// </summary>
    public static float CalculateReputationMultiplier(int killCount, ThreatCalculationConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        config.Validate();

        // Negative kills count as 0. Example with the defaults: 30 kills cap at 20, giving 1 + 20
        // × 0.1 = 3.0.
        var cappedKills = Math.Clamp(killCount, 0, config.ReputationKillCap);
        return 1f + (cappedKills * config.ReputationPerKill);
    }

    /// <summary>
    /// Calculates health factor (lower health = higher threat).
    /// </summary>
    public static float CalculateHealthFactor(float healthPercentage)
    {
        // Example: health 0.25 gives 0.75, so wounded targets score higher.
        return 1f - Math.Clamp(healthPercentage, 0f, 1f);
    }

    /// <summary>
    /// Calculates final threat score from components and weights.
    /// </summary>
    public static float Calculate(ThreatComponents components, ThreatWeights weights)
    {
        return Calculate(components, weights, LegacyConfig);
    }

    /// <summary>
    /// Calculates final threat score with optional configuration controlling multipliers.
    /// </summary>
    public static float Calculate(ThreatComponents components, ThreatWeights weights, ThreatCalculationConfig config)
    {
        // Null components or weights score 0 instead of throwing, while a null config below still
        // throws.
        if (components == null || weights == null)
            return 0f;

        ArgumentNullException.ThrowIfNull(config);
        config.Validate();

        // 0..1 normalization
        var dps = Clamp01(components.DamageOutput);
        var cc = Clamp01(components.CrowdControl);
        var healing = Clamp01(components.HealingOutput);
        var armor = Clamp01(components.Defense);
        var healthPercentage = Clamp01(components.HealthPercentage);
        // Negative distance and range are floored at 0. A range of 0 then makes the position
        // factor 0.
        var distance = Math.Max(0f, components.Distance);
        var maxRange = Math.Max(0f, components.MaxRange);

        // Calculate position factor
        var position = CalculatePositionFactor(distance, maxRange);
        
        // Apply line of sight modifier
        var lineOfSightMod = CalculateLineOfSightModifier(components.HasLineOfSight, config);
        // Line of sight counts twice: it scales the position term here and also adds its own
        // weighted term in the sum below.
        position *= lineOfSightMod;

        // Calculate reputation multiplier
        var reputation = CalculateReputationMultiplier(components.KillCount, config);
        
        // Health factor
        var health = CalculateHealthFactor(healthPercentage);

        // Calculate weighted sum
        var weightedSum = (weights.Damage * dps) +
                          (weights.CrowdControl * cc) +
                          (weights.Healing * healing) +
                          (weights.Defense * armor) +
                          (weights.Position * position) +
                          (weights.LineOfSight * (components.HasLineOfSight ? 1f : 0f)) +
                          (weights.HealthPercentage * health);

        // Apply reputation as multiplier
        var threat = weightedSum * (1f + (weights.Reputation * (reputation - 1f)));

        // Reputation scales only by its weight. Example: reputation 3.0 with weight 0.5 multiplies
        // the sum by 2. The result is then clamped to 0..1, so large weights saturate at 1.
        return Math.Clamp(threat, 0f, 1f);
    }

    /// <summary>
    /// Gets emotional modifier for threat calculation.
    /// </summary>
    public static float CalculateWithEmotions(ThreatComponents components, ThreatWeights weights, RelationshipEngine.Social.EmotionalAffinity emotions)
    {
        return CalculateWithEmotions(components, weights, emotions, LegacyConfig);
    }

    /// <summary>
    /// Calculates emotional threat modifiers using the provided configuration.
    /// </summary>
    public static float CalculateWithEmotions(
        ThreatComponents components,
        ThreatWeights weights,
        RelationshipEngine.Social.EmotionalAffinity emotions,
        ThreatCalculationConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        config.Validate();

        // The base value is already clamped to 0..1, and the affinity multipliers are applied to
        // it afterwards.
        var baseThreat = Calculate(components, weights, config);

        // Emotional modifiers
        if (emotions.HasFlag(RelationshipEngine.Social.EmotionalAffinity.Fear))
        {
            // Fear makes entity avoid but doesn't actually eliminate threat
            baseThreat *= config.FearMultiplier;
        }

        // The multipliers compound, and their order does not change the result.
        if (emotions.HasFlag(RelationshipEngine.Social.EmotionalAffinity.Respect))
        {
            // Respect increases threat (they know what they're doing)
            baseThreat *= config.RespectMultiplier;
        }

        if (emotions.HasFlag(RelationshipEngine.Social.EmotionalAffinity.Aggression))
        {
            // Aggression increases threat (they want to fight)
            baseThreat *= config.AggressionMultiplier;
        }

        if (emotions.HasFlag(RelationshipEngine.Social.EmotionalAffinity.Betrayed))
        {
            // Betrayed increases threat (will prioritize revenge)
            baseThreat *= config.BetrayalMultiplier;
        }

        // Example: base 0.8 with Aggression and Betrayed gives 0.8 × 1.2 × 1.4 = 1.344, which
        // clamps to 1. Adding Fear gives 0.94 instead.
        return Math.Clamp(baseThreat, 0f, 1f);
    }

    /// <summary>
    /// Calculates simplified threat score from individual components.
    /// </summary>
    public static float Calculate(ThreatWeights weights, float dps, float cc, float healing, float armor, float distance, 
        float maxRange = 100f, bool hasLineOfSight = true, int killCount = 0, float healthPercentage = 1f)
    {
        // This overload always uses the default config.
        var components = new ThreatComponents(dps, cc, healing, armor, distance, maxRange, hasLineOfSight, killCount, healthPercentage);
        return Calculate(components, weights);
    }

    /// <summary>
    /// Simplified threat score from individual components with explicit configuration.
    /// </summary>
    public static float Calculate(
        ThreatWeights weights,
        ThreatCalculationConfig config,
        float dps,
        float cc,
        float healing,
        float armor,
        float distance,
        float maxRange = 100f,
        bool hasLineOfSight = true,
        int killCount = 0,
        float healthPercentage = 1f)
    {
        var components = new ThreatComponents(dps, cc, healing, armor, distance, maxRange, hasLineOfSight, killCount, healthPercentage);
        return Calculate(components, weights, config);
    }
}

/// <summary>
/// Components used for threat calculation.
/// </summary>
public class ThreatComponents
{
    public float DamageOutput { get; set; }
    public float CrowdControl { get; set; }
    public float HealingOutput { get; set; }
    public float Defense { get; set; }
    public float Distance { get; set; }
    public float MaxRange { get; set; }
    public bool HasLineOfSight { get; set; }
    public int KillCount { get; set; }
    public float HealthPercentage { get; set; }

    public ThreatComponents()
    {
        DamageOutput = 0f;
        CrowdControl = 0f;
        HealingOutput = 0f;
        Defense = 0f;
        Distance = 0f;
        MaxRange = 100f;
        HasLineOfSight = true;
        KillCount = 0;
        HealthPercentage = 1f;
    }

    public ThreatComponents(float damageOutput, float crowdControl, float healingOutput, float defense, 
        float distance, float maxRange = 100f, bool hasLineOfSight = true, int killCount = 0, float healthPercentage = 1f)
    {
        DamageOutput = damageOutput;
        CrowdControl = crowdControl;
        HealingOutput = healingOutput;
        Defense = defense;
        Distance = distance;
        MaxRange = maxRange;
        HasLineOfSight = hasLineOfSight;
        KillCount = killCount;
        HealthPercentage = healthPercentage;
    }
}

/// <summary>
/// Extension methods for ThreatProfile.
/// </summary>
public static class ThreatProfileExtensions
{
    /// <summary>
    /// Gets the threat weights for this profile.
    /// </summary>
    public static ThreatWeights GetWeights(this ThreatProfile profile)
    {
        // Any profile value not listed, including undefined casts, falls back to the Default
        // weights.
        return profile switch
        {
            ThreatProfile.Aggressive => ThreatWeights.Aggressive,
            ThreatProfile.Defensive => ThreatWeights.Defensive,
            ThreatProfile.Support => ThreatWeights.Support,
            ThreatProfile.Assassin => ThreatWeights.Assassin,
            ThreatProfile.Sniper => ThreatWeights.Sniper,
            ThreatProfile.Rescue => ThreatWeights.Rescue,
            ThreatProfile.Avoidance => ThreatWeights.Avoidance,
            ThreatProfile.Protector => ThreatWeights.Protector,
            ThreatProfile.Default => ThreatWeights.Default,
            _ => ThreatWeights.Default
        };
    }
}

namespace RelationshipEngine.Social;

/// <summary>
/// A portable behavior-bias hint derived from relationship state.
///
/// This is intentionally not an action command. Assemblies such as Needs or
/// Safeguard can consume these values as weighted evidence for their own
/// decision systems, while RelationshipEngine remains game-engine and
/// assembly-independent.
/// </summary>
public readonly record struct RelationshipBehaviorHint(
    float Cooperation,
    float Protection,
    float Aggression,
    float Avoidance,
    float Confidence)
{
    /// <summary>
    /// Thresholds are inclusive, and a NaN field fails every comparison, giving false.
    /// </summary>
    public bool ShouldProtect(float threshold = 0.55f)
    {
        // Protection alone is not enough: Protection 0.9 with Cooperation 0.3 gives false.
        return Protection >= threshold && Cooperation >= 0.35f;
    }

    public bool ShouldAvoid(float threshold = 0.60f)
    {
        return Avoidance >= threshold;
    }

    public bool ShouldAttack(float threshold = 0.55f)
    {
        // Avoidance of 0.75 or more vetoes an attack at any Aggression. With default thresholds,
        // Avoidance from 0.60 to below 0.75 can make ShouldAvoid and ShouldAttack both true.
        return Aggression >= threshold && Avoidance < 0.75f;
    }

    /// <summary>
    /// Config-based convenience overloads. Mods can keep centralized thresholds
    /// instead of duplicating magic numbers in each decision layer.
    /// </summary>
    public bool ShouldProtect(BehaviorHintConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);

        return Protection >= config.ProtectThreshold &&
               Cooperation >= config.ProtectCooperationThreshold;
    }

    public bool ShouldAvoid(BehaviorHintConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);

        return Avoidance >= config.AvoidThreshold;
    }

    public bool ShouldAttack(BehaviorHintConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);

        return Aggression >= config.AttackThreshold &&
               Avoidance < config.AttackMaximumAvoidance;
    }
}

/*
 * Holds the tunable numbers that turn relationship state and personality into behavior scores:
 * per-state affinity and hostility defaults, five weight sets and decision cut-offs.
 * BehaviorHintConfig owns one BehaviorHintWeights per score. Its Clone copies both dictionaries
 * and every weight set, so a copy can be tuned without changing the source.
 */
using System.Collections.Generic;

namespace RelationshipEngine.Social;

/// <summary>
/// Feature weights for a strategy-neutral cooperation, protection, aggression, avoidance,
/// or confidence score. Each game applies its own dictionary vocabulary and personality traits.
/// </summary>
public sealed class BehaviorHintWeights
{
    public float Affinity { get; set; }
    public float Hostility { get; set; }
    public float Trust { get; set; }
    public float Gratitude { get; set; }
    public float Respect { get; set; }
    public float Fear { get; set; }
    public float Anger { get; set; }
    public float Suspicion { get; set; }
    public float Betrayal { get; set; }
    public float Agreeableness { get; set; }
    public float Conscientiousness { get; set; }
    public float Neuroticism { get; set; }
    public float Courage { get; set; }
    public float PositiveCommitment { get; set; }
    public float Cooperation { get; set; }

    /// <summary>
    /// MemberwiseClone is enough here because every property is a float, so a shallow copy shares
    /// nothing mutable.
    /// </summary>
    public BehaviorHintWeights Clone() => (BehaviorHintWeights)MemberwiseClone();
}

/// <summary>
/// Genre-neutral thresholds and per-state defaults used to derive decision pressure
/// from typed social relationship values.
/// </summary>
public sealed class BehaviorHintConfig
{
    /// <summary>
    /// Affinity falls from 1 for Ally to 0 for Hostile and Rage. The Unknown state has its own
    /// entry of 0.12, which is separate from UnknownStateAffinity.
    /// </summary>
    public Dictionary<RelationshipStateType, float> AffinityByState { get; set; } = new()
    {
        [RelationshipStateType.Ally] = 1f,
        [RelationshipStateType.Friendly] = 0.72f,
        [RelationshipStateType.Neutral] = 0.35f,
        [RelationshipStateType.Unknown] = 0.12f,
        [RelationshipStateType.Suspicious] = 0.04f,
        [RelationshipStateType.Hostile] = 0f,
        [RelationshipStateType.Rage] = 0f
    };

    /// <summary>
    /// Mirrors the affinity table: hostility rises from 0 for Ally to 1 for Hostile and Rage, with
    /// Suspicious at 0.82.
    /// </summary>
    public Dictionary<RelationshipStateType, float> HostilityByState { get; set; } = new()
    {
        [RelationshipStateType.Ally] = 0f,
        [RelationshipStateType.Friendly] = 0.05f,
        [RelationshipStateType.Neutral] = 0.18f,
        [RelationshipStateType.Unknown] = 0.48f,
        [RelationshipStateType.Suspicious] = 0.82f,
        [RelationshipStateType.Hostile] = 1f,
        [RelationshipStateType.Rage] = 1f
    };

    public float UnknownStateAffinity { get; set; } = 0.25f;
    public float UnknownStateHostility { get; set; } = 0.10f;
    public float DefaultPersonalityTrait { get; set; } = 0.5f;
    public string CourageTraitKey { get; set; } = "courage";

    /// <summary>
    /// The five cooperation weights add to 1.0 (0.45 + 0.20 + 0.15 + 0.10 + 0.10), as do the
    /// protection, aggression and confidence sets.
    /// </summary>
    public BehaviorHintWeights CooperationWeights { get; set; } = new()
    {
        Affinity = 0.45f,
        Trust = 0.20f,
        Gratitude = 0.15f,
        Respect = 0.10f,
        Conscientiousness = 0.10f
    };

    /// <summary>
    /// Protection gives its largest weight, 0.35, to a Cooperation feature, alongside trust,
    /// respect, courage and agreeableness.
    /// </summary>
    public BehaviorHintWeights ProtectionWeights { get; set; } = new()
    {
        Cooperation = 0.35f,
        Respect = 0.20f,
        Trust = 0.20f,
        Courage = 0.15f,
        Agreeableness = 0.10f
    };

    public BehaviorHintWeights AggressionWeights { get; set; } = new()
    {
        Hostility = 0.45f,
        Anger = 0.20f,
        Suspicion = 0.15f,
        Betrayal = 0.20f
    };

    /// <summary>
    /// Avoidance is the only set with negative weights. Trust and respect subtract 0.25 from the
    /// 0.85 positive share, so the weights add to 0.60.
    /// </summary>
    public BehaviorHintWeights AvoidanceWeights { get; set; } = new()
    {
        Fear = 0.55f,
        Neuroticism = 0.20f,
        Hostility = 0.10f,
        Trust = -0.15f,
        Respect = -0.10f
    };

    public BehaviorHintWeights ConfidenceWeights { get; set; } = new()
    {
        Courage = 0.50f,
        Conscientiousness = 0.20f,
        Respect = 0.15f,
        PositiveCommitment = 0.15f
    };

    /// <summary>
    /// Protect and attack share a 0.55 cut-off, avoid sits higher at 0.60, and protection has a
    /// second cut-off on cooperation at 0.35.
    /// </summary>
    public float ProtectThreshold { get; set; } = 0.55f;
    public float ProtectCooperationThreshold { get; set; } = 0.35f;
    public float AvoidThreshold { get; set; } = 0.60f;
    public float AttackThreshold { get; set; } = 0.55f;
    public float AttackMaximumAvoidance { get; set; } = 0.75f;

    public BehaviorHintConfig Clone()
    {
        return new BehaviorHintConfig
        {
            AffinityByState = new(AffinityByState),
            HostilityByState = new(HostilityByState),
            UnknownStateAffinity = UnknownStateAffinity,
            UnknownStateHostility = UnknownStateHostility,
            DefaultPersonalityTrait = DefaultPersonalityTrait,
            CourageTraitKey = CourageTraitKey,
            CooperationWeights = CooperationWeights.Clone(),
            ProtectionWeights = ProtectionWeights.Clone(),
            AggressionWeights = AggressionWeights.Clone(),
            AvoidanceWeights = AvoidanceWeights.Clone(),
            ConfidenceWeights = ConfidenceWeights.Clone(),
            ProtectThreshold = ProtectThreshold,
            ProtectCooperationThreshold = ProtectCooperationThreshold,
            AvoidThreshold = AvoidThreshold,
            AttackThreshold = AttackThreshold,
            AttackMaximumAvoidance = AttackMaximumAvoidance
        };
    }
}

/*
 * Models Big Five personality traits and turns them into multipliers that scale how strongly
 * signals and metric changes land. PersonalityCalculator has three independent paths. The first
 * gives a factor per signal type from one personality. The second gives a similarity factor for a
 * pair of personalities. The third gives a factor driven by a metric delta, with its weights and
 * clamp taken from the processing config. PersonalityStore keeps one personality per entity id in
 * a concurrent dictionary for lookup.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;

namespace RelationshipEngine.Social;

/// <summary>Big Five personality traits on a zero-to-one scale, plus optional custom traits.</summary>
public class Personality
{
    public float Openness { get; init; } = 0.5f;
    public float Conscientiousness { get; init; } = 0.5f;
    public float Extraversion { get; init; } = 0.5f;
    public float Agreeableness { get; init; } = 0.5f;
    public float Neuroticism { get; init; } = 0.5f;
    public Dictionary<string, float> CustomTraits { get; init; } = new();

    public static Personality Default => new();
    /// <summary>
    /// Presets are rebuilt on each access, so each one gets a fresh CustomTraits dictionary that
    /// can be edited without affecting other callers.
    /// </summary>
    public static Personality Brave => new() { Openness = 0.7f, Conscientiousness = 0.6f, Extraversion = 0.7f, Agreeableness = 0.5f, Neuroticism = 0.2f, CustomTraits = { ["courage"] = 0.9f } };
    public static Personality Cautious => new() { Openness = 0.3f, Conscientiousness = 0.8f, Extraversion = 0.3f, Agreeableness = 0.6f, Neuroticism = 0.6f, CustomTraits = { ["courage"] = 0.3f } };
    public static Personality Selfish => new() { Openness = 0.5f, Conscientiousness = 0.4f, Extraversion = 0.5f, Agreeableness = 0.1f, Neuroticism = 0.5f };
    public static Personality Leader => new() { Openness = 0.6f, Conscientiousness = 0.8f, Extraversion = 0.9f, Agreeableness = 0.6f, Neuroticism = 0.2f, CustomTraits = { ["charisma"] = 0.9f, ["courage"] = 0.8f } };
}

public static class PersonalityCalculator
{
    /// <summary>One-sided signal multiplier derived from a single personality.</summary>
    public static float GetMultiplier(Personality? personality, SignalType signalType)
    {
        if (personality == null) {
            return 1.0f;
        }

        // Each trait maps linearly over 0 to 1. Heals, gifts and rescues span 0.8 to 1.2 with
        // agreeableness. Intimidation spans 0.5 to 1.0 with neuroticism. Presence signals span 0.7
        // to 1.3 with extraversion. Unlisted types and a null personality give 1.
        return signalType switch
        {
            SignalType.Heal or SignalType.HealingPulse or SignalType.Gift or SignalType.Rescue => 0.8f + (personality.Agreeableness * 0.4f),
            SignalType.Attack or SignalType.FireDamage => 0.8f + (personality.Neuroticism * 0.4f),
            SignalType.Intimidate => 0.5f + (personality.Neuroticism * 0.5f),
            SignalType.Proximity or SignalType.AllyNearby or SignalType.CommandPresence => 0.7f + (personality.Extraversion * 0.6f),
            SignalType.ResourceTransfer => 0.8f + (personality.Openness * 0.4f),
            _ => 1.0f
        };
    }

    public static float GetInteractionMultiplier(Personality? source, Personality? target)
    {
        if (source == null || target == null) {
            return 1.0f;
        }

        // The mean absolute gap over the five traits, which stays within 0 to 1 while the traits
        // do. Identical personalities give 1.2, a uniform 0.5 gap gives 1.0, and opposite extremes
        // give 0.8. Swapping source and target gives the same result.
        float difference = (Math.Abs(source.Openness - target.Openness) +
                           Math.Abs(source.Conscientiousness - target.Conscientiousness) +
                           Math.Abs(source.Extraversion - target.Extraversion) +
                           Math.Abs(source.Agreeableness - target.Agreeableness) +
                           Math.Abs(source.Neuroticism - target.Neuroticism)) / 5f;

        // Similar personalities resonate a bit more; extreme differences dampen both directions evenly.
        return 1.2f - (difference * 0.4f);
    }

    internal static float GetDeltaMultiplier(Personality personality, Core.SocialMetricVector delta,
        Core.SocialEventProfile profile, Core.SocialEventProcessingConfig config)
    {
        // The positive drive sums bond, trust, respect and gratitude. The hostile drive sums
        // anger, suspicion and fear, plus any drop in bond or trust. Each side is floored at zero.
        float positive = Math.Max(0f, delta.Bond + delta.Trust + delta.Respect + delta.Gratitude);
        float hostile = Math.Max(0f, delta.Anger + delta.Suspicion + delta.Fear) + Math.Max(0f, -delta.Bond) + Math.Max(0f, -delta.Trust);
        // A positive-event profile forces the positive branch, and a tie between the two drives
        // also picks it. Any rise in fear then multiplies in a neuroticism term on either branch
        // before the final clamp.
        float multiplier = profile.PositiveEvent || positive >= hostile
            ? config.PositivePersonalityBase + (personality.Agreeableness * config.PositiveAgreeablenessWeight) + (personality.Openness * config.PositiveOpennessWeight)
            : config.HostilePersonalityBase + (personality.Neuroticism * config.HostileNeuroticismWeight) + ((1f - personality.Agreeableness) * config.HostileInverseAgreeablenessWeight);
        if (delta.Fear > 0f) multiplier *= config.FearPersonalityBase + (personality.Neuroticism * config.FearNeuroticismWeight);
        return Math.Clamp(multiplier, config.MinimumPersonalityMultiplier, config.MaximumPersonalityMultiplier);
    }
}

public class PersonalityStore : IPersonalityProvider
{
    private readonly ConcurrentDictionary<ulong, Personality> _personalities = new();
    /// <summary>
    /// Setting an id again replaces its personality. Removing an unknown id does nothing, and
    /// looking one up returns null.
    /// </summary>
    public void SetPersonality(ulong entityId, Personality personality) => _personalities[entityId] = personality;
    public Personality? GetPersonality(ulong entityId) => _personalities.TryGetValue(entityId, out var personality) ? personality : null;
    public void Remove(ulong entityId) => _personalities.TryRemove(entityId, out _);
    public void Clear() => _personalities.Clear();
}

using System;
using System.Collections.Generic;

namespace TheChallenger.Contracts;

/// <summary>
/// The difficulty model: level × per-type config → per-type focus share and the
/// scalar arena difficulty %. Pure functions, no side effects.
/// </summary>
public static class DifficultyCalculator
{
    /// <summary>
    /// Lets a value like 49.9995 count as meeting a minimum of 50.
    /// </summary>
    const float Tolerance = 0.001f; // float slack for "meets minimum"

    /// <summary>
    /// Focus share per roster type: its share of the level's total roster cost — every spawn
    /// of the type contributes the type's definition cost, elites weighted by the elite cost
    /// factor. Returned in RosterTypesInOrder order; shares sum to 1 (all 0 for an empty roster).
    /// </summary>
    public static IReadOnlyList<TypeShare> Shares(LevelDefinition level, CreatureTypeCatalog types, ArenaRules rules)
    {
        ArgumentNullException.ThrowIfNull(level);
        ArgumentNullException.ThrowIfNull(types);
        ArgumentNullException.ThrowIfNull(rules);
        var ordered = level.RosterTypesInOrder(types);
        var weights = new float[ordered.Count];
        float total = 0f;
        for (int i = 0; i < ordered.Count; i++)
        {
            string key = ordered[i];
            float spawns = 0f;
            foreach (var wave in level.Waves)
            {
                spawns += wave.Mix.GetValueOrDefault(key);
                // An elite counts as EliteCostFactor spawns rather than one.
                spawns += wave.Elites.GetValueOrDefault(key) * rules.EliteCostFactor;
                // Only the type keyed "boss" gets the single boss spawn of a boss wave.
                if (wave.Boss && key == "boss") spawns += 1f;
            }
            // A type missing from the catalog is costed at 1.
            weights[i] = spawns * (types.Find(key)?.Cost ?? 1f);
            total += weights[i];
        }
        var result = new TypeShare[ordered.Count];
        for (int i = 0; i < ordered.Count; i++)
            result[i] = new TypeShare(ordered[i], total > 0f ? weights[i] / total : 0f);
        return result;
    }

    /// <summary>
    /// Weighted spell coverage for a type's config over the trait list: Σ weight × percent,
    /// normalized by total weight → 0..1 (0 if no traits are defined).
    /// </summary>
    public static float TypeScore(ArenaConfig config, string typeKey, TraitCatalog traits)
    {
        ArgumentNullException.ThrowIfNull(config);
        ArgumentNullException.ThrowIfNull(traits);
        float totalWeight = traits.TotalWeight;
        if (totalWeight <= 0f)
            return 0f;
        float coverage = 0f;
        foreach (var trait in traits.Traits)
        {
            // A percent above the trait's cap or below 0 is clamped, so over-configuring cannot
            // raise the score.
            int percent = Math.Clamp(config.Percent(typeKey, trait.Key), 0, trait.MaxPercent);
            // Example: weight 2 at 50% adds 1; with total weight 4 that trait alone scores 0.25.
            coverage += trait.Weight * percent / 100f;
        }
        return coverage / totalWeight;
    }

    /// <summary>The level's scalar arena difficulty 0..100 = share-weighted spell coverage × 100.</summary>
    public static float EvaluatePercent(LevelDefinition level, ArenaConfig config, ContentCatalog content)
    {
        ArgumentNullException.ThrowIfNull(content);
        float percent = 0f;
        foreach (var share in Shares(level, content.CreatureTypes, content.Rules))
            percent += share.Share * TypeScore(config, share.TypeKey, content.Traits);
        // Shares sum to 1 and each score is 0..1, so the result stays within 0..100.
        return percent * 100f;
    }

    /// <summary>
    /// The maximum percent achievable under the traits' own caps — the level's reachable ceiling.
    /// </summary>
    public static float MaxAchievablePercent(LevelDefinition level, ContentCatalog content)
    {
        ArgumentNullException.ThrowIfNull(content);
        // Starts from the level's config and sets every roster type and trait to its cap, then
        // evaluates it normally.
        ArenaConfig config = ArenaConfig.ForLevel(level.Id);
        foreach (string key in level.RosterTypesInOrder(content.CreatureTypes))
            foreach (var trait in content.Traits.Traits)
                config = config.WithPercent(key, trait.Key, trait.MaxPercent);
        return EvaluatePercent(level, config, content);
    }

    /// <summary>Whether a computed difficulty meets the level's declared minimum (within float tolerance).</summary>
    public static bool MeetsMinimum(float difficultyPercent, int minimumPercent)
        => difficultyPercent + Tolerance >= minimumPercent;
}

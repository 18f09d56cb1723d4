/*
 * Records the interaction history of one relationship and turns it into a weight multiplier for
 * new stimuli. RelationshipMemory keeps MemoryEntry values in a bounded buffer.
 * MemoryWeightCalculator asks it for a multiplier, using the relationship's last stimulus time as
 * the reference moment. It then clamps that multiplier to the config's minimum and maximum before
 * scaling a single weight or a whole metric delta. A null or disabled config, or a relationship
 * without memory, leaves weights at a multiplier of 1.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace RelationshipEngine.Social;

/// <summary>Tunable memory-window sampling settings.</summary>
public class MemoryConfig
{
    public int MaxEntries { get; set; } = 100;
    public TimeSpan ShortTermWindow { get; set; } = TimeSpan.FromMinutes(5);
    public float RecentInteractionBonus { get; set; } = 0.1f;
    public int RecentInteractionCountThreshold { get; set; } = 3;
    public float LongTermBondMultiplier { get; set; } = 1.2f;
    public TimeSpan LongTermThreshold { get; set; } = TimeSpan.FromMinutes(30);
    public float MinimumMultiplier { get; set; } = 0.25f;
    public float MaximumMultiplier { get; set; } = 2f;
    public bool Enabled { get; set; } = true;

    public static MemoryConfig Default => new();
    public static MemoryConfig Disabled => new() { Enabled = false };
    public MemoryConfig Clone() => new()
    {
        MaxEntries = MaxEntries, ShortTermWindow = ShortTermWindow,
        RecentInteractionBonus = RecentInteractionBonus,
        RecentInteractionCountThreshold = RecentInteractionCountThreshold,
        LongTermBondMultiplier = LongTermBondMultiplier,
        LongTermThreshold = LongTermThreshold,
        MinimumMultiplier = MinimumMultiplier,
        MaximumMultiplier = MaximumMultiplier,
        Enabled = Enabled
    };
}

public readonly struct MemoryEntry
{
    public DateTime Timestamp { get; init; }
    public SignalType SignalType { get; init; }
    public float Weight { get; init; }
    public bool IsHelpful { get; init; }
    public EmotionalAffinity EmotionsAtTime { get; init; }
    public RelationshipStateType StateAtTime { get; init; }

    public MemoryEntry(DateTime timestamp, SignalType signalType, float weight, bool isHelpful, EmotionalAffinity emotions, RelationshipStateType state)
    { Timestamp = timestamp; SignalType = signalType; Weight = weight; IsHelpful = isHelpful; EmotionsAtTime = emotions; StateAtTime = state; }

    /// <summary>
    /// Entries built without a timestamp are stamped at the Unix epoch. They fall outside any
    /// short-term window measured from a present-day time, but they still count toward Count and
    /// toward significant-event queries.
    /// </summary>
    public MemoryEntry(SignalType signalType, float weight, bool isHelpful, EmotionalAffinity emotions, RelationshipStateType state)
        : this(DateTime.UnixEpoch, signalType, weight, isHelpful, emotions, state) { }
}

public static class MemoryWeightCalculator
{
    internal static float GetMemoryMultiplier(Core.RelationshipInstance rel, MemoryConfig? config)
    {
        if (config == null || !config.Enabled || rel.Memory == null) {
            return 1f;
        }

        // LastStimulusTime serves as now here, so recent activity is counted back from the latest
        // stimulus, not from the clock. Example: five entries inside five minutes pass the
        // threshold of 3, giving 1.1. A relationship longer than 30 minutes then scales that by
        // 1.2 to 1.32, which the 0.25 to 2 clamp leaves as is.
        float multiplier = rel.Memory.CalculateMemoryMultiplier(config, rel.LastStimulusTime, rel.GetRelationshipDuration(rel.LastStimulusTime));
        return Math.Clamp(multiplier, config.MinimumMultiplier, config.MaximumMultiplier);
    }

    internal static float ApplyMemoryMultiplier(Core.RelationshipInstance rel, float baseWeight, MemoryConfig? config)
        => baseWeight * GetMemoryMultiplier(rel, config);

    internal static Core.SocialMetricVector ApplyMemoryMultiplier(Core.RelationshipInstance rel, Core.SocialMetricVector delta, MemoryConfig? config)
        => delta.Scale(GetMemoryMultiplier(rel, config));
}

public class RelationshipMemory
{
    private readonly Core.BoundedBuffer<MemoryEntry> _entries;
    public int Count => _entries.Count;
    public IReadOnlyList<MemoryEntry> Entries => _entries;
    /// <summary>
    /// A negative capacity is raised to zero before the buffer is built.
    /// </summary>
    public RelationshipMemory(int maxEntries = 100) => _entries = new(Math.Max(0, maxEntries));
    public void Record(MemoryEntry entry) => _entries.Add(entry);
    /// <summary>
    /// The null check runs before Clear, so a null argument leaves the existing entries intact.
    /// Otherwise the history is replaced, not merged.
    /// </summary>
    public void Restore(IEnumerable<MemoryEntry> entries) { ArgumentNullException.ThrowIfNull(entries); _entries.Clear(); _entries.AddRange(entries); }

    /// <summary>
    /// The cutoff and the buffer are read only once enumeration starts. The bound is inclusive, so
    /// an entry exactly one window old is returned.
    /// </summary>
    public IEnumerable<MemoryEntry> GetShortTerm(DateTime now, TimeSpan window)
    {
        var cutoff = now - window;
        for (int i = 0; i < _entries.Count; i++) {
            var item = _entries[i]; if (item.Timestamp >= cutoff) yield return item;
        }
    }

    public float CalculateMemoryMultiplier(MemoryConfig config, DateTime now, TimeSpan relationshipDuration)
    {
        if (!config.Enabled || _entries.Count == 0) {
            return 1f;
        }

        float multiplier = 1f;
        int recentCount = 0;
        var cutoff = now - config.ShortTermWindow;
        for (int i = 0; i < _entries.Count; i++) if (_entries[i].Timestamp >= cutoff) recentCount++;
        // Both tests are strict: exactly the threshold count of recent entries, or a duration
        // equal to LongTermThreshold, earns nothing. The bonus is added before the long-term
        // factor multiplies, so the factor also scales the bonus.
        if (recentCount > config.RecentInteractionCountThreshold) multiplier += config.RecentInteractionBonus;
        if (relationshipDuration > config.LongTermThreshold) multiplier *= config.LongTermBondMultiplier;
        return multiplier;
    }

    public IEnumerable<MemoryEntry> GetSignificantEvents(float weightThreshold = 0.3f)
    {
        // Uses the absolute weight, so strongly negative entries count as significant as well.
        for (int i = 0; i < _entries.Count; i++) { var item = _entries[i]; if (Math.Abs(item.Weight) >= weightThreshold) yield return item; }
    }

    public void Clear() => _entries.Clear();

    public MemoryEntry[] ToArray() => _entries.ToArray();
}

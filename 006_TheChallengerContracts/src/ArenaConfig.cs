using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace TheChallenger.Contracts;

/// <summary>
/// A player's difficulty choice for one level: per creature type, a percent per trait.
/// Immutable; JSON form <c>{"levelId":…,"capsVersion":…,"percents":{type:{trait:percent}}}</c>.
/// </summary>
public sealed record ArenaConfig
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public string LevelId { get; init; } = string.Empty;

    /// <summary>The trait catalog's caps version this config was made against.</summary>
    public int CapsVersion { get; init; } = 1;

    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, int>> Percents { get; init; } =
        new Dictionary<string, IReadOnlyDictionary<string, int>>();

    public static ArenaConfig ForLevel(string levelId) => new() { LevelId = levelId };

    /// <summary>The percent set for a type's trait; 0 when unset.</summary>
    public int Percent(string typeKey, string traitKey) =>
        Percents.TryGetValue(typeKey, out var traits) && traits is not null && traits.TryGetValue(traitKey, out var percent)
            ? percent
            : 0;

    public ArenaConfig WithPercent(string typeKey, string traitKey, int percent)
    {
        // Both the outer map and the type's trait map are copied, so this instance's dictionaries
        // are never written.
        var percents = new Dictionary<string, IReadOnlyDictionary<string, int>>(Percents);
        var traits = Percents.TryGetValue(typeKey, out var old) && old is not null
            ? new Dictionary<string, int>(old)
            : new Dictionary<string, int>();
        traits[traitKey] = percent;
        percents[typeKey] = traits;
        return this with { Percents = percents };
    }

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    public static bool TryParse(string json, [NotNullWhen(true)] out ArenaConfig? config, out string error)
    {
        config = null;
        try
        {
            var parsed = JsonSerializer.Deserialize<ArenaConfig>(json ?? string.Empty, Json);
            // A null percents map is refused as well, so Percent and WithPercent only ever see a
            // set map.
            if (parsed is null || string.IsNullOrWhiteSpace(parsed.LevelId) || parsed.Percents is null)
            {
                error = "The config names no level.";
                return false;
            }

            config = parsed;
            error = string.Empty;
            return true;
        }
        catch (JsonException ex)
        {
            error = ex.Message;
            return false;
        }
    }
}

/// <summary>The validator's verdict on a config for a level.</summary>
public sealed record ArenaConfigCheck(
    IReadOnlyList<string> Errors,
    float DifficultyPercent,
    int MinimumPercent,
    bool MeetsMinimum)
{
    /// <summary>No errors and the level's minimum difficulty is met.</summary>
    public bool IsAcceptable => Errors.Count == 0 && MeetsMinimum;

    /// <summary>
    /// The first error is reported before any minimum-difficulty refusal.
    /// </summary>
    public string? RefusalReason => Errors.Count > 0
        ? Errors[0]
        : MeetsMinimum
            ? null
            : $"Difficulty {DifficultyPercent:0.#} % is below this level's minimum of {MinimumPercent} %.";
}

public static class ArenaConfigValidator
{
    public static ArenaConfigCheck Check(ArenaConfig config, LevelDefinition level, ContentCatalog content)
    {
        ArgumentNullException.ThrowIfNull(config);
        ArgumentNullException.ThrowIfNull(level);
        ArgumentNullException.ThrowIfNull(content);
        var errors = new List<string>();
        if (!string.Equals(config.LevelId, level.Id, StringComparison.Ordinal))
            errors.Add($"The config is for level '{config.LevelId}', not '{level.Id}'.");
        if (config.CapsVersion != content.Traits.CapsVersion)
            errors.Add($"The config uses caps version {config.CapsVersion}; the traits are version {content.Traits.CapsVersion}.");
        foreach (var (typeKey, traits) in config.Percents)
        {
            if (content.CreatureTypes.Find(typeKey) is null)
            {
                errors.Add($"Unknown creature type '{typeKey}'.");
                // An unknown type gets one error and its traits are not checked.
                continue;
            }

            // A type whose trait map is null in the JSON is checked as having no traits.
            foreach (var (traitKey, percent) in traits ?? new Dictionary<string, int>())
            {
                var trait = content.Traits.Find(traitKey);
                if (trait is null)
                    errors.Add($"Unknown trait '{traitKey}' for '{typeKey}'.");
                else if (percent < 0 || percent > trait.MaxPercent)
                    errors.Add($"{typeKey} {traitKey} {percent} % is outside 0..{trait.MaxPercent} %.");
                else if (trait.StepPercent > 0 && percent % trait.StepPercent != 0)
                    errors.Add($"{typeKey} {traitKey} {percent} % is not a multiple of {trait.StepPercent} %.");
            }
        }

        // Difficulty is evaluated even when there are errors, so every check carries a value.
        var difficulty = DifficultyCalculator.EvaluatePercent(level, config, content);
        return new ArenaConfigCheck(errors, difficulty, level.MinDifficultyPercent,
            DifficultyCalculator.MeetsMinimum(difficulty, level.MinDifficultyPercent));
    }
}

public static class ArenaConfigPresets
{
    /// <summary>
    /// The smallest even spread that meets the level's minimum: every roster type's every trait
    /// rises one step at a time, together, until the minimum is met or every trait is at its cap.
    /// </summary>
    public static ArenaConfig Minimum(LevelDefinition level, ContentCatalog content)
    {
        ArgumentNullException.ThrowIfNull(level);
        ArgumentNullException.ThrowIfNull(content);
        // The caps version is taken from the catalog so the validator's caps-version check passes.
        var config = ArenaConfig.ForLevel(level.Id) with { CapsVersion = content.Traits.CapsVersion };
        var types = level.RosterTypesInOrder(content.CreatureTypes);
        // The loop also stops after a pass that raised nothing, so it ends when every trait is at
        // its cap even if the minimum is never met.
        for (var raised = true; raised && !MeetsMinimum(level, config, content);)
        {
            raised = false;
            foreach (var type in types)
            foreach (var trait in content.Traits.Traits)
            {
                // The step is at least 1 so a trait with step 0 still rises; percent 40, step 15,
                // cap 50 → 50.
                var next = Math.Min(config.Percent(type, trait.Key) + Math.Max(trait.StepPercent, 1), trait.MaxPercent);
                // A trait already at its cap yields next equal to the current value and is left
                // alone.
                if (next <= config.Percent(type, trait.Key))
                    continue;
                config = config.WithPercent(type, trait.Key, next);
                raised = true;
            }
        }

        return config;
    }

    static bool MeetsMinimum(LevelDefinition level, ArenaConfig config, ContentCatalog content) =>
        DifficultyCalculator.MeetsMinimum(DifficultyCalculator.EvaluatePercent(level, config, content), level.MinDifficultyPercent);
}

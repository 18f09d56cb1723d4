using System.Text.Json;

namespace TheChallenger.Contracts;

/// <summary>
/// Reads the game content that ships beside the program (<c>Content/</c>: rules.json, traits.json,
/// creature-types.json, levels/*.json in file-name order) into a checked <see cref="ContentCatalog"/>.
/// </summary>
public static class ContentLoader
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    public static string DefaultDirectory => Path.Combine(AppContext.BaseDirectory, "Content");

    public static ContentLoadResult Load() => Load(DefaultDirectory);

    /// <summary>Every error names the file it comes from; any error leaves the catalog out.</summary>
    public static ContentLoadResult Load(string directory)
    {
        var errors = new List<string>();
        var rules = Read<ArenaRules>(Path.Combine(directory, "rules.json"), errors);
        var traits = Read<TraitCatalog>(Path.Combine(directory, "traits.json"), errors);
        var types = Read<CreatureTypeCatalog>(Path.Combine(directory, "creature-types.json"), errors);
        var levelDirectory = Path.Combine(directory, "levels");
        // Ordinal sorting fixes the file order regardless of how the file system lists them or the
        // current culture; level numbers are checked against it.
        var levelFiles = Directory.Exists(levelDirectory)
            ? Directory.GetFiles(levelDirectory, "*.json").OrderBy(f => f, StringComparer.Ordinal).ToArray()
            : [];
        if (levelFiles.Length == 0)
            errors.Add($"{levelDirectory}: no level files.");
        var levels = new List<LevelDefinition>();
        foreach (var file in levelFiles)
        {
            if (Read<LevelDefinition>(file, errors) is { } level)
                levels.Add(level);
        }

        // Any read error stops here: CheckLevel pairs levels[i] with levelFiles[i], which holds
        // only if every level file parsed.
        if (rules is null || traits is null || types is null || errors.Count > 0)
            return new ContentLoadResult(null, errors);

        // The pattern fails on a null list as well as on a wrong count.
        if (rules.SizeBuckets is not { Count: CreatureVariantId.SizeBucketCount })
            errors.Add($"rules.json: exactly {CreatureVariantId.SizeBucketCount} size buckets are needed.");
        foreach (var type in types.Types)
        {
            foreach (var ability in type.Abilities)
            {
                if (!AbilityKinds.IsKnown(ability.Kind))
                    errors.Add($"creature-types.json: '{type.Key}' has unknown ability kind '{ability.Kind}'.");
            }
        }

        for (var i = 0; i < levels.Count; i++)
            CheckLevel(Path.GetFileName(levelFiles[i]), levels[i], i + 1, types, errors);

        // The error list is returned either way; the catalog only when it is empty.
        return errors.Count > 0
            ? new ContentLoadResult(null, errors)
            : new ContentLoadResult(new ContentCatalog(rules, traits, types, levels), errors);
    }

    static void CheckLevel(string file, LevelDefinition level, int number, CreatureTypeCatalog types, List<string> errors)
    {
        // Levels are numbered 1..N in file order; the wire and the level select rely on that.
        if (level.Number != number || number > 10)
            errors.Add($"{file}: level number {level.Number}, expected {number} (levels are numbered 1..10 in file order).");
        if (string.IsNullOrWhiteSpace(level.Id))
            errors.Add($"{file}: no id.");
        // A level needs at least one wave and no more than WaveCount.
        if (level.Waves.Count is 0 or > CreatureVariantId.WaveCount)
            errors.Add($"{file}: {level.Waves.Count} waves; 1..{CreatureVariantId.WaveCount} are allowed.");
        foreach (var (typeKey, baseId) in level.Roster)
        {
            if (types.Find(typeKey) is null)
                errors.Add($"{file}: roster type '{typeKey}' is not in creature-types.json.");
            if (baseId is < 1 or > CreatureVariantId.MaxBaseId)
                errors.Add($"{file}: roster '{typeKey}' names creature {baseId}; ids are 1..{CreatureVariantId.MaxBaseId}.");
        }

        foreach (var wave in level.Waves)
        {
            foreach (var typeKey in wave.Mix.Keys.Concat(wave.Elites.Keys))
            {
                if (!level.Roster.ContainsKey(typeKey))
                    errors.Add($"{file}: wave type '{typeKey}' is not in the roster.");
            }
        }

        foreach (var hazard in level.Hazards)
        {
            if (!HazardKinds.IsKnown(hazard.Kind))
                errors.Add($"{file}: unknown hazard kind '{hazard.Kind}'.");
        }
    }

    static T? Read<T>(string path, List<string> errors)
        where T : class
    {
        try
        {
            var value = JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json);
            // A file holding the JSON literal null deserializes to null and is reported as empty.
            if (value is null)
                errors.Add($"{path}: empty.");
            return value;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            errors.Add($"{path}: {ex.Message}");
            return null;
        }
    }
}

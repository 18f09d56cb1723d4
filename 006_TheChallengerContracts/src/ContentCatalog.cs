namespace TheChallenger.Contracts;

/// <summary>The fully validated source bundle consumed by the Scenario engine.</summary>
public sealed record ContentCatalog(
    ArenaRules Rules,
    TraitCatalog Traits,
    CreatureTypeCatalog CreatureTypes,
    IReadOnlyList<LevelDefinition> Levels)
{
    /// <summary>Resolves a level by its stable id, or by its one-based number as text.</summary>
    public LevelDefinition? FindLevel(string? reference)
    {
        if (string.IsNullOrWhiteSpace(reference))
        {
            return null;
        }

        var text = reference.Trim();
        // The "level-" prefix (any case) is stripped only for number parsing. Id matching still
        // uses the whole trimmed text, so " Level-3 " matches id "level-3" or Number 3.
        var numberText = text.StartsWith("level-", StringComparison.OrdinalIgnoreCase)
            ? text[6..]
            : text;
        // NumberStyles.None accepts digits only, so "-2" or "+2" never match by number.
        var isNumber = int.TryParse(numberText, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var number);

        // The first match in list order wins.
        foreach (var level in Levels)
        {
            if (string.Equals(level.Id, text, StringComparison.OrdinalIgnoreCase)
                || (isNumber && level.Number == number))
            {
                return level;
            }
        }

        return null;
    }
}

public sealed record ContentLoadResult(ContentCatalog? Catalog, IReadOnlyList<string> Errors)
{
    public bool Succeeded => Catalog is not null && Errors.Count == 0;
}

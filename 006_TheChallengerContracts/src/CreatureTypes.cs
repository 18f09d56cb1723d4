/*
 * Immutable records describe creature types, their abilities and the catalog that holds them, plus
 * two small value structs. The catalog's Find and IndexOf use the same rule: a linear,
 * case-sensitive ordinal match on Key, with the first match winning.
 */
namespace TheChallenger.Contracts;

/// <summary>
/// Every property has a default, so an initializer may set only the fields it needs; Damage stays 0
/// unless given.
/// </summary>
public sealed record CreatureAbility
{
    public string Kind { get; init; } = string.Empty;
    public float CadenceSeconds { get; init; } = 10f;
    public float RadiusMeters { get; init; } = 3f;
    public float Damage { get; init; } = 0f;
    public float DurationSeconds { get; init; } = 3f;
    public float Magnitude { get; init; } = 0.4f;
    public int Count { get; init; } = 1;
    public float WarnSeconds { get; init; } = 0.8f;
    public float TriggerHealthRatio { get; init; } = 0.5f;
}

public sealed record CreatureTypeDefinition
{
    public string Key { get; init; } = string.Empty;
    public string Label { get; init; } = string.Empty;
    public string Role { get; init; } = string.Empty;
    public float Cost { get; init; } = 1f;
    public string Rig { get; init; } = "humanoid";
    public IReadOnlyList<int> CreatureIds { get; init; } = Array.Empty<int>();
    public IReadOnlyList<CreatureAbility> Abilities { get; init; } = Array.Empty<CreatureAbility>();
}

public sealed record CreatureTypeCatalog
{
    /// <summary>
    /// Lookups compare ordinally, so "Boss" would not match this key.
    /// </summary>
    public const string BossKey = "boss";

    public IReadOnlyList<CreatureTypeDefinition> Types { get; init; } = Array.Empty<CreatureTypeDefinition>();

    /// <summary>
    /// Returns null when no Key matches.
    /// </summary>
    public CreatureTypeDefinition? Find(string key)
    {
        foreach (var type in Types)
        {
            if (string.Equals(type.Key, key, StringComparison.Ordinal))
            {
                return type;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the position in Types, or -1 when absent, so check the result before indexing Types.
    /// </summary>
    public int IndexOf(string key)
    {
        for (var index = 0; index < Types.Count; index++)
        {
            if (string.Equals(Types[index].Key, key, StringComparison.Ordinal))
            {
                return index;
            }
        }

        return -1;
    }
}

public readonly record struct CreatureVariant(int BaseId, int Wave, CreatureRank Rank, int SizeBucket);

public readonly record struct TypeShare(string TypeKey, float Share);

namespace TheChallenger.Contracts;

/// <summary>One tunable difficulty trait (e.g. health).</summary>
/// <param name="Key">Stable id of the trait (<c>health</c>, <c>attackSpeed</c>, …).</param>
/// <param name="Label">Player-facing label.</param>
/// <param name="StepPercent">Scale step in percent.</param>
/// <param name="MaxPercent">Cap in percent.</param>
/// <param name="Weight">Budget weight.</param>
public sealed record TraitDefinition(
    string Key,
    string Label,
    int StepPercent,
    int MaxPercent,
    float Weight);

/// <summary>Catalog of tunable traits.</summary>
public sealed record TraitCatalog
{
    public const int ReferencePercent = 100;

    public const string Health = "health";

    public const string Damage = "damage";

    public const string Speed = "speed";

    public const string AttackSpeed = "attackSpeed";

    public const string Ability = "ability";

    public int CapsVersion { get; init; } = 1;

    public IReadOnlyList<TraitDefinition> Traits { get; init; } = Array.Empty<TraitDefinition>();

    /// <summary>
    /// Keys must match exactly, including case; with duplicate keys the first listed trait wins.
    /// </summary>
    public TraitDefinition? Find(string key)
    {
        foreach (TraitDefinition trait in Traits)
        {
            if (string.Equals(trait.Key, key, StringComparison.Ordinal))
                return trait;
        }

        return null;
    }

    /// <summary>
    /// Summed again on every read. An empty catalog gives 0, and weights 1.5 and 0.5 give 2.
    /// </summary>
    public float TotalWeight
    {
        get
        {
            float sum = 0f;
            foreach (TraitDefinition trait in Traits)
                sum += trait.Weight;

            return sum;
        }
    }
}

using TheChallenger.Contracts;

namespace TheChallenger.Match;

/// <summary>
/// Prepared level content, parsed once.
/// </summary>
public sealed class LevelPlan
{
    private readonly IReadOnlyDictionary<int, string> _typeByBaseId;
    private readonly IReadOnlyDictionary<(string Type, int Wave), int> _summons;
    private readonly IReadOnlyDictionary<int, UnitEffect> _elementByBaseId;

    internal LevelPlan(
        LevelDefinition level,
        ContentCatalog content,
        ArenaConfig config,
        int partySize,
        ulong seed,
        IReadOnlyList<IReadOnlyList<TheChallenger.Match.PlannedSpawn>> waves,
        IReadOnlyList<LufulusOnline.Shared.GameData.CreatureDefinition> variants,
        IReadOnlyDictionary<int, string> typeByBaseId,
        IReadOnlyDictionary<(string Type, int Wave), int> summons,
        IReadOnlyDictionary<int, UnitEffect> elementByBaseId)
    {
        Level = level;
        Content = content;
        Config = config;
        PartySize = partySize;
        Seed = seed;
        Waves = waves;
        Variants = variants;
        _typeByBaseId = typeByBaseId;
        _summons = summons;
        _elementByBaseId = elementByBaseId;
    }

    public LevelDefinition Level { get; }

    public ContentCatalog Content { get; }

    public ArenaConfig Config { get; }

    public int PartySize { get; }

    public ulong Seed { get; }

    public IReadOnlyList<IReadOnlyList<PlannedSpawn>> Waves { get; }

    public IReadOnlyList<LufulusOnline.Shared.GameData.CreatureDefinition> Variants { get; }

    public string? TypeOf(int templateId)
    {
        // Lookup goes through the base id, so every variant of a base creature shares one type;
        // unknown bases give null.
        return _typeByBaseId.TryGetValue(CreatureVariantId.BaseIdOf(templateId), out var type)
            ? type
            : null;
    }

    /// <summary>The rate of a creature trait for its type, as a 0..1 fraction.</summary>
    public float TraitFraction(string typeKey, string traitKey)
    {
        // The configured percent is clamped to 0..100 first, so 150 reads as 1 and -20 as 0.
        return Math.Clamp(Config.Percent(typeKey, traitKey), 0, 100) / 100f;
    }

    /// <summary>
    /// The timing factor a creature's attack rate contributes.
    ///
    /// A faster creature gets a lower factor; the rules' floor bounds it from below.
    /// </summary>
    public float AttackTimingFactor(string typeKey)
    {
        // An attackSpeed of 25% gives 1/1.25 = 0.8, and 100% gives 0.5, unless the rules' floor is
        // higher.
        return Math.Max(
            Content.Rules.AttackTimingFloor,
            1f / (1f + TraitFraction(typeKey, "attackSpeed")));
    }

    /// <summary>The variant a type's summoner calls in at a wave, 0 when it calls nothing.</summary>
    public int SummonVariant(string typeKey, int wave)
    {
        // A type and wave pair with no entry returns 0, meaning no summon.
        return _summons.TryGetValue((typeKey, wave), out var variant) ? variant : 0;
    }

    public UnitEffect? ElementOf(int templateId)
    {
        // Like the type lookup, the element is keyed by base id; bases without one give null.
        return _elementByBaseId.TryGetValue(CreatureVariantId.BaseIdOf(templateId), out var element)
            ? element
            : null;
    }
}

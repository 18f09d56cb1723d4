namespace TheChallenger.Contracts;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// The arena a level fights in: which arena and how far out the monsters spawn.
/// </summary>
public sealed record LevelArena
{
    /// <summary>Arena index 1..4 as the settlement (and the CMS challenge art) knows it; two levels may share one.</summary>
    public int ArenaIndex { get; init; } = 4;

    /// <summary>Ring distance of this arena's monster spawn gates, in metres.</summary>
    public float SpawnRingMeters { get; init; } = 22f;
}

/// <summary>
/// The phone's look for a level - floor, grid, the accent the level name and buttons take.
/// Hex strings so the CMS validates them like every other asset colour.
/// </summary>
public sealed record LevelPalette
{
    /// <summary>
    /// Floor colour as a hex string. When a catalog file omits a palette field, System.Text.Json
    /// leaves these initializer defaults in place.
    /// </summary>
    public string Ground { get; init; } = "#2b2f36";

    /// <summary>
    /// Colour of the arena grid lines.
    /// </summary>
    public string Grid { get; init; } = "#3a404a";

    /// <summary>
    /// The colour the level name and buttons take.
    /// </summary>
    public string Accent { get; init; } = "#4ad3be";

    /// <summary>
    /// Same hex form as the other palette colours.
    /// </summary>
    public string Shade { get; init; } = "#15181d";
}

/// <summary>
/// One wave (or the boss fight) of a level: which types spawn and how the world hardens it. Creature counts
/// keep their 200-creature cap - a worse wave means fewer, meaner bodies, never more of them.
/// </summary>
public sealed record LevelWave
{
    /// <summary>Regular spawns (the type's spawn share already colours the field). Keys are type keys, counts non-negative.</summary>
    public IReadOnlyDictionary<string, int> Mix { get; init; } = new Dictionary<string, int>();

    /// <summary>
    /// Elites - Mix types that spawn crowned (scaled resources, guaranteed drop, "Dark {Type}" in the milestone
    /// feed). Each counts against the 200 cap of its own. Empty mostly.
    /// </summary>
    public IReadOnlyDictionary<string, int> Elites { get; init; } = new Dictionary<string, int>();

    /// <summary>Extra max health on top of this type's base, as a whole percent (taken through the level's health scale). </summary>
    public int HealthBonusPercent { get; init; }

    /// <summary>This wave is the level's boss: the deliberately single boss-instance spawn, not more concurrency.</summary>
    public bool Boss { get; init; }

    /// <summary>Total bodies this wave spawns - regulars plus elites plus the boss.</summary>
    public int TotalBodies => (Boss ? 1 : 0) + Mix.Values.Sum() + Elites.Values.Sum();
}

/// <summary>Known hazard kinds - these are what the phone understands.</summary>
public static class HazardKinds
{
    /// <summary>One observable ticker: a wave of airborne meteors, half spread through the first (warned, landing) and half - activated - second.</summary>
    public const string Meteor = "meteor";

    /// <summary>An oil patch that burns underfoot: fire life + a per-second tick while the avatar stands in it.</summary>
    public const string BurningGround = "burningGround";

    /// <summary>An ice patch that slows the avatar while they stand in it.</summary>
    public const string FrostPatch = "frostPatch";

    /// <summary>A venom fissure that poisons while the avatar stands in it.</summary>
    public const string VenomFissure = "venomFissure";

    /// <summary>One observable ticker: a lightning strike at the avatar's position (warned, then a burn).</summary>
    public const string Lightning = "lightning";

    /// <summary>Every known kind, in catalog-file order.</summary>
    public static IReadOnlyList<string> All { get; } = [Meteor, BurningGround, FrostPatch, VenomFissure, Lightning];

    /// <summary>True when the kind is one the phone understands (case-sensitive, like the client's switch).</summary>
    public static bool IsKnown(string kind) => All.Contains(kind, StringComparer.Ordinal);

    /// <summary>True for the ground-patch kinds the client consults for contact effects.</summary>
    public static bool IsZone(string kind) => kind is BurningGround or FrostPatch or VenomFissure;
}

/// <summary>
/// An environmental hazard within a level; the settlement never sees hazards.
/// </summary>
public sealed record LevelHazard
{
    /// <summary>Which ticker mechanic: see HazardKinds.</summary>
    public string Kind { get; init; } = string.Empty;

    /// <summary>First wave this hazard is live in.</summary>
    public int FromWave { get; init; } = 1;

    /// <summary>Meteor: seconds between waves. (Zone kinds use the client's own 0.5 s contact tick and own patches.)</summary>
    public float EverySeconds { get; init; } = 8f;

    /// <summary>Meteor: meteors per wave.</summary>
    public int Count { get; init; } = 1;

    /// <summary>Impact radius: for a meteor, of its AoE applies; for a zone, of its blob patches.</summary>
    public float RadiusMeters { get; init; } = 3f;

    /// <summary>Impact damage per hit / per contact second.</summary>
    public float Damage { get; init; } = 20f;

    /// <summary>Seconds of draw-in warning; a meteor lands when it reaches this, not on a fixed timeline.</summary>
    public float WarnSeconds { get; init; } = 1.4f;

    /// <summary>
    /// How long an active zone or lingering body lasts: a live zone fades (fire burns out) or feeds a shrinking
    /// apply on this schedule. Meteor zones use RadiusMeters/Damage only.
    /// </summary>
    public float DurationSeconds { get; init; }
}

/// <summary>
/// A level catalog entry: a numbered, named challenge with its own arena, palette, creature roster and waves.
/// The phone reads this whole (public) and renders it; the filter stage validates it; the level
/// data may tune creature health/damage scales - that is the picked design lever.
/// </summary>
public sealed record LevelDefinition
{
    /// <summary>Challenger feel lever: creature max health scale (clamped to 0.25..4 by the stats pipeline). Not personal spawns - the settlement doesn't diverge on it.</summary>
    public float CreatureHealthScale { get; init; } = 1f;

    /// <summary>Challenger feel lever: creature attack damage scale (0.5..3 by the stats pipeline). Not personal spawns.</summary>
    public float CreatureDamageScale { get; init; } = 1f;

    /// <summary>Catalog format version. v1 files carry no version field; the reader treats missing as 1.</summary>
    public const int CurrentFormatVersion = 1;

    /// <summary>On-wire / on-disk format version of this level. The reader defaults a missing field to the current version.</summary>
    public int FormatVersion { get; init; } = CurrentFormatVersion;

    /// <summary>Stable lowercase-hyphen id (the file stem and status namespace); 1..32 chars.</summary>
    public string Id { get; init; } = string.Empty;

    /// <summary>Catalog order, 1-based; the level-select list renders in it.</summary>
    public int Number { get; init; }

    /// <summary>Display name, 1..60 chars.</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>The level-select blurb, 1..240 chars.</summary>
    public string Summary { get; init; } = string.Empty;

    /// <summary>Authored minimum access rule: challenger players unlock by max-wave fraction/percentage.</summary>
    public int MinDifficultyPercent { get; init; }

    /// <summary>Arena index and spawn ring.</summary>
    public LevelArena Arena { get; init; } = new();

    /// <summary>The phone look.</summary>
    public LevelPalette Palette { get; init; } = new();

    /// <summary>Creature type keys the level spawns, each to its base creature id (GameData/Phase1 creatures.json, 1..99).</summary>
    public IReadOnlyDictionary<string, int> Roster { get; init; } = new Dictionary<string, int>();

    /// <summary>The waves in order.</summary>
    public IReadOnlyList<LevelWave> Waves { get; init; } = Array.Empty<LevelWave>();

    /// <summary>The level's environmental hazards (empty = the v1 level: no storm).</summary>
    public IReadOnlyList<LevelHazard> Hazards { get; init; } = Array.Empty<LevelHazard>();

    /// <summary>The roster's types in the creature catalog's order - the stable order the phone spawns a level's types in.</summary>
    public IReadOnlyList<string> RosterTypesInOrder(CreatureTypeCatalog types)
    {
        // Roster.Count is only an upper bound on the result, since roster keys the catalog lacks
        // never get added.
        var ordered = new List<string>(this.Roster.Count);
        // Walk the catalog rather than the roster, so the result follows catalog order; the roster
        // dictionary's own enumeration order is not relied on.
        foreach (var type in types.Types)
        {
            // Only key presence counts, so a type with a roster cap of zero is still listed.
            // Matching uses the roster dictionary's own key comparer.
            if (this.Roster.ContainsKey(type.Key))
            {
                // One entry per matching catalog type, so a key the catalog lists twice would
                // appear twice here.
                ordered.Add(type.Key);
            }
        }

        // For example, catalog [a, b, c] with roster {c: 5, a: 2, z: 1} gives [a, c]. Roster keys
        // missing from the catalog are dropped without error, and an empty roster or catalog gives
        // an empty list.
        return ordered;
    }
}

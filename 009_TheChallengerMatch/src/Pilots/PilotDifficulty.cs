using TheChallenger.Contracts;

namespace TheChallenger.Match.Pilots;

/// <summary>How well a bot pilot plays: how often and how quickly it decides, when it retreats,
/// how readily it casts, how closely it follows the squad's focus and how tight it keeps the squad.</summary>
public sealed record PilotDifficulty
{
    public string Name { get; init; } = PilotDifficultyNames.Normal;
    /// <summary>Ticks between decisions; at least 1.</summary>
    public int DecisionCadenceTicks { get; init; } = 5;
    /// <summary>Ticks before the pilot reacts to a changed set of enemies.</summary>
    public int ReactionDelayTicks { get; init; } = 12;
    public bool Retreats { get; init; } = true;
    /// <summary>Health fraction (0..1) below which a retreating pilot falls back.</summary>
    public float RetreatHealthFraction { get; init; } = 0.3f;
    /// <summary>0..1: 1 casts each skill as soon as its cooldown allows, 0 at half that rate.</summary>
    public float SkillAggressiveness { get; init; } = 0.6f;
    /// <summary>0..1: how much farther than the nearest enemy the squad's focus may stand.</summary>
    public float FocusFireDiscipline { get; init; } = 0.5f;
    public float CohesionRadiusMeters { get; init; } = 8f;

    public static PilotDifficulty Easy { get; } = new()
    {
        Name = PilotDifficultyNames.Easy, DecisionCadenceTicks = 10, ReactionDelayTicks = 30,
        RetreatHealthFraction = 0.4f, SkillAggressiveness = 0.25f, FocusFireDiscipline = 0.2f, CohesionRadiusMeters = 12f,
    };

    public static PilotDifficulty Normal { get; } = new();

    public static PilotDifficulty Hard { get; } = new()
    {
        Name = PilotDifficultyNames.Hard, DecisionCadenceTicks = 2, ReactionDelayTicks = 4,
        RetreatHealthFraction = 0.25f, SkillAggressiveness = 0.95f, FocusFireDiscipline = 0.8f, CohesionRadiusMeters = 6f,
    };

    /// <summary>The preset of that name, ignoring case; an unknown name gives <see cref="Normal"/>.</summary>
    public static PilotDifficulty FromName(string? name) => name?.ToLowerInvariant() switch
    {
        PilotDifficultyNames.Easy => Easy,
        PilotDifficultyNames.Hard => Hard,
        _ => Normal,
    };
}

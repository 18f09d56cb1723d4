/*
 * Holds eight float weights, one per threat factor, with a constructor whose parameter defaults
 * form the balanced profile and static properties that return named presets. Each preset property
 * calls the constructor with named arguments, so any factor it omits takes the constructor
 * default. Since these are expression-bodied properties, every access builds a new instance.
 * Because the type is a record with init-only properties, a variant can be made with a with
 * expression without altering a preset.
 */
namespace RelationshipEngine.GameFramework;

/// <summary>Pre-defined threat assessment weight profiles.</summary>
public record ThreatWeights
{
    public float Damage { get; init; }
    public float CrowdControl { get; init; }
    public float Healing { get; init; }
    /// <summary>
    /// Defense may be negative: it is -0.1 by default, 0 in several presets and +0.1 in Avoidance,
    /// so its sign differs between profiles.
    /// </summary>
    public float Defense { get; init; }
    public float Position { get; init; }
    public float Reputation { get; init; }
    /// <summary>
    /// LineOfSight and HealthPercentage default to 0, so those factors carry no weight unless a
    /// preset such as Sniper or Assassin sets them; Avoidance gives HealthPercentage a negative
    /// weight of -0.2.
    /// </summary>
    public float LineOfSight { get; init; }
    public float HealthPercentage { get; init; }

    /// <summary>
    /// Values are stored as given, with no clamping or normalisation. The defaults sum to 1.0 (0.4
    /// + 0.2 + 0.15 - 0.1 + 0.25 + 0.1), but Aggressive sums to 1.1, so totals are not held to 1.
    /// </summary>
    public ThreatWeights(
        float damage = 0.4f,
        float crowdControl = 0.2f,
        float healing = 0.15f,
        float defense = -0.1f,
        float position = 0.25f,
        float reputation = 0.1f,
        float lineOfSight = 0f,
        float healthPercentage = 0f)
    {
        Damage = damage;
        CrowdControl = crowdControl;
        Healing = healing;
        Defense = defense;
        Position = position;
        Reputation = reputation;
        LineOfSight = lineOfSight;
        HealthPercentage = healthPercentage;
    }

    /// <summary>Default balanced threat weights.</summary>
    public static ThreatWeights Default => new();

    /// <summary>Aggressive threat weights favoring damage and reputation.</summary>
    public static ThreatWeights Aggressive => new(
        damage: 0.5f, crowdControl: 0.15f, healing: 0.2f,
        defense: -0.05f, position: 0.15f, reputation: 0.15f);

    /// <summary>Defensive threat weights favoring position.</summary>
    public static ThreatWeights Defensive => new(
        damage: 0.2f, crowdControl: 0.1f, healing: 0.1f,
        defense: 0f, position: 0.5f, reputation: 0.1f);

    /// <summary>Support threat weights favoring healing and crowd control.</summary>
    public static ThreatWeights Support => new(
        damage: 0.15f, crowdControl: 0.35f, healing: 0.3f,
        defense: 0f, position: 0.2f, reputation: 0f);

    /// <summary>Assassin threat weights favoring low health targets.</summary>
    public static ThreatWeights Assassin => new(
        damage: 0.15f, crowdControl: 0.1f, healing: 0.1f,
        defense: -0.2f, position: 0.2f, reputation: 0.1f,
        healthPercentage: 0.35f);

    /// <summary>Sniper threat weights favoring line of sight.</summary>
    public static ThreatWeights Sniper => new(
        damage: 0.3f, crowdControl: 0.1f, healing: 0.15f,
        defense: -0.1f, position: 0.15f, reputation: 0.1f,
        lineOfSight: 0.2f);

    /// <summary>Rescue mission threat weights.</summary>
    public static ThreatWeights Rescue => new(
        damage: 0.1f, crowdControl: 0.1f, healing: 0f,
        defense: 0f, position: 0.6f, reputation: 0f,
        healthPercentage: 0.3f);

    /// <summary>Avoidance threat weights.</summary>
    public static ThreatWeights Avoidance => new(
        damage: 0.4f, crowdControl: 0.3f, healing: 0f,
        defense: 0.1f, position: 0.3f, reputation: 0.1f,
        healthPercentage: -0.2f);

    /// <summary>Protector threat weights favoring position.</summary>
    public static ThreatWeights Protector => new(
        damage: 0.3f, crowdControl: 0.2f, healing: 0.15f,
        defense: 0f, position: 0.35f, reputation: 0f);
}

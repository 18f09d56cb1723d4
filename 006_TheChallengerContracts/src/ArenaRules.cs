namespace TheChallenger.Contracts;

/// <summary>
/// Server-owned arena pacing, scaling and multiplier tables.
/// </summary>
public sealed record ArenaRules
{
    public int WaveTimerSeconds { get; init; } = 60;

    public int CountdownSeconds { get; init; } = 5;

    public int LiveCreatureCap { get; init; } = 120;

    /// <summary>Seconds between individual spawns within one wave so formations feel staggered.</summary>
    public float SpawnStaggerSeconds { get; init; } = 3f;

    /// <summary>Seconds of breathing room once a level is cleared before the victory window.</summary>
    public int ClearBreatherSeconds { get; init; } = 10;

    public float PartyHealthPerExtraPlayer { get; init; } = 0.7f;

    public float PartyDamagePerExtraPlayer { get; init; } = 0.12f;

    /// <summary>Multiplies the level cost used to replace a picked elite.</summary>
    public float EliteCostFactor { get; init; } = 2f;

    /// <summary>
    /// Elites get the steepest health scaling of any rank, 2.6x.
    /// </summary>
    public RankMultipliers Elite { get; init; } = new(Hp: 2.6f, Damage: 1.35f, Xp: 1.45f);

    /// <summary>
    /// A boss keeps unscaled health and damage. Only its experience is raised.
    /// </summary>
    public RankMultipliers Boss { get; init; } = new(Hp: 1f, Damage: 1f, Xp: 1.15f);

    public RankMultipliers Summoned { get; init; } = new(Hp: 0.6f, Damage: 0.7f, Xp: 0.8f);

    /// <summary>
    /// Each bucket trades toughness against reward. The 0.9 bucket lowers health and damage but
    /// pays 1.1x experience, and the 1.1 bucket does the reverse.
    /// </summary>
    public IReadOnlyList<SizeBucket> SizeBuckets { get; init; } = new[]
    {
        new SizeBucket(0.9f, Hp: 0.9f, Damage: 0.9f, Xp: 1.1f),
        new SizeBucket(1.0f, Hp: 1f, Damage: 1f, Xp: 1f),
        new SizeBucket(1.1f, Hp: 1.1f, Damage: 1.1f, Xp: 0.9f),
    };

    public float AttackTimingFloor { get; init; } = 0.5f;
}

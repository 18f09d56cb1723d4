namespace TheChallenger.Match.Pilots;

/// <summary>One castable hotbar skill as a pilot knows it: ranges in metres, times in ticks,
/// <see cref="PoolCost"/> in energy.</summary>
public readonly record struct PilotSkill(
    int SkillId, int HotbarSlot, PilotTargetMode TargetMode, PilotSkillRole Role, float RangeMeters,
    float RadiusMeters, int CooldownTicks, int CastTicks, float PoolCost, bool RequiresRangedWeapon)
{
    public bool DealsDamage => Role == PilotSkillRole.Damage;
}

/// <summary>A class as its pilot plays it: resources and castable skills.</summary>
public sealed class PilotKit
{
    /// <summary>Weapon reach of a melee kit, and the least range any kit keeps.</summary>
    public const float MeleeRangeMeters = 1.5f;

    public string ClassId { get; init; } = string.Empty;
    public IReadOnlyList<PilotSkill> Skills { get; init; } = Array.Empty<PilotSkill>();
    public float MaxEnergy { get; init; } = 100f;
    public float EnergyRegenPerSecond { get; init; } = 5f;

    /// <summary>A kit fights in melee unless one of its skills needs the ranged weapon.</summary>
    public bool IsMelee => !Skills.Any(skill => skill.RequiresRangedWeapon);

    /// <summary>Melee reach for a melee kit, else the longest range of a damaging skill.</summary>
    public float PreferredRangeMeters => IsMelee
        ? MeleeRangeMeters
        : Skills.Where(skill => skill.DealsDamage).Select(skill => skill.RangeMeters).DefaultIfEmpty(MeleeRangeMeters).Max();
}

// Stand-in for the outside LufulusOnline simulation (its content definitions): written from its callers in 009.
using CombatCore.Attacks;
using CombatCore.Damage;
using CombatCore.Status;

namespace LufulusOnline.Shared.GameData;

/// <summary>A playable class (GameData/Phase1/classes.json).</summary>
public sealed class ClassDefinition
{
    public string Id { get; set; } = "";
    /// <summary>MaxHealth, MaxEnergy, Attack, MoveSpeed, ...</summary>
    public Dictionary<string, float> BaseStats { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>EnergyRegen (per second), HealthRegen (per second).</summary>
    public Dictionary<string, float> ResourceRegen { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Skill ids in hotbar order.</summary>
    public int[] StartingSkills { get; set; } = [];
    public WeaponType Weapon { get; set; } = WeaponType.Sword;
    /// <summary>Weapon drawn by a weapon swap (Unarmed = the class has none).</summary>
    public WeaponType SecondaryWeapon { get; set; } = WeaponType.Unarmed;
    /// <summary>Equipment template ids the client dresses the rig in (0 = none).</summary>
    public int OffhandTemplateId { get; set; }
    public int ArmorTemplateId { get; set; }
    public int HelmetTemplateId { get; set; }
}

public enum SkillKind
{
    Active,
    Passive,
}

public enum SkillTargetMode
{
    Self,
    Direction,
    Point,
}

public enum SkillEffectType
{
    Damage,
    Heal,
    WeaponSwap,
    Taunt,
    Dash,
    Blink,
}

public enum SkillWeaponRequirement
{
    None,
    /// <summary>Needs any ranged weapon in hand (the ranged stance).</summary>
    RequireAny,
}

/// <summary>A skill (GameData/Phase1/skills.json).</summary>
public sealed class SkillDefinition
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public SkillKind Kind { get; set; } = SkillKind.Active;
    public SkillTargetMode TargetMode { get; set; } = SkillTargetMode.Point;
    public SkillEffectType EffectType { get; set; } = SkillEffectType.Damage;
    public DamageType DamageType { get; set; } = DamageType.Physical;
    /// <summary>Damage per target hit (Damage, Dash, Blink).</summary>
    public float Damage { get; set; }
    /// <summary>Health restored to the caster (Heal).</summary>
    public float HealAmount { get; set; }
    public float Range { get; set; }
    public float Radius { get; set; }
    public float CooldownSeconds { get; set; }
    public float CastTimeSeconds { get; set; }
    /// <summary>Percent of the caster's MaxEnergy; when 0, <see cref="ManaCost"/> is the flat cost.</summary>
    public float EnergyCost { get; set; }
    public float ManaCost { get; set; }
    public SkillWeaponRequirement WeaponRequirement { get; set; }
    /// <summary>A projectile's speed in m/s; 0 lands the skill at once.</summary>
    public float ProjectileSpeed { get; set; }
    /// <summary>Status left on each target hit (or on the caster for a Self skill).</summary>
    public StatusEffectType Status { get; set; }
    public float StatusSeconds { get; set; }
    public float StatusMagnitude { get; set; }
}

/// <summary>How a creature's brain behaves.</summary>
public sealed class CreatureAiDefinition
{
    public float AggroRange { get; set; } = 60f;
    public float LeashRange { get; set; } = 30f;
    public float FleeHealthRatio { get; set; }
    public bool NeverFleeOverride { get; set; }
    /// <summary>"GroundSlam" or empty.</summary>
    public string SpecialAbility { get; set; } = "";
    public int AbilityCooldownTicks { get; set; }
    /// <summary>Ticks between attacks; 0 takes the wave-enemy default.</summary>
    public int AttackCooldownTicks { get; set; }
}

/// <summary>A creature (GameData/Phase1/creatures.json); variants are clones under ids 10000..15999.</summary>
public sealed class CreatureDefinition
{
    public int Id { get; set; }
    public float MaxHealth { get; set; } = 50f;
    public float AttackDamage { get; set; } = 5f;
    public float MoveSpeed { get; set; } = 3f;
    /// <summary>Body radius as a multiple of the 0.5 m base radius.</summary>
    public float CollisionRadiusFactor { get; set; } = 1f;
    public DamageType DamageType { get; set; } = DamageType.Physical;
    public float AttackRange { get; set; } = 1.5f;
    /// <summary>Windup and recovery of its swing in ticks; 0 takes the default attack timing.</summary>
    public int AttackWindupTicks { get; set; }
    public int AttackRecoveryTicks { get; set; }
    public WeaponType WeaponType { get; set; } = WeaponType.Claw;
    public CreatureAiDefinition Ai { get; set; } = new();
}

/// <summary>An ordered, read-only list of definitions.</summary>
public sealed class Catalog<T> : IReadOnlyList<T>
{
    private readonly T[] _items;

    public Catalog(T[] items) => _items = items ?? throw new ArgumentNullException(nameof(items));

    public T this[int index] => _items[index];
    public int Count => _items.Length;
    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => _items.GetEnumerator();
}

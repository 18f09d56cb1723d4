// Stand-in for the outside LufulusOnline simulation (its entities and multi-arena layout): written from its callers in 009.
using CombatCore.Animation;
using CombatCore.Attacks;
using CombatCore.Damage;
using CombatCore.Status;
using LufulusOnline.Simulation.AI;
using LufulusOnline.Simulation.Combat;
using LufulusOnline.Simulation.World;
using Stride.Core.Mathematics;

namespace LufulusOnline.Simulation.Core;

/// <summary>The arenas side by side, each with its centre, size and spawn points.</summary>
public sealed class MultiArenaLayout
{
    private readonly Vector3[][] _spawns;

    public MultiArenaLayout(ArenaLayout[] arenas)
    {
        if (arenas == null || arenas.Length == 0)
            throw new ArgumentException("At least one arena.", nameof(arenas));
        Arenas = arenas;
        ArenaSizes = arenas.Select(arena => MathF.Min(arena.MovementBounds.X, arena.MovementBounds.Y) * 2f).ToArray();
        // Four seat spawns on a 3 m ring around each centre.
        _spawns = arenas.Select(arena => Enumerable.Range(0, 4)
            .Select(i => arena.Center + new Vector3(MathF.Cos(i * MathF.PI * 0.5f) * 3f, 0f, MathF.Sin(i * MathF.PI * 0.5f) * 3f))
            .ToArray()).ToArray();
    }

    public ArenaLayout?[] Arenas { get; }

    /// <summary>Side length of each arena's floor.</summary>
    public float[] ArenaSizes { get; }

    public Vector3 GetArenaCenter(int index) => Arenas[Math.Clamp(index, 0, Arenas.Length - 1)]!.Center;

    public IReadOnlyList<Vector3> GetSpawnPointsForArena(int index) => _spawns[Math.Clamp(index, 0, Arenas.Length - 1)];
}

/// <summary>What players and agents share: position, health, statuses and the swing.</summary>
public abstract class CombatEntity
{
    public int ArenaIndex { get; set; }
    public bool IsAlive { get; set; } = true;
    public float Health { get; set; }
    public float MaxHealth { get; set; }
    public float Radius { get; set; } = 0.5f;
    public abstract int Id { get; }
    public abstract int Team { get; }
    /// <summary>Ground position (X, Z) whatever the entity calls it.</summary>
    public abstract float GroundX { get; set; }
    public abstract float GroundZ { get; set; }
    public StatusEffectComponent Status = StatusEffectComponent.Create();
    public AttackStateComponent AttackPhase = AttackStateComponent.Default;
    public CombatAnimationPreset Preset { get; set; }
    public float FacingX { get; set; }
    public float FacingZ { get; set; } = 1f;
}

/// <summary>A seat's champion. Y is the ground Z coordinate.</summary>
public sealed class PlayerEntity : CombatEntity
{
    public PlayerEntity(int playerId)
    {
        PlayerId = playerId;
        MaxHealth = Health = 100f;
    }

    public int PlayerId { get; }
    public float X { get; set; }
    public float Y { get; set; }
    public override int Id => PlayerId;
    public override int Team => 0;
    public override float GroundX { get => X; set => X = value; }
    public override float GroundZ { get => Y; set => Y = value; }

    public float Energy { get; set; } = 100f;
    public float MaxEnergy { get; set; } = 100f;
    public float EnergyRegen { get; set; } = 5f;
    public float HealthRegen { get; set; }
    public float AttackPower { get; set; } = 10f;
    public float MoveSpeed { get; set; } = 4f;
    public int[] Skills { get; set; } = [];
    public int[] SkillReadyTick { get; set; } = new int[5];
    public WeaponType Weapon { get; set; } = WeaponType.Sword;
    public WeaponType SecondaryWeapon { get; set; } = WeaponType.Unarmed;
    public WeaponStance Stance { get; set; }
    public int OffhandTemplateId { get; set; }
    public int ArmorTemplateId { get; set; }
    public int HelmetTemplateId { get; set; }

    public float MoveX { get; set; }
    public float MoveZ { get; set; }
    public bool Running { get; set; }
    public float VelocityX { get; set; }
    public float VelocityZ { get; set; }
    public int JumpStartTick { get; set; } = -1;
    public float JumpHeight { get; set; }
    public bool IsAirborne => JumpStartTick >= 0;

    public float AimX { get; set; }
    public float AimZ { get; set; } = 1f;
    public int LastAttackCommitTick { get; set; }
    public bool SwingHitsPlayers { get; set; }
    public float StrideX { get; set; }
    public float StrideZ { get; set; }
    /// <summary>Cast id of the skill being cast, 0 when none.</summary>
    public int CastingId { get; set; }
}

/// <summary>A creature or other AI-driven body.</summary>
public sealed class AgentEntity : CombatEntity
{
    public AgentEntity(int entityId, int teamId, int templateId)
    {
        EntityId = entityId;
        TeamId = teamId;
        TemplateId = templateId;
    }

    public int EntityId { get; }
    public int TeamId { get; }
    public int TemplateId { get; }
    public float X { get; set; }
    public float Z { get; set; }
    public override int Id => EntityId;
    public override int Team => TeamId;
    public override float GroundX { get => X; set => X = value; }
    public override float GroundZ { get => Z; set => Z = value; }

    public float AttackDamage { get; set; }
    public DamageType DamageType { get; set; }
    public WeaponType WeaponType { get; set; }
    public float HomeX { get; set; }
    public float HomeZ { get; set; }
    public float LeashRange { get; set; }
    public float FleeHealthRatio { get; set; }
    public string SpecialAbility { get; set; } = "";
    public int AbilityCooldownTicks { get; set; }
    public bool SlamPending { get; set; }
    public int DiedTick { get; set; } = -1;

    /// <summary>Brain tuning and state (a copy: write it back after changing it).</summary>
    public AIAgentComponent Agent { get; set; }
}

/// <summary>A shot in flight: a weapon arrow or a skill's missile.</summary>
public sealed class ProjectileEntity
{
    public int ProjectileId { get; init; }
    public int OwnerId { get; init; }
    public int TeamId { get; init; }
    public int ArenaIndex { get; init; }
    public float X { get; set; }
    public float Z { get; set; }
    public float VelocityX { get; init; }
    public float VelocityZ { get; init; }
    public float Damage { get; init; }
    public DamageType DamageType { get; init; }
    public float Traveled { get; set; }
    public float MaxDistance { get; init; }
    /// <summary>Blast radius where it lands (0 = hits one body).</summary>
    public float BlastRadius { get; init; }
    public int SkillId { get; init; }
}

/// <summary>A skill cast between its start and its last lingering tick.</summary>
public sealed class SkillCastEntity
{
    public int CastId { get; init; }
    public int CasterId { get; init; }
    public int SkillId { get; init; }
    public float TargetX { get; set; }
    public float TargetZ { get; set; }
    public float DirectionX { get; init; }
    public float DirectionZ { get; init; }
    public float Radius { get; init; }
    public int StartTick { get; init; }
    public int HitTick { get; init; }
    public int EndTick { get; init; }
    public bool Resolved { get; set; }
}

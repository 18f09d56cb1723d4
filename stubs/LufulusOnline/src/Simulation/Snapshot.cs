// Stand-in for the outside LufulusOnline simulation (its world snapshots): written from its callers in 007/008/009.
using CombatCore.Animation;
using CombatCore.Attacks;
using LufulusOnline.Shared.AI;
using LufulusOnline.Simulation.Combat;
using LufulusOnline.Simulation.World;
using Stride.Core.Mathematics;

namespace LufulusOnline.Simulation.Snapshot;

/// <summary>A player as the tick left it. Y is the ground Z coordinate.</summary>
public struct PlayerSnapshot
{
    public int PlayerId { get; init; }
    public bool IsAlive { get; init; }
    public float X { get; init; }
    public float Y { get; init; }
    public float VelocityX { get; init; }
    public float VelocityY { get; init; }
    public float Health { get; init; }
    public float MaxHealth { get; init; }
    public float Energy { get; init; }
    public float MaxEnergy { get; init; }
    public bool IsAttacking { get; init; }
    public bool IsAirborne { get; init; }
    public float JumpHeight { get; init; }
    public WeaponStance WeaponStance { get; init; }
    public AttackPhase CurrentAttackPhase { get; init; }
    public int AttackPhaseStartTick { get; init; }
    public int AttackWindupTicks { get; init; }
    public int AttackStrikeTicks { get; init; }
    public int AttackRecoveryTicks { get; init; }
    /// <summary>The last aim direction (X, ground Z).</summary>
    public float AttackDirX { get; init; }
    public float AttackDirY { get; init; }
    /// <summary>The direction the current swing locked in.</summary>
    public float AttackPhaseDirX { get; init; }
    public float AttackPhaseDirZ { get; init; }
    public int LastAttackCommitTick { get; init; }
    public CombatAnimationPreset ActiveAttackPreset { get; init; }
    public int EquippedWeaponTemplateId { get; init; }
    public int EquippedOffhandTemplateId { get; init; }
    public int EquippedArmorTemplateId { get; init; }
    public int EquippedHelmetTemplateId { get; init; }
}

/// <summary>A creature (or any AI agent) as the tick left it.</summary>
public struct AIAgentSnapshot
{
    public int EntityId { get; init; }
    public bool IsAlive { get; init; }
    public int TeamId { get; init; }
    public float X { get; init; }
    public float Z { get; init; }
    public float Health { get; init; }
    public float MaxHealth { get; init; }
    public int CreatureTemplateId { get; init; }
    public AIState CurrentState { get; init; }
    public int TargetEntityId { get; init; }
    public AttackPhase CurrentAttackPhase { get; init; }
    public CombatAnimationPreset ActiveAttackPreset { get; init; }
    public int AttackPhaseStartTick { get; init; }
    public int AttackWindupTicks { get; init; }
    public int AttackStrikeTicks { get; init; }
    public int AttackRecoveryTicks { get; init; }
    public float AttackDirX { get; init; }
    public float AttackDirZ { get; init; }
    public Vector3 FacingDirection { get; init; }
    public WeaponType EquippedWeaponType { get; init; }
}

/// <summary>A shot in flight.</summary>
public struct ProjectileSnapshot
{
    public int ProjectileId { get; init; }
    public int TeamId { get; init; }
    public Vector3 Position { get; init; }
    public Vector3 Velocity { get; init; }
}

/// <summary>One skill cast from its start until it stops lingering.</summary>
public struct SkillCastSnapshot
{
    public int CastId { get; init; }
    public int CasterEntityId { get; init; }
    public int SkillId { get; init; }
    public float TargetX { get; init; }
    public float TargetZ { get; init; }
    public float DirectionX { get; init; }
    public float DirectionZ { get; init; }
    public float Radius { get; init; }
    public int StartTick { get; init; }
    public int HitTick { get; init; }
    public int EndTick { get; init; }
}

public sealed class SkillCastStateSnapshot
{
    public IReadOnlyList<SkillCastSnapshot> Casts { get; init; } = [];
}

/// <summary>Everything a client draws for one tick; a keyframe also carries the arena layout.</summary>
public sealed class WorldStateSnapshot
{
    public int Tick { get; init; }
    public IReadOnlyList<PlayerSnapshot> Players { get; init; } = [];
    public IReadOnlyList<AIAgentSnapshot> Agents { get; init; } = [];
    public IReadOnlyList<ProjectileSnapshot> Projectiles { get; init; } = [];
    public SkillCastStateSnapshot SkillCastState { get; init; } = new();
    /// <summary>The arena(s) the players stand in; only on keyframes.</summary>
    public ArenaLayout? ArenaLayout { get; init; }
}

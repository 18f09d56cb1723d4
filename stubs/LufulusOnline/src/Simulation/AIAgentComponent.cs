// Stand-in for the outside LufulusOnline simulation (the creature brain component): written from its callers in 009.
using LufulusOnline.Shared.AI;

namespace LufulusOnline.Simulation.AI;

/// <summary>A creature brain's tuning and state.</summary>
public struct AIAgentComponent
{
    public float AttackRange;
    public float AggroRange;
    public float MoveSpeed;
    public int AttackCooldownTicks;
    public int NextAttackTick;
    public AIState State;
    public int TargetEntityId;
    /// <summary>Aggression from morale, 1 = as configured.</summary>
    public float Morale;
    public int FocusEntityId;
    public int FocusExpiresTick;
    public int NextAbilityTick;

    /// <summary>A wave creature: hunts the nearest player across the whole arena.</summary>
    public static AIAgentComponent CreateWaveEnemy(float attackRange, float aggroRange, float moveSpeed) => new()
    {
        AttackRange = attackRange,
        AggroRange = aggroRange,
        MoveSpeed = moveSpeed,
        AttackCooldownTicks = 40,
        State = AIState.Idle,
        Morale = 1f,
    };
}

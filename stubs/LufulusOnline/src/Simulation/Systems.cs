// Stand-in for the outside LufulusOnline simulation (damage, status, wave and snapshot systems): written from its callers in 007/008/009.
using CombatCore.Damage;
using CombatCore.Status;
using LufulusOnline.Shared.Events;
using LufulusOnline.Simulation.Core;
using LufulusOnline.Simulation.Equipment;
using LufulusOnline.Simulation.Snapshot;
using LufulusOnline.Simulation.World;
using Stride.Core.Mathematics;

namespace LufulusOnline.Simulation.Simulation;

/// <summary>The systems a simulation steps, reachable by callers that queue work into them.</summary>
public sealed class SimulationSystems
{
    internal SimulationSystems(SimulationContext context, int tickRate, ulong seed)
    {
        Damage = new DamageSystem(context, seed);
        StatusEffect = new StatusEffectSystem(context, Damage, tickRate);
        Snapshot = new SnapshotSystem(context);
        Wave = new WaveSystem();
    }

    public DamageSystem Damage { get; }
    public StatusEffectSystem StatusEffect { get; }
    public SnapshotSystem Snapshot { get; }
    public WaveSystem Wave { get; }
}

/// <summary>Queues hits and applies them in order: status multipliers, death once, then the events.</summary>
public sealed class DamageSystem
{
    private readonly SimulationContext _context;
    private readonly CombatCore.Determinism.DeterministicRandomStream _random;
    private readonly List<Hit> _queue = [];

    internal DamageSystem(SimulationContext context, ulong seed)
    {
        _context = context;
        _random = new CombatCore.Determinism.DeterministicRandomStream(seed ^ 0xDA3A6EUL);
    }

    /// <summary>Target, source (0 = none), amount dealt, critical.</summary>
    public event Action<int, int, float, bool>? DamageDealt;

    /// <summary>Dead entity, killer (0 = none).</summary>
    public event Action<int, int>? EntityDied;

    public void QueueDamage(int targetEntityId, int sourceEntityId, float amount, DamageType damageType, bool isDamageOverTime)
    {
        if (amount > 0f && float.IsFinite(amount))
            _queue.Add(new Hit(targetEntityId, sourceEntityId, amount, false));
    }

    /// <summary>A weapon or skill hit: the source's damage buffs and a 10 % chance of a double-damage critical.</summary>
    internal void QueueStrike(CombatEntity source, int targetEntityId, float amount, bool canCrit)
    {
        var critical = canCrit && _random.NextFloat() < 0.1f;
        amount *= source.Status.GetDamageDealtMultiplier() * (critical ? 2f : 1f);
        if (amount > 0f)
            _queue.Add(new Hit(targetEntityId, source.Id, amount, critical));
    }

    internal void Flush(int tick)
    {
        // Events may queue more damage; those hits land in the same flush.
        for (var i = 0; i < _queue.Count; i++)
        {
            var hit = _queue[i];
            var target = _context.Find(hit.Target);
            if (target == null || !target.IsAlive)
                continue;
            var amount = hit.Amount * target.Status.GetDamageTakenMultiplier();
            if (amount <= 0f)
                continue;
            target.Health = MathF.Max(0f, target.Health - amount);
            DamageDealt?.Invoke(hit.Target, hit.Source, amount, hit.Critical);
            if (target.Health > 0f)
                continue;
            Kill(target, tick);
            EntityDied?.Invoke(hit.Target, hit.Source);
        }
        _queue.Clear();
    }

    private static void Kill(CombatEntity target, int tick)
    {
        target.IsAlive = false;
        target.AttackPhase.Cancel(tick);
        target.Status = StatusEffectComponent.Create();
        switch (target)
        {
            case PlayerEntity player:
                player.VelocityX = player.VelocityZ = 0f;
                player.MoveX = player.MoveZ = 0f;
                player.CastingId = 0;
                player.JumpStartTick = -1;
                player.JumpHeight = 0f;
                break;
            case AgentEntity agent:
                agent.DiedTick = tick;
                var brain = agent.Agent;
                brain.State = LufulusOnline.Shared.AI.AIState.Dead;
                brain.TargetEntityId = 0;
                agent.Agent = brain;
                break;
        }
    }

    private readonly record struct Hit(int Target, int Source, float Amount, bool Critical);
}

/// <summary>
/// Applies and ticks status effects in each entity's <see cref="StatusEffectComponent"/>: burn and
/// poison deal their magnitude per second, regen heals it, the rest change speed, attacking and
/// damage through the component's own rules; a repeat of a type refreshes it.
/// </summary>
public sealed class StatusEffectSystem
{
    /// <summary>Damage over time lands every this many ticks.</summary>
    public const int PulseTicks = 10;

    private readonly SimulationContext _context;
    private readonly DamageSystem _damage;
    private readonly int _tickRate;

    internal StatusEffectSystem(SimulationContext context, DamageSystem damage, int tickRate)
    {
        _context = context;
        _damage = damage;
        _tickRate = tickRate;
    }

    public bool ApplyEffect(int targetEntityId, int sourceEntityId, StatusEffectType type, int durationTicks, float magnitude, int tick)
    {
        var target = _context.Find(targetEntityId);
        if (target == null || !target.IsAlive || type == StatusEffectType.None || durationTicks <= 0)
            return false;
        Apply(ref target.Status, StatusEffectInstance.Create(type, sourceEntityId, durationTicks, magnitude), tick);
        return true;
    }

    internal static void Apply(ref StatusEffectComponent status, StatusEffectInstance effect, int tick)
    {
        var slot = -1;
        for (var i = 0; i < StatusEffectComponent.MaxEffects; i++)
        {
            var current = status.GetEffect(i);
            if (current.IsActive && current.Type == effect.Type)
            {
                // Refresh: the longer duration and the stronger magnitude stay.
                current.RemainingTicks = Math.Max(current.RemainingTicks, effect.RemainingTicks);
                current.Magnitude = effect.Type == StatusEffectType.Slow
                    ? MathF.Min(current.Magnitude, effect.Magnitude)
                    : MathF.Max(current.Magnitude, effect.Magnitude);
                current.SourceEntityId = effect.SourceEntityId;
                status.SetEffect(i, current);
                status.LastMutatedTick = tick;
                return;
            }
            if (slot < 0 && !current.IsActive)
                slot = i;
        }
        if (slot < 0)
        {
            // Full: the effect closest to running out gives way.
            slot = 0;
            for (var i = 1; i < StatusEffectComponent.MaxEffects; i++)
            {
                if (status.GetEffect(i).RemainingTicks < status.GetEffect(slot).RemainingTicks)
                    slot = i;
            }
        }
        // Damage over time and regen pulse every PulseTicks from the moment they land.
        if (effect.PeriodicPulseCountdownTicks <= 0)
            effect.PeriodicPulseCountdownTicks = PulseTicks;
        status.SetEffect(slot, effect);
        status.LastMutatedTick = tick;
    }

    internal void Update(int tick)
    {
        foreach (var player in _context.GetAllPlayers())
            Tick(player, tick);
        foreach (var agent in _context.GetAllAgents())
            Tick(agent, tick);
    }

    private void Tick(CombatEntity entity, int tick)
    {
        if (!entity.IsAlive)
            return;
        var active = 0;
        for (var i = 0; i < StatusEffectComponent.MaxEffects; i++)
        {
            var effect = entity.Status.GetEffect(i);
            if (!effect.IsActive)
                continue;
            if ((effect.Type.IsDamageOverTime() || effect.Type == StatusEffectType.Regen)
                && --effect.PeriodicPulseCountdownTicks <= 0)
            {
                effect.PeriodicPulseCountdownTicks = PulseTicks;
                var amount = effect.Magnitude * PulseTicks / _tickRate;
                if (effect.Type.IsDamageOverTime())
                    _damage.QueueDamage(entity.Id, effect.SourceEntityId, amount,
                        effect.Type == StatusEffectType.Burn ? DamageType.Fire : DamageType.Poison, isDamageOverTime: true);
                else if (effect.Type == StatusEffectType.Regen)
                    entity.Health = MathF.Min(entity.MaxHealth, entity.Health + amount);
            }
            effect.RemainingTicks--;
            if (effect.RemainingTicks <= 0)
                effect = StatusEffectInstance.Empty;
            else
                active++;
            entity.Status.SetEffect(i, effect);
        }
        entity.Status.ActiveCount = active;
    }
}

/// <summary>Turns the world into snapshots.</summary>
public sealed class SnapshotSystem
{
    private readonly SimulationContext _context;

    internal SnapshotSystem(SimulationContext context) => _context = context;

    public WorldStateSnapshot BuildSnapshot(bool includeArenaLayout, bool includeGridSnapshot)
    {
        var players = _context.GetAllPlayers().Select(ToSnapshot).ToArray();
        var agents = _context.GetAllAgents().Select(ToSnapshot).ToArray();
        var projectiles = _context.Projectiles.Select(p => new ProjectileSnapshot
        {
            ProjectileId = p.ProjectileId,
            TeamId = p.TeamId,
            Position = new Vector3(p.X, 0.9f, p.Z),
            Velocity = new Vector3(p.VelocityX, 0f, p.VelocityZ),
        }).ToArray();
        var casts = _context.Casts.Select(c => new SkillCastSnapshot
        {
            CastId = c.CastId,
            CasterEntityId = c.CasterId,
            SkillId = c.SkillId,
            TargetX = c.TargetX,
            TargetZ = c.TargetZ,
            DirectionX = c.DirectionX,
            DirectionZ = c.DirectionZ,
            Radius = c.Radius,
            StartTick = c.StartTick,
            HitTick = c.HitTick,
            EndTick = c.EndTick,
        }).ToArray();
        // The layout is that of the arena the first player stands in; no caller asks for the grid.
        var arenaIndex = _context.GetAllPlayers().Count > 0 ? _context.GetAllPlayers()[0].ArenaIndex : 0;
        var layout = includeArenaLayout ? _context.ArenaOf(arenaIndex) : null;
        return new WorldStateSnapshot
        {
            Tick = _context.CurrentTick,
            Players = players,
            Agents = agents,
            Projectiles = projectiles,
            SkillCastState = new SkillCastStateSnapshot { Casts = casts },
            ArenaLayout = layout,
        };
    }

    private static PlayerSnapshot ToSnapshot(PlayerEntity p) => new()
    {
        PlayerId = p.PlayerId,
        IsAlive = p.IsAlive,
        X = p.X,
        Y = p.Y,
        VelocityX = p.VelocityX,
        VelocityY = p.VelocityZ,
        Health = p.Health,
        MaxHealth = p.MaxHealth,
        Energy = p.Energy,
        MaxEnergy = p.MaxEnergy,
        IsAttacking = p.AttackPhase.InProgress || p.CastingId != 0,
        IsAirborne = p.IsAirborne,
        JumpHeight = p.JumpHeight,
        WeaponStance = p.Stance,
        CurrentAttackPhase = p.AttackPhase.Phase,
        AttackPhaseStartTick = p.AttackPhase.PhaseStartTick,
        AttackWindupTicks = p.AttackPhase.WindupTicks,
        AttackStrikeTicks = p.AttackPhase.StrikeTicks,
        AttackRecoveryTicks = p.AttackPhase.RecoveryTicks,
        AttackDirX = p.AimX,
        AttackDirY = p.AimZ,
        AttackPhaseDirX = p.AttackPhase.DirX,
        AttackPhaseDirZ = p.AttackPhase.DirZ,
        LastAttackCommitTick = p.LastAttackCommitTick,
        ActiveAttackPreset = p.Preset,
        EquippedWeaponTemplateId = EquipmentTemplates.WeaponTemplateFor(p.Weapon),
        EquippedOffhandTemplateId = p.Stance == CombatCore.Attacks.WeaponStance.Ranged ? 0 : p.OffhandTemplateId,
        EquippedArmorTemplateId = p.ArmorTemplateId,
        EquippedHelmetTemplateId = p.HelmetTemplateId,
    };

    private static AIAgentSnapshot ToSnapshot(AgentEntity a) => new()
    {
        EntityId = a.EntityId,
        IsAlive = a.IsAlive,
        TeamId = a.TeamId,
        X = a.X,
        Z = a.Z,
        Health = a.Health,
        MaxHealth = a.MaxHealth,
        CreatureTemplateId = a.TemplateId,
        CurrentState = a.Agent.State,
        TargetEntityId = a.Agent.TargetEntityId,
        CurrentAttackPhase = a.AttackPhase.Phase,
        ActiveAttackPreset = a.Preset,
        AttackPhaseStartTick = a.AttackPhase.PhaseStartTick,
        AttackWindupTicks = a.AttackPhase.WindupTicks,
        AttackStrikeTicks = a.AttackPhase.StrikeTicks,
        AttackRecoveryTicks = a.AttackPhase.RecoveryTicks,
        AttackDirX = a.AttackPhase.DirX,
        AttackDirZ = a.AttackPhase.DirZ,
        FacingDirection = new Vector3(a.FacingX, 0f, a.FacingZ),
        EquippedWeaponType = a.WeaponType,
    };
}

/// <summary>
/// The simulation's own ambient waves. Every caller switches them off before the first step (the
/// match runs its own waves), so this stand-in keeps only the switch and the message event.
/// </summary>
public sealed class WaveSystem
{
    public bool IsActive { get; set; } = true;

#pragma warning disable CS0067 // raised only by the ambient waves no caller runs
    public event Action<GameMessageEvent>? GameMessage;
#pragma warning restore CS0067
}

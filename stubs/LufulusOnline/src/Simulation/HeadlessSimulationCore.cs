// Stand-in for the outside LufulusOnline simulation (its fixed-step core: commands, movement, combat, AI, skills, hash): written from its callers in 009.
using CombatCore.Animation;
using CombatCore.Attacks;
using CombatCore.Damage;
using CombatCore.Geometry;
using CombatCore.Status;
using LufulusOnline.Shared;
using LufulusOnline.Shared.AI;
using LufulusOnline.Shared.GameData;
using LufulusOnline.Shared.Logging;
using LufulusOnline.Simulation.AI;
using LufulusOnline.Simulation.Building;
using LufulusOnline.Simulation.Combat;
using LufulusOnline.Simulation.Core;
using LufulusOnline.Simulation.Input;
using LufulusOnline.Simulation.Logging;
using LufulusOnline.Simulation.Simulation;
using LufulusOnline.Simulation.Snapshot;
using LufulusOnline.Simulation.World;
using NVector2 = System.Numerics.Vector2;

namespace LufulusOnline.Simulation.Headless;

/// <summary>
/// A deterministic fixed-step world: commands apply on their tick (tick order, then enqueue order),
/// mutations at the start of the next step; every step moves players and creatures inside their
/// arena, runs swings, skills, shots, statuses and damage, then publishes a state hash and a snapshot.
/// </summary>
public sealed class HeadlessSimulationCore : IDisposable
{
    public const float RunMultiplier = 1.6f;
    public const float RunDrainPerSecond = 18f;
    public const float JumpSeconds = 0.5f;
    public const float JumpPeakMeters = 0.6f;
    public const float ArrowSpeed = 26f;
    public const float ArrowRange = 18f;
    /// <summary>Dead creatures stay in snapshots this long (for the client's corpse) before they are cleared away.</summary>
    public const int CorpseTicks = 50;
    /// <summary>How many creatures may be mid-swing at one target at once.</summary>
    public const int MaxAttackersPerTarget = 3;

    private readonly object _gate = new();
    private readonly List<(ICommand Command, long Order)> _inputs = [];
    private readonly List<Action> _mutations = [];
    private readonly ulong _seed;
    private readonly bool _armyCombat;
    private long _order;
    private bool _disposed;

    public HeadlessSimulationCore(ulong seed, int tickRate, bool enableArmyCombat)
    {
        _seed = seed;
        _armyCombat = enableArmyCombat;
        TickRate = tickRate > 0 ? tickRate : SimulationConstants.DefaultTickRate;
        Context = new SimulationContext(GameContentLoader.Current.CopyForSimulation(), ArenaLayoutBuilder.Build());
        Systems = new SimulationSystems(Context, TickRate, seed);
        LastStateHash = Hash();
    }

    public int TickRate { get; }
    public SimulationContext Context { get; }
    public SimulationSystems Systems { get; }
    public int CurrentTick => Context.CurrentTick;
    public ulong LastStateHash { get; private set; }

    public event Action<int, ulong>? StateHashGenerated;
    public event Action<WorldStateSnapshot>? SnapshotGenerated;

    public void EnqueueInput(ICommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        lock (_gate)
            _inputs.Add((command, _order++));
    }

    public void EnqueueMutation(Action mutation)
    {
        ArgumentNullException.ThrowIfNull(mutation);
        lock (_gate)
            _mutations.Add(mutation);
    }

    /// <summary>The player with this id, created alive in the first arena's centre when new.</summary>
    public PlayerEntity EnsurePlayer(int playerId, string name)
    {
        var player = Context.GetPlayerIfExists(playerId);
        if (player != null)
            return player;
        player = new PlayerEntity(playerId);
        var center = Context.MultiArena?.GetArenaCenter(0) ?? default;
        player.X = center.X;
        player.Y = center.Z;
        Context.AddPlayer(player);
        return player;
    }

    public void Step(int ticks = 1)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        for (var i = 0; i < ticks; i++)
            StepOnce();
    }

    private void StepOnce()
    {
        var tick = ++Context.CurrentTick;
        Action[] mutations;
        (ICommand Command, long Order)[] due;
        lock (_gate)
        {
            mutations = _mutations.ToArray();
            _mutations.Clear();
            due = _inputs.Where(input => input.Command.Tick <= tick)
                .OrderBy(input => input.Command.Tick).ThenBy(input => input.Order).ToArray();
            _inputs.RemoveAll(input => input.Command.Tick <= tick);
        }
        foreach (var mutation in mutations)
            mutation();
        Systems.Damage.Flush(tick);
        foreach (var (command, _) in due)
            Apply(command, tick);

        Systems.StatusEffect.Update(tick);
        foreach (var player in Context.GetAllPlayers())
            UpdatePlayer(player, tick);
        foreach (var agent in Context.GetAllAgents())
            UpdateAgent(agent, tick);
        SeparateAgents();
        UpdateProjectiles(tick);
        UpdateCasts(tick);
        Systems.Damage.Flush(tick);
        foreach (var agent in Context.GetAllAgents().Where(a => !a.IsAlive && tick - a.DiedTick > CorpseTicks).ToArray())
            Context.RemoveAgent(agent.EntityId);

        LastStateHash = Hash();
        StateHashGenerated?.Invoke(tick, LastStateHash);
        SnapshotGenerated?.Invoke(Systems.Snapshot.BuildSnapshot(false, false));
    }

    // ---- commands ------------------------------------------------------------------------

    private void Apply(ICommand command, int tick)
    {
        switch (command)
        {
            case MoveCommand move when Context.GetPlayerIfExists(move.PlayerId) is { IsAlive: true } player:
                // The arena camera looks along the world axes, so camera-relative axes are world axes.
                var (mx, mz) = ClampLength(move.MoveX, move.MoveZ);
                player.MoveX = mx;
                player.MoveZ = mz;
                player.Running = move.Run;
                if (move.Jump && !player.IsAirborne)
                    player.JumpStartTick = tick;
                break;
            case SelectClassInputCommand select when Context.GetPlayerIfExists(select.PlayerId) is { } player:
                SelectClass(player, select.ClassId, select.SkillLoadout);
                break;
            case CastSkillInputCommand cast when Context.GetPlayerIfExists(cast.PlayerId) is { } player:
                TryCast(player, cast.HotbarSlot, cast.TargetX, cast.TargetZ, tick);
                break;
            case MeleeAttackCommand attack when Context.GetPlayerIfExists(attack.PlayerId) is { } player:
                TryAttack(player, attack, tick);
                break;
            case RespawnCommand respawn when Context.GetPlayerIfExists(respawn.PlayerId) is { IsAlive: false } player:
                player.IsAlive = true;
                player.Health = player.MaxHealth;
                player.Energy = player.MaxEnergy;
                player.Status = StatusEffectComponent.Create();
                player.AttackPhase.Cancel(tick);
                break;
            case SpawnCreatureCommand spawn:
                SpawnAgent(spawn.TemplateId, spawn.ArenaIndex, spawn.X, spawn.Z, spawn.Level, tick);
                break;
            case SetAgentMoraleCommand morale when Context.GetAgentIfExists(morale.EntityId) is { IsAlive: true } agent:
                var brain = agent.Agent;
                brain.Morale = morale.FactorQ8 / 256f;
                brain.FocusEntityId = morale.FocusEntityId;
                brain.FocusExpiresTick = morale.ExpiresTick;
                agent.Agent = brain;
                break;
        }
    }

    private void SelectClass(PlayerEntity player, string classId, IReadOnlyList<int>? loadout)
    {
        if (!Context.GameData.TryGetClass(classId, out var definition) || definition == null)
        {
            SimLogger.Log(LogLevel.Warning, $"player {player.PlayerId}: unknown class '{classId}'");
            return;
        }
        player.MaxHealth = definition.BaseStats.GetValueOrDefault("MaxHealth", 100f);
        player.Health = player.IsAlive ? player.MaxHealth : 0f;
        player.MaxEnergy = definition.BaseStats.GetValueOrDefault("MaxEnergy", 100f);
        player.Energy = player.MaxEnergy;
        player.AttackPower = definition.BaseStats.GetValueOrDefault("Attack", 10f);
        player.MoveSpeed = definition.BaseStats.GetValueOrDefault("MoveSpeed", 4f);
        player.EnergyRegen = definition.ResourceRegen.GetValueOrDefault("EnergyRegen", 5f);
        player.HealthRegen = definition.ResourceRegen.GetValueOrDefault("HealthRegen", 0f);
        // AttackSpeed above 1 shortens the windup and recovery of the class's weapon swing.
        var attackSpeed = Math.Clamp(definition.BaseStats.GetValueOrDefault("AttackSpeed", 1f), 0.25f, 4f);
        var timing = AttackStateComponent.Default;
        player.AttackPhase.WindupTicks = Math.Max(1, (int)MathF.Round(timing.WindupTicks / attackSpeed));
        player.AttackPhase.RecoveryTicks = Math.Max(1, (int)MathF.Round(timing.RecoveryTicks / attackSpeed));
        player.Skills = (loadout ?? definition.StartingSkills).Take(5).ToArray();
        player.SkillReadyTick = new int[5];
        player.Weapon = definition.Weapon;
        player.SecondaryWeapon = definition.SecondaryWeapon;
        player.Stance = definition.Weapon == WeaponType.Bow ? WeaponStance.Ranged : WeaponStance.Melee;
        player.OffhandTemplateId = definition.OffhandTemplateId;
        player.ArmorTemplateId = definition.ArmorTemplateId;
        player.HelmetTemplateId = definition.HelmetTemplateId;
    }

    private void TryAttack(PlayerEntity player, MeleeAttackCommand command, int tick)
    {
        if (!player.IsAlive || player.AttackPhase.InProgress || player.CastingId != 0 || player.Status.IsAttackBlocked())
            return;
        var (dx, dz) = Direction(command.DirectionX, command.DirectionZ, player.FacingX, player.FacingZ);
        player.AimX = player.FacingX = dx;
        player.AimZ = player.FacingZ = dz;
        player.AttackPhase.Begin(tick, dx, dz);
        player.LastAttackCommitTick = tick;
        player.SwingHitsPlayers = command.CrossedLines;
        (player.StrideX, player.StrideZ) = ClampLength(command.StrideX, command.StrideZ, 1.5f);
        player.Preset = player.Stance == WeaponStance.Ranged
            ? CombatAnimationPreset.BowDraw
            : command.Style switch
            {
                AttackStyleId.Thrust => CombatAnimationPreset.Thrust,
                AttackStyleId.Cleave => CombatAnimationPreset.Cleave,
                _ => CombatAnimationPreset.Slash,
            };
    }

    // ---- players -------------------------------------------------------------------------

    private void UpdatePlayer(PlayerEntity player, int tick)
    {
        if (!player.IsAlive)
            return;
        // A stun loses the windup, as it does for creatures.
        if (player.Status.IsAttackBlocked() && player.AttackPhase.Phase == AttackPhase.AttackWindup)
            player.AttackPhase.Cancel(tick);
        if (player.AttackPhase.InProgress && player.AttackPhase.Advance(tick))
            PlayerStrike(player);

        var moving = !player.Status.IsMovementBlocked() && (player.MoveX != 0f || player.MoveZ != 0f);
        var running = moving && player.Running && player.Energy > 0f;
        var speed = player.MoveSpeed * (running ? RunMultiplier : 1f) * player.Status.GetSpeedMultiplier()
                    * (player.AttackPhase.InProgress || player.CastingId != 0 ? 0.5f : 1f);
        player.VelocityX = moving ? player.MoveX * speed : 0f;
        player.VelocityZ = moving ? player.MoveZ * speed : 0f;
        player.X += player.VelocityX / TickRate;
        player.Y += player.VelocityZ / TickRate;
        KeepInside(player);
        if (moving)
            (player.FacingX, player.FacingZ) = Direction(player.MoveX, player.MoveZ, player.FacingX, player.FacingZ);

        var energy = running ? player.Energy - RunDrainPerSecond / TickRate : player.Energy + player.EnergyRegen / TickRate;
        player.Energy = Math.Clamp(energy, 0f, player.MaxEnergy);
        player.Health = MathF.Min(player.MaxHealth, player.Health + player.HealthRegen / TickRate);

        if (player.IsAirborne)
        {
            var t = (tick - player.JumpStartTick) / (JumpSeconds * TickRate);
            if (t >= 1f)
            {
                player.JumpStartTick = -1;
                player.JumpHeight = 0f;
            }
            else
            {
                player.JumpHeight = 4f * JumpPeakMeters * t * (1f - t);
            }
        }
    }

    private void PlayerStrike(PlayerEntity player)
    {
        var dirX = player.AttackPhase.DirX;
        var dirZ = player.AttackPhase.DirZ;
        if (player.Stance == WeaponStance.Ranged)
        {
            Launch(player, player.X + dirX * 0.6f, player.Y + dirZ * 0.6f, dirX, dirZ, ArrowSpeed, ArrowRange,
                player.AttackPower, DamageType.Physical, 0f, 0);
            return;
        }
        if (player.StrideX != 0f || player.StrideZ != 0f)
        {
            player.X += player.StrideX;
            player.Y += player.StrideZ;
            KeepInside(player);
        }
        var origin = new NVector2(player.X, player.Y);
        var direction = new NVector2(dirX, dirZ);
        foreach (var target in Context.LivingIn(player.ArenaIndex).ToArray())
        {
            if (target == player || (target.Team == player.Team && !(player.SwingHitsPlayers && target is PlayerEntity)))
                continue;
            if (MeleeGeometry.HitsBaseline(origin, direction, new NVector2(target.GroundX, target.GroundZ), target.Radius))
                Systems.Damage.QueueStrike(player, target.Id, player.AttackPower, canCrit: true);
        }
    }

    // ---- skills --------------------------------------------------------------------------

    private bool TryCast(PlayerEntity player, int slot, float targetX, float targetZ, int tick)
    {
        if (!player.IsAlive || player.CastingId != 0 || player.AttackPhase.InProgress || player.Status.IsAttackBlocked())
            return false;
        if (slot < 0 || slot >= player.Skills.Length || slot >= player.SkillReadyTick.Length || tick < player.SkillReadyTick[slot])
            return false;
        if (!Context.GameData.TryGetSkill(player.Skills[slot], out var skill) || skill == null || skill.Kind != SkillKind.Active)
            return false;
        var cost = skill.EnergyCost > 0f ? player.MaxEnergy * skill.EnergyCost / 100f : skill.ManaCost;
        if (player.Energy < cost)
            return false;
        if (skill.WeaponRequirement == SkillWeaponRequirement.RequireAny && player.Stance != WeaponStance.Ranged)
            return false;

        player.Energy -= cost;
        player.SkillReadyTick[slot] = tick + Math.Max(1, (int)(skill.CooldownSeconds * TickRate));
        var (dirX, dirZ) = Direction(targetX - player.X, targetZ - player.Y, player.FacingX, player.FacingZ);
        var distance = MathF.Sqrt((targetX - player.X) * (targetX - player.X) + (targetZ - player.Y) * (targetZ - player.Y));
        (float X, float Z) target = skill.TargetMode switch
        {
            SkillTargetMode.Self => (player.X, player.Y),
            SkillTargetMode.Direction => (player.X + dirX * skill.Range, player.Y + dirZ * skill.Range),
            _ => distance > skill.Range ? (player.X + dirX * skill.Range, player.Y + dirZ * skill.Range) : (targetX, targetZ),
        };
        player.FacingX = player.AimX = dirX;
        player.FacingZ = player.AimZ = dirZ;
        var castTicks = Math.Max(0, (int)(skill.CastTimeSeconds * TickRate));
        var cast = new SkillCastEntity
        {
            CastId = Context.NextCastId++,
            CasterId = player.PlayerId,
            SkillId = skill.Id,
            TargetX = target.X,
            TargetZ = target.Z,
            DirectionX = skill.TargetMode == SkillTargetMode.Self ? 0f : dirX,
            DirectionZ = skill.TargetMode == SkillTargetMode.Self ? 0f : dirZ,
            Radius = skill.Radius,
            StartTick = tick,
            HitTick = tick + castTicks,
            EndTick = tick + castTicks + TickRate / 2,
        };
        Context.Casts.Add(cast);
        player.CastingId = cast.CastId;
        player.Preset = skill.EffectType switch
        {
            SkillEffectType.Heal => CombatAnimationPreset.Channel,
            SkillEffectType.WeaponSwap => CombatAnimationPreset.ThrowItem,
            SkillEffectType.Taunt => CombatAnimationPreset.ShieldBash,
            SkillEffectType.Dash => CombatAnimationPreset.GroundPlunge,
            SkillEffectType.Blink => CombatAnimationPreset.MagicPulse,
            _ when player.Stance == WeaponStance.Ranged => CombatAnimationPreset.BowDraw,
            _ => CombatAnimationPreset.MagicBurst,
        };
        return true;
    }

    private void UpdateCasts(int tick)
    {
        foreach (var cast in Context.Casts.ToArray())
        {
            if (cast.Resolved || tick < cast.HitTick)
                continue;
            cast.Resolved = true;
            var caster = Context.GetPlayerIfExists(cast.CasterId);
            if (caster == null || !caster.IsAlive || caster.CastingId != cast.CastId)
                continue;
            caster.CastingId = 0;
            if (Context.GameData.TryGetSkill(cast.SkillId, out var skill) && skill != null)
                ResolveCast(caster, cast, skill, tick);
        }
        Context.Casts.RemoveAll(cast => cast.Resolved && tick >= cast.EndTick);
    }

    private void ResolveCast(PlayerEntity caster, SkillCastEntity cast, SkillDefinition skill, int tick)
    {
        var statusTicks = (int)(skill.StatusSeconds * TickRate);
        switch (skill.EffectType)
        {
            case SkillEffectType.Heal:
                caster.Health = MathF.Min(caster.MaxHealth, caster.Health + skill.HealAmount);
                ApplySkillStatus(caster, caster, skill, tick);
                break;
            case SkillEffectType.WeaponSwap:
                if (caster.SecondaryWeapon != WeaponType.Unarmed)
                {
                    (caster.Weapon, caster.SecondaryWeapon) = (caster.SecondaryWeapon, caster.Weapon);
                    caster.Stance = caster.Weapon == WeaponType.Bow ? WeaponStance.Ranged : WeaponStance.Melee;
                }
                break;
            case SkillEffectType.Taunt:
                foreach (var agent in Context.GetAllAgents())
                {
                    if (!agent.IsAlive || agent.ArenaIndex != caster.ArenaIndex || agent.TeamId == caster.Team
                        || Distance(agent.X, agent.Z, caster.X, caster.Y) > skill.Radius + agent.Radius)
                        continue;
                    var brain = agent.Agent;
                    brain.FocusEntityId = caster.PlayerId;
                    brain.FocusExpiresTick = tick + Math.Max(TickRate, statusTicks);
                    agent.Agent = brain;
                }
                ApplySkillStatus(caster, caster, skill, tick);
                break;
            case SkillEffectType.Dash:
                var hit = new HashSet<int>();
                var steps = (int)MathF.Ceiling(skill.Range / 0.25f);
                for (var i = 0; i < steps; i++)
                {
                    var beforeX = caster.X;
                    var beforeZ = caster.Y;
                    caster.X += cast.DirectionX * 0.25f;
                    caster.Y += cast.DirectionZ * 0.25f;
                    KeepInside(caster);
                    foreach (var target in Enemies(caster))
                    {
                        if (Distance(target.GroundX, target.GroundZ, caster.X, caster.Y) <= skill.Radius + target.Radius && hit.Add(target.Id))
                            HitWithSkill(caster, target, skill, tick);
                    }
                    if (MathF.Abs(caster.X - beforeX) + MathF.Abs(caster.Y - beforeZ) < 0.05f)
                        break;
                }
                cast.TargetX = caster.X;
                cast.TargetZ = caster.Y;
                break;
            case SkillEffectType.Blink:
                caster.X = cast.TargetX;
                caster.Y = cast.TargetZ;
                KeepInside(caster);
                cast.TargetX = caster.X;
                cast.TargetZ = caster.Y;
                if (skill.Damage > 0f)
                    Blast(caster, caster.X, caster.Y, skill.Radius, skill, tick);
                break;
            default:
                if (skill.ProjectileSpeed > 0f)
                {
                    var range = MathF.Max(0.5f, Distance(cast.TargetX, cast.TargetZ, caster.X, caster.Y));
                    Launch(caster, caster.X, caster.Y, cast.DirectionX, cast.DirectionZ, skill.ProjectileSpeed, range,
                        skill.Damage, skill.DamageType, skill.Radius, skill.Id);
                }
                else if (skill.TargetMode == SkillTargetMode.Direction)
                {
                    // A line from the caster to the end of its reach, Radius to either side.
                    var start = new NVector2(caster.X, caster.Y);
                    var end = new NVector2(cast.TargetX, cast.TargetZ);
                    foreach (var target in Enemies(caster).ToArray())
                    {
                        var reach = skill.Radius + target.Radius;
                        if (MeleeGeometry.DistanceSqPointToSegment(new NVector2(target.GroundX, target.GroundZ), start, end) <= reach * reach)
                            HitWithSkill(caster, target, skill, tick);
                    }
                }
                else
                {
                    Blast(caster, cast.TargetX, cast.TargetZ, skill.Radius, skill, tick);
                }
                break;
        }
    }

    private void Blast(CombatEntity source, float x, float z, float radius, SkillDefinition? skill, int tick,
        float damage = 0f)
    {
        foreach (var target in Enemies(source).ToArray())
        {
            if (Distance(target.GroundX, target.GroundZ, x, z) > radius + target.Radius)
                continue;
            if (skill != null)
                HitWithSkill(source, target, skill, tick);
            else
                Systems.Damage.QueueStrike(source, target.Id, damage, canCrit: false);
        }
    }

    private void HitWithSkill(CombatEntity source, CombatEntity target, SkillDefinition skill, int tick)
    {
        if (skill.Damage > 0f)
            Systems.Damage.QueueStrike(source, target.Id, skill.Damage, canCrit: true);
        ApplySkillStatus(source, target, skill, tick);
    }

    private void ApplySkillStatus(CombatEntity source, CombatEntity target, SkillDefinition skill, int tick)
    {
        var ticks = (int)(skill.StatusSeconds * TickRate);
        if (skill.Status != StatusEffectType.None && ticks > 0)
            Systems.StatusEffect.ApplyEffect(target.Id, source.Id, skill.Status, ticks, skill.StatusMagnitude, tick);
    }

    private IEnumerable<CombatEntity> Enemies(CombatEntity source)
    {
        foreach (var entity in Context.LivingIn(source.ArenaIndex))
        {
            if (entity.Team != source.Team)
                yield return entity;
        }
    }

    // ---- shots ---------------------------------------------------------------------------

    private void Launch(CombatEntity owner, float x, float z, float dirX, float dirZ, float speed, float range,
        float damage, DamageType type, float blastRadius, int skillId)
    {
        Context.Projectiles.Add(new ProjectileEntity
        {
            ProjectileId = Context.NextProjectileId++,
            OwnerId = owner.Id,
            TeamId = owner.Team,
            ArenaIndex = owner.ArenaIndex,
            X = x,
            Z = z,
            VelocityX = dirX * speed,
            VelocityZ = dirZ * speed,
            Damage = damage * owner.Status.GetDamageDealtMultiplier(),
            DamageType = type,
            MaxDistance = range,
            BlastRadius = blastRadius,
            SkillId = skillId,
        });
    }

    private void UpdateProjectiles(int tick)
    {
        foreach (var shot in Context.Projectiles.ToArray())
        {
            var stepX = shot.VelocityX / TickRate;
            var stepZ = shot.VelocityZ / TickRate;
            var length = MathF.Sqrt(stepX * stepX + stepZ * stepZ);
            shot.X += stepX;
            shot.Z += stepZ;
            shot.Traveled += length;
            CombatEntity? struck = null;
            foreach (var entity in Context.LivingIn(shot.ArenaIndex))
            {
                if (entity.Team != shot.TeamId && Distance(entity.GroundX, entity.GroundZ, shot.X, shot.Z) <= entity.Radius + 0.35f)
                {
                    struck = entity;
                    break;
                }
            }
            var arena = Context.ArenaOf(shot.ArenaIndex);
            var spent = shot.Traveled >= shot.MaxDistance || (arena != null && !arena.IsOpen(shot.X, shot.Z, 0f));
            if (struck == null && !spent)
                continue;
            Context.Projectiles.Remove(shot);
            var owner = Context.Find(shot.OwnerId);
            SkillDefinition? skill = null;
            if (shot.SkillId != 0)
                Context.GameData.TryGetSkill(shot.SkillId, out skill);
            if (shot.BlastRadius > 0f)
            {
                var source = owner ?? struck;
                if (source == null)
                    continue;
                foreach (var target in Context.LivingIn(shot.ArenaIndex).ToArray())
                {
                    if (target.Team == shot.TeamId || Distance(target.GroundX, target.GroundZ, shot.X, shot.Z) > shot.BlastRadius + target.Radius)
                        continue;
                    Systems.Damage.QueueDamage(target.Id, shot.OwnerId, shot.Damage, shot.DamageType, false);
                    if (skill != null && owner != null)
                        ApplySkillStatus(owner, target, skill, tick);
                }
            }
            else if (struck != null)
            {
                Systems.Damage.QueueDamage(struck.Id, shot.OwnerId, shot.Damage, shot.DamageType, false);
                if (skill != null && owner != null)
                    ApplySkillStatus(owner, struck, skill, tick);
            }
        }
    }

    // ---- creatures -----------------------------------------------------------------------

    private void SpawnAgent(int templateId, int arenaIndex, float x, float z, int level, int tick)
    {
        if (!Context.GameData.TryGetCreature(templateId, out var definition) || definition == null)
        {
            SimLogger.Log(LogLevel.Warning, $"spawn of unknown creature template {templateId} ignored");
            return;
        }
        var scale = 1f + 0.1f * Math.Max(0, level - 1);
        var arena = Context.MultiArena == null ? 0 : Math.Clamp(arenaIndex, 0, Context.MultiArena.Arenas.Length - 1);
        var agent = new AgentEntity(Context.NextAgentId++, SimulationConstants.CreatureTeam, templateId)
        {
            ArenaIndex = arena,
            X = x,
            Z = z,
            MaxHealth = MathF.Max(1f, definition.MaxHealth * scale),
            Radius = Math.Clamp(0.5f * definition.CollisionRadiusFactor, 0.25f, 2.5f),
            AttackDamage = definition.AttackDamage * scale,
            DamageType = definition.DamageType,
            WeaponType = definition.WeaponType,
            LeashRange = definition.Ai.LeashRange,
            FleeHealthRatio = definition.Ai.NeverFleeOverride ? 0f : definition.Ai.FleeHealthRatio,
            SpecialAbility = definition.Ai.SpecialAbility ?? "",
            AbilityCooldownTicks = Math.Max(1, definition.Ai.AbilityCooldownTicks),
        };
        agent.Health = agent.MaxHealth;
        KeepInside(agent);
        agent.HomeX = agent.X;
        agent.HomeZ = agent.Z;
        var attack = AttackStateComponent.Default;
        if (definition.AttackWindupTicks > 0)
            attack.WindupTicks = definition.AttackWindupTicks;
        if (definition.AttackRecoveryTicks > 0)
            attack.RecoveryTicks = definition.AttackRecoveryTicks;
        agent.AttackPhase = attack;
        var brain = AIAgentComponent.CreateWaveEnemy(definition.AttackRange, definition.Ai.AggroRange, definition.MoveSpeed);
        if (definition.Ai.AttackCooldownTicks > 0)
            brain.AttackCooldownTicks = definition.Ai.AttackCooldownTicks;
        // A fresh creature takes a breath before its first swing and half a cooldown before its ability.
        brain.NextAttackTick = tick + TickRate / 2;
        brain.NextAbilityTick = tick + agent.AbilityCooldownTicks / 2;
        agent.Agent = brain;
        var center = Context.MultiArena?.GetArenaCenter(arena) ?? default;
        (agent.FacingX, agent.FacingZ) = Direction(center.X - agent.X, center.Z - agent.Z, 0f, 1f);
        Context.AddAgent(agent);
    }

    private void UpdateAgent(AgentEntity agent, int tick)
    {
        if (!agent.IsAlive)
            return;
        var brain = agent.Agent;
        if (agent.Status.IsAttackBlocked())
        {
            // Stunned: the windup is lost and the body stands.
            if (agent.AttackPhase.Phase is AttackPhase.AttackWindup or AttackPhase.StrikeWindup)
            {
                agent.AttackPhase.Cancel(tick);
                agent.SlamPending = false;
            }
            brain.State = AIState.Combat;
            agent.Agent = brain;
            return;
        }
        if (agent.AttackPhase.InProgress)
        {
            if (agent.AttackPhase.Advance(tick))
                AgentStrike(agent, Context.Find(brain.TargetEntityId));
            brain.State = agent.AttackPhase.InProgress ? AIState.Attacking : AIState.Combat;
            agent.Agent = brain;
            return;
        }

        var focused = brain.FocusEntityId != 0 && brain.FocusExpiresTick > tick
                      && Context.Find(brain.FocusEntityId) is { IsAlive: true } focus && focus.Team != agent.TeamId
                      && focus.ArenaIndex == agent.ArenaIndex;
        var target = focused ? Context.Find(brain.FocusEntityId) : Nearest(agent);
        if (target == null)
        {
            brain.TargetEntityId = 0;
            var home = Distance(agent.X, agent.Z, agent.HomeX, agent.HomeZ);
            brain.State = home > 1f ? AIState.Leash : AIState.Idle;
            if (home > 1f)
                MoveToward(agent, agent.HomeX, agent.HomeZ, brain.MoveSpeed);
            agent.Agent = brain;
            return;
        }
        brain.TargetEntityId = target.Id;
        var distance = Distance(agent.X, agent.Z, target.GroundX, target.GroundZ);
        var aggression = Math.Clamp(brain.Morale <= 0f ? 1f : brain.Morale, 0.5f, 1.5f);

        if (agent.FleeHealthRatio > 0f && agent.Health < agent.MaxHealth * agent.FleeHealthRatio)
        {
            brain.State = AIState.Flee;
            MoveToward(agent, agent.X * 2f - target.GroundX, agent.Z * 2f - target.GroundZ, brain.MoveSpeed);
        }
        else if (Distance(agent.X, agent.Z, agent.HomeX, agent.HomeZ) > agent.LeashRange && agent.LeashRange > 0f)
        {
            brain.State = AIState.Leash;
            brain.TargetEntityId = 0;
            MoveToward(agent, agent.HomeX, agent.HomeZ, brain.MoveSpeed);
        }
        else if (distance <= Reach(agent, brain, target) * 0.9f)
        {
            (agent.FacingX, agent.FacingZ) = Direction(target.GroundX - agent.X, target.GroundZ - agent.Z, agent.FacingX, agent.FacingZ);
            brain.State = AIState.Combat;
            // Only a few swing at one body at a time; the rest of the pack waits its turn.
            if (_armyCombat && tick >= brain.NextAttackTick && AttackersOn(target.Id) < MaxAttackersPerTarget)
            {
                agent.SlamPending = agent.SpecialAbility == "GroundSlam" && tick >= brain.NextAbilityTick;
                if (agent.SlamPending)
                    brain.NextAbilityTick = tick + agent.AbilityCooldownTicks;
                agent.Preset = agent.SlamPending ? CombatAnimationPreset.GroundPlunge : PresetFor(agent.WeaponType, IsRanged(agent, brain));
                agent.AttackPhase.Begin(tick, agent.FacingX, agent.FacingZ);
                brain.State = AIState.Attacking;
                var swing = agent.AttackPhase.WindupTicks + agent.AttackPhase.StrikeTicks + agent.AttackPhase.RecoveryTicks;
                brain.NextAttackTick = tick + swing + (int)(brain.AttackCooldownTicks / aggression);
            }
        }
        else
        {
            brain.State = focused ? AIState.Possessed : distance > brain.AggroRange ? AIState.Wander : AIState.Chase;
            var pace = brain.State == AIState.Wander ? 0.5f : aggression;
            // Melee creatures close in to arm's length, well inside their reach; shooters hold at range.
            var stopAt = IsRanged(agent, brain)
                ? brain.AttackRange * 0.8f
                : MathF.Min(Reach(agent, brain, target) * 0.7f, agent.Radius + target.Radius + 0.6f);
            MoveToward(agent, target.GroundX, target.GroundZ, brain.MoveSpeed * pace, stopAt);
        }
        agent.Agent = brain;
    }

    private void AgentStrike(AgentEntity agent, CombatEntity? target)
    {
        var direction = new NVector2(agent.AttackPhase.DirX, agent.AttackPhase.DirZ);
        var origin = new NVector2(agent.X, agent.Z) + direction * BodyOffset(agent);
        if (agent.SlamPending)
        {
            agent.SlamPending = false;
            Blast(agent, agent.X, agent.Z, 3f + agent.Radius, null, CurrentTick, agent.AttackDamage * 1.5f);
            return;
        }
        var range = agent.Agent.AttackRange;
        if (IsRanged(agent, agent.Agent))
        {
            Launch(agent, agent.X, agent.Z, agent.AttackPhase.DirX, agent.AttackPhase.DirZ, ArrowSpeed * 0.7f, range + 2f,
                agent.AttackDamage, agent.DamageType, 0f, 0);
            return;
        }
        foreach (var victim in Enemies(agent).ToArray())
        {
            if (MeleeGeometry.IsTargetInAiMeleeCapsule(origin, direction, new NVector2(victim.GroundX, victim.GroundZ), range, victim.Radius))
                Systems.Damage.QueueStrike(agent, victim.Id, agent.AttackDamage, canCrit: false);
        }
    }

    private int AttackersOn(int targetId)
    {
        var count = 0;
        foreach (var other in Context.GetAllAgents())
        {
            if (other.IsAlive && other.AttackPhase.InProgress && other.Agent.TargetEntityId == targetId)
                count++;
        }
        return count;
    }

    /// <summary>Bows, and anything that attacks from 4 m or more, shoot instead of swinging.</summary>
    private static bool IsRanged(AgentEntity agent, AIAgentComponent brain)
        => agent.WeaponType == WeaponType.Bow || brain.AttackRange >= 4f;

    /// <summary>How much a body is wider than the 0.5 m the AI melee capsule is tuned for.</summary>
    private static float BodyOffset(AgentEntity agent) => MathF.Max(0f, agent.Radius - 0.5f);

    private static float Reach(AgentEntity agent, AIAgentComponent brain, CombatEntity target)
        => IsRanged(agent, brain)
            ? brain.AttackRange
            : MeleeGeometry.ResolveAiMeleeForwardReach(brain.AttackRange, target.Radius) + BodyOffset(agent);

    private static CombatAnimationPreset PresetFor(WeaponType weapon, bool ranged) => weapon switch
    {
        WeaponType.Unarmed when !ranged => CombatAnimationPreset.Punch,
        WeaponType.Spear => CombatAnimationPreset.Thrust,
        WeaponType.Axe => CombatAnimationPreset.Cleave,
        WeaponType.Bow => CombatAnimationPreset.BowDraw,
        _ when ranged => CombatAnimationPreset.MagicBurst,
        _ => CombatAnimationPreset.Slash,
    };

    private CombatEntity? Nearest(AgentEntity agent)
    {
        CombatEntity? best = null;
        var bestDistance = float.MaxValue;
        foreach (var entity in Enemies(agent))
        {
            var distance = Distance(agent.X, agent.Z, entity.GroundX, entity.GroundZ);
            if (distance < bestDistance)
            {
                best = entity;
                bestDistance = distance;
            }
        }
        return best;
    }

    private void MoveToward(AgentEntity agent, float x, float z, float speed, float stopAt = 0f)
    {
        if (agent.Status.IsMovementBlocked())
            return;
        var dx = x - agent.X;
        var dz = z - agent.Z;
        var distance = MathF.Sqrt(dx * dx + dz * dz);
        if (distance <= MathF.Max(stopAt, 0.01f))
            return;
        var step = MathF.Min(distance - stopAt, speed * agent.Status.GetSpeedMultiplier() / TickRate);
        agent.FacingX = dx / distance;
        agent.FacingZ = dz / distance;
        var fromX = agent.X;
        var fromZ = agent.Z;
        agent.X += agent.FacingX * step;
        agent.Z += agent.FacingZ * step;
        KeepInside(agent);
        // Pressed flat against a pillar or cover: step sideways (the side fixed by the id) to get round it.
        if (Distance(agent.X, agent.Z, fromX, fromZ) < step * 0.3f)
        {
            var side = agent.EntityId % 2 == 0 ? 1f : -1f;
            agent.X += -agent.FacingZ * side * step;
            agent.Z += agent.FacingX * side * step;
            KeepInside(agent);
        }
    }

    /// <summary>Pushes overlapping creatures apart, and creatures off players.</summary>
    private void SeparateAgents()
    {
        var agents = Context.GetAllAgents();
        for (var i = 0; i < agents.Count; i++)
        {
            var a = agents[i];
            if (!a.IsAlive)
                continue;
            for (var j = i + 1; j < agents.Count; j++)
            {
                var b = agents[j];
                if (!b.IsAlive || b.ArenaIndex != a.ArenaIndex)
                    continue;
                Push(a, b, 0.5f);
            }
            foreach (var player in Context.GetAllPlayers())
            {
                if (player.IsAlive && player.ArenaIndex == a.ArenaIndex)
                    Push(player, a, 1f);
            }
            KeepInside(a);
        }
    }

    /// <summary>Moves <paramref name="b"/> (and <paramref name="a"/> by 1 - share) out of overlap.</summary>
    private static void Push(CombatEntity a, CombatEntity b, float share)
    {
        var dx = b.GroundX - a.GroundX;
        var dz = b.GroundZ - a.GroundZ;
        var minimum = a.Radius + b.Radius;
        var distanceSq = dx * dx + dz * dz;
        if (distanceSq >= minimum * minimum)
            return;
        var distance = MathF.Sqrt(distanceSq);
        // Bodies on the same spot part along a direction fixed by their ids.
        if (distance < 1e-4f)
        {
            var angle = (a.Id * 7919 + b.Id * 104729) % 360 * MathF.PI / 180f;
            (dx, dz, distance) = (MathF.Cos(angle), MathF.Sin(angle), 1f);
        }
        var overlap = minimum - distance;
        b.GroundX += dx / distance * overlap * share;
        b.GroundZ += dz / distance * overlap * share;
        if (share < 1f)
        {
            a.GroundX -= dx / distance * overlap * (1f - share);
            a.GroundZ -= dz / distance * overlap * (1f - share);
        }
    }

    // ---- shared --------------------------------------------------------------------------

    private void KeepInside(CombatEntity entity)
    {
        var arena = Context.ArenaOf(entity.ArenaIndex);
        if (arena == null)
            return;
        (entity.GroundX, entity.GroundZ) = arena.Resolve(entity.GroundX, entity.GroundZ, entity.Radius);
    }

    private static float Distance(float ax, float az, float bx, float bz)
        => MathF.Sqrt((ax - bx) * (ax - bx) + (az - bz) * (az - bz));

    private static (float X, float Z) Direction(float x, float z, float fallbackX, float fallbackZ)
    {
        var length = MathF.Sqrt(x * x + z * z);
        if (length > 1e-4f)
            return (x / length, z / length);
        length = MathF.Sqrt(fallbackX * fallbackX + fallbackZ * fallbackZ);
        return length > 1e-4f ? (fallbackX / length, fallbackZ / length) : (0f, 1f);
    }

    private static (float X, float Z) ClampLength(float x, float z, float maximum = 1f)
    {
        if (!float.IsFinite(x) || !float.IsFinite(z))
            return (0f, 0f);
        var length = MathF.Sqrt(x * x + z * z);
        return length > maximum ? (x / length * maximum, z / length * maximum) : (x, z);
    }

    /// <summary>FNV-1a over the seed, the tick and every body's id, life, position and health.</summary>
    private ulong Hash()
    {
        var hash = 14695981039346656037UL;
        void Mix(int value)
        {
            for (var shift = 0; shift < 32; shift += 8)
            {
                hash ^= (byte)(value >> shift);
                hash *= 1099511628211UL;
            }
        }
        Mix((int)_seed);
        Mix((int)(_seed >> 32));
        Mix(Context.CurrentTick);
        foreach (var player in Context.GetAllPlayers())
        {
            Mix(player.PlayerId);
            Mix(player.IsAlive ? 1 : 0);
            Mix(BitConverter.SingleToInt32Bits(player.X));
            Mix(BitConverter.SingleToInt32Bits(player.Y));
            Mix(BitConverter.SingleToInt32Bits(player.Health));
            Mix(BitConverter.SingleToInt32Bits(player.Energy));
        }
        foreach (var agent in Context.GetAllAgents())
        {
            Mix(agent.EntityId);
            Mix(agent.IsAlive ? 1 : 0);
            Mix(BitConverter.SingleToInt32Bits(agent.X));
            Mix(BitConverter.SingleToInt32Bits(agent.Z));
            Mix(BitConverter.SingleToInt32Bits(agent.Health));
        }
        Mix(Context.Projectiles.Count);
        return hash;
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        StateHashGenerated = null;
        SnapshotGenerated = null;
        lock (_gate)
        {
            _inputs.Clear();
            _mutations.Clear();
        }
    }
}

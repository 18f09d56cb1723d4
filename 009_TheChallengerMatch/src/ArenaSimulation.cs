using CombatCore.Damage;
using CombatCore.Status;
using LufulusOnline.Shared.Events;
using LufulusOnline.Shared.GameData;
using LufulusOnline.Shared.Navigation;
using LufulusOnline.Simulation;
using LufulusOnline.Simulation.AI;
using LufulusOnline.Simulation.Combat;
using LufulusOnline.Simulation.Headless;
using LufulusOnline.Simulation.Input;
using LufulusOnline.Simulation.Snapshot;
using LufulusOnline.Simulation.World;
using TheChallenger.Match.Pilots;

namespace TheChallenger.Match;

/// <summary>
/// The arena match's Simulation: the game's own <see cref="HeadlessSimulationCore"/> (shared
/// command pipeline + deterministic fixed tick + state hash), continuously fed snapshots,
/// exposing every primitive the wave director needs and nothing more.
/// </summary>
public sealed class ArenaSimulation : IDisposable
{
    /// <summary>
    /// 50 ticks per second: a skill with a 1.5 s cooldown becomes 75 ticks.
    /// </summary>
    public const int TickRate = 50; // Lufulus' fixed tick (Simulation/Match/GameSimulation.DefaultTickRateHz).

    private readonly HeadlessSimulationCore _core;

    public ArenaSimulation(ulong seed, bool enableArmyCombat = true)
    {
        var contentDirectory = Path.Combine(AppContext.BaseDirectory, "GameData", "Phase1");
        ContentLoaded = GameContentLoader.TryLoadPhase1Content(contentDirectory, out var message);
        ContentMessage = message;
        _core = new HeadlessSimulationCore(seed, TickRate, enableArmyCombat);
        // Core events are forwarded through this class so callers never subscribe to the core
        // directly.
        _core.StateHashGenerated += (tick, hash) => StateHashGenerated?.Invoke(tick, hash);
        _core.SnapshotGenerated += OnSnapshotGenerated;
        _core.Systems.Wave.GameMessage += (GameMessageEvent gameMessage) => PlayerFeedback?.Invoke(gameMessage.TargetPlayerId, gameMessage.Message);
    }

    public bool ContentLoaded { get; }
    public string ContentMessage { get; }
    public int CurrentTick => _core.CurrentTick;
    public ulong LastStateHash => _core.LastStateHash;
    public event Action<int, ulong>? StateHashGenerated;
    public event Action<WorldStateSnapshot>? SnapshotGenerated;
    public event Action<ICommand>? CommandEnqueued;
    /// <summary>The latest full snapshot, refreshed every tick (see the snapshot pipeline smoke).</summary>
    public WorldStateSnapshot? LastSnapshot { get; private set; }
    /// <summary>
    /// Routes a pilot's steering through the arena's own walkability grid: A* waypoints
    /// around the walls its straight line to the target would cross, hold while a
    /// dash-blocking corridor is still being walked. Grids are built lazily per arena
    /// from the live layout and cached - walls never move mid-life.
    /// </summary>
    public PilotIntent NavigatePilot(int arenaIndex, PilotUnit self, PilotIntent intent)
    {
        // Grids are cached per arena index and routes per pilot id; neither is cleared while this
        // instance lives.
        if (!_pilotGrids.TryGetValue(arenaIndex, out var grid))
        {
            var layout = _core.Context.MultiArena;
            var arena = layout?.Arenas[arenaIndex];
            // With no layout or arena at that index, the intent passes through unrouted.
            if (arena == null)
                return intent;
            grid = new NavigationGrid(cellSize: 1f, arena, characterRadius: 0.8f, layout!.GetArenaCenter(arenaIndex));
            _pilotGrids[arenaIndex] = grid;
        }
        if (!_pilotRoutes.TryGetValue(self.Id, out var route))
            _pilotRoutes[self.Id] = route = new PilotNavigation();
        return route.Steer(CurrentTick, self, intent, grid.IsWalkable,
            (start, goal) => grid.FindPath(start, goal));
    }

    public bool PilotHasFiringLane(int arenaIndex, PilotUnit self, PilotUnit target)
    {
        var grid = _core.Context.GetGridForArena(arenaIndex);
        // Without a grid the lane counts as clear.
        if (grid == null)
            return true;
        var dx = target.X - self.X;
        var dz = target.Z - self.Z;
        var distance = MathF.Sqrt(dx * dx + dz * dz);
        // Samples every 0.5 units along the line and skips half a unit at each end, so walls under
        // either unit are ignored; targets within 1 unit are always clear.
        for (var t = 0.5f; t < distance - 0.5f; t += 0.5f)
        {
            if (!grid.IsWalkable(self.X + dx * t / distance, self.Z + dz * t / distance))
                return false;
        }
        return true;
    }

    /// <summary>Adds a command to the executed stream (used by the relationship-worker bridge).</summary>
    public void Enqueue(ICommand command)
    {
        CommandEnqueued?.Invoke(command);
        _core.EnqueueInput(command);
    }
    /// <summary>
    /// Ids start at 1 and are handed out in order, never reused.
    /// </summary>
    public int NextCommandId() => _nextCommandId++;
    private int _nextCommandId = 1;
    private readonly Dictionary<int, NavigationGrid> _pilotGrids = new();
    private readonly Dictionary<int, PilotNavigation> _pilotRoutes = new();

    /// <summary>Queues an authoritative mutation to apply on the next real tick.</summary>
    public void EnqueueMutation(Action mutation) => _core.EnqueueMutation(mutation);

    /// <summary>Turns off the game's own ambient wave spawning.</summary>
    public void SuppressAmbientWaves() => _core.Systems.Wave.IsActive = false;

    /// <summary>The linked Simulation core's identity (for the version-mismatch startup check).</summary>
    public static string SimCoreToken
        => typeof(HeadlessSimulationCore).Assembly.ManifestModule.ModuleVersionId.ToString("N");

    public static int DefaultAttackWindupTicks => AttackStateComponent.Default.WindupTicks;

    /// <summary>The arena's actual circle - ring creatures and muster follow the real geometry, not a guess.</summary>
    public ArenaGeometry GetArenaGeometry(int arenaIndex)
    {
        var layout = _core.Context.MultiArena;
        if (layout == null)
            return ArenaGeometry.Default with { ArenaIndex = arenaIndex };
        // Out-of-range indices are clamped to the first or last arena.
        var index = Math.Clamp(arenaIndex, 0, layout.Arenas.Length - 1);
        var center = layout.GetArenaCenter(index);
        var arena = layout.Arenas[index];
        // Falls back to half the arena's size when the arena entry is null.
        var halfX = arena?.MovementBounds.X ?? layout.ArenaSizes[index] * 0.5f;
        var halfZ = arena?.MovementBounds.Y ?? layout.ArenaSizes[index] * 0.5f;
        return new ArenaGeometry(index, center.X, center.Z, halfX, halfZ);
    }

    /// <summary>The game's definition ids (GameData/Phase1/classes.json), for pilot brain selection.</summary>
    public IReadOnlyList<string> AvailableClasses
    {
        get
        {
            var ids = new List<string>(_core.Context.GameData.Classes.Keys);
            ids.Sort(StringComparer.OrdinalIgnoreCase);
            return ids;
        }
    }

    /// <summary>Registers an event's clone under its fresh template; spawns then resolve normally.</summary>
    public void RegisterCreature(CreatureDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        _core.Context.GameData.RegisterCreature(definition);
    }

    /// <summary>
    /// Removes every creature that stepped outside the event's own arena (a pursuer that
    /// has chased someone into the adjacent circle) immediately - before the death sweep,
    /// so they never produce queued XP/coins or leak between neighbouring matches.
    /// Players and pilots are never touched. Returns how many were removed.
    /// </summary>
    public int SweepForeignCreatures(ArenaGeometry arena)
    {
        var agents = _core.Context.GetAllAgents();
        List<int>? leftovers = null;
        for (var i = 0; i < agents.Count; i++)
        {
            var agent = agents[i];
            // Team ids 0 and 1 are skipped, so players and pilots are never removed here.
            if (agent.TeamId is ArenaTeams.Players or ArenaTeams.Creatures)
                continue;
            // A 6-unit slack lets creatures on the rim stay put; only those clearly outside are
            // removed.
            if (arena.Contains(agent.X, agent.Z, radiusSlack: 6f))
                continue;
            (leftovers ??= new List<int>()).Add(agent.EntityId);
        }
        if (leftovers == null)
            return 0;
        // Removal happens after the scan so the agent list is not changed while it is being
        // walked.
        foreach (var entityId in leftovers)
            _core.Context.RemoveAgent(entityId);
        return leftovers.Count;
    }

    /// <summary>
    /// Adds the player to this arena when the match starts (not at connect time - players
    /// sit in the lobby until it begins - and not across an arena swap, which has no
    /// emptiness gate), placing them on a spawn point of the arena.
    /// </summary>
    public void SeatPlayerInArena(int playerId, string username, int arenaIndex, int seatOrdinal)
    {
        // Runs as a mutation so the seat is applied on the next real tick, not mid-step.
        _core.EnqueueMutation(() =>
        {
            _core.EnsurePlayer(playerId, username);
            var player = _core.Context.GetPlayerIfExists(playerId);
            var layout = _core.Context.MultiArena;
            if (player == null || layout == null)
                return;
            var safeArena = Math.Clamp(arenaIndex, 0, layout.Arenas.Length - 1);
            var spawns = layout.GetSpawnPointsForArena(safeArena);
            // Seats wrap around the spawn points with a modulo: with 3 spawns, seat ordinal 4 gets
            // spawn 1. With no spawns the player goes to the arena centre.
            var spawn = spawns.Count > 0 ? spawns[Math.Abs(seatOrdinal) % spawns.Count] : layout.GetArenaCenter(safeArena);
            player.X = spawn.X;
            // The player's Y field holds the ground Z coordinate.
            player.Y = spawn.Z;
            player.ArenaIndex = safeArena;
        });
    }

    /// <summary>Teleports a human racer (early-start movement helper); pilots move themselves.</summary>
    public void RepositionPlayer(int playerId, float x, float z)
    {
        _core.EnqueueMutation(() =>
        {
            var player = _core.Context.GetPlayerIfExists(playerId);
            if (player == null)
                return;
            player.X = x;
            player.Y = z;
        });
    }

    public void Step(int ticks = 1) => _core.Step(ticks);
    public bool TryGetCreature(int creatureTemplateId, out CreatureDefinition? creature)
        => _core.Context.GameData.TryGetCreature(creatureTemplateId, out creature);

    /// <summary>
    /// The pilot-visible kit for a class definition id: resources and its castable skills
    /// with real ranges/cooldowns from the content catalog, nothing else (in particular no
    /// creature stats). False for an unknown class id.
    /// </summary>
    public bool TryDescribeClassKit(string classId, out PilotKit kit)
    {
        kit = new PilotKit();
        var catalog = _core.Context.GameData;
        ClassDefinition? definition = null;
        // Class ids are matched case-insensitively, in step with the sorted AvailableClasses list.
        foreach (var (id, candidate) in catalog.Classes)
        {
            if (string.Equals(id, classId, StringComparison.OrdinalIgnoreCase))
            {
                definition = candidate;
                break;
            }
        }
        if (definition == null)
            return false;
        var maxEnergy = definition.BaseStats.GetValueOrDefault("MaxEnergy", 100f);
        var energyRegen = definition.ResourceRegen.GetValueOrDefault("EnergyRegen", 5f);
        var skills = new List<PilotSkill>();
        // Only the first five starting skills are read, matching DescribeHotbar; each keeps its
        // hotbar index i.
        for (var i = 0; i < definition.StartingSkills.Length && i < HotbarSlot.Count; i++)
        {
            // Skills the catalog lacks and non-active skills are skipped, leaving gaps in slot
            // numbering.
            if (!catalog.TryGetSkill(definition.StartingSkills[i], out var skill) || skill == null)
                continue;
            if (skill.Kind != SkillKind.Active)
                continue;
            skills.Add(new PilotSkill(
                skill.Id, i,
                skill.TargetMode switch
                {
                    SkillTargetMode.Self => PilotTargetMode.Self,
                    SkillTargetMode.Direction => PilotTargetMode.Direction,
                    _ => PilotTargetMode.Point
                },
                skill.EffectType switch
                {
                    SkillEffectType.Heal when skill.TargetMode == SkillTargetMode.Self => PilotSkillRole.SelfBuff,
                    SkillEffectType.WeaponSwap => PilotSkillRole.WeaponSwap,
                    SkillEffectType.Taunt => PilotSkillRole.Taunt,
                    _ => skill.Damage > 0f && skill.TargetMode != SkillTargetMode.Self
                        ? PilotSkillRole.Damage
                        : PilotSkillRole.Unused
                },
                skill.Range, skill.Radius,
                Math.Max(1, (int)(skill.CooldownSeconds * TickRate)),
                Math.Max(0, (int)(skill.CastTimeSeconds * TickRate)),
                skill.EnergyCost > 0f ? maxEnergy * skill.EnergyCost / 100f : skill.ManaCost,
                skill.WeaponRequirement == SkillWeaponRequirement.RequireAny));
        }
        kit = new PilotKit
        {
            ClassId = definition.Id,
            Skills = skills,
            MaxEnergy = maxEnergy,
            EnergyRegenPerSecond = energyRegen,
        };
        return true;
    }

    /// <summary>
    /// The class definition's active-skill hotbar exactly as the game's HUD/input layer
    /// reads it: the first five active skills resolved through the catalog, in hotbar
    /// order. Pilots have no input, but the abilities a class advertises are the
    /// catalog's, not wave crate content's.
    /// </summary>
    public IReadOnlyList<HotbarSlot> DescribeHotbar(string classId)
    {
        var catalog = _core.Context.GameData;
        var slots = new List<HotbarSlot>();
        foreach (var (id, definition) in catalog.Classes)
        {
            if (!string.Equals(id, classId, StringComparison.OrdinalIgnoreCase))
                continue;
            for (var index = 0; index < definition.StartingSkills.Length && index < HotbarSlot.Count; index++)
            {
                if (catalog.TryGetSkill(definition.StartingSkills[index], out var skill)
                    && skill != null && skill.Kind == SkillKind.Active)
                    slots.Add(new HotbarSlot(index, skill.Name));
            }
            break;
        }
        return slots;
    }

    /// <summary>
    /// Deals direct damage (no hit events) through the Simulation's own damage
    /// system, with no source entity.
    /// </summary>
    public void QueueDamage(int targetEntityId, float damage)
    {
        // Zero or negative damage is dropped before anything is queued.
        if (damage <= 0f)
            return;
        _core.EnqueueMutation(() =>
            _core.Systems.Damage.QueueDamage(
                targetEntityId, sourceEntityId: 0, damage,
                CombatCore.Damage.DamageType.Physical, isDamageOverTime: false));
    }

    /// <summary>
    /// Applies an authoritatively-owned status (Mark/Taunt/Root/Shield/Dot...) from a host
    /// event, using the Simulation's own status policy - effect kinds, stat modifiers and
    /// the snare rule all behave exactly as for game-applied statuses.
    /// </summary>
    public void ApplyStatus(int targetEntityId, StatusEffectType type, int durationTicks, float magnitude)
    {
        // Zero duration or None type is a no-op.
        if (durationTicks <= 0 || type == StatusEffectType.None)
            return;
        _core.EnqueueMutation(() =>
            _core.Systems.StatusEffect.ApplyEffect(
                targetEntityId, sourceEntityId: 0, type, durationTicks,
                magnitude, _core.CurrentTick));
    }

    /// <summary>
    /// Tunes one content-spawned creature's attack pacing through the Simulation's own
    /// attack components (mutations must go through the mediator - never a direct write
    /// into the context while the Simulation is stepping). Windup/recovery in ticks;
    /// <paramref name="cooldownFactor"/> scales the event-tier cooldown (1.0 = leave as
    /// the backend configured it). Safe after death and for the player entity (no-op).
    /// </summary>
    public void SetAttackTiming(int agentEntityId, int windupTicks, int recoveryTicks, float cooldownFactor)
    {
        _core.EnqueueMutation(() =>
        {
            var agent = _core.Context.GetAgentIfExists(agentEntityId);
            if (agent == null)
                return;
            var attack = agent.AttackPhase;
            // Windup and recovery are floored at 1 tick.
            attack.WindupTicks = Math.Max(1, windupTicks);
            attack.RecoveryTicks = Math.Max(1, recoveryTicks);
            // The components are copied, changed and written back; writing into the copy alone
            // would change nothing.
            agent.AttackPhase = attack;
            var behaviour = agent.Agent;
            // Cooldown scales the default wave-enemy cooldown rather than the agent's current one,
            // so repeat calls never compound. For example, 40 ticks times 1.5 gives 60.
            behaviour.AttackCooldownTicks = Math.Max(1,
                (int)MathF.Round(
                    AIAgentComponent.CreateWaveEnemy(1.35f, 15f, 3.5f).AttackCooldownTicks * cooldownFactor));
            agent.Agent = behaviour;
        });
    }

    public event Action<int, int, float, bool>? DamageDealt
    {
        add => _core.Systems.Damage.DamageDealt += value;
        remove => _core.Systems.Damage.DamageDealt -= value;
    }
    public event Action<int, int>? EntityDied
    {
        add => _core.Systems.Damage.EntityDied += value;
        remove => _core.Systems.Damage.EntityDied -= value;
    }

    /// <summary>A player's own wave-status text (the kill prompt), so the pilot logs it.</summary>
    public event Action<int, string>? PlayerFeedback;

    /// <summary>Builds a snapshot on demand; the pipeline also fires <see cref="SnapshotGenerated"/> every tick.</summary>
    public WorldStateSnapshot BuildSnapshot(bool includeArenaLayout = false, bool includeGridSnapshot = false)
        => _core.Systems.Snapshot.BuildSnapshot(includeArenaLayout, includeGridSnapshot);

    private void OnSnapshotGenerated(WorldStateSnapshot snapshot)
    {
        LastSnapshot = snapshot;
        SnapshotGenerated?.Invoke(snapshot);
    }

    public void Dispose()
    {
        // Unsubscribes before disposing the core so no snapshot arrives afterwards.
        _core.SnapshotGenerated -= OnSnapshotGenerated;
        _core.Dispose();
    }
}

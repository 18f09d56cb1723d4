/*
 * Mirrors arena activity into a RelationshipWorker. The constructor subscribes to the simulation's
 * snapshot, damage and death events. Each snapshot reconciles the set of living, in-arena entities
 * with what the worker knows and reports spawns and departures. Damage and deaths are forwarded
 * only for entities in that set. OnTickCompleted pumps the worker on a fixed cadence. Dispose
 * unsubscribes from all three events and disposes the worker, so the binding owns it.
 */
using LufulusOnline.Simulation.Simulation;
using LufulusOnline.Simulation.Snapshot;

using TheChallenger.Match.Social;

namespace TheChallenger.Match.Social;

/// <summary>
/// Opt-in bridge between the fixed-step arena kernel and the behind-the-tick
/// relationship worker. It feeds observed world facts into RelationshipEngine,
/// pumps that engine on its own cadence, then hands authoritative back the
/// tiny morale command. No behavioral branch rereads engine state afterward.
/// </summary>
public sealed class ArenaSocialBinding : IDisposable
{
    public const int DefaultCadenceTicks = 5;

    private readonly ArenaSimulation                        _simulation;
    private readonly ArenaGeometry                          _arena;
    private readonly RelationshipWorker                     _worker;
    private readonly int                                    _cadenceTicks;
    /// <summary>
    /// These are the entity ids currently reported to the worker as spawned; ids are added and
    /// removed only alongside worker notifications.
    /// </summary>
    private readonly HashSet<int>                           _known = new();
    private readonly HashSet<int>                           _seenScratch = new();
    private readonly List<int>                              _departedScratch = new();
    /// <summary>
    /// Holds the last seen max health per known entity, used to turn damage into a percentage.
    /// </summary>
    private readonly Dictionary<int, float>                 _maxHealth = new();

    public ArenaSocialBinding(ArenaSimulation simulation,
                              ArenaGeometry   arena,
                              RelationshipWorker worker,
                              int             cadenceTicks = DefaultCadenceTicks)
    {
        _simulation = simulation ?? throw new ArgumentNullException(nameof(simulation));
        _arena      = arena;
        _worker     = worker ?? throw new ArgumentNullException(nameof(worker));
        // Values below 1 become 1, which pumps on every tick and keeps the modulus valid.
        _cadenceTicks = Math.Max(1, cadenceTicks);
        _simulation.SnapshotGenerated += OnSnapshot;
        _simulation.DamageDealt       += OnDamageDealt;
        _simulation.EntityDied        += OnEntityDied;
    }

    public RelationshipWorker Worker => _worker;

    public void OnTickCompleted(int tick)
    {
        // With the default of 5, the worker pumps on ticks 0, 5, 10 and so on.
        if ((tick % _cadenceTicks) == 0) _worker.Pump(tick);
    }

    private void OnSnapshot(WorldStateSnapshot snapshot)
    {
        var seen = _seenScratch; seen.Clear();
        foreach (var player in snapshot.Players)
        {
            if (!player.IsAlive || !_arena.Contains(player.X, player.Y)) continue;
            seen.Add(player.PlayerId);
            _maxHealth[player.PlayerId] = player.MaxHealth;
            // A player id is reported as a spawn only the first time it enters the known set;
            // later snapshots just refresh its max health.
            if (_known.Add(player.PlayerId)) _worker.ObserveSpawn(player.PlayerId, teamId: ArenaTeams.Players, isPlayer: true);
        }
        foreach (var agent in snapshot.Agents)
        {
            // Only player- and creature-team agents are tracked; agents of other teams are never
            // reported.
            if (!agent.IsAlive || agent.TeamId is not (ArenaTeams.Players or ArenaTeams.Creatures) || !_arena.Contains(agent.X, agent.Z)) continue;
            seen.Add(agent.EntityId);
            _maxHealth[agent.EntityId] = agent.MaxHealth;
            if (_known.Add(agent.EntityId)) _worker.ObserveSpawn(agent.EntityId, agent.TeamId);
        }

        // Departures are collected first because removing from _known while enumerating it would
        // throw.
        var departed = _departedScratch; departed.Clear();
        foreach (var knownEntity in _known)
            if (!seen.Contains(knownEntity)) departed.Add(knownEntity);
        foreach (var entityId in departed)
        {
            // An entity that leaves the arena or dies is despawned here. If it appears again, it
            // is reported as a fresh spawn.
            _known.Remove(entityId);
            _maxHealth.Remove(entityId);
            _worker.ObserveDespawn(entityId);
        }
    }

    private void OnDamageDealt(int targetId, int sourceId, float amount, bool wasCritical)
    {
        if (!_known.Contains(sourceId) || !_known.Contains(targetId)) return;
        _worker.ObserveDamage(sourceId, targetId, amount,
            _maxHealth.GetValueOrDefault(targetId));
    }

    private void OnEntityDied(int deadEntityId, int killerEntityId)
    {
        if (!_known.Contains(deadEntityId)) return;
        // An untracked killer is passed as 0, so the worker records the death without a kill
        // signal.
        _worker.ObserveDeath(_known.Contains(killerEntityId) ? killerEntityId : 0, deadEntityId);
        _known.Remove(deadEntityId);
        _maxHealth.Remove(deadEntityId);
    }

    public void Dispose()
    {
        _simulation.SnapshotGenerated -= OnSnapshot;
        _simulation.DamageDealt       -= OnDamageDealt;
        _simulation.EntityDied        -= OnEntityDied;
        _worker.Dispose();
    }
}

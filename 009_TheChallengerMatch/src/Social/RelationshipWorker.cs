/*
 * Turns arena facts into a relationship model and derives morale commands from it. Spawns define
 * ally or hostile relationships in both directions against every tracked entity, by team. Damage
 * and deaths are recorded as signals. Each Pump advances the engine by a fixed step and, in
 * ascending id order, publishes a SetAgentMoraleCommand for each non-player entity whose last
 * attacker is still tracked and yields a hint.
 */
using LufulusOnline.Simulation.Input;

using RelationshipEngine;
using RelationshipEngine.Core;
using RelationshipEngine.Social;

namespace TheChallenger.Match.Social;

/// <summary>
/// Converts relationship thresholds into the existing authoritative morale
/// command. The engine is advisory; the simulation tick applies the command
/// through established Lufulus command ordering and state hashing.
/// </summary>
public sealed class RelationshipWorker : IDisposable
{
    /// <summary>
    /// Each pump advances the model by this fixed step, however many ticks separate pumps.
    /// </summary>
    private static readonly TimeSpan AdvanceStep = TimeSpan.FromMilliseconds(100);

    private readonly Action<ICommand>              _publish;
    private readonly Func<int>                      _nextCommandId;
    private readonly int                            _commandLeadTicks;
    /// <summary>
    /// The TTL is the number of ticks between a command's start tick and its expiry tick.
    /// </summary>
    private readonly int                            _moraleTtlTicks;
    private readonly SocialRelationshipEngine       _engine = new(
        SocialRelationshipEnginePresets.CreateServerWave());
    /// <summary>
    /// Keys of this map define the tracked entities; every other collection is kept consistent with
    /// it.
    /// </summary>
    private readonly Dictionary<int, int>           _teams = new();
    /// <summary>
    /// Maps each victim to its most recent attacker, overwritten on every hit.
    /// </summary>
    private readonly Dictionary<int, int>           _lastAttacker = new();
    /// <summary>
    /// These are entities spawned as players, which never receive morale commands and are never
    /// chosen as a focus.
    /// </summary>
    private readonly HashSet<int>                   _players = new();
    private readonly List<int>                      _emitScratch = new(64);

    public RelationshipWorker(Action<ICommand> publish,
                              Func<int> nextCommandId,
                              int commandLeadTicks = 2,
                              int moraleTtlTicks = 25)
    {
        _publish = publish ?? throw new ArgumentNullException(nameof(publish));
        _nextCommandId = nextCommandId ?? throw new ArgumentNullException(nameof(nextCommandId));
        // The lead is at least 1 and the TTL at least 2.
        _commandLeadTicks = Math.Max(1, commandLeadTicks);
        _moraleTtlTicks = Math.Max(2, moraleTtlTicks);
    }

    public int PublishedCommandCount { get; private set; }
    public int TrackedEntityCount => _teams.Count;

    public void ObserveSpawn(int entityId, int teamId, bool isPlayer = false)
    {
        // A repeated spawn for a tracked id is ignored.
        if (!_teams.TryAdd(entityId, teamId)) return;
        if (isPlayer) _players.Add(entityId);
        // Relationships are defined in both directions: same team gives Ally, any other team gives
        // Hostile.
        foreach (var (otherId, otherTeam) in _teams)
        {
            if (otherId == entityId) continue;
            var state = otherTeam == teamId ? RelationshipStateType.Ally
                                            : RelationshipStateType.Hostile;
            _engine.DefineRelationship((ulong)entityId, (ulong)otherId, state);
            _engine.DefineRelationship((ulong)otherId, (ulong)entityId, state);
        }
    }

    public void ObserveDespawn(int entityId)
    {
        if (!_teams.Remove(entityId)) return;
        _players.Remove(entityId);
        _lastAttacker.Remove(entityId);
        _engine.RemoveEntity((ulong)entityId);
    }

    public bool TryGetHint(int selfId, int otherId,
                           out RelationshipBehaviorHint hint)
    {
        hint = default;
        return _teams.ContainsKey(selfId) && _teams.ContainsKey(otherId)
            && _engine.TryCalculateHint((ulong)selfId, (ulong)otherId, null, out hint);
    }

    public void ObserveDamage(int attackerId, int victimId,
                              float amount, float victimMaxHealth)
    {
        if (!_teams.ContainsKey(attackerId) || !_teams.ContainsKey(victimId)
            || attackerId == victimId) return;
        // Damage is recorded as a percentage of max health: 25 damage against 200 max health
        // records 12.5. Without a positive max health, the raw amount is used.
        float percent = victimMaxHealth > 0f ? amount / victimMaxHealth * 100f : amount;
        _engine.RecordSignal(new AttackSignal((ulong)attackerId, (ulong)victimId, percent, "melee"));
        _lastAttacker[victimId] = attackerId;
    }

    public void ObserveDeath(int killerId, int victimId)
    {
        if (!_teams.ContainsKey(victimId)) return;
        if (killerId != 0 && _teams.ContainsKey(killerId))
            _engine.RecordSignal(new DeathSignal((ulong)killerId, (ulong)victimId, "combat"));
        // The victim is marked dead before it is removed from the engine and from every local map.
        _engine.UpdateEntityStatus((ulong)victimId, StatusTag.Dead);
        _teams.Remove(victimId);
        _players.Remove(victimId);
        _lastAttacker.Remove(victimId);
        _engine.RemoveEntity((ulong)victimId);
    }

    /// <summary>
    /// Advance the advisory model. Both the simulation thread and this
    /// method consume SimulationTick; the worker does not sample wall time.
    /// Iteration order is normalized before any engine-fed command is emitted.
    /// </summary>
    public void Pump(int currentTick)
    {
        // With nothing tracked, the engine is not advanced at all.
        if (_teams.Count == 0) return;
        _engine.Advance(AdvanceStep);
        _emitScratch.Clear();
        _emitScratch.AddRange(_teams.Keys);
        // Sorting fixes the emission order, and so the order of command ids, regardless of
        // dictionary ordering.
        _emitScratch.Sort();
        foreach (int self in _emitScratch)
        {
            if (_players.Contains(self) || !_lastAttacker.TryGetValue(self, out int attacker)
                || !_teams.ContainsKey(attacker)
                || !_engine.TryCalculateHint((ulong)self, (ulong)attacker, null, out var hint)) continue;
            // The factor is 256 times a clamped multiplier. With Confidence 0.8 and Avoidance 0.2,
            // the multiplier is 1 + 0.5 × 0.6 = 1.3, which gives round(332.8) = 333.
            int serializedFactor = (int)MathF.Round(
                Math.Clamp(1f + 0.5f * (hint.Confidence - hint.Avoidance),
                           0.5f, 1.5f) * 256f);
            // This second clamp keeps the value within 128 to 384, matching multipliers of 0.5 to
            // 1.5, before the ushort cast.
            ushort factor = (ushort)Math.Clamp(serializedFactor, 128, 384);
            // Focus names the attacker only when the hint says to attack and the attacker is not a
            // player; otherwise it is 0.
            int focus = hint.ShouldAttack() && !_players.Contains(attacker) ? attacker : 0;
            // At tick 100 with the defaults, the command applies at tick 102 and expires at tick
            // 127. Each command consumes one new id.
            _publish(new SetAgentMoraleCommand(
                currentTick + _commandLeadTicks, self, factor, focus,
                currentTick + _commandLeadTicks + _moraleTtlTicks,
                _nextCommandId()));
            PublishedCommandCount++;
        }
    }

    public void Dispose() => _engine.Dispose();
}

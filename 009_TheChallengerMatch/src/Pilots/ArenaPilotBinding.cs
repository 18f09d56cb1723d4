/*
 * Drives bot-controlled player seats once per decision cadence. When any seat is due, it rebuilds
 * the enemy list from the simulation's last snapshot and picks one shared focus target. For each
 * due seat that is alive, it then rebuilds that seat's allies, assembles a PilotView and asks the
 * seat's brain for an intent. The intent is passed through the simulation's navigation, announced
 * through IntentDecided and turned into world commands. The scratch lists are reused across ticks
 * and seats, so their contents reflect only the most recent rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using CombatCore.Attacks;

using LufulusOnline.Simulation.AI;
using LufulusOnline.Simulation.Input;
using LufulusOnline.Simulation.Simulation;
using LufulusOnline.Simulation.Snapshot;

using RelationshipEngine.Social;

using TheChallenger.Match.Social;

namespace TheChallenger.Match.Pilots;

/// <summary>
/// Drives bot-piloted seats: on each due decision tick it builds a view from
/// the latest snapshot, lets the seat's BotPilotBrain decide, steers the
/// intent through the simulation's navigation and issues it as move, cast
/// and attack commands.
/// </summary>
public sealed class ArenaPilotBinding
{
    private readonly ArenaSimulation               _simulation;
    private readonly SimArenaWorld                 _world;
    private readonly RelationshipWorker            _hints;
    /// <summary>
    /// Seats run in list order each tick. AdoptSeat keeps this list sorted by seat id, while
    /// RegisterSeat appends in call order.
    /// </summary>
    private readonly List<PilotSeatState>          _seats = new();
    /// <summary>
    /// Both scratch lists are handed to every view built in a tick rather than fresh lists. The
    /// ally list is cleared and refilled for each due seat.
    /// </summary>
    private readonly List<PilotUnit>               _enemyScratch = new();
    private readonly List<PilotUnit>               _allyScratch  = new();

    public ArenaPilotBinding(ArenaSimulation simulation,
                             SimArenaWorld   world,
                             RelationshipWorker? hints)
    {
        _simulation = simulation ?? throw new ArgumentNullException(nameof(simulation));
        _world      = world      ?? throw new ArgumentNullException(nameof(world));
        // Null is allowed here; PickFocusTarget then skips the hint lookup and uses only the
        // lowest-health rule.
        _hints      = hints;
    }

    public void RegisterSeat(int seatId, PilotKit kit, PilotDifficulty difficulty) =>
        _seats.Add(new PilotSeatState(seatId, new BotPilotBrain(kit, difficulty), difficulty));

    /// <summary>
    /// Hand an existing husk to a script pilot without respawning it. The
    /// brain takes over at the next decision tick. False for a seat that
    /// already has a pilot.
    /// </summary>
    public bool AdoptSeat(int seatId, PilotKit kit, PilotDifficulty difficulty)
    {
        // The insertion index is the count of existing seats with a lower id. For seats [1, 3, 5],
        // adopting 4 gives at = 2 and the list [1, 3, 4, 5].
        int at = 0;
        foreach (var seat in _seats)
        {
            if (seat.SeatId == seatId) return false;
            if (seat.SeatId < seatId) at++;
        }
        var state = new PilotSeatState(seatId, new BotPilotBrain(kit, difficulty), difficulty);
        // Keep tick-order iteration deterministic regardless of adoption order.
        _seats.Insert(at, state);
        return true;
    }

    public int SeatCount => _seats.Count;
    public int CommandsIssued { get; private set; }

    /// <summary>
    /// Fires once per due decision per seat with the view and the navigated
    /// intent.
    /// </summary>
    public event Action<int, PilotView, PilotIntent>? IntentDecided;

    public void OnTickCompleted(int tick, bool breather,
                                IReadOnlyList<ArenaTelegraph>? telegraphs = null)
    {
        // No work is done before the first snapshot exists.
        if (_seats.Count == 0 || _simulation.LastSnapshot is null) return;
        bool anyDue = false;
        // Each seat has its own cadence: with a cadence of 3, that seat decides on ticks 0, 3, 6
        // and so on. The cadence is a divisor, so it must be nonzero.
        for (int i = 0; i < _seats.Count; i++)
            if (tick % _seats[i].Difficulty.DecisionCadenceTicks == 0) { anyDue = true; break; }
        if (!anyDue) return;

        var snapshot = _simulation.LastSnapshot;
        BuildEnemies(snapshot);
        // The focus target is computed once per tick and shared by every seat; 0 means there are
        // no enemies.
        int focusTarget = _enemyScratch.Count > 0 ? PickFocusTarget() : 0;

        foreach (var seat in _seats)
        {
            if (tick % seat.Difficulty.DecisionCadenceTicks != 0) continue;
            // A seat whose player is missing or dead skips this decision but keeps its brain.
            if (!TryFindSelf(snapshot, seat.SeatId, out var self, out var rangedStance)) continue;
            BuildAllies(snapshot, seat.SeatId);
            var view = new PilotView
            {
                Tick = tick,
                Telegraphs = telegraphs ?? Array.Empty<ArenaTelegraph>(),
                Self = self, RangedStance = rangedStance,
                OccludedEnemies = _enemyScratch
                    .Where(enemy => !_simulation.PilotHasFiringLane(
                        _world.Arena.ArenaIndex, self, enemy))
                    .Select(enemy => enemy.Id).ToHashSet(),
                ActionInProgress = snapshot.Players
                    .First(player => player.PlayerId == seat.SeatId).IsAttacking,
                Enemies = _enemyScratch, Allies = _allyScratch,
                FocusTargetId = focusTarget,
                RallyX = _world.Arena.CenterX, RallyZ = _world.Arena.CenterZ,
                Breather = breather,
                ArenaCenterX = _world.Arena.CenterX, ArenaCenterZ = _world.Arena.CenterZ,
                ArenaHalfExtentX = _world.Arena.HalfExtentX,
                ArenaHalfExtentZ = _world.Arena.HalfExtentZ,
            };
            // The order matters: the brain decides, navigation may reshape the intent, and
            // listeners then see exactly what is issued.
            var intent = seat.Brain.Decide(view);
            intent = _simulation.NavigatePilot(_world.Arena.ArenaIndex, self, intent);
            IntentDecided?.Invoke(seat.SeatId, view, intent);
            Issue(seat.SeatId, in intent);
        }
    }

    private void Issue(int seatId, in PilotIntent intent)
    {
        // A move is issued on every decision, so CommandsIssued grows by one or two per decision.
        _world.IssueMove(seatId, intent.MoveX, intent.MoveZ, intent.Run, jump: false);
        CommandsIssued++;
        // A cast slot of zero or more takes precedence, and no attack is issued on the same
        // decision.
        if (intent.CastSlot >= 0)
        {
            _world.IssueCastSkill(seatId, intent.CastSlot, intent.CastX, intent.CastZ);
            CommandsIssued++;
        }
        else if (intent.Attack)
        {
            _world.IssueAttack(seatId, intent.AttackX, intent.AttackZ);
            CommandsIssued++;
        }
    }

    /// <summary>
    /// The first enemy any seat's relationship hint says to attack; otherwise
    /// the enemy with the least health, lowest id on ties.
    /// </summary>
    private int PickFocusTarget()
    {
        if (_hints is not null)
        {
            // Hints are checked seat by seat, then enemy by enemy, and the first ShouldAttack hint
            // wins.
            foreach (var seat in _seats)
                foreach (var enemy in _enemyScratch)
                    if (_hints.TryGetHint(seat.SeatId, enemy.Id, out var hint)
                        && hint.ShouldAttack()) return enemy.Id;
        }
        int bestId = 0;
        float bestHealth = float.MaxValue;
        // Worked example: with enemies 7 at 30 health, 4 at 30 and 9 at 50, enemy 7 is taken
        // first. Enemy 4 then replaces it on the tie because its id is lower, so 4 is returned.
        foreach (var enemy in _enemyScratch)
            if (enemy.Health < bestHealth || (enemy.Health == bestHealth && enemy.Id < bestId))
            { bestId = enemy.Id; bestHealth = enemy.Health; }
        return bestId;
    }

    private void BuildEnemies(WorldStateSnapshot snapshot)
    {
        _enemyScratch.Clear();
        // Enemies are living creature-team agents whose X and Z lie inside the arena.
        foreach (var agent in snapshot.Agents)
            if (agent.IsAlive && agent.TeamId == ArenaTeams.Creatures
                && _world.Arena.Contains(agent.X, agent.Z))
                _enemyScratch.Add(new PilotUnit(agent.EntityId, agent.X, agent.Z,
                                                agent.Health, agent.MaxHealth));
    }

    private void BuildAllies(WorldStateSnapshot snapshot, int selfId)
    {
        _allyScratch.Clear();
        // Every other living player inside the arena counts as an ally; no team check is made.
        foreach (var player in snapshot.Players)
            if (player.PlayerId != selfId && player.IsAlive
                && _world.Arena.Contains(player.X, player.Y))
                _allyScratch.Add(new PilotUnit(player.PlayerId, player.X, player.Y,
                                               player.Health, player.MaxHealth));
    }

    private static bool TryFindSelf(WorldStateSnapshot snapshot, int seatId,
                                    out PilotUnit self, out bool rangedStance)
    {
        rangedStance = false;
        foreach (var player in snapshot.Players)
            if (player.PlayerId == seatId && player.IsAlive)
            {
                self = new PilotUnit(seatId, player.X, player.Y, player.Health, player.MaxHealth);
                // The stance is read from the same player entry that supplies the seat's position
                // and health.
                rangedStance = player.WeaponStance == WeaponStance.Ranged;
                return true;
            }
        self = default; return false;
    }

    private sealed record PilotSeatState(int SeatId, BotPilotBrain Brain,
                                         PilotDifficulty Difficulty);
}

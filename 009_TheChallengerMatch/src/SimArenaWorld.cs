/*
 * Adapts one arena of a shared simulation to the arena-world interface that the match logic
 * drives. Seats are bound in order through SeatPlayer. Every command is queued for one tick past
 * the later of the requested tick and the current tick, while damage, status and repositioning go
 * straight to the simulation. Reads come from the simulation's last snapshot: the live-unit list
 * and the creature-id set are rebuilt only when that snapshot object changes, and seat status is
 * rebuilt on every call. Damage and death handlers attached in the constructor add up per-seat
 * totals, which BuildResults reports until Detach removes them.
 */
using CombatCore.Status;
using LufulusOnline.Shared.GameData;
using LufulusOnline.Simulation;
using LufulusOnline.Simulation.AI;
using LufulusOnline.Simulation.Combat;
using LufulusOnline.Simulation.Input;
using LufulusOnline.Simulation.Snapshot;

namespace TheChallenger.Match;

/// <summary>
/// <see cref="IArenaWorld"/> on top of one <see cref="ArenaSimulation"/> arena lobby.
///
/// Commands reach the simulation as queued input commands; damage goes through
/// <c>QueueDamage</c>.
/// </summary>
public sealed class SimArenaWorld : IArenaWorld
{
    private readonly ArenaSimulation _simulation;

    // Membership is read from snapshot objects. The buffers are persistent and refilled in place,
    // only when the snapshot object has changed.
    private WorldStateSnapshot? _unitsFrom;
    /// <summary>
    /// The snapshot that _creatureIds was last built from. A different object makes IsCreature
    /// rebuild the set.
    /// </summary>
    private WorldStateSnapshot? _creaturesFrom;

    /// <summary>
    /// Seats kept in the order SeatPlayer received them. That order sets each seat's slot in the
    /// simulation and the order of the Seats and BuildResults output.
    /// </summary>
    private readonly List<ArenaSeat> _seats = [];
    /// <summary>
    /// The damage each seat has dealt to creatures, summed from DamageDealt events. A seat with no
    /// entry reads as 0.
    /// </summary>
    private readonly Dictionary<int, float> _damageBySeat = [];
    private readonly Dictionary<int, int> _deathsBySeat = [];
    /// <summary>
    /// The tick of each seat's latest death, overwritten on every death. Seats reports -1 for a
    /// seat that has never died.
    /// </summary>
    private readonly Dictionary<int, int> _diedAtTick = [];
    /// <summary>
    /// Nothing in this class removes entries, so a departed seat stays departed.
    /// </summary>
    private readonly HashSet<int> _departed = [];
    /// <summary>
    /// The tick from which each seat has been piloted. A later MarkSeatPiloted replaces it, and
    /// BuildResults reports -1 when there is none.
    /// </summary>
    private readonly Dictionary<int, int> _pilotedFromTick = [];

    /// <summary>
    /// These buffers are returned to callers as they are, so a list from an earlier call changes
    /// when a later call refills it.
    /// </summary>
    private readonly List<ArenaUnit> _units = [];
    private readonly List<SeatStatus> _seatStatus = [];
    private readonly HashSet<int> _creatureIds = [];

    public SimArenaWorld(ArenaSimulation simulation, int arenaIndex)
    {
        _simulation = simulation ?? throw new ArgumentNullException(nameof(simulation));
        // The geometry is looked up once, and ArenaIndex is taken from it rather than from the
        // argument.
        Arena = simulation.GetArenaGeometry(arenaIndex);
        ArenaIndex = Arena.ArenaIndex;

        // Until Detach runs, these handlers stay attached and keep counting damage and deaths.
        _simulation.DamageDealt += OnDamageDealt;
        _simulation.EntityDied += OnEntityDied;
    }

    public int ArenaIndex { get; }

    public ArenaGeometry Arena { get; }

    public int TickRate => ArenaSimulation.TickRate;

    public int CurrentTick => _simulation.CurrentTick;

    public int DefaultAttackWindupTicks => ArenaSimulation.DefaultAttackWindupTicks;

    public IReadOnlyList<ArenaSeat> SeatList => _seats;

    /// <summary>Binds an account to the simulation player that will act for it.</summary>
    public void SeatPlayer(ArenaSeat seat)
    {
        ArgumentNullException.ThrowIfNull(seat);

        // The count taken before the Add is the zero-based slot, so the first seat gets slot 0 and
        // the second gets slot 1.
        _simulation.SeatPlayerInArena(seat.Id, seat.DisplayName, ArenaIndex, _seats.Count);
        _seats.Add(seat);
    }

    /// <summary>
    /// Marks a seat as gone. Unless it is piloted, an absent seat is left out of the live units
    /// and reported as absent.
    /// </summary>
    public void MarkSeatDeparted(int seatId)
    {
        // Repeated calls are harmless because the set ignores duplicates.
        _departed.Add(seatId);
    }

    /// <summary>
    /// Records that another player has piloted the seat's champion since
    /// <paramref name="tick"/>. <see cref="IsAbsent"/> still reads a seat that was never piloted
    /// as absent.
    /// </summary>
    public void MarkSeatPiloted(int seatId, int tick)
    {
        _pilotedFromTick[seatId] = tick;
    }

    /// <summary>
    /// Whether a seat has departed and is not piloted by anyone else.
    /// </summary>
    private bool IsAbsent(int seatId)
    {
        // For example, a seat that departed and has been piloted since tick 300 is not absent, so
        // it still appears in LiveUnits.
        return _departed.Contains(seatId) && !_pilotedFromTick.ContainsKey(seatId);
    }

    // ---- commands ----------------------------------------------------------

    public void IssueMove(int seatId, float moveX, float moveZ, bool run, bool jump)
    {
        // Passing the current tick makes the move apply at CurrentTick + 1.
        _simulation.Enqueue(new MoveCommand(
            NextApplicableTick(_simulation.CurrentTick),
            seatId,
            moveX,
            moveZ,
            _simulation.NextCommandId(),
            run,
            jump,
            false));
    }

    public void IssueSelectClass(int seatId, string classId)
    {
        // A blank class id queues nothing and draws no command id.
        if (string.IsNullOrWhiteSpace(classId))
        {
            return;
        }

        _simulation.Enqueue(new SelectClassInputCommand(
            NextApplicableTick(_simulation.CurrentTick),
            seatId,
            classId,
            _simulation.NextCommandId(),
            null));
    }

    public void IssueCastSkill(int seatId, int hotbarSlot, float targetX, float targetZ)
    {
        _simulation.Enqueue(new CastSkillInputCommand(
            NextApplicableTick(_simulation.CurrentTick),
            seatId,
            hotbarSlot,
            targetX,
            targetZ,
            _simulation.NextCommandId()));
    }

    public void IssueAttack(int seatId, float directionX, float directionZ)
    {
        _simulation.Enqueue(new MeleeAttackCommand(
            NextApplicableTick(_simulation.CurrentTick),
            seatId,
            directionX,
            directionZ,
            _simulation.NextCommandId(),
            AttackStyleId.Slash,
            CrossedLines: false,
            0f,
            0f));
    }

    public void SpawnCreature(
        int templateId,
        float x,
        float z,
        int tick)
    {
        (x, z) = Arena.Clamp(x, z, 1.5f);

        // The position has already been pulled inside the arena with a 1.5 margin. A future tick
        // schedules the spawn ahead of time, and a past tick is moved up to the next tick. Level
        // and home map are fixed at 1 and 0.
        _simulation.Enqueue(new SpawnCreatureCommand(
            NextApplicableTick(tick),
            ArenaIndex,
            templateId,
            level: 1,
            x,
            z,
            homeMapId: 0,
            _simulation.NextCommandId()));
    }

    /// <summary>
    /// Revives a dead seat.
    /// </summary>
    public void RespawnSeat(int seatId, int tick)
    {
        // For example, a requested tick of 40 while the current tick is 42 makes the respawn apply
        // at 43.
        _simulation.Enqueue(new RespawnCommand(
            NextApplicableTick(tick),
            seatId,
            _simulation.NextCommandId()));
    }

    public void RepositionSeat(int seatId, float x, float z)
    {
        (x, z) = Arena.Clamp(x, z, 1.5f);
        // Unlike the commands above, repositioning is applied at once and is not queued.
        _simulation.RepositionPlayer(seatId, x, z);
    }

    public void Damage(int entityId, float amount)
    {
        // This is the QueueDamage path. It does not pass through the command queue or
        // NextApplicableTick.
        _simulation.QueueDamage(entityId, amount);
    }

    public void ApplyStatus(int entityId, UnitEffect effect, int durationTicks, float magnitude)
    {
        _simulation.ApplyStatus(entityId, ToCore(effect), durationTicks, magnitude);
    }

    public void SetAttackTiming(int entityId, int windupTicks, int recoveryTicks, float cooldownFactor)
    {
        _simulation.SetAttackTiming(entityId, windupTicks, recoveryTicks, cooldownFactor);
    }

    private static StatusEffectType ToCore(UnitEffect effect)
    {
        // Any value other than the seven listed maps to None instead of throwing.
        return effect switch
        {
            UnitEffect.Slow => StatusEffectType.Slow,
            UnitEffect.Burn => StatusEffectType.Burn,
            UnitEffect.Poison => StatusEffectType.Poison,
            UnitEffect.Stun => StatusEffectType.Stun,
            UnitEffect.Haste => StatusEffectType.Haste,
            UnitEffect.DamageBoost => StatusEffectType.DamageBoost,
            UnitEffect.DamageReduction => StatusEffectType.DamageReduction,
            _ => StatusEffectType.None,
        };
    }

    // ---- reads -------------------------------------------------------------

    public IReadOnlyList<ArenaUnit> LiveUnits()
    {
        var snapshot = _simulation.LastSnapshot;
        if (snapshot is null)
        {
            // Before the first snapshot there are no units.
            return [];
        }

        // The same snapshot object means the same answer, so the scan collapses to a reference
        // check.
        if (ReferenceEquals(snapshot, _unitsFrom))
        {
            // This is the cached list, filled when this same snapshot was last read.
            return _units;
        }

        _units.Clear();

        // Player positions are read from X and Y, and agent positions from X and Z.
        foreach (var player in snapshot.Players)
        {
            // A player counts only if alive, not absent, one of this world's seats, and passing
            // Arena.Contains with 6.
            if (player.IsAlive && !IsAbsent(player.PlayerId) && IsSeat(player.PlayerId) && Arena.Contains(
                player.X,
                player.Y,
                6f))
            {
                // Player units carry template 0 and zero attack timing.
                _units.Add(new ArenaUnit(
                    player.PlayerId,
                    IsPlayer: true,
                    TemplateId: 0,
                    player.X,
                    player.Y,
                    player.Health,
                    player.MaxHealth,
                    AttackWindupTicks: 0,
                    AttackRecoveryTicks: 0));
            }
        }

        foreach (var agent in snapshot.Agents)
        {
            // Agents on any team other than creatures are left out.
            if (agent.IsAlive && agent.TeamId == ArenaTeams.Creatures && Arena.Contains(
                agent.X,
                agent.Z,
                6f))
            {
                _units.Add(new ArenaUnit(
                    agent.EntityId,
                    IsPlayer: false,
                    agent.CreatureTemplateId,
                    agent.X,
                    agent.Z,
                    agent.Health,
                    agent.MaxHealth,
                    agent.AttackWindupTicks,
                    agent.AttackRecoveryTicks));
            }
        }

        // The snapshot is recorded only after the rebuild finishes, so a later call can reuse the
        // list.
        _unitsFrom = snapshot;
        return _units;
    }

    public IReadOnlyList<SeatStatus> Seats()
    {
        // The list is rebuilt on every call, with one entry per seat in _seats order.
        _seatStatus.Clear();

        var players = _simulation.LastSnapshot?.Players;

        foreach (var seat in _seats)
        {
            var alive = false;

            // Without a snapshot, every seat is still listed but reported as not alive.
            if (players is not null)
            {
                foreach (var player in players)
                {
                    if (player.PlayerId == seat.Id)
                    {
                        // Alive uses the same Contains check as LiveUnits, but absence does not
                        // change it; absence is reported separately.
                        alive = player.IsAlive && Arena.Contains(
                            player.X,
                            player.Y,
                            6f);
                        break;
                    }
                }
            }

            _seatStatus.Add(new SeatStatus(
                seat.Id,
                alive,
                IsAbsent(seat.Id),
                _diedAtTick.GetValueOrDefault(seat.Id, -1)));
        }

        return _seatStatus;
    }

    public IReadOnlyList<SeatResult> BuildResults()
    {
        // Entry index matches seat index because Seats adds exactly one entry per seat, in order.
        var status = Seats();
        var results = new List<SeatResult>(_seats.Count);

        for (var index = 0; index < _seats.Count; index++)
        {
            var seat = _seats[index];

            // The departed flag reads _departed directly, so a departed seat that has been piloted
            // reports both departed and its pilot tick.
            results.Add(new SeatResult(
                seat,
                status[index].Alive,
                _damageBySeat.GetValueOrDefault(seat.Id),
                _deathsBySeat.GetValueOrDefault(seat.Id),
                _departed.Contains(seat.Id),
                _pilotedFromTick.GetValueOrDefault(seat.Id, -1)));
        }

        return results;
    }

    public void Detach()
    {
        // After this, totals stop growing, and BuildResults still reports what was counted so far.
        _simulation.DamageDealt -= OnDamageDealt;
        _simulation.EntityDied -= OnEntityDied;
    }

    private bool IsSeat(int id)
    {
        foreach (var seat in _seats)
        {
            if (seat.Id == id)
            {
                return true;
            }
        }

        return false;
    }

    private bool IsCreature(int entityId)
    {
        // Membership comes from the last snapshot, so an agent spawned after that snapshot is not
        // a creature here until the next one.
        var snapshot = _simulation.LastSnapshot;

        if (snapshot is null)
        {
            return false;
        }

        // Membership only changes on a new snapshot, so the set is rebuilt once per snapshot
        // rather than on every damage event.
        if (!ReferenceEquals(snapshot, _creaturesFrom))
        {
            _creatureIds.Clear();

            foreach (var agent in snapshot.Agents)
            {
                // Unlike LiveUnits, dead creatures are kept here, so a hit on a creature that the
                // snapshot shows as dead still counts.
                if (agent.TeamId == ArenaTeams.Creatures)
                {
                    _creatureIds.Add(agent.EntityId);
                }
            }

            _creaturesFrom = snapshot;
        }

        return _creatureIds.Contains(entityId);
    }

    private void OnDamageDealt(int targetId, int sourceId, float amount, bool wasCritical)
    {
        // Only damage from a seat to a creature is counted, and a zero source is dropped before
        // any lookup.
        if (sourceId == 0 || !IsSeat(sourceId) || !IsCreature(targetId))
        {
            return;
        }

        // For example, hits of 12.5 and 7.5 by the same seat leave 20.
        _damageBySeat[sourceId] = _damageBySeat.GetValueOrDefault(sourceId) + amount;
    }

    private void OnEntityDied(int deadEntityId, int killerEntityId)
    {
        // Deaths of creatures or of other entities are not recorded.
        if (!IsSeat(deadEntityId))
        {
            return;
        }

        _deathsBySeat[deadEntityId] = _deathsBySeat.GetValueOrDefault(deadEntityId) + 1;
        // The tick is read when the event fires.
        _diedAtTick[deadEntityId] = _simulation.CurrentTick;
    }

    /// <summary>
    /// Every command this world issues applies after both its own tick and the present one.
    /// Clamping to the tick in hand costs a stale decision at most one tick of latency.
    /// </summary>
    private int NextApplicableTick(int tick)
    {
        // For example, a requested tick of 10 while the current tick is 12 gives 13, and a
        // requested tick of 20 gives 21.
        return Math.Max(tick, _simulation.CurrentTick) + 1;
    }
}

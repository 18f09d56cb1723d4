using TheChallenger.Contracts;

namespace TheChallenger.Match;

/// <summary>
/// The arena's procedure: a wave, what it spawns, when the party has failed.
/// It knows nothing about the launcher, UDP or a GPU.
/// </summary>
public sealed class WaveDirector
{
    /// <summary>Ticks spent seating the party before the first countdown begins.</summary>
    public const int SeatingTicks = 10;
    /// <summary>Ticks a fresh spawn is given to show up among the live units.</summary>
    public const int SpawnSettleTicks = 4;
    /// <summary>
    /// A fallen seat is respawned no sooner than this many ticks after death.
    /// </summary>
    public const int RespawnDelayTicks = 130;
    /// <summary>
    /// If a respawned seat is not yet alive after this many ticks, the respawn is requested again.
    /// </summary>
    public const int RespawnRetryTicks = 50;

    private readonly LevelPlan _plan;
    private readonly IArenaWorld _world;
    private readonly ArenaRules _rules;
    private readonly List<PendingSpawn> _queue = new();
    /// <summary>
    /// Ticks of recent issues; they count against the live cap until the spawned units can show up
    /// in LiveUnits.
    /// </summary>
    private readonly Queue<int> _recentIssueTicks = new();
    private readonly SortedSet<int> _respawnDue = new();
    private readonly SortedDictionary<int, int> _awaitingReposition = new();
    /// <summary>
    /// Far in the past, so the settle check never holds up the first clear test.
    /// </summary>
    private int _lastSpawnIssuedTick = -1_000_000;

    /// <summary>-1 during a breather or before the run begins.</summary>
    public int WaveIndex { get; private set; } = -1;
    public int TimerTicks { get; }
    public int CountdownTicks { get; }
    private int BreatherTicks => _rules.ClearBreatherSeconds * _world.TickRate;
    public int StaggerTicks { get; }

    public ArenaPhase Phase { get; private set; } = ArenaPhase.Seating;
    public ArenaOutcome Outcome { get; private set; } = ArenaOutcome.InProgress;
    public int WaveCount => _plan.Waves.Count;
    /// <summary>-1 while there is no timer running.</summary>
    public int WaveEndsAtTick { get; private set; } = -1;
    public int PhaseStartedTick { get; private set; }
    /// <summary>When the first countdown ended.</summary>
    public int RunStartedTick { get; private set; } = -1;
    /// <summary>When the run ended. The window opened at <see cref="RunStartedTick"/> never grows past this.</summary>
    public int FinishedAtTick { get; private set; } = -1;
    public int PendingSpawnCount => _queue.Count;
    public int SpawnsIssued { get; private set; }
    public bool IsFinished => Phase == ArenaPhase.Finished;

    public WaveDirector(LevelPlan plan, IArenaWorld world)
    {
        _plan = plan ?? throw new ArgumentNullException(nameof(plan));
        _world = world ?? throw new ArgumentNullException(nameof(world));
        _rules = plan.Content.Rules;

        TimerTicks = MatchClock.SecondsToTicks(_rules.WaveTimerSeconds, world.TickRate);
        CountdownTicks = MatchClock.SecondsToTicks(_rules.CountdownSeconds, world.TickRate);
        StaggerTicks = MatchClock.SecondsToTicks(_rules.SpawnStaggerSeconds, world.TickRate);
    }

    public event Action<int, int>? WaveStarted; // waveIndex, tick
    /// <summary>A respawned seat has had its position set beside the party.</summary>
    public event Action<int, int>? SeatRespawned; // seatId, tick
    public event Action<ArenaOutcome, int>? Ended;

    /// <summary>The run's own clock, frozen at <see cref="FinishedAtTick"/>.
    /// Zero before the run starts.</summary>
    public int RunElapsedTicks(int tick) => RunStartedTick < 0 ? 0 : (FinishedAtTick >= 0 ? FinishedAtTick : tick) - RunStartedTick;

    /// <summary>Ticks until the current phase ends, for the countdown banner. Never negative.</summary>
    public int PhaseRemainingTicks(int tick) => Phase switch
    {
        ArenaPhase.Countdown => Math.Max(0, (WaveIndex < 0 ? CountdownTicks : BreatherTicks) - (tick - PhaseStartedTick)),
        ArenaPhase.Fighting => Math.Max(0, WaveEndsAtTick - tick),
        _ => 0,
    };

    public void Start(int tick)
    {
        Phase = ArenaPhase.Seating;
        PhaseStartedTick = tick;
    }

    /// <summary>Ends a run the owner no longer wants: a level change closes the arena under a running match.</summary>
    public void Abort(int tick)
    {
        if (!IsFinished)
            Finish(ArenaOutcome.Aborted, tick);
    }

    public void Update(int tick)
    {
        switch (Phase)
        {
            case ArenaPhase.Seating:
                if (tick - PhaseStartedTick >= SeatingTicks)
                    Enter(ArenaPhase.Countdown, tick);
                return;

            case ArenaPhase.Countdown:
                ServiceRespawns(tick);
                // The first countdown uses CountdownTicks; every later countdown is a breather
                // between waves.
                if (tick - PhaseStartedTick >= (WaveIndex < 0 ? CountdownTicks : BreatherTicks))
                {
                    if (RunStartedTick < 0)
                        RunStartedTick = tick;
                    Enter(ArenaPhase.Fighting, tick);
                    // WaveIndex is still the cleared wave here, so this starts the next one, or
                    // wave 0 from -1.
                    BeginWave(WaveIndex + 1, tick);
                }
                return;

            case ArenaPhase.Finished:
                return;
        }

        IssueDueSpawns(tick);
        ServiceRespawns(tick);

        // The settle window keeps a just-issued spawn that is not yet in LiveUnits from passing
        // for a cleared wave.
        if (_queue.Count == 0 && tick - _lastSpawnIssuedTick >= SpawnSettleTicks && CountCreatures() == 0)
        {
            if (WaveIndex + 1 < WaveCount)
            {
                // The wave is cleared: with a breather, the fallen are called back during it.
                if (BreatherTicks > 0)
                {
                    foreach (SeatStatus seat in _world.Seats())
                        if (!seat.Absent && !seat.Alive)
                            _respawnDue.Add(seat.Id);
                    Enter(ArenaPhase.Countdown, tick);
                }
                else
                {
                    // Without a breather the next wave starts on the same tick; fallen seats are
                    // queued by BeginWave.
                    BeginWave(WaveIndex + 1, tick);
                }
            }
            else
            {
                Finish(ArenaOutcome.Victory, tick);
            }
            return;
        }

        switch (ReadParty())
        {
            case PartyState.Wiped:
                Finish(ArenaOutcome.Defeat, tick);
                return;
            case PartyState.NobodyPresent:
                // Everyone left, which is not a defeat: it is the owner closing. Ticking to the
                // timeout would end the level as a loss when nobody is there to see it.
                Finish(ArenaOutcome.Aborted, tick);
                return;
        }

        // A timer expiring does not fail the wave: the next wave stacks on top, and after the last
        // one the fight runs on in Overtime until it is cleared or the party wipes.
        if (Phase == ArenaPhase.Fighting && tick >= WaveEndsAtTick)
        {
            if (WaveIndex + 1 < WaveCount)
                BeginWave(WaveIndex + 1, tick);
            else
                Enter(ArenaPhase.Overtime, tick);
        }
    }

    void Enter(ArenaPhase phase, int tick)
    {
        Phase = phase;
        PhaseStartedTick = tick;
    }

    void Finish(ArenaOutcome outcome, int tick)
    {
        Outcome = outcome;
        FinishedAtTick = tick;
        Enter(ArenaPhase.Finished, tick);
        // Dropping the queues keeps a finished run from spawning or respawning anything further.
        _queue.Clear();
        _respawnDue.Clear();
        _awaitingReposition.Clear();
        Ended?.Invoke(outcome, tick);
    }

    void BeginWave(int index, int tick)
    {
        WaveIndex = index;
        WaveEndsAtTick = tick + TimerTicks;

        IReadOnlyList<PlannedSpawn> spawns = _plan.Waves[index];
        for (int i = 0; i < spawns.Count; i++)
        {
            // Spawns are spread evenly over StaggerTicks: for example, 5 spawns over 100 ticks are
            // due at +0, +25, +50, +75 and +100. The long product avoids int overflow.
            int stagger = spawns.Count <= 1 ? 0 : (int)((long)StaggerTicks * i / (spawns.Count - 1));
            _queue.Add(new PendingSpawn(spawns[i], tick + stagger, index, i));
        }

        // A seat still down when a wave begins is queued for respawn.
        if (index > 0)
            foreach (SeatStatus seat in _world.Seats())
                if (!seat.Absent && !seat.Alive)
                    _respawnDue.Add(seat.Id);

        WaveStarted?.Invoke(index, tick);
    }

    void IssueDueSpawns(int tick)
    {
        // Stale issue entries must leave the window whether or not anything is due.
        while (_recentIssueTicks.Count > 0 && tick - _recentIssueTicks.Peek() >= SpawnSettleTicks)
            _recentIssueTicks.Dequeue();

        if (_queue.Count == 0 || _queue[0].DueTick > tick)
            return;

        // Budget can be zero or negative at the cap; then nothing is issued and the due spawns
        // wait in order.
        int issueBudget = _rules.LiveCreatureCap - CountCreatures() - _recentIssueTicks.Count;
        int issuable = 0;
        // Only a prefix of the queue is issued; spawns are due in ascending tick order, so issue
        // order is kept.
        while (issuable < _queue.Count && issuable < issueBudget && _queue[issuable].DueTick <= tick)
            issuable++;

        if (issuable == 0)
            return;

        (float spawnX, float spawnZ) = PartyCentroid(0);
        for (int i = 0; i < issuable; i++)
        {
            PendingSpawn pending = _queue[i];
            (float x, float z) = SpawnPoint(pending, spawnX, spawnZ);
            _world.SpawnCreature(pending.Spawn.VariantId, x, z, tick);
            _recentIssueTicks.Enqueue(tick);
            SpawnsIssued++;
        }

        _queue.RemoveRange(0, issuable);
        _lastSpawnIssuedTick = tick;
    }

    /// <remarks>
    /// Deterministic from (seed, wave, ordinal) alone, so a spawn never hangs on shared,
    /// mutable generator state.
    /// The radius is 0.85 to 1.15 times the level's spawn ring around the party.
    /// </remarks>
    (float X, float Z) SpawnPoint(PendingSpawn pending, float centerX, float centerZ)
    {
        ulong hash = DeterministicHash.Of(_plan.Seed, 0x5A17, pending.Wave, pending.Ordinal, 0);
        float angle = DeterministicHash.Unit(hash) * MathF.Tau;
        // For example, a 20 m ring gives radii from 17 m to 23 m.
        float radius = _plan.Level.Arena.SpawnRingMeters * (0.85f + 0.3f * DeterministicHash.Unit(DeterministicHash.Mix(hash)));
        return (centerX + MathF.Cos(angle) * radius, centerZ + MathF.Sin(angle) * radius);
    }

    void ServiceRespawns(int tick)
    {
        if (_respawnDue.Count == 0 && _awaitingReposition.Count == 0)
            return;

        IReadOnlyList<SeatStatus> seats = _world.Seats();

        // Iterates a copy because entries are removed inside the loop.
        foreach (int seatId in _respawnDue.ToArray())
        {
            SeatStatus? seat = Find(seats, seatId);
            // A seat that is gone, absent or already alive no longer needs a respawn and is
            // dropped.
            if (seat is not { Absent: false, Alive: false })
            {
                _respawnDue.Remove(seatId);
                continue;
            }

            // A negative DiedAtTick means no death tick is known, so the seat is respawned at
            // once.
            if (seat.Value.DiedAtTick >= 0 && tick < seat.Value.DiedAtTick + RespawnDelayTicks)
                continue;

            _world.RespawnSeat(seatId, tick);
            _respawnDue.Remove(seatId);
            _awaitingReposition[seatId] = tick;
        }

        foreach ((int seatId, int requestedTick) in _awaitingReposition.ToArray())
        {
            SeatStatus? seat = Find(seats, seatId);
            if (seat is not { Absent: false })
            {
                _awaitingReposition.Remove(seatId);
                continue;
            }

            // Waiting one tick lets the respawn land before the seat is placed.
            if (seat.Value.Alive && tick > requestedTick)
            {
                // Anchored on the rest of the party, read after the respawn has landed.
                (float anchorX, float anchorZ) = PartyCentroid(seatId);
                // 2.5 m off the party's centre, at an angle drawn from the seed.
                float offsetRadians = DeterministicHash.Unit(DeterministicHash.Of(_plan.Seed, 0x7E5, seatId, tick, 0)) * MathF.Tau;
                // The seat id and tick feed the angle, so two seats brought back on one tick land
                // at different places.
                _world.RepositionSeat(seatId, anchorX + MathF.Cos(offsetRadians) * 2.5f, anchorZ + MathF.Sin(offsetRadians) * 2.5f);
                _awaitingReposition.Remove(seatId);
                SeatRespawned?.Invoke(seatId, tick);
            }
            else if (tick - requestedTick >= RespawnRetryTicks)
            {
                _world.RespawnSeat(seatId, tick);
                _awaitingReposition[seatId] = tick;
            }
        }
    }

    PartyState ReadParty()
    {
        bool present = false;
        foreach (SeatStatus seat in _world.Seats())
        {
            if (seat.Absent)
                continue;
            present = true;
            // One living seat is enough; the loop stops there.
            if (seat.Alive)
                return PartyState.Standing;
        }

        if (!present)
            return PartyState.NobodyPresent;

        // Respawning bodies count as standing.
        return _respawnDue.Count == 0 && _awaitingReposition.Count == 0 ? PartyState.Wiped : PartyState.Standing;
    }

    int CountCreatures()
    {
        int count = 0;
        foreach (ArenaUnit unit in _world.LiveUnits())
            if (!unit.IsPlayer)
                count++;
        return count;
    }

    /// <param name="excludeSeatId">A seat left out, so a respawning body is not placed relative to itself.</param>
    (float X, float Z) PartyCentroid(int excludeSeatId)
    {
        float x = 0f, z = 0f;
        int n = 0;
        foreach (ArenaUnit unit in _world.LiveUnits())
        {
            if (!unit.IsPlayer || unit.Id == excludeSeatId)
                continue;
            x += unit.X;
            z += unit.Z;
            n++;
        }

        // With no other living player, positions fall back to the arena centre.
        return n == 0 ? (_world.Arena.CenterX, _world.Arena.CenterZ) : (x / n, z / n);
    }

    static SeatStatus? Find(IReadOnlyList<SeatStatus> seats, int id)
    {
        foreach (SeatStatus seat in seats)
            if (seat.Id == id)
                return seat;
        return null;
    }

    readonly record struct PendingSpawn(PlannedSpawn Spawn, int DueTick, int Wave, int Ordinal);

    enum PartyState
    {
        Standing,
        Wiped,

        /// <summary>Seats exist but every one is empty: the session is over, and nothing failed.</summary>
        NobodyPresent,
    }
}

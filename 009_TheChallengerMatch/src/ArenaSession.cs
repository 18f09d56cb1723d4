using TheChallenger.Contracts;
using TheChallenger.Match.Pilots;
using TheChallenger.Match.Social;

namespace TheChallenger.Match;

public sealed class ArenaSession : IDisposable
{
    /// <summary>
    /// Ids at or above this base are set aside for pilot seats.
    /// </summary>
    public const int PilotSeatIdBase = 101;
    public const int MaxSeats = 4;

    /// <summary>
    /// Null when social play is disabled; every use goes through a null check so that mode adds no
    /// per-tick work.
    /// </summary>
    private readonly ArenaSocialBinding? _social;
    private readonly ArenaPilotBinding _pilots;
    private readonly AttackTimingApplier _attackTiming;
    private readonly IReadOnlyList<ArenaSeatRequest> _seatRequests;
    private bool _started;

    /// <summary>
    /// Ambient waves are turned off before any runner is built, so no runner ever sees a creature
    /// the event timeline did not spawn.
    /// </summary>
    private ArenaSession(LevelDefinition level, LevelPlan plan, ArenaSimulation simulation,
        IReadOnlyList<ArenaSeatRequest> seats, ArenaSessionOptions options)
    {
        Level = level;
        Plan = plan;
        Simulation = simulation;
        _seatRequests = seats;
        // Ambient waves are suppressed so the event timeline owns every creature.
        Simulation.SuppressAmbientWaves();
        World = new SimArenaWorld(Simulation, level.Arena.ArenaIndex);
        Director = new WaveDirector(plan, World);
        Hazards = new HazardRunner(level, World, options.Seed);
        Abilities = new AbilityRunner(plan, World);
        _attackTiming = new AttackTimingApplier(plan, World);

        // The relationship worker enqueues through the simulation's own command pipeline and id
        // counter, so its commands share the deterministic stream.
        if (options.SocialEnabled)
        {
            var worker = new RelationshipWorker(Simulation.Enqueue, Simulation.NextCommandId,
                options.SocialCommandLeadTicks, options.SocialMoraleTtlTicks);
            _social = new ArenaSocialBinding(Simulation, World.Arena, worker, options.SocialCadenceTicks);
        }

        // Built last because it takes the social worker, which is null when social play is off.
        _pilots = new ArenaPilotBinding(Simulation, World, _social?.Worker);
    }

    /// <summary>
    /// Builds a ready-to-start match: loads Simulation through the game's own content
    /// loader, builds the variant plan, registers the cloned creature definitions into
    /// Simulation's content, and seats every player. Throws on any content/variant
    /// problem so a big event can never partially start.
    /// </summary>
    /// <remarks>
    /// Variant cloning needs the injected creature lookup, which only becomes available
    /// once the Simulation content has loaded - this factory is therefore the one
    /// combined build/register/start path the whole race shares.
    /// </remarks>
    public static ArenaSession Create(ContentCatalog content, LevelDefinition level, ArenaConfig config,
        IReadOnlyList<ArenaSeatRequest> seats, ArenaSessionOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(level);
        ArgumentNullException.ThrowIfNull(config);
        ArgumentNullException.ThrowIfNull(seats);
        // Zero seats or more than four fail before any content is loaded.
        if (seats.Count < 1 || seats.Count > MaxSeats)
            throw new ArgumentOutOfRangeException(nameof(seats), seats.Count, $"A match seats 1..{MaxSeats}.");
        // Duplicate seat ids would collide in the world's seat table and in the pilot lookup in
        // TryHandSeatToPilot, so they are refused up front.
        if (seats.Select(seat => seat.Id).Distinct().Count() != seats.Count)
            throw new ArgumentException("Seat ids must be unique.", nameof(seats));

        var check = ArenaConfigValidator.Check(config, level, content);
        if (!check.IsAcceptable)
            throw new InvalidOperationException(check.RefusalReason);

        options ??= new ArenaSessionOptions();
        var simulation = new ArenaSimulation(options.Seed);
        try
        {
            // Content loads in the simulation constructor, so this check has to follow it; the
            // failure still runs the catch below and disposes the simulation.
            if (!simulation.ContentLoaded)
                throw new InvalidOperationException("Lufulus Phase1 content failed to load: " + simulation.ContentMessage);

            // All unknown classes are collected into one message instead of failing on the first
            // one.
            var unknownClasses = seats.Where(seat => !simulation.TryDescribeClassKit(seat.ClassId, out _))
                .Select(seat => $"{seat.ClassId} (seat {seat.Id})").ToList();
            if (unknownClasses.Count > 0)
                throw new InvalidOperationException(
                    $"Unknown class(es): {string.Join(", ", unknownClasses)}. Available: {string.Join(", ", simulation.AvailableClasses)}.");

            // The creature lookup is only usable now that the simulation content has loaded; the
            // seat count and seed go into the variant build.
            var plan = VariantFactory.Build(level, config, content, seats.Count, options.Seed,
                id => simulation.TryGetCreature(id, out var creature) ? creature : null);
            foreach (var clone in plan.Variants)
                simulation.RegisterCreature(clone);
            // Registration is checked by reading each clone back, so a clone that failed to
            // register stops the match before it starts.
            var lost = plan.Variants.Where(clone => !simulation.TryGetCreature(clone.Id, out _)).Select(clone => clone.Id).ToList();
            if (lost.Count > 0)
                throw new InvalidOperationException("Creature variants failed to register: " + string.Join(", ", lost) + ".");

            return new ArenaSession(level, plan, simulation, seats, options);
        }
        catch
        {
            simulation.Dispose();
            throw;
        }
    }

    public LevelDefinition Level { get; }
    public LevelPlan Plan { get; }
    public ArenaSimulation Simulation { get; }
    public SimArenaWorld World { get; }
    public WaveDirector Director { get; }
    public HazardRunner Hazards { get; }
    public AbilityRunner Abilities { get; }

    public ArenaPilotBinding Pilots => _pilots;

    public event Action<int, long>? TickCompleted;

    public ArenaOutcome Outcome => Director.Outcome;
    public bool IsFinished => Director.IsFinished;
    public int CurrentTick => Simulation.CurrentTick;
    public int ForeignCreaturesRemoved { get; private set; }
    public int SocialCommandsPublished => _social?.Worker.PublishedCommandCount ?? 0;
    public int AttackTimingRequests => _attackTiming.Requests;

    /// <summary>
    /// Builds a new list on every call, hazards first and abilities second; Tick calls this once
    /// per tick for the pilots.
    /// </summary>
    public IReadOnlyList<ArenaTelegraph> Telegraphs()
    {
        var all = new List<ArenaTelegraph>(Hazards.Telegraphs.Count + Abilities.Telegraphs.Count);
        all.AddRange(Hazards.Telegraphs);
        all.AddRange(Abilities.Telegraphs);
        return all;
    }

    /// <summary>
    /// Idempotent: a second call returns without reseating anyone.
    /// </summary>
    public void Start()
    {
        if (_started)
            return;
        _started = true;
        foreach (var request in _seatRequests)
        {
            var seat = new ArenaSeat(request.Id, request.DisplayName, request.ClassId, request.IsPilot);
            World.SeatPlayer(seat);
            // Every racer begins on its seat's class; the queued command applies
            // on the first real tick.
            World.IssueSelectClass(seat.Id, seat.ClassId);
            // Pilots are driven by the brain; players are left to their client.
            if (request.IsPilot && Simulation.TryDescribeClassKit(seat.ClassId, out var kit))
                _pilots.RegisterSeat(seat.Id, kit, ArenaPilotDifficulty(request.PilotDifficulty));
        }
        // The director's clock is anchored to the tick on which seating was queued.
        Director.Start(CurrentTick);
    }

    /// <summary>
    /// Starts the match on the first call if Start was skipped; stops early once the director
    /// reports the match finished.
    /// </summary>
    public void Tick(int ticks = 1)
    {
        if (!_started)
            Start();
        for (var i = 0; i < ticks; i++)
        {
            if (IsFinished)
                return;
            // Measurement only: when nothing is subscribed the prof path costs nothing
            // at all - no clock read, no branching body, identical tick behaviour.
            var tickCompleted = TickCompleted;
            var tickStarted = tickCompleted == null ? 0L : System.Diagnostics.Stopwatch.GetTimestamp();
            // Order matters: foreign creatures are swept straight after the step, before the
            // director and runners read the world, so strays never count toward this match.
            Simulation.Step(1);
            ForeignCreaturesRemoved += Simulation.SweepForeignCreatures(World.Arena);
            var tick = Simulation.CurrentTick;
            Director.Update(tick);
            // Hazards and abilities only act while the phase is Fighting or Overtime.
            var live = Director.Phase is ArenaPhase.Fighting or ArenaPhase.Overtime;
            Hazards.Update(tick, Director.WaveIndex, live);
            Abilities.Update(tick, live);
            _attackTiming.Update(tick);
            // Pilots are told whether the match is still before combat, and they get this tick's
            // full telegraph list.
            _pilots.OnTickCompleted(tick, Director.Phase < ArenaPhase.Fighting, Telegraphs());
            _social?.OnTickCompleted(tick);
            if (tickCompleted != null)
                tickCompleted(tick, System.Diagnostics.Stopwatch.GetTimestamp() - tickStarted);
        }
    }

    /// <summary>Runs until the match ends or the tick budget is exhausted; returns whichever outcome is current.</summary>
    public ArenaOutcome Run(int maxTicks)
    {
        // maxTicks of zero or less returns the current outcome without stepping.
        for (var t = 0; t < maxTicks && !IsFinished; t++)
            Tick(1);
        return Outcome;
    }

    public void MarkSeatDeparted(int seatId) => World.MarkSeatDeparted(seatId);

    /// <summary>
    /// Hands a disconnected seat to its class brain mid-match (first choice): the brain
    /// inherits its exact state - class, level, score, equipment, position. Returns its
    /// difficulty, or false if the seat is unknown, is a pilot already, or has no kit.
    /// </summary>
    public bool TryHandSeatToPilot(int seatId, out string difficulty)
    {
        difficulty = "";
        var request = _seatRequests.FirstOrDefault(seat => seat.Id == seatId);
        // Only human seats with a known class kit can be adopted.
        if (request == null || request.IsPilot || !Simulation.TryDescribeClassKit(request.ClassId, out var kit))
            return false;
        if (!_pilots.AdoptSeat(seatId, kit, ArenaPilotDifficulty("normal")))
            return false;
        World.MarkSeatPiloted(seatId, CurrentTick);
        // Adopted seats always play at normal difficulty, whatever the seat asked for.
        difficulty = PilotDifficulty.Normal.Name;
        return true;
    }

    // My brain never retreats from the arena: departure is the server's call alone -
    // it hands the racer off (disconnect path) once the pilot is gone for good.
    private static PilotDifficulty ArenaPilotDifficulty(string name)
        => PilotDifficulty.FromName(name) with { Retreats = false };

    public IReadOnlyList<SeatResult> BuildResults() => World.BuildResults();

    /// <summary>Tears the match down immediately as a stalemate (everyone draws).</summary>
    public void Abort() => Director.Abort(CurrentTick);

    /// <summary>
    /// Social binding goes first, then the world, then the simulation that both depend on.
    /// </summary>
    public void Dispose()
    {
        _social?.Dispose();
        World.Detach();
        Simulation.Dispose();
    }
}

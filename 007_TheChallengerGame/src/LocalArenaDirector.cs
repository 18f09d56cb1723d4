/*
 * Runs a single-seat match in process and serves it through the arena view members. The
 * constructor creates, starts and ticks the session once, then publishes a keyframe that carries
 * the layout. After that, each engine step turns elapsed seconds into ticks, runs them and
 * republishes the latest snapshot. Moves, attacks and casts go straight to the world for seat 1. A
 * failed start leaves the session null: every property then falls back to a default and the
 * commands do nothing. Shutdown disposes the session and stops all later stepping and input.
 */
using LufulusOnline.Simulation.Snapshot;
using LufulusOnline.Simulation.World;
using TalvoVia;
using TheChallenger.Contracts;
using TheChallenger.Match;

namespace TheChallenger.Game;

/// <summary>
/// A solo seat: runs the level's <see cref="ArenaSession"/> in process at 50 ticks a second from
/// the engine's step time, publishes its snapshots and turns the player's verbs into orders.
/// </summary>
public sealed class LocalArenaDirector : GameObject, IArenaController
{
    public const int LocalSeatId = 1;
    private readonly MatchClock _clock = new(ArenaSimulation.TickRate);
    private readonly ArenaSession? _session;
    private readonly IReadOnlyList<HotbarSlot> _hotbar = [];
    private IReadOnlyList<ArenaSkillVisual> _visuals = [];
    private bool _shutDown;

    /// <summary>A session that cannot be built (content, config or class refused) leaves the reason in <see cref="Failure"/>.</summary>
    public LocalArenaDirector(ContentCatalog content, LevelDefinition level, ArenaConfig config, string classId, string name = "Challenger", ulong seed = 0)
        : base("", false)
    {
        Level = level;
        Palette = ArenaPalette.From(level.Palette);
        SeatClassId = classId;
        try
        {
            _session = ArenaSession.Create(content, level, config, [new ArenaSeatRequest(LocalSeatId, name, classId, false)],
                new ArenaSessionOptions { Seed = seed != 0 ? seed : (ulong)Environment.TickCount64 | 1 });
            _session.Start();
            _hotbar = _session.Simulation.DescribeHotbar(classId);
            // One tick before the first frame, so the keyframe shows the seated world with its layout.
            _session.Tick(1);
            // This is the only snapshot built with the layout, and ArenaLayout is get-only, so the
            // layout is fixed from here.
            var keyframe = _session.Simulation.BuildSnapshot(includeArenaLayout: true);
            ArenaLayout = keyframe.ArenaLayout;
            Publish(keyframe);
        }
        catch (Exception failure)
        {
            // Create may have succeeded before Start or Tick threw, so the half-built session is
            // disposed. If Create itself threw, the field is still null.
            _session?.Dispose();
            _session = null;
            Failure = "The match could not start: " + failure.Message;
        }
    }

    public ArenaSession? Session => _session;
    public ArenaGeometry Arena => _session?.World.Arena ?? ArenaGeometry.Default;
    public ArenaLayout? ArenaLayout { get; }
    public ArenaPalette Palette { get; }
    public LevelDefinition Level { get; }
    public WorldStateSnapshot? Snapshot { get; private set; }
    public SnapshotTimeline Timeline { get; } = new();
    /// <summary>
    /// -1 tells the view no seat exists when the match failed to start.
    /// </summary>
    public int SeatId => _session is null ? -1 : LocalSeatId;
    public string? SeatClassId { get; }
    public (float X, float Z) Cursor { get; set; }
    public string? Failure { get; }
    public bool IsFinished => _session?.IsFinished ?? false;
    public ArenaOutcome Outcome => _session?.Outcome ?? ArenaOutcome.InProgress;
    public ArenaPhase Phase => _session?.Director.Phase ?? ArenaPhase.Seating;
    public int WaveIndex => _session?.Director.WaveIndex ?? -1;
    public int WaveCount => _session?.Director.WaveCount ?? Level.Waves.Count;
    public int PhaseRemainingTicks => _session?.Director.PhaseRemainingTicks(_session.CurrentTick) ?? 0;
    public int RunElapsedTicks => _session?.Director.RunElapsedTicks(_session.CurrentTick) ?? 0;
    public int CreaturesAlive => _session?.World.LiveUnits().Count(unit => !unit.IsPlayer) ?? 0;
    public int PendingSpawns => _session?.Director.PendingSpawnCount ?? 0;
    /// <summary>
    /// Telegraphs appear only while the match runs, and results only once it has finished; both are
    /// rebuilt on every read.
    /// </summary>
    public IReadOnlyList<ArenaTelegraph> Telegraphs => _session is { IsFinished: false } ? _session.Telegraphs() : [];
    public IReadOnlyList<SeatResult> Results => _session is { IsFinished: true } ? _session.BuildResults() : [];
    public IReadOnlyList<HotbarSlot> Hotbar => _hotbar;
    public IReadOnlyList<ArenaSkillVisual> SkillVisuals => _visuals;

    /// <summary>Steps the match by the ticks this engine step is worth.</summary>
    public override void Loop() => Advance(Engine.DeltaSeconds);

    public void Advance(float seconds)
    {
        if (_session is null || _shutDown || _session.IsFinished) return;
        // When the clock yields no ticks for this step, the session is neither ticked nor
        // republished.
        var ticks = _clock.Advance(seconds);
        if (ticks == 0) return;
        _session.Tick(ticks);
        if (_session.Simulation.LastSnapshot is { } snapshot) Publish(snapshot);
    }

    private void Publish(WorldStateSnapshot snapshot)
    {
        // Snapshot, timeline and skill visuals are updated together, so the layers and the HUD see
        // the same state. The timeline entry is stamped with the engine's elapsed time.
        Snapshot = snapshot;
        Timeline.Publish(snapshot, Engine.ElapsedSeconds);
        _visuals = ArenaSkillVisual.From(snapshot);
    }

    public override void Draw() { }

    public void SendInput(float moveX, float moveZ, ArenaInputFlags flags, float attackX, float attackZ)
    {
        if (_session is null || _shutDown || _session.IsFinished) return;
        // Movement is issued on every call, including a zero direction. An attack is added only
        // when its flag is set, aimed at attackX and attackZ.
        _session.World.IssueMove(LocalSeatId, moveX, moveZ, flags.HasFlag(ArenaInputFlags.Run), flags.HasFlag(ArenaInputFlags.Jump));
        if (flags.HasFlag(ArenaInputFlags.Attack))
            _session.World.IssueAttack(LocalSeatId, attackX, attackZ);
    }

    public void CastSkill(int slot, float targetX, float targetZ)
    {
        if (_session is null || _shutDown || _session.IsFinished) return;
        _session.World.IssueCastSkill(LocalSeatId, slot, targetX, targetZ);
    }

    public void Shutdown()
    {
        // A second call does nothing. The flag also keeps Advance, SendInput and CastSkill away
        // from the disposed session.
        if (_shutDown) return;
        _shutDown = true;
        _session?.Dispose();
    }
}

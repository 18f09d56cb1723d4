/*
 * Mirrors one seat of an arena run on a match server. Constructing it opens an ArenaConnection
 * whose join request carries the name, class and the simulation token, and subscribes Receive to
 * its messages. The view properties read from _state and fall back to fixed defaults until state
 * arrives. Loop pumps the connection, SendInput and CastSkill send the player's actions over it,
 * and Shutdown disposes it.
 */
using TalvoVia;
using LufulusOnline.Simulation.Snapshot;
using LufulusOnline.Simulation.World;
using TheChallenger.Contracts;
using TheChallenger.Match;
using TheChallenger.Net;

namespace TheChallenger.Game;

/// <summary>An online challenger seat: a connection to a match server whose state it mirrors, sending the player's input and skill casts.</summary>
public sealed partial class RemoteArenaDirector : GameObject, IArenaController, IArenaView, IArenaVerbs
{
    private readonly ContentCatalog _content;
    private readonly string _classId;
    /// <summary>
    /// Null until state has been received; every property below that reads it supplies its own
    /// default.
    /// </summary>
    private ArenaNetworkState? _state;

    public ArenaConnection Connection { get; }
    public SnapshotTimeline Timeline { get; } = new();
    public WorldStateSnapshot? Snapshot { get; private set; }
    public IReadOnlyList<ArenaSkillVisual> SkillVisuals => _state?.SkillVisuals ?? Array.Empty<ArenaSkillVisual>();
    public ArenaGeometry Arena => _state?.Arena ?? ArenaGeometry.Default;
    public ArenaLayout ArenaLayout { get; private set; }
    /// <summary>
    /// Looked up on each access. Before acceptance the level number is null, no level matches, and
    /// Levels[0] is used.
    /// </summary>
    public LevelDefinition Level => _content.Levels.FirstOrDefault(l => l.Number == Connection.Accepted?.LevelNumber) ?? _content.Levels[0];
    public ArenaPalette Palette => ArenaPalette.From(Level.Palette);
    /// <summary>
    /// Stays -1 until the server accepts the join.
    /// </summary>
    public int SeatId => Connection.Accepted?.SeatId ?? -1;
    /// <summary>
    /// The class requested at join time, held locally.
    /// </summary>
    public string? SeatClassId => _classId;
    /// <summary>
    /// With no state received yet, defaults show seating, no outcome and empty lists, so views can
    /// draw before the first message.
    /// </summary>
    public ArenaPhase Phase => _state?.Phase ?? ArenaPhase.Seating;
    public ArenaOutcome Outcome => _state?.Outcome ?? ArenaOutcome.InProgress;
    public bool IsFinished => Outcome != ArenaOutcome.InProgress;
    public string? Failure => Connection.Failure;
    public int WaveIndex => _state?.WaveIndex ?? -1;
    /// <summary>
    /// Counted from the local level definition rather than from received state.
    /// </summary>
    public int WaveCount => Level.Waves.Count;
    public int PhaseRemainingTicks => _state?.PhaseRemainingTicks ?? 0;
    public int WaveTimerTicks => _state?.WaveTimerTicks ?? 0;
    public int RunElapsedTicks => _state?.RunElapsedTicks ?? 0;
    public int CreaturesAlive => _state?.CreaturesAlive ?? 0;
    public int PendingSpawns => _state?.PendingSpawns ?? 0;
    public IReadOnlyList<ArenaTelegraph> Telegraphs => _state?.Telegraphs ?? Array.Empty<ArenaTelegraph>();
    public IReadOnlyList<SeatResult> Results => _state?.Results ?? Array.Empty<SeatResult>();
    public IReadOnlyList<HotbarSlot> Hotbar => _state?.Hotbar ?? Array.Empty<HotbarSlot>();
    public (float X, float Z) Cursor { get; set; }

    public RemoteArenaDirector(ContentCatalog content, string host, int port, string name, string classId) : base("", false)
    {
        _content = content;
        _classId = classId;
        Connection = new ArenaConnection(host, port, new JoinRequest(name, classId, ArenaSimulation.SimCoreToken));
        // Subscribing in the constructor means messages handled by Pump are routed to Receive from
        // the first call on.
        Connection.Message += Receive;
    }

    /// <summary>
    /// Drawing nothing, this object only pumps the connection each frame.
    /// </summary>
    public override void Loop() => Connection.Pump();
    public override void Draw() { }

    public void SendInput(float moveX, float moveZ, ArenaInputFlags flags, float attackX, float attackZ)
        => Connection.Send(WireOpcode.ChallengerInput, new ChallengerInput(moveX, moveZ, (int)flags, attackX, attackZ));

    public void CastSkill(int slot, float targetX, float targetZ)
        => Connection.Send(WireOpcode.CastSkill, new CastSkill(slot, targetX, targetZ));

    public void Shutdown() => Connection.Dispose();
}

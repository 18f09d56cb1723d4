using LufulusOnline.Simulation.Snapshot;
using LufulusOnline.Simulation.World;
using TheChallenger.Contracts;
using TheChallenger.Match;

namespace TheChallenger.Game;

/// <summary>What the arena's layers and HUD read from a match, local or remote.</summary>
public interface IArenaView
{
    ArenaGeometry Arena { get; }
    /// <summary>Walls, props and doors; null until a keyframe carried them.</summary>
    ArenaLayout? ArenaLayout { get; }
    ArenaPalette Palette { get; }
    LevelDefinition Level { get; }
    WorldStateSnapshot? Snapshot { get; }
    SnapshotTimeline Timeline { get; }
    /// <summary>The local player's seat; -1 while none is assigned.</summary>
    int SeatId { get; }
    string? SeatClassId { get; }
    /// <summary>The mouse on the ground plane (X, Z), set by the input reader each frame.</summary>
    (float X, float Z) Cursor { get; set; }
    /// <summary>Why the match cannot go on (a lost connection, a match that failed to start); null while it can.</summary>
    string? Failure { get; }
    bool IsFinished { get; }
    ArenaOutcome Outcome { get; }
    ArenaPhase Phase { get; }
    int WaveIndex { get; }
    int WaveCount { get; }
    int PhaseRemainingTicks { get; }
    int RunElapsedTicks { get; }
    int CreaturesAlive { get; }
    int PendingSpawns { get; }
    IReadOnlyList<ArenaTelegraph> Telegraphs { get; }
    IReadOnlyList<SeatResult> Results { get; }
    IReadOnlyList<HotbarSlot> Hotbar { get; }
    IReadOnlyList<ArenaSkillVisual> SkillVisuals { get; }
}

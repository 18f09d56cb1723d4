namespace TheChallenger.Match.Pilots;

/// <summary>What one pilot sees on a decision tick.</summary>
public sealed class PilotView
{
    public int Tick { get; init; }
    public IReadOnlyList<ArenaTelegraph> Telegraphs { get; init; } = Array.Empty<ArenaTelegraph>();
    public PilotUnit Self { get; init; }
    /// <summary>The pilot holds its ranged weapon.</summary>
    public bool RangedStance { get; init; }
    /// <summary>Ids of enemies with no clear firing lane from the pilot.</summary>
    public IReadOnlySet<int> OccludedEnemies { get; init; } = new HashSet<int>();
    /// <summary>An attack or cast of the pilot's is still running.</summary>
    public bool ActionInProgress { get; init; }
    public IReadOnlyList<PilotUnit> Enemies { get; init; } = Array.Empty<PilotUnit>();
    public IReadOnlyList<PilotUnit> Allies { get; init; } = Array.Empty<PilotUnit>();
    /// <summary>The squad's called target; 0 is no call.</summary>
    public int? FocusTargetId { get; init; }
    public float RallyX { get; init; }
    public float RallyZ { get; init; }
    /// <summary>The match is before its fight or between waves.</summary>
    public bool Breather { get; init; }
    public float ArenaCenterX { get; init; }
    public float ArenaCenterZ { get; init; }
    public float ArenaHalfExtentX { get; init; }
    public float ArenaHalfExtentZ { get; init; }
}

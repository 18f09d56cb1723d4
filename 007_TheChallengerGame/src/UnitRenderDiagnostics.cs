namespace TheChallenger.Game;

/// <summary>What <see cref="UnitLayer"/> drew in its last frame.</summary>
public readonly record struct UnitRenderDiagnostics(
    int Visible, int Culled, int Posed, int Fallback, int Pieces, int Vertices, int BatchRuns);

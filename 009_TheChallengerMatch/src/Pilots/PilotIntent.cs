namespace TheChallenger.Match.Pilots;

/// <summary>
/// What a pilot wants this decision: move axes (world X/Z, unit length or zero), run, a weapon
/// swing toward a direction, or a cast of a hotbar slot at a point (<see cref="CastSlot"/> -1 is
/// none). <see cref="MoveDestination"/> is where the move is headed, for navigation.
/// </summary>
public readonly record struct PilotIntent
{
    public float MoveX { get; init; }
    public float MoveZ { get; init; }
    public bool Run { get; init; }
    public bool Attack { get; init; }
    public float AttackX { get; init; }
    public float AttackZ { get; init; }
    public int CastSlot { get; init; }
    public float CastX { get; init; }
    public float CastZ { get; init; }
    public (float X, float Z)? MoveDestination { get; init; }

    /// <summary>Standing still, casting nothing.</summary>
    public static PilotIntent Idle { get; } = new() { CastSlot = -1 };
}

namespace TheChallenger.Match;

/// <summary>
/// The floor one arena match is fought on: its index in the simulation's layout, its centre and
/// its half extents on the ground plane (X and Z).
/// </summary>
public readonly record struct ArenaGeometry(int ArenaIndex, float CenterX, float CenterZ, float HalfExtentX, float HalfExtentZ)
{
    /// <summary>
    /// Used when the simulation has no layout: 30 m half extents hold the 22 m spawn ring (up to
    /// 1.15 times that) with a margin.
    /// </summary>
    public static ArenaGeometry Default { get; } = new(0, 0f, 0f, 30f, 30f);

    /// <summary>Whether the point lies on the floor, grown by <paramref name="radiusSlack"/> on every side.</summary>
    public bool Contains(float x, float z, float radiusSlack = 0f)
        => MathF.Abs(x - CenterX) <= HalfExtentX + radiusSlack && MathF.Abs(z - CenterZ) <= HalfExtentZ + radiusSlack;

    /// <summary>The nearest point at least <paramref name="margin"/> inside the edges (the centre line when the margin is wider than the floor).</summary>
    public (float X, float Z) Clamp(float x, float z, float margin)
    {
        var reachX = MathF.Max(0f, HalfExtentX - margin);
        var reachZ = MathF.Max(0f, HalfExtentZ - margin);
        return (Math.Clamp(x, CenterX - reachX, CenterX + reachX), Math.Clamp(z, CenterZ - reachZ, CenterZ + reachZ));
    }
}

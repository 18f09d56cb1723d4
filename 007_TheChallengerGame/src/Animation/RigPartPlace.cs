namespace TheChallenger.Game.Animation;

/// <summary>
/// Where a part lands relative to the unit's centre, in screen pixels: anchor, full rotation, signed scales,
/// the screen heading without the part's own rotation, and the reach to its aim point.
/// </summary>
public readonly record struct RigPartPlace(
    float X, float Y, float RotationDegrees, float ScaleX, float ScaleY, float HeadingDegrees, float Reach);

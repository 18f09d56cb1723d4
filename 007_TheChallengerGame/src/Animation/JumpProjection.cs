namespace TheChallenger.Game.Animation;

/// <summary>How a jump reads from above: the body lifts up the screen and its shadow shrinks.</summary>
public static class JumpProjection
{
    /// <summary>Smallest shadow, as a fraction of the grounded one.</summary>
    public const float MinShadowScale = 0.55f;

    /// <summary>Screen pixels the body rises for a height in metres; none for a grounded or invalid height.</summary>
    public static float LiftPixels(float metres)
        => float.IsFinite(metres) && metres > 0f ? WorldView.ToPixels(metres) : 0f;

    /// <summary>The shadow's scale: 1 on the ground, shrinking with height down to <see cref="MinShadowScale"/>.</summary>
    public static float ShadowScale(float metres)
        => float.IsFinite(metres) && metres > 0f ? MathF.Max(MinShadowScale, 1f / (1f + 0.6f * metres)) : 1f;
}

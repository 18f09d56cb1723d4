namespace TheChallenger.Game.Animation;

/// <summary>Eases a unit's drawn heading toward where it moves or aims, along the shorter turn.</summary>
public static class FacingSmoother
{
    /// <summary>Seconds for the remaining turn to shrink to about a third.</summary>
    public const float TimeConstantSeconds = 0.06f;

    /// <summary>
    /// Advances the heading toward <paramref name="targetDegrees"/>; NaN holds the current heading. The first
    /// known target is taken at once. Returns the heading to draw (0 while none is known).
    /// </summary>
    public static float Step(ref FacingState state, float targetDegrees, float deltaSeconds)
    {
        if (!float.IsFinite(targetDegrees))
            return state.HasValue ? state.Degrees : 0f;
        if (!state.HasValue)
        {
            state.Degrees = Wrap(targetDegrees);
            state.HasValue = true;
            return state.Degrees;
        }
        float dt = float.IsFinite(deltaSeconds) ? MathF.Max(0f, deltaSeconds) : 0f;
        float turn = Wrap(targetDegrees - state.Degrees);
        state.Degrees = Wrap(state.Degrees + turn * (1f - MathF.Exp(-dt / TimeConstantSeconds)));
        return state.Degrees;
    }

    /// <summary>An angle folded into (-180, 180].</summary>
    public static float Wrap(float degrees)
    {
        if (!float.IsFinite(degrees))
            return 0f;
        float wrapped = degrees % 360f;
        if (wrapped > 180f) wrapped -= 360f;
        else if (wrapped <= -180f) wrapped += 360f;
        return wrapped;
    }
}

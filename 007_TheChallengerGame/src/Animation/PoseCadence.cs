namespace TheChallenger.Game.Animation;

/// <summary>
/// The pose throttle: units drawn small re-pose a few times a second instead of every frame, and units off
/// screen not at all (they re-pose the moment they show again). Skipped time is carried into the next pose.
/// </summary>
public static class PoseCadence
{
    /// <summary>At or above this displayed width (pixels) a unit poses every frame.</summary>
    public const float FullRateWidthPixels = 48f;
    /// <summary>Poses per second for a unit drawn between half and full width.</summary>
    public const float ReducedRate = 20f;
    /// <summary>Poses per second for a unit drawn below half of <see cref="FullRateWidthPixels"/>.</summary>
    public const float LowRate = 10f;
    /// <summary>Longest stretch of skipped time handed to one pose.</summary>
    public const float MaxCarrySeconds = 0.5f;

    /// <summary>
    /// True when the unit should be re-posed this frame; <paramref name="poseDelta"/> is then the time since
    /// its last pose. <paramref name="fullRate"/> (own seat, a swing, a boss) poses every frame.
    /// </summary>
    public static bool Step(ref PoseCadenceState state, float displayedWidth, bool fullRate, bool visible,
        float deltaSeconds, out float poseDelta)
    {
        float dt = float.IsFinite(deltaSeconds) ? MathF.Max(0f, deltaSeconds) : 0f;
        state.AccumulatedSeconds = MathF.Min(state.AccumulatedSeconds + dt, MaxCarrySeconds);
        poseDelta = 0f;
        if (!visible)
        {
            state.RefreshWhenVisible = true;
            return false;
        }

        // NaN widths compare false everywhere and so pose at the low rate.
        float rate = fullRate || displayedWidth >= FullRateWidthPixels ? float.PositiveInfinity
            : displayedWidth >= FullRateWidthPixels * 0.5f ? ReducedRate : LowRate;
        bool due = state.RefreshWhenVisible || state.FrameIndex == 0 || float.IsPositiveInfinity(rate)
            || state.AccumulatedSeconds >= 1f / rate;
        if (!due)
            return false;
        poseDelta = state.AccumulatedSeconds;
        state.AccumulatedSeconds = 0f;
        state.RefreshWhenVisible = false;
        state.FrameIndex++;
        return true;
    }
}

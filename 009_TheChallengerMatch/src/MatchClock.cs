namespace TheChallenger.Match;

/// <summary>
/// Turns wall-clock time into whole simulation ticks. By default the clock runs at 50 Hz.
/// </summary>
/// <remarks>
/// The fractional remainder of the accumulator carries over to the next call. The cap bounds the
/// single pass that follows a stall. Ticks beyond the cap are dropped and counted, and the
/// accumulator is reset.
/// </remarks>
public sealed class MatchClock
{
    // A stall long enough to produce more than this many ticks loses the excess outright.
    public const int MaxTicksPerAdvance = 20;

    private readonly float _secondsPerTick;
    private float _accumulator;

    public MatchClock(int tickRate = 50)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(tickRate);
        TickRate = tickRate;
        _secondsPerTick = 1f / tickRate;
    }

    public int TickRate { get; }

    public int TicksReleased { get; private set; }
    public int TicksDropped { get; private set; }

    /// <summary>Adds <paramref name="deltaSeconds"/> and returns how many ticks it is now worth.</summary>
    public int Advance(float deltaSeconds)
    {
        // NaN, infinity, zero and negative deltas add nothing, so the accumulator never moves
        // backwards or becomes non-finite.
        if (!float.IsFinite(deltaSeconds) || deltaSeconds <= 0f)
        {
            return 0;
        }

        _accumulator += deltaSeconds;

        var boundary = (int)(_accumulator / _secondsPerTick);
        if (boundary <= 0)
        {
            return 0;
        }

        // Subtracting whole ticks keeps the fractional remainder, so at 50 Hz a 0.05 s delta
        // yields 2 ticks and leaves 0.01 s for the next call.
        _accumulator -= boundary * _secondsPerTick;

        if (boundary > MaxTicksPerAdvance)
        {
            TicksDropped += boundary - MaxTicksPerAdvance;
            boundary = MaxTicksPerAdvance;
            // After a capped stall the leftover fraction is discarded too, so a 1 s delta at 50 Hz
            // releases 20 ticks, drops 30 and starts the next call from zero.
            _accumulator = 0f;
        }

        TicksReleased += boundary;
        return boundary;
    }

    /// <summary>
    /// Rounds up, so that a duration never completes sooner than its seconds say it should.
    /// </summary>
    public static int SecondsToTicks(float seconds, int tickRate)
    {
        if (!float.IsFinite(seconds) || seconds <= 0f)
        {
            return 0;
        }

        // At 50 Hz, 0.11 s becomes 5.5 and rounds up to 6 ticks.
        return (int)MathF.Ceiling(seconds * tickRate);
    }
}

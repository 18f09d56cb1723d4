using System;

namespace TalvoVia;

public sealed class Alarm
{
    private readonly Action onFire;

    internal Alarm(Action onFire)
    {
        this.onFire = onFire;
    }

    public bool IsRunning { get; private set; }

    public int StepsRemaining { get; private set; }

    /// <summary>
    /// Zero steps fires on the next Tick. N steps fires on the Nth Tick.
    /// </summary>
    public void Start(int steps)
    {
        if (steps < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(steps),
                "An alarm cannot start with negative steps.");
        }

        StepsRemaining = steps;
        IsRunning = true;
    }

    // Rounds a time in seconds to whole steps. The overload without stepsPerSecond
    // uses the step rate of the currently active game.
    public void StartSeconds(float seconds, int stepsPerSecond)
    {
        // Rounds to the nearest step. For example, 0.5 s at 60 steps per second gives 30 steps.
        Start((int)MathF.Round(seconds * stepsPerSecond));
    }

    public void StartSeconds(float seconds)
    {
        Game? game = Game.ActiveGame;
        if (game is null)
        {
            throw new InvalidOperationException(
                "StartSeconds(seconds) needs a running game; pass stepsPerSecond explicitly before Game.Run().");
        }

        StartSeconds(seconds, game.StepsPerSecond);
    }

    public void Stop()
    {
        IsRunning = false;
        StepsRemaining = 0;
    }

    // Exactly one decrement-and-maybe-fire per call. A non-running alarm never
    // decrements, so its state is stable rather than wrapping.
    internal bool Tick()
    {
        if (!IsRunning)
        {
            return false;
        }

        if (StepsRemaining > 0)
        {
            StepsRemaining--;
            if (StepsRemaining > 0)
            {
                return false;
            }
        }

        // Cleared before firing, not after: the action is free to Start this same
        // alarm again (a reschedule), and that must be able to stick rather than be
        // immediately wiped here.
        IsRunning = false;
        onFire();
        return true;
    }
}

/*
 * Replays a list of social events against an engine, recording each event and then advancing the
 * engine's clock in fixed-length ticks. Run walks the steps in order and records each step's event
 * one or more times. Each event is stamped with the engine's current time, then the clock advances
 * by the step's interval converted to ticks. Optional callbacks report every recorded event and
 * every tick, and the result holds the counts, elapsed simulated seconds and the clock values at
 * start and end.
 */
namespace RelationshipEngine.Core;

public sealed class DeterministicSimulationOptions
{
    public int TickRate { get; init; } = 50;
    public Action<SimulationEventNotification>? OnEventRecorded { get; init; }
    public Action<SimulationTickNotification>? OnTickAdvanced { get; init; }
}

public static class DeterministicSimulationRunner
{
    public static DeterministicSimulationResult Run(
        ISocialRelationshipEngine engine,
        IReadOnlyList<DeterministicSimulationStep> steps,
        DeterministicSimulationOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(engine);
        ArgumentNullException.ThrowIfNull(steps);

        options ??= new DeterministicSimulationOptions();
        // Checked before any step runs, so a bad rate throws without touching the engine.
        if (options.TickRate <= 0)
            throw new ArgumentOutOfRangeException(nameof(options.TickRate), "TickRate must be greater than zero.");

        var tickRate = options.TickRate;
        // The length of one tick. At the default rate of 50 it is 20 ms.
        var tickDuration = TimeSpan.FromSeconds(1.0 / tickRate);
        var ticksProcessed = 0;
        var eventsProcessed = 0;
        // Captured before the loop so the result can report the whole span the run covered.
        var startingSimulationTime = engine.SimulationTime;

        for (var stepIndex = 0; stepIndex < steps.Count; stepIndex++)
        {
            var step = steps[stepIndex] ?? throw new ArgumentException("Simulation steps cannot contain null entries.", nameof(steps));
            ArgumentNullException.ThrowIfNull(step.Event, "step.Event");
            // Zero or negative repetitions still record the event once.
            var repetitions = Math.Max(1, step.Repetitions);
            // Negative intervals clamp to zero, and 0.5 s at a rate of 50 gives 25 ticks.
            // MathF.Round rounds halves to even, so 0.01 s gives 0.5, which rounds to 0 ticks;
            // repetitions then share one timestamp.
            var intervalTicks = Math.Max(0, (int)MathF.Round(Math.Max(0f, step.IntervalSeconds) * tickRate));

            for (var repetition = 0; repetition < repetitions; repetition++)
            {
                // A fresh copy per repetition lets each one pick up the clock as moved by the
                // previous repetition's ticks.
                var context = CloneContextWithTimestamp(step.Event, engine.SimulationTime);
                engine.RecordEvent(context);
                eventsProcessed++;
                options.OnEventRecorded?.Invoke(new SimulationEventNotification(
                    stepIndex,
                    repetition,
                    eventsProcessed,
                    context,
                    engine.SimulationTime));

                for (var tick = 0; tick < intervalTicks; tick++)
                {
                    engine.Advance(tickDuration);
                    ticksProcessed++;
                    options.OnTickAdvanced?.Invoke(new SimulationTickNotification(
                        stepIndex,
                        repetition,
                        tick,
                        ticksProcessed,
                        engine.SimulationTime));
                }
            }
        }

        return new DeterministicSimulationResult(
            tickRate,
            ticksProcessed,
            eventsProcessed,
            (float)ticksProcessed / tickRate,
            startingSimulationTime,
            engine.SimulationTime);
    }

    private static SocialEventContext CloneContextWithTimestamp(SocialEventContext source, DateTime simulationTime)
    {
        // The Unix epoch marks an unset timestamp, which is replaced by the engine's time; any
        // other value is kept.
        var timestamp = source.Timestamp == DateTime.UnixEpoch
            ? simulationTime
            : source.Timestamp;

        // A null witness list becomes an empty array.
        IReadOnlyList<ulong> witnesses = source.WitnessIds ?? Array.Empty<ulong>();

        return new SocialEventContext
        {
            ProfileKey = source.ProfileKey,
            SourceId = source.SourceId,
            TargetId = source.TargetId,
            WitnessIds = witnesses,
            Magnitude = source.Magnitude,
            Visibility = source.Visibility,
            Tags = source.Tags,
            Reason = source.Reason,
            LegacySignalType = source.LegacySignalType,
            StoreInHistory = source.StoreInHistory,
            Timestamp = timestamp
        };
    }
}

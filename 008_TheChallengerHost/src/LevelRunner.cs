/*
 * Implements the host's headless level commands: listing levels, validating one level's
 * difficulty, running a full match, and a short smoke run that prints a state hash. Each command
 * first loads content through LoadContent, and most then resolve a level through FindLevel; both
 * helpers print their own errors and return null, which the callers turn into ExitCodes.Failed.
 * Run picks an arena config, builds pilot seats, creates and starts an ArenaSession, and ticks it
 * until it finishes or hits a time cutoff. It then prints the outcome and per-seat results and
 * maps the outcome to an exit code. Throughout, 50 ticks are treated as one second.
 */
using System.Globalization;
using TheChallenger.Contracts;
using TheChallenger.Match;

namespace TheChallenger.Host;

/// <summary>
/// The headless level path: lists and validates levels, and runs a director-scheduled match to its
/// end, printing the wave timeline.
/// </summary>
public static class LevelRunner
{
    /// <summary>
    /// Margin handed to arena.Contains in PrintStatus when deciding which snapshot players and
    /// creatures are printed.
    /// </summary>
    private const float FloorMargin = 6f;

    public static int ListLevels()
    {
        var content = LoadContent();
        if (content is null)
            return ExitCodes.Failed;
        foreach (var level in content.Levels)
        {
            // Bodies per wave joined with slashes; waves of 4, 6 and 10 bodies print "4/6/10".
            var bodies = string.Join("/", level.Waves.Select(wave => wave.TotalBodies));
            // Hazard kinds are deduplicated, so a level with three hazards of one kind prints that
            // kind once; an empty list prints "none".
            var hazards = level.Hazards.Count == 0
                ? "none"
                : string.Join(",", level.Hazards.Select(hazard => hazard.Kind).Distinct());
            Console.WriteLine($"{level.Number,3}  {level.Id,-16} {level.Name,-16} " +
                              $"min {level.MinDifficultyPercent,3} %  arena {level.Arena.ArenaIndex}  " +
                              $"bodies {bodies,-16} hazards {hazards}");
        }

        return ExitCodes.Victory;
    }

    public static int Validate(string reference)
    {
        var content = LoadContent();
        if (content is null)
            return ExitCodes.Failed;
        var level = FindLevel(content, reference);
        if (level is null)
            return ExitCodes.Failed;
        // Shares are fractions, printed as percentages with one decimal; 0.25 prints as "25.0 %".
        var shares = DifficultyCalculator.Shares(level, content.CreatureTypes, content.Rules);
        var ceiling = DifficultyCalculator.MaxAchievablePercent(level, content);
        Console.WriteLine(
            $"VALID level {level.Number} '{level.Id}': min {level.MinDifficultyPercent} %, " +
            $"max reachable {F(ceiling)} %");
        Console.WriteLine("  shares: " + string.Join(", ",
            shares.Select(share => share.TypeKey + " " + F(share.Share * 100f) + " %")));
        return ExitCodes.Victory;
    }

    public static int Run(HostOptions options)
    {
        var content = LoadContent();
        if (content is null)
            return ExitCodes.Failed;
        var level = FindLevel(content, options.Level);
        if (level is null)
            return ExitCodes.Failed;
        ArenaConfig config;
        if (options.ConfigPath is { } configPath)
        {
            // A missing file and unparseable text get the same error and exit code, and the
            // parser's error detail is discarded.
            if (!File.Exists(configPath)
                || !ArenaConfig.TryParse(File.ReadAllText(configPath), out config, out _))
            {
                Console.Error.WriteLine($"--config: cannot read '{configPath}'.");
                return ExitCodes.Failed;
            }
        }
        else
        {
            // Without --config the match uses the level's minimum preset.
            config = ArenaConfigPresets.Minimum(level, content);
        }

        var seats = new List<ArenaSeatRequest>();
        // Seat ids start at 101, so three players get seats 101, 102 and 103.
        for (var i = 0; i < options.Players; i++)
        {
            // Without --class the seats cycle through the playable classes.
            var classId = options.ClassId ?? PlayableClasses.All[i % PlayableClasses.All.Count];
            seats.Add(new ArenaSeatRequest(
                101 + i,
                $"Bot-{i + 1} ({classId})",
                classId,
                IsPilot: true,
                options.PilotDifficulty));
        }

        ArenaSession session;
        try
        {
            // Only InvalidOperationException from Create is reported as a failure; other
            // exceptions propagate out of Run.
            session = ArenaSession.Create(content, level, config, seats,
                new ArenaSessionOptions { Seed = options.Seed });
        }
        catch (InvalidOperationException exception)
        {
            Console.Error.WriteLine($"FAILED {exception.Message}");
            return ExitCodes.Failed;
        }

        using (session)
        using (options.Verbose ? new CombatDiagnostics(session, Console.Out) : null)
        {
            var difficulty = DifficultyCalculator.EvaluatePercent(level, config, content);
            Console.WriteLine(
                $"LEVEL {level.Number} {level.Id} \"{level.Name}\" min={level.MinDifficultyPercent}% " +
                $"config={F(difficulty)}% seats={seats.Count} seed={options.Seed}");
            var director = session.Director;
            // Handlers are attached before Start and the tick loop so no wave or respawn event is
            // missed; the zero-based wave index is printed one-based.
            director.WaveStarted += (wave, tick) => Console.WriteLine(
                $"WAVE {wave + 1}/{director.WaveCount} tick={tick} bodies={session.Plan.Waves[wave].Count} " +
                $"creatures={CountCreatures(session)}");
            director.SeatRespawned += (seat, tick) => Console.WriteLine($"RESPAWN seat={seat} tick={tick}");

            // Cutoff in ticks: 10 minutes gives 10 * 60 * 50 = 30000 ticks.
            var cutoff = options.MaxMinutes * 60 * 50;
            session.Start();
            while (!session.IsFinished && session.CurrentTick < cutoff)
            {
                session.Tick(1);
                // Every 250 ticks, that is every 5 seconds, the verbose status is printed.
                if (options.Verbose && session.CurrentTick % 250 == 0)
                    PrintStatus(session);
            }

            var finalTick = session.CurrentTick;
            var clear = Clock(director.RunElapsedTicks(finalTick));
            Console.WriteLine(
                $"OUTCOME {session.Outcome} tick={finalTick} clear={clear} waves={director.WaveIndex + 1}/{director.WaveCount} " +
                $"spawned={director.SpawnsIssued} hazards={session.Hazards.LandedCount} " +
                $"abilities={session.Abilities.AbilitiesUsed} attackTiming={session.AttackTimingRequests} " +
                $"morale={session.SocialCommandsPublished}");
            foreach (var result in session.BuildResults())
                Console.WriteLine(
                    $"SEAT {result.Seat.Id} \"{result.Seat.DisplayName}\" alive={result.Alive} " +
                    $"damage={F(result.DamageDealt)} deaths={result.Deaths}");
            // Hitting the cutoff leaves the outcome InProgress, which maps to Unresolved; any
            // other unlisted outcome maps to Failed.
            return session.Outcome switch
            {
                ArenaOutcome.Victory => ExitCodes.Victory,
                ArenaOutcome.Defeat => ExitCodes.Defeat,
                ArenaOutcome.InProgress => ExitCodes.Unresolved,
                _ => ExitCodes.Failed,
            };
        }
    }

    /// <summary>
    /// Runs one seat per playable class headless on the first level for a fixed number of ticks
    /// and prints the resulting state hash.
    /// </summary>
    public static int Smoke(HostOptions options)
    {
        var content = LoadContent();
        if (content is null)
            return ExitCodes.Failed;
        var level = content.Levels[0];
        var seats = PlayableClasses.All
            .Select((classId, i) => new ArenaSeatRequest(101 + i, $"Bot-{i + 1}", classId, IsPilot: true, PilotDifficulty: "normal"))
            .ToList();
        // Unlike Run, Smoke does not catch exceptions from Create.
        var session = ArenaSession.Create(content, level, ArenaConfigPresets.Minimum(level, content), seats,
            new ArenaSessionOptions { Seed = options.Seed });
        using var _ = session;
        session.Start();
        // The loop stops early if the match finishes, so the printed tick count can be below
        // SmokeTicks.
        for (var i = 0; i < options.SmokeTicks && !session.IsFinished; i++)
            session.Tick(1);
        // The hash is printed as 16 hex digits so that runs can be compared.
        Console.WriteLine($"SMOKE ticks={session.CurrentTick} seed={options.Seed} hash={session.Simulation.LastStateHash:x16}");
        return ExitCodes.Victory;
    }

    private static void PrintStatus(ArenaSession session)
    {
        var director = session.Director;
        var tick = session.CurrentTick;
        var units = session.World.LiveUnits();
        // Live units split into players and creatures; the creature count is the total minus
        // players.
        var players = units.Count(unit => unit.IsPlayer);
        Console.WriteLine(
            $"  t={tick,6} {director.Phase,-9} wave={director.WaveIndex + 1}/{director.WaveCount} " +
            $"left={F(director.PhaseRemainingTicks(tick) / 50f)}s " +
            $"creatures={units.Count - players} queued={director.PendingSpawnCount} " +
            $"party={players}/{session.World.SeatList.Count} telegraphs={session.Telegraphs().Count}");
        var snapshot = session.Simulation.LastSnapshot;
        if (snapshot is null)
            return;
        // Positions are reported relative to the arena centre.
        var arena = session.World.Arena;
        // Player snapshots use X and Y as horizontal coordinates, while agents use X and Z; both
        // are offset by the arena's CenterX and CenterZ.
        var livingPlayers = snapshot.Players
            .Where(p => p.IsAlive && arena.Contains(p.X, p.Y, FloorMargin))
            .ToList();
        foreach (var player in livingPlayers)
            Console.WriteLine(
                $"      p{player.PlayerId} hp {F(player.Health)}/{F(player.MaxHealth)} " +
                $"at ({F(player.X - arena.CenterX)},{F(player.Y - arena.CenterZ)})");
        // Only living team 1 agents inside the margin are printed, ordered by entity id for stable
        // output.
        foreach (var agent in snapshot.Agents.Where(a => a.IsAlive && a.TeamId == 1
                                                         && arena.Contains(a.X, a.Z, FloorMargin))
                                             .OrderBy(a => a.EntityId))
        {
            // Distance to the closest listed player in the horizontal plane, e.g. a player at
            // (3,4) and an agent at (0,0) give 5.0; -1 means no players are listed.
            var near = livingPlayers.Count == 0
                ? -1f
                : livingPlayers.Min(p => MathF.Sqrt((p.X - agent.X) * (p.X - agent.X)
                                                    + (p.Y - agent.Z) * (p.Y - agent.Z)));
            Console.WriteLine(
                $"      c{agent.EntityId} {session.Plan.TypeOf(agent.CreatureTemplateId),-12} hp {F(agent.Health)}/{F(agent.MaxHealth)} " +
                $"near {F(near)}m state={agent.CurrentState} target={agent.TargetEntityId} " +
                $"at ({F(agent.X - arena.CenterX)},{F(agent.Z - arena.CenterZ)})");
        }
    }

    /// <summary>
    /// Counts live non-player units; used by the wave-start line.
    /// </summary>
    private static int CountCreatures(ArenaSession session) =>
        session.World.LiveUnits().Count(unit => !unit.IsPlayer);

    internal static ContentCatalog? LoadContent()
    {
        // On failure every loader error is written to stderr and null is returned.
        var result = ContentLoader.Load();
        if (result.Succeeded)
            return result.Catalog;
        Console.Error.WriteLine("FAILED content did not load:");
        foreach (var error in result.Errors)
            Console.Error.WriteLine("  " + error);
        return null;
    }

    internal static LevelDefinition? FindLevel(ContentCatalog content, string reference)
    {
        // On a miss, the error lists every level as "number id" so the caller can see the valid
        // references.
        var level = content.FindLevel(reference);
        if (level is not null)
            return level;
        Console.Error.WriteLine(
            $"FAILED no level '{reference}'. Levels: {string.Join(", ", content.Levels.Select(l => $"{l.Number} {l.Id}"))}.");
        return null;
    }

    private static string Clock(int ticks)
    {
        // Example: 7525 ticks is 150.5 s, formatted as "2:30.50".
        var seconds = ticks / 50d;
        return string.Create(CultureInfo.InvariantCulture, $"{(int)(seconds / 60)}:{seconds % 60:00.00}");
    }

    /// <summary>
    /// One decimal in invariant culture, so output uses a dot regardless of locale; 12.34 prints
    /// "12.3".
    /// </summary>
    private static string F(float value) => value.ToString("0.0", CultureInfo.InvariantCulture);
}

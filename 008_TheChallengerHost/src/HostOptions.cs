/*
 * Turns the host's command-line arguments into an immutable options record or a single error
 * message. TryParse wraps Parse, which walks the tokens once and allows at most one mode. A local
 * helper reads each flag's value and also advances the loop index. Each accepted flag replaces the
 * record through a with expression, so defaults remain for anything not given. After the loop,
 * Parse checks which flags are allowed with the chosen mode.
 */
using TheChallenger.Contracts;
using System.Net;

namespace TheChallenger.Host;

public sealed record HostOptions
{
    /// <summary>
    /// This is display text only; Parse never reads it.
    /// </summary>
    public const string Usage =
        """
        usage:
          TheChallenger.Host --version
          TheChallenger.Host --list-levels
          TheChallenger.Host --validate <level>
          TheChallenger.Host --run <level> [--players 1-4] [--class Warrior|Assassin] [--seed N]
                             [--config <file.json>] [--pilot-difficulty easy|normal|hard]
                             [--max-minutes N] [--verbose]
          TheChallenger.Host --smoke <ticks> [--seed N]
          TheChallenger.Host --serve [--level 1] [--port 47877] [--bind 127.0.0.1] [--seed N] [--config file.json]
          TheChallenger.Host --lobby [--port 47878] [--bind 127.0.0.1]

        <level> is a number (3), an id (ember-quarry) or a file name (level-03).
        --run plays with bot pilots at the level's minimum difficulty unless --config is given.
        exit codes: 0 victory, 3 defeat, 4 unresolved, 5 failed, 2 usage.
        """;

    /// <summary>
    /// After the loop these are rejected unless the mode is Run; they are matched against the exact
    /// flag tokens recorded in seen.
    /// </summary>
    private static readonly string[] RunOnly = ["--players", "--class", "--pilot-difficulty", "--max-minutes", "--verbose"];

    /// <summary>
    /// Stays None until a mode flag is parsed; a successful parse can still return None, for
    /// example after --help or with no arguments.
    /// </summary>
    public HostMode Mode { get; init; } = HostMode.None;
    /// <summary>
    /// Set by --validate, --run or --level; empty otherwise.
    /// </summary>
    public string Level { get; init; } = string.Empty;
    public int Players { get; init; } = 1;
    public string? ClassId { get; init; }
    /// <summary>
    /// Only --run, --smoke and --serve accept --seed, so every other mode keeps 42.
    /// </summary>
    public ulong Seed { get; init; } = 42;
    public string? ConfigPath { get; init; }
    /// <summary>
    /// Raw JSON text of at most 16,000 characters, accepted only with --serve and never together
    /// with ConfigPath.
    /// </summary>
    public string? ConfigJson { get; init; }
    /// <summary>The pilot difficulty every bot uses in <see cref="HostMode.Run"/>.</summary>
    public string PilotDifficulty { get; init; } = "normal";
    public int MaxMinutes { get; init; } = 20;
    public int SmokeTicks { get; init; } = 500;
    public bool Verbose { get; init; }
    public int Port { get; init; } = TheChallenger.Net.WireProtocol.DefaultPort;
    public string BindAddress { get; init; } = "127.0.0.1";
    /// <summary>
    /// 0 means not given; --idle-seconds sets 1..3600, and only with --serve.
    /// </summary>
    public int IdleSeconds { get; init; }

    /// <summary>
    /// Returns false exactly when Parse reports an error, and options is then a default record
    /// rather than null. --help returns true with an empty error.
    /// </summary>
    public static bool TryParse(IReadOnlyList<string> args, out HostOptions options, out string error)
    {
        (var parsed, error) = Parse(args);
        options = parsed ?? new HostOptions();
        return parsed is not null;
    }

    private static (HostOptions? Options, string Error) Parse(IReadOnlyList<string> args)
    {
        // Shared with the local functions Next and SetMode, which write their specific reason here
        // before failing; First then prefers it over the generic message.
        var error = string.Empty;
        // Holds each flag token as read; values are never added because Next advances i past them.
        // A repeated flag fails at once, and the checks after the loop ask this set which flags
        // appeared.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var result = new HostOptions();
        for (var i = 0; i < args.Count; i++)
        {
            var token = args[i];
            if (!seen.Add(token))
            {
                return (null, $"'{token}' was given twice.");
            }

            switch (token)
            {
                case "--help":
                case "-h":
                    // Returns before the checks after the loop run, so anything after --help is
                    // ignored and the caller gets Mode None with no error.
                    return (new HostOptions(), string.Empty);
                case "--version":
                    if (!SetMode(HostMode.Version))
                    {
                        return (null, error);
                    }

                    break;
                case "--list-levels":
                    if (!SetMode(HostMode.ListLevels))
                    {
                        return (null, error);
                    }

                    break;
                case "--validate":
                    if (!SetMode(HostMode.Validate) || Next() is not { } validated)
                    {
                        return (null, error);
                    }

                    result = result with { Level = validated };
                    break;
                case "--run":
                    if (!SetMode(HostMode.Run) || Next() is not { } run)
                    {
                        return (null, error);
                    }

                    result = result with { Level = run };
                    break;
                case "--smoke":
                    // Short-circuit: when SetMode fails, Next is never called and First returns
                    // the conflict message. "--smoke" alone gives "needs a value", and "--smoke 0"
                    // gives the range message.
                    if (!SetMode(HostMode.Smoke) || !TryInt(Next(), 1, 1_000_000, out var ticks))
                    {
                        return (null, First(error, "--smoke needs a tick count between 1 and 1000000."));
                    }

                    result = result with { SmokeTicks = ticks };
                    break;
                case "--serve" or "--lobby":
                    if (!SetMode(token is "--serve" ? HostMode.Serve : HostMode.Lobby))
                    {
                        return (null, error);
                    }

                    break;
                case "--level":
                    if (Next() is not { } levelText)
                    {
                        return (null, error);
                    }

                    result = result with { Level = levelText };
                    break;
                case "--port":
                    if (!TryInt(Next(), 1, 65_535, out var port))
                    {
                        // Ignores any recorded error, so a missing port also gives this message.
                        return (null, "--port needs 1–65535.");
                    }

                    result = result with { Port = port };
                    break;
                case "--bind":
                    var bind = Next();
                    // Accepts only IPv4 or IPv6 address literals; host names are rejected.
                    if (bind is null || !IPAddress.TryParse(bind, out _))
                    {
                        return (null, "--bind needs an IP address.");
                    }

                    result = result with { BindAddress = bind };
                    break;
                case "--idle-seconds":
                    if (!TryInt(Next(), 1, 3600, out var idle))
                    {
                        return (null, "--idle-seconds needs 1–3600.");
                    }

                    result = result with { IdleSeconds = idle };
                    break;
                case "--players":
                    if (!TryInt(Next(), 1, 4, out var players))
                    {
                        return (null, First(error, "--players must be 1..4."));
                    }

                    result = result with { Players = players };
                    break;
                case "--class":
                    // Stores the value Canonical returns, not the raw argument.
                    if (PlayableClasses.Canonical(Next()) is not { } className)
                    {
                        return (null, First(error, $"--class must be one of {string.Join(", ", PlayableClasses.All)}."));
                    }

                    result = result with { ClassId = className };
                    break;
                case "--seed":
                    // NumberStyles.None allows digits only, so "-1", "+1" and " 1" fail, as does
                    // anything above ulong.MaxValue.
                    if (!ulong.TryParse(Next(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var seed))
                    {
                        return (null, First(error, "--seed must be a non-negative integer."));
                    }

                    result = result with { Seed = seed };
                    break;
                case "--config":
                    if (Next() is not { } configPath)
                    {
                        return (null, error);
                    }

                    result = result with { ConfigPath = configPath };
                    break;
                case "--config-json":
                    // The property pattern fails both for a missing value (null) and for text
                    // longer than 16,000 characters, and both cases give this one message.
                    if (Next() is not { Length: <= 16_000 } configJson)
                    {
                        return (null, "--config-json needs a bounded configuration.");
                    }

                    result = result with { ConfigJson = configJson };
                    break;
                case "--pilot-difficulty":
                    if (Next() is not { } difficulty || !TheChallenger.Contracts.PilotDifficultyNames.IsKnown(difficulty))
                    {
                        return (null, First(error, "--pilot-difficulty must be easy, normal or hard."));
                    }

                    // Stored lowercased, so "HARD" becomes "hard" whenever IsKnown accepts it.
                    result = result with { PilotDifficulty = difficulty.ToLowerInvariant() };
                    break;
                case "--max-minutes":
                    if (!TryInt(Next(), 1, 600, out var minutes))
                    {
                        return (null, First(error, "--max-minutes must be 1..600."));
                    }

                    result = result with { MaxMinutes = minutes };
                    break;
                case "--verbose":
                    // Takes no value, so a following token is read as its own flag on the next
                    // pass.
                    result = result with { Verbose = true };
                    break;
                default:
                    // Also catches stray values that no flag consumed, such as the 7 in "--verbose
                    // 7".
                    return (null, $"Unknown argument '{token}'.");
            }

            continue;

            // Declared inside the loop so it captures the current i and token; ++i makes the outer
            // for loop skip the consumed value. A next token starting with "--" is never taken as
            // a value, so "--players --verbose" fails with "'--players' needs a value", while "-5"
            // is taken and then rejected by the numeric check.
            string? Next()
            {
                if (i + 1 < args.Count && !args[i + 1].StartsWith("--", StringComparison.Ordinal))
                {
                    return args[++i];
                }

                error = $"'{token}' needs a value.";
                return null;
            }

            // Allows one mode per command line; "--run 3 --smoke 10" fails on --smoke and names
            // Run as the mode already chosen.
            bool SetMode(HostMode mode)
            {
                if (result.Mode != HostMode.None)
                {
                    error = $"'{token}' conflicts with the mode already chosen ({result.Mode}).";
                    return false;
                }

                result = result with { Mode = mode };
                return true;
            }
        }

        // These rules run in order, and only the first one violated is reported.
        if (result.Mode != HostMode.Run && RunOnly.Any(seen.Contains))
        {
            return (null, $"{string.Join(", ", RunOnly)} only apply to --run.");
        }

        if (result.ConfigPath is not null && result.Mode is not (HostMode.Run or HostMode.Serve))
        {
            return (null, "--config needs --run or --serve.");
        }
        if (result.ConfigJson is not null && (result.Mode != HostMode.Serve || result.ConfigPath is not null))
        {
            return (null, "--config-json needs --serve without --config.");
        }

        // Version, ListLevels, Validate, Lobby and None reject any given seed, even one equal to
        // the default 42.
        if (seen.Contains("--seed") && result.Mode is not (HostMode.Run or HostMode.Smoke or HostMode.Serve))
        {
            return (null, "--seed only applies to --run and --smoke.");
        }

        // Validate and Run also fail here, so their level can only come from their own argument,
        // not from --level.
        if (result.Mode is not (HostMode.Serve or HostMode.Lobby) && seen.Overlaps(["--port", "--bind", "--level"]))
        {
            return (null, "--port, --bind and --level require --serve or --lobby.");
        }

        // Lobby passes the previous rule with --port and --bind but still rejects --level.
        if (result.Mode == HostMode.Lobby && seen.Contains("--level"))
        {
            return (null, "Choose the level when creating a room.");
        }

        if (seen.Contains("--idle-seconds") && result.Mode != HostMode.Serve)
        {
            return (null, "--idle-seconds requires --serve.");
        }

        return (result, string.Empty);
    }

    /// <summary>
    /// Bounds are inclusive: with 1 and 4, "4" passes and "5" fails; null or signed text fails to
    /// parse.
    /// </summary>
    private static bool TryInt(string? text, int min, int max, out int value) =>
        int.TryParse(text, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out value) && value >= min && value <= max;

    /// <summary>
    /// An empty recorded string means the value was present but invalid, so the caller's specific
    /// message is returned instead.
    /// </summary>
    private static string First(string recorded, string message) => recorded.Length > 0 ? recorded : message;
}

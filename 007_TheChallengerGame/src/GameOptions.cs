/*
 * Turns the launcher's command-line arguments into an immutable options record. TryParse reads
 * them left to right, each accepted flag producing a `with` copy, and stops at the first bad
 * argument with a usage error.
 */
using TheChallenger.Match;

namespace TheChallenger.Game;

/// <summary>The client's launcher options.</summary>
public sealed record GameOptions
{
    public const string Usage =
        """
        usage:
          TheChallenger.Game [--connect <host:port>] [--ready]
          TheChallenger.Game --help
          TheChallenger.Game --version

        --connect  opens the co-op lobby joined to a TheChallenger.Host --serve room
        --ready    readies the seat as soon as the host accepts it
        exit codes: 0 closed, 1 content failed to load, 2 usage.
        """;

    public GameMode Mode { get; init; } = GameMode.Play;
    /// <summary>The co-op host given with --connect; null when the lobby is left to the player.</summary>
    public string? ConnectAddress { get; init; }
    public bool Ready { get; init; }

    /// <summary>The build and the simulation it must share with a host, e.g. "TheChallenger 1.0.0 · sim 3f2a…".</summary>
    public static string VersionLine =>
        $"TheChallenger {typeof(GameOptions).Assembly.GetName().Version?.ToString(3)} · sim {ArenaSimulation.SimCoreToken}";

    public static bool TryParse(IReadOnlyList<string> args, out GameOptions options, out string error)
    {
        options = new GameOptions();
        error = "";
        for (var i = 0; i < args.Count; i++)
        {
            switch (args[i])
            {
                // Help returns at once with a fresh record, dropping earlier flags and ignoring
                // later ones: "--ready --help" gives Help with Ready false.
                case "--help" or "-h":
                    options = new GameOptions { Mode = GameMode.Help };
                    return true;
                case "--version":
                    // Version only sets the mode and parsing goes on, so "--version --bogus" still
                    // fails.
                    options = options with { Mode = GameMode.Version };
                    break;
                // The address must follow and must not start with "--". "--connect --ready" falls
                // through to the error case below. A repeated --connect keeps the last address.
                case "--connect" when i + 1 < args.Count && !args[i + 1].StartsWith("--", StringComparison.Ordinal):
                    // The pre-increment consumes the address, so the loop does not read it as a
                    // flag.
                    options = options with { ConnectAddress = args[++i] };
                    break;
                case "--connect":
                    error = "'--connect' needs a host:port.";
                    return false;
                case "--ready":
                    options = options with { Ready = true };
                    break;
                default:
                    error = $"Unknown argument '{args[i]}'.";
                    return false;
            }
        }
        // With no arguments the defaults hold: Play mode, no address, not ready.
        return true;
    }
}

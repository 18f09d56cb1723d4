/*
 * Command-line entry point for the host. It parses HostOptions, prints the usage on error, and
 * otherwise sets up logging and runs the chosen mode, returning an ExitCodes value. The Serve and
 * Lobby modes load the content catalog and run an arena server or a lobby until Ctrl+C or SIGTERM
 * cancels a shared token.
 */
using System.Net.Sockets;
using TalvoVia;
using TheChallenger.Contracts;
using TheChallenger.Match;
using TheChallenger.Net;

namespace TheChallenger.Host;

public enum HostMode
{
    None,
    Version,
    ListLevels,
    Validate,
    Run,
    Smoke,
    Serve,
    Lobby
}

/// <summary>
/// Victory (0) is also the plain success code for modes that play no match.
/// </summary>
public static class ExitCodes
{
    public const int Victory = 0;
    public const int Usage = 2;
    public const int Defeat = 3;
    public const int Unresolved = 4;
    public const int Failed = 5;
}

/// <summary>
/// The host's start: parses the arguments and runs the chosen mode, returning its exit code.
/// </summary>
public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        if (!HostOptions.TryParse(args, out var options, out var error))
        {
            Console.Error.WriteLine(error);
            Console.Error.WriteLine(HostOptions.Usage);
            return ExitCodes.Usage;
        }

        // From here on, every path returns through the finally, which shuts logging down.
        LoggingBootstrap.Apply(new LoggingConfig(), "TheChallenger.Host");
        try
        {
            switch (options.Mode)
            {
                case HostMode.Version:
                    var version = typeof(Program).Assembly.GetName().Version;
                    Console.WriteLine($"TheChallenger.Host {version} wire {WireProtocol.WireVersion} sim {ArenaSimulation.SimCoreToken}");
                    return ExitCodes.Victory;
                case HostMode.ListLevels:
                    return LevelRunner.ListLevels();
                case HostMode.Validate:
                    return LevelRunner.Validate(options.Level);
                case HostMode.Run:
                    return LevelRunner.Run(options);
                case HostMode.Smoke:
                    return LevelRunner.Smoke(options);
                case HostMode.Serve or HostMode.Lobby:
                    // Only an explicit --port on the command line overrides the lobby's default
                    // port.
                    return await ServeAsync(options, args.Contains("--port"));
                default:
                    // --help, -h and no mode at all ask for the usage.
                    Console.WriteLine(HostOptions.Usage);
                    return ExitCodes.Victory;
            }
        }
        finally
        {
            LoggingBootstrap.Shutdown();
        }
    }

    /// <summary>Runs the arena server or the lobby until Ctrl+C or SIGTERM.</summary>
    private static async Task<int> ServeAsync(HostOptions options, bool portGiven)
    {
        var content = LevelRunner.LoadContent();
        if (content is null)
            return ExitCodes.Failed;
        using var stop = new CancellationTokenSource();
        // Both handlers suppress the default termination and cancel the token instead, so the
        // servers stop through their own loops and their using blocks dispose them.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
        using var sigterm = System.Runtime.InteropServices.PosixSignalRegistration.Create(
            System.Runtime.InteropServices.PosixSignal.SIGTERM, context => { context.Cancel = true; stop.Cancel(); });
        try
        {
            if (options.Mode == HostMode.Lobby)
            {
                using var lobby = new LobbyServer(content, portGiven ? options.Port : RoomDirectoryClient.DefaultPort, options.BindAddress);
                await lobby.RunAsync(stop.Token);
                return ExitCodes.Victory;
            }

            // An empty --level selects level "1".
            var level = LevelRunner.FindLevel(content, options.Level.Length > 0 ? options.Level : "1");
            if (level is null)
                return ExitCodes.Failed;
            var config = ArenaConfigPresets.Minimum(level, content);
            // A --config path takes precedence over --config-json, and a missing file counts as
            // unreadable. With neither option given, the level's minimum preset stays.
            var text = options.ConfigPath is { } path ? (File.Exists(path) ? File.ReadAllText(path) : null) : options.ConfigJson;
            if ((options.ConfigPath ?? options.ConfigJson) is not null
                && (text is null || !ArenaConfig.TryParse(text, out config, out _)))
            {
                Console.Error.WriteLine($"--config: cannot read '{options.ConfigPath ?? "--config-json"}'.");
                return ExitCodes.Failed;
            }

            // Unlike the lobby, the arena server uses options.Port whether or not --port was
            // given.
            using var server = new ArenaServer(content, level, config, options.Seed, options.Port,
                System.Net.IPAddress.Parse(options.BindAddress), options.IdleSeconds);
            await server.RunAsync(stop.Token);
            return ExitCodes.Victory;
        }
        catch (Exception exception) when (exception is SocketException or ArgumentException)
        {
            // A refused config names its parameter; the reason alone is printed.
            Console.Error.WriteLine($"FAILED {(exception is ArgumentException { ParamName: { } name } ? exception.Message.Replace($" (Parameter '{name}')", "") : exception.Message)}");
            // A socket or argument error is reported on stderr and ends with Failed rather than an
            // unhandled exception.
            return ExitCodes.Failed;
        }
    }
}

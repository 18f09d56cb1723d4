/*
 * Defines log severities and an immutable logging setup whose defaults are console output on, no
 * file, Info level, and Warn for SimSdkLevel.
 */
namespace TheChallenger.Contracts;

public enum ChallengerLogLevel
{
    Trace,
    Debug,
    Info,
    Warn,
    Error,
    Off,
}

public sealed record LoggingConfig
{
    public bool Console { get; init; } = true;

    public string? File { get; init; }

    public ChallengerLogLevel Level { get; init; } = ChallengerLogLevel.Info;

    public ChallengerLogLevel SimSdkLevel { get; init; } = ChallengerLogLevel.Warn;
}

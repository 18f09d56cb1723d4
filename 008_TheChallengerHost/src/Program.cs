using System.Net.Sockets;
using TalvoVia;
using TheChallenger.Contracts;
using TheChallenger.Match;
using TheChallenger.Net;

namespace TheChallenger.Host;

public enum HostMode
{
    Help,
    Version,
    ListLevels,
    Validate,
    Run,
    Smoke,
    Serve,
    Lobby
}

/// <summary>
/// Process exit codes; 1 is not assigned to any outcome here.
/// </summary>
public static class ExitCodes
{
    public const int Victory = 0;
    public const int Usage = 2;
    public const int Defeat = 3;
    public const int Unresolved = 4;
    public const int Failed = 5;
}

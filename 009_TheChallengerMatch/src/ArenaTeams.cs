namespace TheChallenger.Match;

/// <summary>
/// Team ids for arena units.
/// </summary>
public static class ArenaTeams
{
    /// <summary>
    /// Plain ints rather than an enum, so team ids can be compared and stored directly.
    /// </summary>
    public const int Players = 0;
    public const int Creatures = 1;
}

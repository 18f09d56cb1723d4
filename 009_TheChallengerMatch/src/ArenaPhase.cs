namespace TheChallenger.Match;

/// <summary>
/// What the arena is currently doing.
/// </summary>
public enum ArenaPhase
{
    /// <summary>Players are seating themselves; the countdown has not started.</summary>
    Seating,

    /// <summary>The start is being counted down.</summary>
    Countdown,

    /// <summary>The fight is live.</summary>
    Fighting,

    /// <summary>
    /// Sits between Fighting and Finished, so the order of members follows the match's progress.
    /// </summary>
    Overtime,

    /// <summary>The match is over.</summary>
    Finished,
}

/// <summary>How a duel ended, if it has.</summary>
public enum ArenaOutcome
{
    /// <summary>Still running.</summary>
    InProgress,

    /// <summary>The players won.</summary>
    Victory,

    /// <summary>The creatures won.</summary>
    Defeat,

    /// <summary>The match was aborted.</summary>
    Aborted,
}

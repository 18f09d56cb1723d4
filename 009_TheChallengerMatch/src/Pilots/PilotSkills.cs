namespace TheChallenger.Match.Pilots;

/// <summary>
/// What a pilot skill does.
/// </summary>
public enum PilotSkillRole
{
    /// <summary>
    /// First member, so a default or unset role reads as Unused rather than as a working role.
    /// </summary>
    Unused,

    /// <summary>Deals damage.</summary>
    Damage,

    /// <summary>Draws creature targeting to the pilot.</summary>
    Taunt,

    /// <summary>Applies a timed effect to the pilot.</summary>
    SelfBuff,

    /// <summary>Swaps the pilot's weapon.</summary>
    WeaponSwap,
}

/// <summary>
/// How a pilot skill picks what it acts on.
/// </summary>
public enum PilotTargetMode
{
    /// <summary>Always the casting pilot.</summary>
    Self,

    /// <summary>A world point.</summary>
    Point,

    /// <summary>A direction from the casting pilot.</summary>
    Direction,
}

namespace TheChallenger.Match;

/// <summary>
/// A timed status effect that can be applied to an arena unit.
/// </summary>
public enum UnitEffect
{
    /// <summary>
    /// Stored or sent by ordinal, so new effects go at the end to keep existing values stable.
    /// </summary>
    Slow,
    Burn,
    Poison,
    Stun,
    Haste,
    DamageBoost,
    DamageReduction,
}

/*
 * Enumerates creature ranks: normal, elite, boss and summoned.
 */
namespace TheChallenger.Contracts;

public enum CreatureRank
{
    Normal,

    Elite,

    Boss,

    Summoned,
}

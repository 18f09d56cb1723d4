/*
 * Per-input action bits that callers combine, one bit per action.
 */
namespace TheChallenger.Game;

[Flags]
public enum ArenaInputFlags
{
    None = 0,
    Run = 1,
    Jump = 2,
    Attack = 4,
}

/*
 * Sends movement and attack input with flags, and skill casts aimed at a ground point.
 */
namespace TheChallenger.Game;

/// <summary>Player intent verbs.</summary>
public interface IArenaVerbs
{
    void SendInput(float moveX, float moveZ, ArenaInputFlags flags, float attackX, float attackZ);

    void CastSkill(int slot, float targetX, float targetZ);
}

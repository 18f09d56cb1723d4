// Stand-in for the outside LufulusOnline simulation (shared constants, events and AI states): written from its callers in 007/009.
namespace LufulusOnline.Shared
{
    /// <summary>Fixed numbers the simulation and its clients agree on.</summary>
    public static class SimulationConstants
    {
        /// <summary>Ticks per second of the fixed step.</summary>
        public const int DefaultTickRate = 50;

        /// <summary>Team of the players and their allies.</summary>
        public const int PlayerTeam = 0;

        /// <summary>Team of the creatures a match spawns.</summary>
        public const int CreatureTeam = 1;
    }
}

namespace LufulusOnline.Shared.Events
{
    /// <summary>A line of text the simulation addresses to one player (0 = everyone).</summary>
    public readonly record struct GameMessageEvent(int TargetPlayerId, string Message);
}

namespace LufulusOnline.Shared.AI
{
    /// <summary>What a creature's brain is doing this tick.</summary>
    public enum AIState : byte
    {
        Idle = 0,
        Wander = 1,
        Chase = 2,
        Combat = 3,
        Attacking = 4,
        Leash = 5,
        Flee = 6,
        Dead = 7,
        /// <summary>Driven by a morale focus instead of its own choice of target.</summary>
        Possessed = 8,
    }
}

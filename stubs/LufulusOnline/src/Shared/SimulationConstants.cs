// Stand-in for the outside LufulusOnline simulation (shared constants): written from its callers in 007/009.
namespace LufulusOnline.Shared;

/// <summary>Fixed numbers the simulation and its clients agree on.</summary>
public static class SimulationConstants
{
    /// <summary>Ticks per second of the fixed step.</summary>
    public const int DefaultTickRate = 50;

    /// <summary>Team of the creatures a match spawns.</summary>
    public const int CreatureTeam = 1;
}

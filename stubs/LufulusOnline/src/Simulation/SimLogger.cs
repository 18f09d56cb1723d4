// Stand-in for the outside LufulusOnline simulation (its log hook): written from its callers in 009.
namespace LufulusOnline.Simulation.Logging;

/// <summary>Where the simulation writes its own log lines (null = nowhere).</summary>
public static class SimLogger
{
    public static LufulusOnline.Shared.Logging.ILogger? Logger { get; set; }

    public static void Log(LufulusOnline.Shared.Logging.LogLevel level, string message)
    {
        var logger = Logger;
        if (logger != null && logger.IsEnabled(level))
            logger.Log(level, LufulusOnline.Shared.Logging.LogCategory.Simulation, message);
    }
}

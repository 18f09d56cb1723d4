/*
 * Builds one logging pipeline from a config and points three sources at it: the match's own Info,
 * Warn and Error helpers, the simulation SDK and game logger, and the engine's static log. The
 * console and file sinks accept everything from Trace up, so each source is held back by its own
 * level instead. The match uses a static gate, the simulation a FilteredLogger, and the engine its
 * own MinimumLevel. Apply can run again, since it first disposes any open file logger before
 * rebuilding. Until Apply runs, Pipeline drops every line.
 */
using LufulusOnline.Shared.Logging;
using TheChallenger.Contracts;
using EngineLogLevel = TalvoVia.LogLevel;
using LufulusLogLevel = LufulusOnline.Shared.Logging.LogLevel;

namespace TheChallenger.Match;

/// <summary>Routes the match's own log lines, the simulation SDK and the engine into one console/file
/// pipeline, each behind its own configured level.</summary>
public static class LoggingBootstrap
{
    /// <summary>
    /// The file sink is kept in a field so Shutdown can dispose it; the console sink is not kept or
    /// disposed here.
    /// </summary>
    private static FileLogger? _fileLogger;
    private static LufulusLogLevel _ownGate = LufulusLogLevel.Info;

    /// <summary>The shared sink every source ends in.</summary>
    public static ILogger Pipeline { get; private set; } = NullLogger.Instance;

    /// <summary>Rebuilds the pipeline from the config and hands it to the simulation, the game logger and the engine.</summary>
    public static void Apply(LoggingConfig config, string exeName)
    {
        ArgumentNullException.ThrowIfNull(config);
        // Closing first means a repeated Apply releases the previous file before a new one is
        // opened, rather than leaving the old one open.
        Shutdown();

        var loggers = new List<ILogger>();
        if (config.Console)
            loggers.Add(new ConsoleLogger(exeName) { MinimumLevel = LufulusLogLevel.Trace });
        if (!string.IsNullOrWhiteSpace(config.File))
        {
            _fileLogger = new FileLogger(config.File, exeName) { MinimumLevel = LufulusLogLevel.Trace };
            loggers.Add(_fileLogger);
        }

        // With no sinks the null logger is used, one sink is used directly, and two or more are
        // wrapped in a composite.
        ILogger pipeline = loggers.Count switch
        {
            0 => NullLogger.Instance,
            1 => loggers[0],
            _ => new CompositeLogger(loggers.ToArray()),
        };
        Pipeline = pipeline;
        // This gate and the engine level both come from config.Level, while the simulation is
        // gated by config.SimSdkLevel.
        _ownGate = MapLufulus(config.Level);

        // For example, if SimSdkLevel is Warn it maps to Warning, so simulation Info lines stop
        // here while Warning and Error lines reach the sinks.
        var simulation = new FilteredLogger(pipeline, MapLufulus(config.SimSdkLevel));
        LufulusOnline.Simulation.Logging.SimLogger.Logger = simulation;
        GameLogger.Initialize(simulation);

        // The engine scale has no Trace, so Trace and Debug both become its Debug.
        TalvoVia.Log.MinimumLevel = MapEngine(config.Level);
        TalvoVia.Log.Sink = new EngineLogSink(pipeline);
    }

    /// <summary>Flushes and closes the log file, if one is open.</summary>
    public static void Shutdown()
    {
        _fileLogger?.Dispose();
        _fileLogger = null;
    }

    public static void Info(string message) => Write(LufulusLogLevel.Info, message);

    public static void Warn(string message) => Write(LufulusLogLevel.Warning, message);

    public static void Error(string message) => Write(LufulusLogLevel.Error, message);

    private static void Write(LufulusLogLevel level, string message)
    {
        // For example, with config.Level set to Warn the gate is Warning, so Info is dropped while
        // Warn and Error pass.
        if (level >= _ownGate)
            Pipeline.Log(level, LogCategory.Game, message, null);
    }

    /// <summary>
    /// Any value not listed maps to None.
    /// </summary>
    public static LufulusLogLevel MapLufulus(ChallengerLogLevel level) => level switch
    {
        ChallengerLogLevel.Trace => LufulusLogLevel.Trace,
        ChallengerLogLevel.Debug => LufulusLogLevel.Debug,
        ChallengerLogLevel.Info => LufulusLogLevel.Info,
        ChallengerLogLevel.Warn => LufulusLogLevel.Warning,
        ChallengerLogLevel.Error => LufulusLogLevel.Error,
        _ => LufulusLogLevel.None,
    };

    public static EngineLogLevel MapEngine(ChallengerLogLevel level) => level switch
    {
        ChallengerLogLevel.Trace or ChallengerLogLevel.Debug => EngineLogLevel.Debug,
        ChallengerLogLevel.Info => EngineLogLevel.Info,
        ChallengerLogLevel.Warn => EngineLogLevel.Warning,
        ChallengerLogLevel.Error => EngineLogLevel.Error,
        _ => EngineLogLevel.None,
    };

    /// <summary>Holds a source to its own level before it reaches the shared pipeline.</summary>
    private sealed class FilteredLogger : ILogger
    {
        private readonly ILogger _inner;

        public FilteredLogger(ILogger inner, LufulusLogLevel minimum)
        {
            _inner = inner;
            MinimumLevel = minimum;
        }

        public LufulusLogLevel MinimumLevel { get; set; }

        /// <summary>
        /// IsEnabled also asks the inner logger, but Log checks only its own minimum and leaves any
        /// further filtering to the inner logger.
        /// </summary>
        public bool IsEnabled(LufulusLogLevel level) => level >= MinimumLevel && _inner.IsEnabled(level);

        public void Log(LufulusLogLevel level, LogCategory category, string message, Exception? exception = null)
        {
            if (level >= MinimumLevel)
                _inner.Log(level, category, message, exception);
        }
    }

    /// <summary>Swallows everything while no sink is configured.</summary>
    private sealed class NullLogger : ILogger
    {
        public static NullLogger Instance { get; } = new();

        public LufulusLogLevel MinimumLevel { get; set; } = LufulusLogLevel.None;

        public bool IsEnabled(LufulusLogLevel level) => false;

        public void Log(LufulusLogLevel level, LogCategory category, string message, Exception? exception = null)
        {
        }
    }

    /// <summary>Feeds the engine's log lines into the shared pipeline.</summary>
    private sealed class EngineLogSink : TalvoVia.ILogSink
    {
        private readonly ILogger _pipeline;

        public EngineLogSink(ILogger pipeline) => _pipeline = pipeline;

        public void Write(EngineLogLevel level, string message) =>
            _pipeline.Log(MapBack(level), LogCategory.Engine, message, null);

        /// <summary>
        /// Any engine level other than Debug, Info or Warning is reported as Error.
        /// </summary>
        private static LufulusLogLevel MapBack(EngineLogLevel level) => level switch
        {
            EngineLogLevel.Debug => LufulusLogLevel.Debug,
            EngineLogLevel.Info => LufulusLogLevel.Info,
            EngineLogLevel.Warning => LufulusLogLevel.Warning,
            _ => LufulusLogLevel.Error,
        };
    }
}

// Stand-in for the outside LufulusOnline simulation (its logging surface): written from its callers in 009.
namespace LufulusOnline.Shared.Logging;

/// <summary>Severity, lowest first; None switches a logger off.</summary>
public enum LogLevel
{
    Trace = 0,
    Debug = 1,
    Info = 2,
    Warning = 3,
    Error = 4,
    None = 5,
}

/// <summary>Which part of the program wrote a line.</summary>
public enum LogCategory
{
    Game,
    Engine,
    Simulation,
}

public interface ILogger
{
    LogLevel MinimumLevel { get; set; }

    bool IsEnabled(LogLevel level);

    void Log(LogLevel level, LogCategory category, string message, Exception? exception = null);
}

/// <summary>Shared line layout of the text loggers.</summary>
public abstract class TextLogger : ILogger
{
    private readonly string _source;

    protected TextLogger(string source) => _source = source;

    public LogLevel MinimumLevel { get; set; } = LogLevel.Info;

    public bool IsEnabled(LogLevel level) => level != LogLevel.None && level >= MinimumLevel;

    public void Log(LogLevel level, LogCategory category, string message, Exception? exception = null)
    {
        if (!IsEnabled(level))
            return;
        var line = $"{DateTime.UtcNow:HH:mm:ss.fff} {_source} {level.ToString().ToUpperInvariant()} [{category}] {message}";
        if (exception != null)
            line += Environment.NewLine + exception;
        Write(line);
    }

    protected abstract void Write(string line);
}

/// <summary>Writes to standard error, so the host's own standard output stays machine-readable.</summary>
public sealed class ConsoleLogger : TextLogger
{
    public ConsoleLogger(string source) : base(source)
    {
    }

    protected override void Write(string line) => Console.Error.WriteLine(line);
}

/// <summary>Appends to a file; lines are flushed as they are written.</summary>
public sealed class FileLogger : TextLogger, IDisposable
{
    private readonly StreamWriter _writer;
    private readonly object _gate = new();

    public FileLogger(string path, string source) : base(source)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);
        _writer = new StreamWriter(path, append: true) { AutoFlush = true };
    }

    protected override void Write(string line)
    {
        lock (_gate)
            _writer.WriteLine(line);
    }

    public void Dispose()
    {
        lock (_gate)
            _writer.Dispose();
    }
}

/// <summary>Hands every line to each inner logger that takes it.</summary>
public sealed class CompositeLogger : ILogger
{
    private readonly ILogger[] _loggers;

    public CompositeLogger(ILogger[] loggers) => _loggers = loggers ?? throw new ArgumentNullException(nameof(loggers));

    public LogLevel MinimumLevel { get; set; } = LogLevel.Trace;

    public bool IsEnabled(LogLevel level) => level >= MinimumLevel && _loggers.Any(logger => logger.IsEnabled(level));

    public void Log(LogLevel level, LogCategory category, string message, Exception? exception = null)
    {
        if (level < MinimumLevel)
            return;
        foreach (var logger in _loggers)
            logger.Log(level, category, message, exception);
    }
}

/// <summary>The game-side logger every part writes through once initialised.</summary>
public static class GameLogger
{
    public static ILogger? Logger { get; private set; }

    public static void Initialize(ILogger logger) => Logger = logger ?? throw new ArgumentNullException(nameof(logger));
}

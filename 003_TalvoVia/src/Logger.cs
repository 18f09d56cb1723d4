/*
 * Log severity levels with alias names, plus a sink interface for leveled messages.
 */
namespace TalvoVia;

public enum LogLevel
{
    Debug,
    Info,
    Warn,
    Error,
    Off,
    Warning = Warn,
    None = Off
}

public interface ILogSink
{
    void Write(LogLevel level, string message);
}

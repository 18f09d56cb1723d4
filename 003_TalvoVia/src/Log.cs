using System;
using System.Runtime.CompilerServices;
using System.Text;

namespace TalvoVia;

// ─── Levels & sinks ───────────────────────────────────────────────────────────
// Logging here is SYNCHRONOUS, by design: a message reaches the sink before the
// log call returns. Whether a particular message is kept is a single comparison
// against Log.MinimumLevel.

/// <summary>Default sink. Console output is perfectly synchronous, so a message is visible
/// the instant this returns.</summary>
public sealed class ConsoleLogSink : ILogSink
{
    /// <summary>
    /// The private constructor makes this the only instance.
    /// </summary>
    public static ConsoleLogSink Instance { get; } = new();

    ConsoleLogSink() { }

    /// <summary>
    /// Each message becomes one console line prefixed by the level name, e.g. "[Warn] slow frame
    /// 40ms".
    /// </summary>
    public void Write(LogLevel level, string message)
        => Console.WriteLine($"[{level}] {message}");
}

/// <summary>A sink that discards everything — useful in tests or for embedded hosts that
/// install their own sink.</summary>
public sealed class DebugLogSink : ILogSink
{
    public static DebugLogSink Instance { get; } = new();

    DebugLogSink() { }

    /// <summary>
    /// Intentionally empty: every message routed here is dropped.
    /// </summary>
    public void Write(LogLevel level, string message) { }
}

// ─── The logger ───────────────────────────────────────────────────────────────
// Interpolated strings passed to Log.Debug, Log.Info or Log.Warn bind to the
// interpolated-string handler structs below. The handler checks the level before
// anything is formatted, so a filtered message never builds a string.
//
//   Log.Debug($"physics step {steps} in {ms:F2}ms");
//   Log.Warn($"slow frame {ms}ms");

/// <summary>Static logging facade. The same <see cref="MinimumLevel"/> gate applies to
/// plain string methods and to interpolated messages.</summary>
public static class Log
{
    /// <summary>Global verbosity gate; messages whose level is below this value are
    /// dropped.</summary>
    public static LogLevel MinimumLevel { get; set; } = LogLevel.Off;

    /// <summary>
    /// Every write reads Sink at call time, so assigning it redirects all later messages.
    /// </summary>
    public static ILogSink Sink { get; set; } = ConsoleLogSink.Instance;

    /// <summary>
    /// Off is always rejected; any other level is compared with MinimumLevel as its underlying
    /// number.
    /// </summary>
    public static bool IsEnabled(LogLevel level)
        => level != LogLevel.Off && (int)level >= (int)MinimumLevel;

    /// <summary>Route messages to the console and set the minimum level (Info by default).
    /// Call once at host start before modules run.</summary>
    public static void UseConsole(LogLevel minimum = LogLevel.Info)
    {
        // Both values are process-wide, and calling this again replaces them.
        Sink = ConsoleLogSink.Instance;
        MinimumLevel = minimum;
    }

    public static void Debug(string message) => Write(LogLevel.Debug, message);
    public static void Info(string message) => Write(LogLevel.Info, message);
    public static void Warn(string message) => Write(LogLevel.Warn, message);

    public static void Error(string message) => Write(LogLevel.Error, message);

    /// <summary>
    /// The concatenation runs before Write checks the level, so a filtered call still builds the
    /// joined string.
    /// </summary>
    public static void Warn(string code, string message)
        => Write(LogLevel.Warn, code + " · " + message);

    public static void Error(string code, string message)
        => Write(LogLevel.Error, code + " · " + message);

    public static void Error(string code, Exception exception, string message)
    {
        // Checked here rather than through Write, so the exception text is only formatted when
        // Error passes.
        if (IsEnabled(LogLevel.Error))
            Sink.Write(LogLevel.Error, $"{code} · {message} ({exception.GetType().Name}: {exception.Message})");
    }

    public static void Error(Exception exception, string message)
    {
        if (IsEnabled(LogLevel.Error))
            Sink.Write(LogLevel.Error, $"{message} — {exception.GetType().Name}: {exception.Message}");
    }

    /// <summary>Log an interpolated message, e.g. <c>Log.Debug($"value = {v}")</c>. The
    /// handler decides before formatting, so disabled messages build no string.</summary>
    public static void Debug(ref DebugLogMessage message)
    {
        // Relies on the decision made when the handler was built, before any argument was
        // formatted, not on the current MinimumLevel.
        if (message.IsEnabled)
            Sink.Write(LogLevel.Debug, message.ToStringAndClear());
    }

    /// <inheritdoc cref="Debug(ref DebugLogMessage)"/>
    public static void Info(ref InfoLogMessage message)
    {
        if (message.IsEnabled)
            Sink.Write(LogLevel.Info, message.ToStringAndClear());
    }

    /// <inheritdoc cref="Debug(ref DebugLogMessage)"/>
    public static void Warn(ref WarnLogMessage message)
    {
        if (message.IsEnabled)
            Sink.Write(LogLevel.Warn, message.ToStringAndClear());
    }
    
    /// <summary>
    /// The single gate shared by every plain-string overload.
    /// </summary>
    static void Write(LogLevel level, string message)
    {
        if (IsEnabled(level)) Sink.Write(level, message);
    }
}

// ─── Interpolated-string handlers (no string built when the level is filtered) ─

/// <summary>Interpolated-string handler for debug messages. Holds no builder at all when
/// the level is off; otherwise appends into a <see cref="StringBuilder"/>.</summary>
[InterpolatedStringHandler]
public ref struct DebugLogMessage
{
    /// <summary>
    /// Holds a null StringBuilder when the level was filtered.
    /// </summary>
    private LogMessageBuilder builder;

    /// <summary>Called by the compiler at every <c>Log.Debug($"...")</c> call site.</summary>
    public DebugLogMessage(int literalLength, int formattedCount, out bool shouldAppend)
    {
        // When this is false, the compiler skips every Append call, so interpolated arguments are
        // never formatted.
        shouldAppend = Log.IsEnabled(LogLevel.Debug);
        // Built even when disabled, so IsEnabled reports false and ToStringAndClear returns an
        // empty string.
        builder = new LogMessageBuilder(shouldAppend, literalLength);
    }

    /// <summary>True when the message will actually be emitted.</summary>
    public bool IsEnabled => builder.IsEnabled;

    /// <summary>Append a compile-time literal segment.</summary>
    public void AppendLiteral(string value) => builder.AppendLiteral(value);

    /// <summary>Append an interpolated value using its default formatting.</summary>
    public void AppendFormatted<T>(T value) => builder.AppendFormatted(value);

    /// <summary>Append an interpolated value using a format string such as
    /// <c>{value:F2}</c>.</summary>
    public void AppendFormatted<T>(T value, string format) => builder.AppendFormatted(value, format);

    /// <summary>Return the assembled text, or an empty string when disabled.</summary>
    public string ToStringAndClear() => builder.ToStringAndClear();
}

/// <inheritdoc cref="DebugLogMessage"/>
[InterpolatedStringHandler]
public ref struct InfoLogMessage
{
    private LogMessageBuilder builder;

    public InfoLogMessage(int literalLength, int formattedCount, out bool shouldAppend)
    {
        shouldAppend = Log.IsEnabled(LogLevel.Info);
        builder = new LogMessageBuilder(shouldAppend, literalLength);
    }

    public bool IsEnabled => builder.IsEnabled;
    public void AppendLiteral(string value) => builder.AppendLiteral(value);
    public void AppendFormatted<T>(T value) => builder.AppendFormatted(value);
    public void AppendFormatted<T>(T value, string format) => builder.AppendFormatted(value, format);
    public string ToStringAndClear() => builder.ToStringAndClear();
}

/// <inheritdoc cref="DebugLogMessage"/>
[InterpolatedStringHandler]
public ref struct WarnLogMessage
{
    private LogMessageBuilder builder;

    public WarnLogMessage(int literalLength, int formattedCount, out bool shouldAppend)
    {
        shouldAppend = Log.IsEnabled(LogLevel.Warn);
        builder = new LogMessageBuilder(shouldAppend, literalLength);
    }

    public bool IsEnabled => builder.IsEnabled;
    public void AppendLiteral(string value) => builder.AppendLiteral(value);
    public void AppendFormatted<T>(T value) => builder.AppendFormatted(value);
    public void AppendFormatted<T>(T value, string format) => builder.AppendFormatted(value, format);
    public string ToStringAndClear() => builder.ToStringAndClear();
}

/// <summary>Buffer used by the log message handlers; when disabled the 
/// builder is null and every method is a no-op, so an interpolated message costs a single branch.
/// </summary>
internal struct LogMessageBuilder
{
    private readonly StringBuilder? sb;

    public LogMessageBuilder(bool enabled, int literalLength)
    {
        // Capacity is the literal length plus 32 characters of headroom for formatted values, e.g.
        // 20 literal chars give 52.
        sb = enabled ? new StringBuilder(literalLength + 32) : null;
    }

    public bool IsEnabled => sb is not null;
    public void AppendLiteral(string value) => sb?.Append(value);

    /// <summary>
    /// A null value appends nothing.
    /// </summary>
    public void AppendFormatted<T>(T value) => sb?.Append(value?.ToString());

    public void AppendFormatted<T>(T value, string format)
    {
        if (sb is null) return;
        // A null provider formats with the current culture; values that are not IFormattable
        // ignore the format string.
        if (value is IFormattable formattable) sb.Append(formattable.ToString(format, null));
        else sb.Append(value?.ToString());
    }

    public string ToStringAndClear()
    {
        // A disabled builder yields an empty string.
        return sb?.ToString() ?? string.Empty;
    }
}

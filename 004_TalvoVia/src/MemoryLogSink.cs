using System.Collections.Generic;

namespace TalvoVia;

/// <summary>
/// Keeps the last N formatted log lines so they can be attached to crash reports, optionally
/// forwarding every line to another sink.
/// </summary>
public sealed class MemoryLogSink : ILogSink
{
    private readonly string[] buffer;
    private readonly ILogSink? forwardTo;
    /// <summary>
    /// Next slot to overwrite; once the buffer is full this is also the oldest line.
    /// </summary>
    private int next;
    /// <summary>
    /// Grows to Capacity and then stays there; it separates the not-yet-wrapped case from the
    /// wrapped one.
    /// </summary>
    private int count;
    private readonly object gate = new();

    /// <param name="capacity">How many formatted lines to remember. Must be at least one.</param>
    /// <param name="forwardTo">Optional sink that keeps receiving every line.</param>
    public MemoryLogSink(int capacity, ILogSink? forwardTo = null)
    {
        if (capacity < 1)
        {
            throw new System.ArgumentOutOfRangeException(nameof(capacity), "The log buffer needs at least one entry.");
        }

        this.buffer = new string[capacity];
        this.forwardTo = forwardTo;
    }

    /// <summary>
    /// Builds a buffer sized by the settings' <c>MaximumBufferedLogEntries</c>, or 200 entries when
    /// no value is configured.
    /// </summary>
    public static MemoryLogSink ForSettings(GameSettings? settings, ILogSink? forwardTo = null)
        => new(settings?.Diagnostics?.MaximumBufferedLogEntries
               ?? 200,
               forwardTo);

    /// <summary>How many formatted lines this buffer remembers.</summary>
    public int Capacity => buffer.Length;

    /// <inheritdoc />
    public void Write(LogLevel level, string message)
    {
        string line = $"[{level}] {message}";
        lock (gate)
        {
            buffer[next] = line;
            // With capacity 3, writes A, B, C, D leave [D, B, C] and next = 1.
            next = (next + 1) % buffer.Length;
            if (count < buffer.Length)
            {
                count++;
            }
        }

        // Forwarding happens outside the lock so a slow downstream sink never blocks other writers
        // or Snapshot.
        forwardTo?.Write(level, message);
    }

    /// <summary>A copy of the buffered lines, oldest first. Safe to call while writers keep logging.</summary>
    public IReadOnlyList<string> Snapshot()
    {
        lock (gate)
        {
            List<string> lines = new(count);
            // Before wrapping the oldest line is slot 0; after it, slot next. In the example above
            // start = 1 gives B, C, D.
            int start = count < buffer.Length ? 0 : next;
            for (int i = 0; i < count; i++)
            {
                lines.Add(buffer[(start + i) % buffer.Length]);
            }

            return lines;
        }
    }
}

using System;

namespace TalvoVia;

/// <summary>
/// Reassembles frames from a TCP byte stream. Append whatever the socket yielded, then call
/// <see cref="Next"/> until it reports there is no complete frame left.
/// <para>Not thread-safe.</para>
/// </summary>
public sealed class FrameReader
{
    byte[] buffer = new byte[4 * 1024]; // 4 kb
    /// <summary>
    /// Unread bytes live in buffer[start .. start + length).
    /// </summary>
    int start, length;

    /// <summary>Adds <paramref name="count"/> bytes from the start of <paramref name="data"/>.</summary>
    public void Append(byte[] data, int count)
    {
        // Zero and negative counts are ignored.
        if (count <= 0) return;
        EnsureRoomForAppend(count);
        // Must follow EnsureRoomForAppend, which guarantees start + length + count fits the
        // buffer.
        System.Array.Copy(data, 0, buffer, start + length, count);
        length += count;
    }

    /// <summary>Tries to decode the next complete frame. Discards all buffered bytes when the
    /// data is invalid.</summary>
    public DecodeStatus Next(out Frame frame)
    {
        // Incomplete leaves start and length untouched, so a partial frame waits for the next
        // Append.
        var status = Protocol.TryDecode(buffer.AsSpan(start, length), out frame, out int consumed);

        if (status == DecodeStatus.Ok)
        {
            start += consumed;
            length -= consumed;
            // Rewinding an empty buffer lets the next Append write at the front without any copy.
            if (length == 0)
                start = 0;
        }
        else if (status == DecodeStatus.Invalid)
        {
            // This drops every buffered byte, including any frames that followed the corrupt one.
            start = 0;
            length = 0;
        }

        return status;
    }

    /// <summary>
    /// Makes room for <paramref name="count"/> more bytes, either by sliding the unread bytes
    /// to the front of the buffer or by moving them into a larger one.
    /// </summary>
    void EnsureRoomForAppend(int count)
    {
        if (length + count > buffer.Length)
        {
            /* Not enough space even after compacting, so grow. */
            int grown = buffer.Length * 2;
            // Doubling repeats until the data fits, e.g. 4096 bytes with 3000 unread and 6000
            // incoming grows to 16384.
            while (grown < length + count)
                grown *= 2;

            var next = new byte[grown];
            System.Array.Copy(buffer, start, next, 0, length);
            buffer = next;
            start = 0;
        }
        else if (start + length + count > buffer.Length)
        {
            /* Enough total room, but not contiguous after start – slide into place. */
            System.Array.Copy(buffer, start, buffer, 0, length);
            start = 0;
        }
    }
}

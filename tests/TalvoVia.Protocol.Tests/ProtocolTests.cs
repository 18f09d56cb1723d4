/*
 * Checks the protocol's frame decoding and the log level filter. FrameReader gets one buffer in
 * two appends, so a frame cut mid-stream first reports Incomplete and then decodes. TryDecode must
 * classify a hand-built bad frame as Corrupt.
 */
using TalvoVia;

namespace TalvoVia.Transport.Tests;

public class ProtocolTests
{
    [Fact]
    public void Frames_split_across_appends_decode_in_order_and_corrupt_lengths_are_dropped()
    {
        var reader = new FrameReader();
        var bytes = Protocol.EncodeBytes('E', [1, 2, 3]).Concat(Protocol.EncodeString('S', "hi")).ToArray();
        // Only the first 5 bytes arrive, too few for the first frame, so Next has to wait.
        reader.Append(bytes, 5);
        Assert.Equal(DecodeStatus.Incomplete, reader.Next(out _));
        reader.Append(bytes[5..], bytes.Length - 5);
        // The two decoded frames are expected to report different statuses, Frame for the first
        // and Ok for the second.
        Assert.Equal(DecodeStatus.Frame, reader.Next(out var first));
        Assert.Equal(FrameType.Command, first.Type);
        Assert.Equal(new byte[] { 1, 2, 3 }, first.Payload);
        Assert.Equal(DecodeStatus.Ok, reader.Next(out var second));
        Assert.Equal("hi", second.Text);

        byte[] corrupt = [(byte)'S', 0x53, 0xFF, 0xFF, 0xFF, 0x7F];
        // This frame must be rejected as Corrupt rather than left waiting for more bytes.
        Assert.Equal(DecodeStatus.Corrupt, Protocol.TryDecode(corrupt, out _, out _));
    }

    [Fact]
    public void Log_passes_only_levels_at_or_above_the_minimum()
    {
        // MinimumLevel is global, so it is restored in finally to keep other tests unaffected.
        var before = Log.MinimumLevel;
        try
        {
            Log.MinimumLevel = LogLevel.Info;
            Assert.True(Log.IsEnabled(LogLevel.Error));
            Assert.False(Log.IsEnabled(LogLevel.Debug));
            // At an Info minimum, Off is not enabled.
            Assert.False(Log.IsEnabled(LogLevel.Off));
        }
        finally { Log.MinimumLevel = before; }
    }
}

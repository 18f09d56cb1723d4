using System;
using System.Buffers.Binary;
using System.Text;

namespace TalvoVia;

/// <summary>
/// Pure, allocation-cheap logic for the wire format. No sockets, no engine
/// calls, no UI, so every path here is unit-testable without a network.
///
/// Frame layout:
///   [code][type][payload...]
///
/// code    – 1 byte, the message identifier
/// type    – 1 byte, the type tag of the payload
/// payload – empty, or 2/4/8 bytes for char and numeric types
///         – a 4-byte length followed by the bytes for strings, JSON objects and
///           binary payloads (at most <see cref="MaxPayloadBytes"/> bytes)
///
/// Multi-byte values are written with BitConverter, i.e. in the host's byte order.
/// </summary>
public static class Protocol
{
    /// One-character type tag written right after the code.
    private const byte TypeEmpty = 0x30;
    /// <summary>
    /// Tag values are part of the wire format and must stay distinct, since TryDecode switches on
    /// them; changing one breaks decoding with peers that use the old value.
    /// </summary>
    private const byte TypeChar = 0x43;
    private const byte TypeInt = 0x49;
    private const byte TypeFloat = 0x46;
    private const byte TypeDouble = 0x44;
    private const byte TypeString = 0x53;
    private const byte TypeObject = 0x4F;
    private const byte TypeBytes = 0x42;

    /// <summary>
    /// Code value which marks a client disconnect.
    /// </summary>
    public const char DisconnectCode = 'D';

    /// Every frame begins with the code byte followed by the type byte.
    private const int HeaderSize = 2;
    /// String messages and binary payload frames add a signed 32-bit length here.
    private const int LengthSize = 4;

    /// Maximum accepted payload length for <see cref="FrameType.String"/> and
    /// <see cref="FrameType.Bytes"/>. Defaults to 8 MiB. A peer declaring a larger payload is
    /// treated as corrupt rather than being allowed to make the reader allocate it.
    /// Changing this affects frames decoded after the change.
    public static int MaxPayloadBytes { get; set; } = 8 * 1024 * 1024;

    /// Creates a frame with no payload, known as an empty message
    public static byte[] EncodeEmpty(char code)
        => [(byte)code, TypeEmpty];

    /// Encodes a single-character value (for example kind/direction tags).
    public static byte[] EncodeChar(char code, char data)
    {
        // A char payload is 2 bytes (one UTF-16 code unit), so the frame is 4 bytes in total.
        var f = NewFixedFrame(code, TypeChar, sizeof(char));
        // The span is sized exactly for the value, so this write always succeeds.
        BitConverter.TryWriteBytes(f.AsSpan(HeaderSize), data);
        return f;
    }
    public static byte[] EncodeInt(char code, int data)
    {
        // 2 header bytes plus 4 gives a 6-byte frame; the float frame is also 6 bytes and the
        // double frame is 10.
        var f = NewFixedFrame(code, TypeInt, sizeof(int));
        BitConverter.TryWriteBytes(f.AsSpan(HeaderSize), data);
        return f;
    }
    public static byte[] EncodeFloat(char code, float data)
    {
        var f = NewFixedFrame(code, TypeFloat, sizeof(float));
        BitConverter.TryWriteBytes(f.AsSpan(HeaderSize), data);
        return f;
    }
    public static byte[] EncodeDouble(char code, double data)
    {
        var f = NewFixedFrame(code, TypeDouble, sizeof(double));
        BitConverter.TryWriteBytes(f.AsSpan(HeaderSize), data);
        return f;
    }

    /// <summary>Encode a UTF-8 string payload (length-prefixed).</summary>
    public static byte[] EncodeString(char code, string data)
        => EncodeVariable(code, TypeString, data);

    /// <summary>Encode JSON text such as <see cref="JSONMessage{T}.JSON"/> as UTF-8, length-prefixed like <see cref="EncodeString"/>.</summary>
    public static byte[] EncodeObject(char code, string json)
        => EncodeVariable(code, TypeObject, json);

    /// <summary>Encode a raw binary payload such as a file in bytes (length-prefixed). </summary>
    public static byte[] EncodeBytes(char code, ReadOnlySpan<byte> data)
        => EncodeVariable(code, TypeBytes, data);

    private static byte[] NewFixedFrame(char code, byte type, int payloadSize)
    {
        var frame = new byte[HeaderSize + payloadSize];
        // Only the low 8 bits of the code are written, so a code only round-trips if it is at most
        // 0xFF.
        frame[0] = (byte)code;
        frame[1] = type;
        return frame;
    }

    private static byte[] EncodeVariable(char code, byte type, string? text)
    {
        // A null string is encoded as an empty one and decodes as "" rather than null.
        text ??= string.Empty;
        // The length counts UTF-8 bytes, not chars, e.g. "héllo" is 5 chars but 6 bytes, giving a
        // 12-byte frame.
        int byteCount = Encoding.UTF8.GetByteCount(text);

        // Encoding does not apply MaxPayloadBytes; a payload over the receiver's limit decodes
        // there as Invalid.
        var frame = new byte[HeaderSize + LengthSize + byteCount];
        frame[0] = (byte)code;
        frame[1] = type;
        // The length prefix is written in host byte order, like the fixed-size values.
        BitConverter.TryWriteBytes(frame.AsSpan(HeaderSize), byteCount);
        Encoding.UTF8.GetBytes(text.AsSpan(), frame.AsSpan(HeaderSize + LengthSize));
        return frame;
    }

    private static byte[] EncodeVariable(char code, byte type, ReadOnlySpan<byte> payload)
    {
        var frame = new byte[HeaderSize + LengthSize + payload.Length];
        frame[0] = (byte)code;
        frame[1] = type;
        BitConverter.TryWriteBytes(frame.AsSpan(HeaderSize), payload.Length);
        payload.CopyTo(frame.AsSpan(HeaderSize + LengthSize));
        return frame;
    }

    /// <summary>
    /// Try to decode one frame from the front of the given buffer. Reports
    /// <see cref="DecodeStatus.Incomplete"/> when more bytes are needed and
    /// <see cref="DecodeStatus.Invalid"/> when the data is corrupt.
    /// </summary>
    public static DecodeStatus TryDecode(ReadOnlySpan<byte> buffer, out Frame frame, out int consumed)
    {
        // Any result other than Ok leaves frame as default and consumed as 0.
        frame = default;
        consumed = 0;

        if (buffer.Length < HeaderSize)
            return DecodeStatus.Incomplete;

        // The single code byte is widened back to a char in the range 0 to 255.
        char code = (char)buffer[0];
        byte type = buffer[1];

        switch (type)
        {
            // An Empty frame is complete with just its two header bytes.
            case TypeEmpty:
                frame = Frame.Empty(code);
                consumed = HeaderSize;
                return DecodeStatus.Ok;

            case TypeChar:
                // Reports Incomplete until the whole fixed-size payload has arrived.
                if (buffer.Length < HeaderSize + sizeof(char)) return DecodeStatus.Incomplete;
                frame = Frame.OfChar(code, BitConverter.ToChar(buffer.Slice(HeaderSize, sizeof(char))));
                consumed = HeaderSize + sizeof(char);
                return DecodeStatus.Ok;

            case TypeInt:
                if (buffer.Length < HeaderSize + sizeof(int)) return DecodeStatus.Incomplete;
                frame = Frame.OfInt(code, BitConverter.ToInt32(buffer.Slice(HeaderSize, sizeof(int))));
                consumed = HeaderSize + sizeof(int);
                return DecodeStatus.Ok;

            case TypeFloat:
                if (buffer.Length < HeaderSize + sizeof(float)) return DecodeStatus.Incomplete;
                frame = Frame.OfFloat(code, BitConverter.ToSingle(buffer.Slice(HeaderSize, sizeof(float))));
                consumed = HeaderSize + sizeof(float);
                return DecodeStatus.Ok;

            case TypeDouble:
                if (buffer.Length < HeaderSize + sizeof(double)) return DecodeStatus.Incomplete;
                frame = Frame.OfDouble(code, BitConverter.ToDouble(buffer.Slice(HeaderSize, sizeof(double))));
                consumed = HeaderSize + sizeof(double);
                return DecodeStatus.Ok;

            case TypeObject:
            case TypeString:
            {
                if (buffer.Length < HeaderSize + LengthSize) return DecodeStatus.Incomplete;
                // The declared length is checked before any payload bytes need to be present, so
                // an oversized declaration fails immediately.
                int byteCount = BitConverter.ToInt32(buffer.Slice(HeaderSize, LengthSize));
                // Checking before the addition keeps total from overflowing, as long as
                // MaxPayloadBytes stays at most int.MaxValue − 6.
                if (byteCount < 0 || byteCount > MaxPayloadBytes) return DecodeStatus.Invalid;
                int total = HeaderSize + LengthSize + byteCount;
                if (buffer.Length < total) return DecodeStatus.Incomplete;

                // Malformed UTF-8 is replaced with U+FFFD characters rather than making the frame
                // Invalid.
                string text = Encoding.UTF8.GetString(buffer.Slice(HeaderSize + LengthSize, byteCount));
                // Object and String share the layout; only Frame.Type differs so the receiver can pick the right handling.
                frame = type == TypeString ? Frame.OfString(code, text) : Frame.OfObject(code, text);
                consumed = total;
                return DecodeStatus.Ok;
            }

            case TypeBytes:
            {
                if (buffer.Length < HeaderSize + LengthSize) return DecodeStatus.Incomplete;
                int byteCount = BitConverter.ToInt32(buffer.Slice(HeaderSize, LengthSize));
                if (byteCount < 0 || byteCount > MaxPayloadBytes) return DecodeStatus.Invalid;
                int total = HeaderSize + LengthSize + byteCount;
                if (buffer.Length < total) return DecodeStatus.Incomplete;

                // ToArray copies the bytes, so the frame does not alias the reader's buffer, which
                // is later compacted and reused.
                frame = Frame.OfBytes(code, buffer.Slice(HeaderSize + LengthSize, byteCount).ToArray());
                consumed = total;
                return DecodeStatus.Ok;
            }

            // This returns Invalid even when only the header has arrived, because the tag alone
            // identifies the frame as corrupt.
            default:
                // Unknown type tag means the stream is corrupt; callers should drop the connection.
                return DecodeStatus.Invalid;
        }
    }
}

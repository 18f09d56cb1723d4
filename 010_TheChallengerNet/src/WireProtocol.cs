using System;
using System.Text.Json;
using TalvoVia;
using TheChallenger.Contracts;

namespace TheChallenger.Net;

/// <summary>
/// Envelopes on the Challenger wire. The engine codec carries every frame:
/// the two lifecycle handshake frames (JSON headers 'H'/'h') and command envelopes (code 'C',
/// payload[0] = <see cref="WireOpcode"/>, JSON body after). A body is capped at the
/// GameCommandEnvelopeV2 limit (64 KiB) on both egress and ingress.
/// </summary>
public static class WireProtocol
{
    public const int WireVersion = 1;
    public const int DefaultPort = 47877;

    /// <summary>GameCommandEnvelopeV2 body cap.</summary>
    public const int MaxBodyBytes = 65536;

    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    // ---- the two small lifecycle handshake frames --------------------------

    public const char HelloCode = 'H';
    public const char HelloReplyCode = 'h';

    // ---- command envelopes -------------------------------------------------

    public const char EnvelopeCode = 'C';

    /// <summary>Frame a game command envelope. Rejects a body over the published 64 KiB cap.</summary>
    public static byte[] EncodeEnvelope(WireOpcode opcode, ReadOnlySpan<byte> body)
    {
        // Checked before allocating, so an oversized body costs no copy. 65536 is allowed and
        // 65537 throws.
        if (body.Length > MaxBodyBytes)
        {
            throw new ArgumentOutOfRangeException(nameof(body), body.Length,
                $"a wire body may not exceed {MaxBodyBytes} bytes (the GameCommandEnvelopeV2 cap)");
        }
        // One leading opcode byte, then the body: a 10-byte body gives an 11-byte payload.
        var payload = new byte[1 + body.Length];
        payload[0] = (byte)opcode;
        body.CopyTo(payload.AsSpan(1));
        return Protocol.EncodeBytes(EnvelopeCode, payload);
    }

    public static byte[] EncodeJsonEnvelope<T>(WireOpcode opcode, T message) =>
        EncodeEnvelope(opcode, JsonSerializer.SerializeToUtf8Bytes(message, Json));

    /// <summary>Frame a command envelope only if its body fits the cap;
    /// returns false rather than throwing, for peers that prefer a soft refusal on egress.</summary>
    public static bool TryEncodeEnvelope(WireOpcode opcode, ReadOnlySpan<byte> body, out byte[] frame)
    {
        // The same cap as EncodeEnvelope, tested first so the call below cannot throw on size.
        if (body.Length > MaxBodyBytes)
        {
            frame = Array.Empty<byte>();
            return false;
        }
        frame = EncodeEnvelope(opcode, body);
        return true;
    }

    public static bool TryEncodeJsonEnvelope<T>(WireOpcode opcode, T message, out byte[] frame, out int bodyBytes)
    {
        // The body is serialized before the size is known, so bodyBytes reports the real size even
        // when the frame is refused.
        byte[] body = JsonSerializer.SerializeToUtf8Bytes(message, Json);
        bodyBytes = body.Length;
        return TryEncodeEnvelope(opcode, body, out frame);
    }

    /// <summary>
    /// Parse an inbound command envelope. Problems (opcode below the command range, body over cap,
    /// wrong code or frame type, empty payload) simply return false — never throws.
    /// </summary>
    public static bool TryReadEnvelope(in Frame frame, out WireOpcode opcode, out ReadOnlyMemory<byte> body)
    {
        opcode = default;
        body = default;
        // An empty payload has no opcode byte, so it is refused before Payload[0] is read.
        if (frame.Code != EnvelopeCode || frame.Type != FrameType.Command || frame.Payload.Length < 1)
        {
            return false;
        }
        // The cap applies to the body alone. A payload of 65537 bytes (opcode plus 65536) passes.
        if (frame.Payload.Length - 1 > MaxBodyBytes)
        {
            return false;
        }
        var raw = frame.Payload[0];
        // Only a floor is enforced: any byte from 0xE0 to 0xFF passes, including values no
        // WireOpcode member names.
        if (raw < (byte)WireOpcode.JoinRequest)
        {
            return false;
        }
        opcode = (WireOpcode)raw;
        // A view over the frame's payload after the opcode byte. Nothing is copied.
        body = frame.Payload.AsMemory(1);
        return true;
    }

    /// <summary>Deserialize a command envelope's body; default(T) on malformed JSON.</summary>
    public static T? ReadJson<T>(ReadOnlyMemory<byte> body) where T : class
    {
        try
        {
            // Only JsonException is caught. A literal JSON null also yields null, so a null result
            // does not by itself mean malformed input.
            return JsonSerializer.Deserialize<T>(body.Span, Json);
        }
        catch (JsonException)
        {
            return default;
        }
    }

    public static byte[] EncodeClientHello(ClientHello hello) =>
        Protocol.EncodeObject(HelloCode, JsonSerializer.Serialize(hello, Json));

    public static byte[] EncodeServerHello(ServerHello hello) =>
        Protocol.EncodeObject(HelloReplyCode, JsonSerializer.Serialize(hello, Json));

    public static T? ReadObjectFrame<T>(in Frame frame) where T : class
    {
        // Null or empty text returns default here rather than reaching the deserializer.
        if (frame.Type != FrameType.Object || string.IsNullOrEmpty(frame.Text))
        {
            return default;
        }
        try
        {
            return JsonSerializer.Deserialize<T>(frame.Text, Json);
        }
        catch (JsonException)
        {
            return default;
        }
    }
}

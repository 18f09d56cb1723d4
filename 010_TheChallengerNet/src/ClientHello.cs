using System.Buffers.Binary;

namespace TheChallenger.Net;

/// <summary>
/// Application-level handshake, distinct from transport framing: confirms both
/// binaries speak the same wire revision before gameplay frames flow.
/// </summary>
public sealed record ClientHello(int WireVersion=WireProtocol.WireVersion);

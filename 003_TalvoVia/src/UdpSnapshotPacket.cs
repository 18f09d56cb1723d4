using System;
using System.Collections.Generic;
using System.Security.Cryptography;
namespace TalvoVia;

/// <summary>
/// Packet number of a snapshot stream. <see cref="IsNewerThan"/> compares with wrap-around,
/// so receivers can recognise duplicate or stale datagrams even after the counter overflows.
/// </summary>
public readonly record struct SnapshotSequence(uint Value)
{
    /// <summary>
    /// The uint difference is read as signed, e.g. 1 vs 0xFFFFFFFF gives 2 (newer). Equal values
    /// are never newer, and a gap of exactly 2^31 makes neither value newer.
    /// </summary>
    public bool IsNewerThan(SnapshotSequence other) => (int)(Value - other.Value) > 0;

    /// <summary>
    /// In the default unchecked context, uint.MaxValue wraps to 0.
    /// </summary>
    public SnapshotSequence Next() => new(Value + 1u);
}

/// <summary>
/// One state snapshot sent over UDP: its sequence number, the session it belongs to, the
/// server time and the state of each entity.
/// </summary>
public sealed record UdpSnapshotPacket(SnapshotSequence Sequence, NetworkSessionToken Session, long ServerTimeMilliseconds,IReadOnlyList<SnapshotEntityState> Entities);

/// <summary>
/// Minimal state for one entity in a snapshot.
/// </summary>
public sealed record SnapshotEntityState(string Id, float X, float Y, float VelocityX = 0, float VelocityY = 0, uint Flags = 0);

/// <summary>Random session token: 24 cryptographically random bytes written as lowercase hex.
/// </summary>
public sealed record NetworkSessionToken(string Value)
{
    public static NetworkSessionToken New()
    {
        // 24 bytes give a 48-character hex string.
        Span<byte> bytes = stackalloc byte[24];

        RandomNumberGenerator.Fill(bytes);
        // ToHexString emits uppercase digits, so the value is lowercased here.
        return new NetworkSessionToken(Convert.ToHexString(bytes).ToLowerInvariant());
    }
}

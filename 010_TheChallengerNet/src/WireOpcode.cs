namespace TheChallenger.Net;

/// <summary>Why a client was closed, machine-readable for the lifecycle state.</summary>
public enum PeerCloseReason
{
    None,
    Local,
    Remote,
    Backpressure,
    Protocol,
}

/// <summary>
/// Stable opcodes for Challenger command envelopes, carried as the first payload byte.
/// </summary>
public enum WireOpcode : byte
{
    /// <summary>
    /// JoinRequest must stay the lowest value, because TryReadEnvelope refuses any first byte below
    /// it.
    /// </summary>
    JoinRequest = 0xE0,
    SnapshotKeyframe = 0xE3,
    Snapshot = 0xE4,
    HudState = 0xE5,
    Ready = 0xE6,

    RoomState = 0xE7,
    RoomList = 0xE8,
    CreateRoom = 0xE9,

    /// <summary>
    /// These values sit inside the range declared above, so values and declaration order differ.
    /// Keep every value unique and at or above 0xE0.
    /// </summary>
    JoinAccepted = 0xE1,
    JoinRejected = 0xE2,
    ChallengerInput = 0xEB,
    ServerNotice = 0xEE,
    Ping = 0xEF,
    Pong = 0xF0,
    CastSkill = 0xF1,
}

namespace TalvoVia;

/// <summary>The payload kind of a <see cref="Frame"/>, one per wire type tag in <see cref="Protocol"/>.</summary>
public enum FrameType : byte
{
    Empty,
    Char,
    Int,
    Float,
    Double,
    String,
    Object,
    Bytes,
    /// <summary>Command envelopes travel as bytes frames.</summary>
    Command = Bytes
}

/// <summary>The result of <see cref="Protocol.TryDecode"/>.</summary>
public enum DecodeStatus
{
    Ok,
    Incomplete,
    Invalid,
    Frame = Ok,
    Corrupt = Invalid
}

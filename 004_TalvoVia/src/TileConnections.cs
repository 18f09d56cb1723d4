using System;

namespace TalvoVia;

/// <summary>
/// Presence flags for the four side neighbors around a tile.
/// A variant is a complete visual for one 4-bit connection mask: for example,
/// <c>North | West</c> is a lone grid corner and <c>All</c> is its interior.
/// </summary>
[Flags]
public enum TileConnections : byte
{
    /// <summary>
    /// The four single-bit flags give 16 masks, 0 to 15, one variant each.
    /// </summary>
    None = 0,
    North = 1 << 0,
    East = 1 << 1,
    South = 1 << 2,
    West = 1 << 3,
    /// <summary>
    /// All equals 15, a tile with every side neighbor present.
    /// </summary>
    All = North | East | South | West
}

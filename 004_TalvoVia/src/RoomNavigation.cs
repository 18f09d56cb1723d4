using System;
using System.Collections.Generic;

namespace TalvoVia;

/// <summary>
/// Pure adjacency arithmetic over an ordered room list, kept free of
/// engine services so it can be unit-tested.
/// </summary>
internal static class RoomNavigation
{
    /// <summary>
    /// Index of the room one step away in navigation order, or -1 when the
    /// current room is unknown or the step would leave the list.
    /// </summary>
    /// <param name="rooms">Navigation order.</param>
    /// <param name="currentRoom">The room being left.</param>
    /// <param name="direction">Signed step; negative navigates backward.</param>
    public static int AdjacentIndex(IReadOnlyList<string> rooms, string currentRoom, int direction)
    {
        // Matching is ordinal and case-sensitive, unlike the sprite and object catalogs. A
        // repeated room name resolves to its first occurrence.
        var currentIndex = IndexOf(rooms, currentRoom);
        if (currentIndex < 0)
        {
            return -1;
        }

        // The step is not clamped to one. In a 3-room list, a step of 2 from index 0 gives 2, and
        // from index 1 gives -1 because 3 is out of range.
        var targetIndex = currentIndex + direction;
        return targetIndex >= 0 && targetIndex < rooms.Count ? targetIndex : -1;
    }

    public static int IndexOf(IReadOnlyList<string> rooms, string roomName)
    {
        for (var index = 0; index < rooms.Count; index++)
        {
            if (rooms[index] == roomName)
            {
                return index;
            }
        }

        return -1;
    }
}

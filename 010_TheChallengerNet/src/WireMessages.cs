using System.Linq;

namespace TheChallenger.Net;

/// <summary>The server's answer to <see cref="ClientHello"/> ('h' frame).</summary>
public sealed record ServerHello(bool Accepted, string? Reason, int WireVersion, string SimCoreToken);

/// <summary>Asks an arena server for a seat (<see cref="WireOpcode.JoinRequest"/>).</summary>
public sealed record JoinRequest(string DisplayName, string ClassId, string SimCoreToken);

/// <summary>The seat the server gave (1..4) and the room's level number (1..10).</summary>
public sealed record JoinAccepted(int SeatId, int LevelNumber);

/// <summary>A seated player's ready toggle (<see cref="WireOpcode.Ready"/>).</summary>
public sealed record ReadyRequest(bool Ready);

/// <summary>Why a join or a directory request was refused.</summary>
public sealed record Rejection(string Reason);

/// <summary>One room the directory runs: its port, level, seated humans and whether its match started.</summary>
public sealed record RoomInfo(int Port, int LevelNumber, int Humans, bool Started);

/// <summary>The directory's room list (<see cref="WireOpcode.RoomList"/> reply).</summary>
public sealed record RoomListing(RoomInfo[] Rooms)
{
    public bool IsValid =>
        Rooms is { Length: <= 32 } &&
        Rooms.All(room => room is not null &&
            room.Port is >= RoomDirectoryClient.FirstRoomPort and <= RoomDirectoryClient.LastRoomPort &&
            room.LevelNumber is >= 1 and <= 10 && room.Humans is >= 0 and <= 4);
}

/// <summary>Asks the directory for its rooms; carries nothing.</summary>
public sealed record RoomListRequest;

/// <summary>Asks the directory to start a room for a level, with an optional ArenaConfig JSON.</summary>
public sealed record CreateRoomRequest(int LevelNumber, string SimCoreToken, string? ConfigJson);

/// <summary>The port of the room the directory started.</summary>
public sealed record RoomCreated(int Port);

/*
 * Runs the room-directory lobby on a loopback port and drives it with RoomDirectoryClient. The
 * first test sees an empty list and creates a room for level 2. It checks the new listing matches
 * the created port, joins that room with an ArenaConnection, and polls the list until one human is
 * counted. The second test sends four bad create requests, expects each one to throw an
 * InvalidDataException naming its reason, and checks that no room was left behind. WithLobby owns
 * the lobby's lifetime around each test body.
 */
using TheChallenger.Contracts;
using TheChallenger.Host;
using TheChallenger.Match;
using TheChallenger.Net;

namespace TheChallenger.NetSpecs;

public class LobbySpecs
{
    [Fact]
    public Task LobbyListsCreatesAChildRoomThatAcceptsAClientAndListsItAgain() => WithLobby(async endpoint =>
    {
        Assert.Empty((await RoomDirectoryClient.ListAsync(endpoint)).Rooms);

        var created = await RoomDirectoryClient.CreateAsync(endpoint, new CreateRoomRequest(2, ArenaSimulation.SimCoreToken, null));
        var listed = Assert.Single((await RoomDirectoryClient.ListAsync(endpoint)).Rooms);
        // The third RoomInfo field is the Humans count that the polling loop below waits to see
        // change from 0 to 1.
        Assert.Equal(new RoomInfo(created.Port, 2, 0, false), listed);

        using var client = new ArenaConnection("127.0.0.1", created.Port, new JoinRequest("Ada", "Assassin", ArenaSimulation.SimCoreToken));
        // Waiting on Failure too lets a refusal end the wait early, so the assertion reports that
        // refusal instead of timing out.
        LiveRoom.Until(() => client.Accepted is not null || client.Failure is not null, client);
        Assert.Equal(new JoinAccepted(1, 2), client.Accepted);
        var end = DateTime.UtcNow.AddSeconds(10);
        // The lobby's view of the room can lag behind the join, so the list is re-read every 100
        // ms for up to 10 s.
        while ((await RoomDirectoryClient.ListAsync(endpoint)).Rooms.Single().Humans != 1)
        {
            Assert.True(DateTime.UtcNow < end, "the lobby never saw the seated human");
            // The client keeps being pumped during polling so its connection stays serviced.
            client.Pump();
            await Task.Delay(100);
        }
    });

    [Fact]
    public Task LobbyRefusesAWrongTokenAnUnknownLevelAndAConfigBelowTheMinimum() => WithLobby(async endpoint =>
    {
        var token = ArenaSimulation.SimCoreToken;
        var level = LiveRoom.Content.FindLevel("1")!;
        foreach (var (request, reason) in new[]
        {
            (new CreateRoomRequest(1, "other-build", null), "matching SDK"),
            (new CreateRoomRequest(99, token, null), "valid level"),
            (new CreateRoomRequest(1, token, ArenaConfig.ForLevel(level.Id).ToJson()), "do not meet"),
            (new CreateRoomRequest(1, token, "{ broken"), "do not meet"),
        })
        {
            var refusal = await Assert.ThrowsAsync<InvalidDataException>(() => RoomDirectoryClient.CreateAsync(endpoint, request));
            Assert.Contains(reason, refusal.Message);
        }

        // None of the refused requests may leave a room listed.
        Assert.Empty((await RoomDirectoryClient.ListAsync(endpoint)).Rooms);
    });

    private static async Task WithLobby(Func<ServerEndpoint, Task> body)
    {
        // Port 0 lets the lobby bind a free port, which is read back through lobby.Port.
        using var lobby = new LobbyServer(LiveRoom.Content, 0, "127.0.0.1");
        using var stop = new CancellationTokenSource();
        lobby.Start();
        // The run task is kept so the finally block can cancel and await it before the lobby is
        // disposed, even when the body throws.
        var run = lobby.RunAsync(stop.Token);
        try
        {
            await body(new ServerEndpoint("127.0.0.1", lobby.Port));
        }
        finally
        {
            stop.Cancel();
            await run;
        }
    }
}

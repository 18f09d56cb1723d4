/*
 * Drives a live arena server over loopback through LiveRoom and RawPeer. The first test fills four
 * seats and checks that a fifth join is refused because the room is full. It then readies all four
 * players to start the match, drops one of them, and checks that a newcomer is refused because the
 * match has started. The second test sends a hello and a join with a foreign build token and
 * decodes the JoinRejected envelope. It also checks that a peer that never sends anything is
 * closed without receiving a frame.
 */
using TheChallenger.Net;

namespace TheChallenger.NetSpecs;

public class ArenaServerSpecs
{
    [Fact]
    public void FullRoomAndStartedMatchAreRefusedWithAReason()
    {
        using var room = new LiveRoom();
        var seated = Enumerable.Range(1, 4).Select(i => room.Join("P" + i)).ToArray();
        // Until pumps every listed client, so each seated connection processes its own acceptance
        // while the condition is polled.
        LiveRoom.Until(() => seated.All(c => c.Accepted is not null), seated);
        // Order() makes the check independent of which join the server handled first; the seats
        // are expected to come out as 1 through 4.
        Assert.Equal([1, 2, 3, 4], seated.Select(c => c.Accepted!.SeatId).Order());

        using (var fifth = room.Join("Late"))
        {
            LiveRoom.Until(() => fifth.Failure is not null, fifth);
            Assert.Equal("The room is full.", fifth.Failure);
        }

        foreach (var client in seated) client.Send(WireOpcode.Ready, new ReadyRequest(true));
        LiveRoom.Until(() => seated.All(c => c.Room is { Started: true }), seated);
        // Dropping the fourth player frees a place, so the refusal below can only come from the
        // match having started, not from a full room.
        seated[3].Dispose();
        using (var late = room.Join("Later"))
        {
            // The three remaining seated clients are pumped alongside the newcomer while it waits.
            LiveRoom.Until(() => late.Failure is not null, [late, .. seated[..3]]);
            Assert.Equal("The match has started.", late.Failure);
        }

        foreach (var client in seated) client.Dispose();
    }

    [Fact]
    public void WrongTokenIsRefusedAndASilentClientIsDropped()
    {
        // The client stops at the hello's token (CoopTests); a raw peer that goes on is refused by the host.
        using var room = new LiveRoom();
        using var raw = new RawPeer(room.Server.Port);
        raw.Send(WireProtocol.EncodeClientHello(new ClientHello(1)));
        // The join is sent only once the host's first frame has arrived after the hello.
        raw.Until(() => raw.Frames.Count == 1);
        raw.Send(WireProtocol.EncodeJsonEnvelope(WireOpcode.JoinRequest, new JoinRequest("Eve", "Warrior", "other-build")));
        raw.Until(() => raw.Closed);
        // Frames[1] is the second frame from the host, received before it closed the connection.
        Assert.True(WireProtocol.TryReadEnvelope(raw.Frames[1], out var opcode, out var body));
        Assert.Equal(WireOpcode.JoinRejected, opcode);
        Assert.Contains("mismatch", WireProtocol.ReadJson<Rejection>(body)!.Reason);

        // A peer that never greets is dropped after the 500-tick (10 s) hello wait.
        using var silent = new RawPeer(room.Server.Port);
        // The 15-second cap leaves a margin over the 10-second hello wait.
        silent.Until(() => silent.Closed, 15);
        Assert.Empty(silent.Frames);
    }
}

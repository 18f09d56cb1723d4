using System.Text.Json;
using LufulusOnline.Simulation.Snapshot;
using TheChallenger.Match;
using TheChallenger.Net;

namespace TheChallenger.NetSpecs;

public class ArenaServerSpecs
{
    [Fact]
    public void SeatedReadyClientGetsKeyframeSnapshotsAndHudAndItsInputAndCastActForItsSeat()
    {
        using var room = new LiveRoom();
        using var client = room.Join("Ada");
        var messages = new List<(WireOpcode Opcode, byte[] Body)>();
        client.Message += (opcode, body) => messages.Add((opcode, body.ToArray()));
        LiveRoom.Until(() => client.Room is not null || client.Failure is not null, client);
        Assert.Null(client.Failure);
        Assert.Equal(new JoinAccepted(1, 1), client.Accepted);
        Assert.Equal("Ada", Assert.Single(client.Room!.Seats).Name);

        client.Send(WireOpcode.Ready, new ReadyRequest(true));
        LiveRoom.Until(() => messages.Any(m => m.Opcode == WireOpcode.Snapshot) && messages.Any(m => m.Opcode == WireOpcode.HudState), client);
        Assert.True(client.Room!.Started);
        var keyframe = WorldStateSnapshotSerializer.FromBytes(messages.First(m => m.Opcode == WireOpcode.SnapshotKeyframe).Body);
        Assert.NotNull(keyframe.ArenaLayout);
        using (var hud = JsonDocument.Parse(messages.First(m => m.Opcode == WireOpcode.HudState).Body))
            Assert.True(hud.RootElement.TryGetProperty("phase", out _));

        WorldStateSnapshot Last() => WorldStateSnapshotSerializer.FromBytes(messages.Last(m => m.Opcode == WireOpcode.Snapshot).Body);
        float SeatX() => Last().Players.Single(p => p.PlayerId == 1).X;
        var start = SeatX();
        var until = DateTime.UtcNow.AddSeconds(1.5);
        LiveRoom.Until(() =>
        {
            client.Send(WireOpcode.ChallengerInput, new ChallengerInput(1f, 0f, 1, 0f, 0f));
            return DateTime.UtcNow > until;
        }, client);
        messages.Clear();
        LiveRoom.Until(() => messages.Any(m => m.Opcode == WireOpcode.Snapshot), client);
        Assert.True(SeatX() > start + 1f, $"seat stayed near x={start}");

        // Slot 0 of the Warrior is Wide Cleave (2011): the cast shows in the next snapshots.
        var seat = Last().Players.Single(p => p.PlayerId == 1);
        client.Send(WireOpcode.CastSkill, new CastSkill(0, seat.X + 1f, seat.Y));
        LiveRoom.Until(() => messages.Any(m => m.Opcode == WireOpcode.Snapshot && WorldStateSnapshotSerializer.FromBytes(m.Body)
            .SkillCastState.Casts.Any(c => c.CasterEntityId == 1 && c.SkillId == 2011)), client);
        Assert.Null(client.Failure);
    }

    [Fact]
    public void FullRoomAndStartedMatchAreRefusedWithAReason()
    {
        using var room = new LiveRoom();
        var seated = Enumerable.Range(1, 4).Select(i => room.Join("P" + i)).ToArray();
        LiveRoom.Until(() => seated.All(c => c.Accepted is not null), seated);
        Assert.Equal([1, 2, 3, 4], seated.Select(c => c.Accepted!.SeatId).Order());

        using (var fifth = room.Join("Late"))
        {
            LiveRoom.Until(() => fifth.Failure is not null, fifth);
            Assert.Equal("The room is full.", fifth.Failure);
        }

        foreach (var client in seated) client.Send(WireOpcode.Ready, new ReadyRequest(true));
        LiveRoom.Until(() => seated.All(c => c.Room is { Started: true }), seated);
        seated[3].Dispose();
        using (var late = room.Join("Later"))
        {
            LiveRoom.Until(() => late.Failure is not null, [late, .. seated[..3]]);
            Assert.Equal("The match has started.", late.Failure);
        }

        foreach (var client in seated) client.Dispose();
    }

    [Fact]
    public void WrongTokenIsRefusedAndASilentClientIsDropped()
    {
        using var room = new LiveRoom();
        using var raw = new RawPeer(room.Server.Port);
        raw.Send(WireProtocol.EncodeClientHello(new ClientHello(1)));
        raw.Until(() => raw.Frames.Count == 1);
        Assert.Equal(ArenaSimulation.SimCoreToken, WireProtocol.ReadObjectFrame<ServerHello>(raw.Frames[0])!.SimCoreToken);
        raw.Send(WireProtocol.EncodeJsonEnvelope(WireOpcode.JoinRequest, new JoinRequest("Eve", "Warrior", "other-build")));
        raw.Until(() => raw.Closed);
        Assert.True(WireProtocol.TryReadEnvelope(raw.Frames[1], out var opcode, out var body));
        Assert.Equal(WireOpcode.JoinRejected, opcode);
        Assert.Contains("mismatch", WireProtocol.ReadJson<Rejection>(body)!.Reason);

        // A peer that never greets is dropped after the 500-tick (10 s) hello wait.
        using var silent = new RawPeer(room.Server.Port);
        silent.Until(() => silent.Closed, 15);
        Assert.Empty(silent.Frames);
    }
}

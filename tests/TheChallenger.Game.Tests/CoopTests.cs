/*
 * Tests co-op by running a real ArenaServer on loopback and connecting RemoteArenaDirector clients
 * to it. The constructor creates a headless game before any director exists, then builds and
 * starts a server on the first level with the minimum preset. Join records each client so that Run
 * pumps it and Dispose shuts it down before the server is disposed. Run drives everything on the
 * test thread: it steps the server, pumps each client's connection and sleeps briefly, until a
 * condition holds or the time limit fails the test.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using TalvoVia;
using TheChallenger.Contracts;
using TheChallenger.Host;
using TheChallenger.Match;
using TheChallenger.Net;

namespace TheChallenger.Game.Tests;

/// <summary>Co-op: the client's remote seat against the real --serve and --lobby servers on loopback.</summary>
public sealed class CoopTests : IDisposable
{
    private static readonly ContentCatalog Content = ContentLoader.Load().Catalog!;
    private readonly ArenaServer _server;
    /// <summary>
    /// Every client made by Join is kept here; Run pumps each one every round and Dispose shuts
    /// each one down.
    /// </summary>
    private readonly List<RemoteArenaDirector> _clients = [];

    public CoopTests()
    {
        // The director is a GameObject, so a game (no window) must exist first.
        _ = new TalvoVia.Game(new GameSettings { IsHeadless = true },
            new ChallengerRooms(Content, new ClientSettings(), Path.Combine(Path.GetTempPath(), "tc-coop-settings.json")));
        var level = Content.Levels[0];
        // The minimum preset, because a bare ArenaConfig.ForLevel config is refused at start, as
        // the refused-config test in ClientTests shows.
        _server = new ArenaServer(Content, level, ArenaConfigPresets.Minimum(level, Content), 7, 0);
        _server.Start();
    }

    public void Dispose()
    {
        // Clients are shut down before the server is disposed.
        foreach (var client in _clients) client.Shutdown();
        _server.Dispose();
    }

    private RemoteArenaDirector Join(string name, string classId = "Warrior", int? port = null)
    {
        var client = new RemoteArenaDirector(Content, "127.0.0.1", port ?? _server.Port, name, classId);
        _clients.Add(client);
        return client;
    }

    /// <summary>Steps the server and pumps every client (as the lobby and arena do each frame) until <paramref name="done"/>.</summary>
    private void Run(Func<bool> done, double seconds = 10)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            // Checked before each round, so a condition that never holds fails the test after the
            // limit (10 seconds by default) instead of hanging.
            Assert.True(clock.Elapsed.TotalSeconds < seconds, "timed out");
            _server.Step();
            foreach (var client in _clients) client.Connection.Pump();
            // The pause gives loopback traffic time to arrive between rounds.
            Thread.Sleep(5);
        }
    }

    [Fact]
    public void Two_clients_connect_take_seats_and_see_the_roster()
    {
        var ann = Join("Ann");
        Run(() => ann.SeatId > 0);
        var bob = Join("Bob", "Assassin");
        // Waits until both clients see two seats, so the roster assertion reads a settled room on
        // both sides.
        Run(() => ann.Connection.Room?.Seats.Length == 2 && bob.Connection.Room?.Seats.Length == 2);

        // Seats are numbered from 1 in join order.
        Assert.Equal((1, 2), (ann.SeatId, bob.SeatId));
        Assert.Equal(Content.Levels[0].Number, ann.Level.Number);
        Assert.Equal(["Ann · Warrior · False", "Bob · Assassin · False"],
            bob.Connection.Room!.Seats.Select(s => $"{s.Name} · {s.ClassId} · {s.Ready}"));
    }

    [Fact]
    public void Ready_seats_hand_off_to_the_shared_arena_and_inputs_reach_the_host()
    {
        var ann = Join("Ann");
        var bob = Join("Bob");
        Run(() => ann.SeatId > 0 && bob.SeatId > 0);
        foreach (var client in _clients) client.Connection.Send(WireOpcode.Ready, new ReadyRequest(true));

        // The lobby's handoff condition: the room started and a snapshot arrived.
        Run(() => _clients.All(c => c.Connection.Room is { Started: true } && c.Snapshot is not null && c.Phase != ArenaPhase.Seating));
        Assert.All(_clients, c => Assert.NotNull(c.ArenaLayout));
        Assert.All(_clients, c => Assert.Equal(2, c.Snapshot!.Players.Count));
        Assert.True(ann.Arena.HalfExtentX > 0f);
        Assert.NotEmpty(ann.Hotbar);

        // Ann walks east; both clients see her move.
        float startX = ann.Snapshot!.Players.Single(p => p.PlayerId == ann.SeatId).X;
        Run(() =>
        {
            // The input is sent again every round until both clients' snapshots show Ann at least
            // 0.5 east of where she started.
            ann.SendInput(1f, 0f, ArenaInputFlags.None, 0f, 0f);
            return _clients.All(c => c.Snapshot!.Players.Single(p => p.PlayerId == ann.SeatId).X > startX + 0.5f);
        });

        // Slot 0 of the Warrior is Wide Cleave (2011): her cast reaches the host and shows in the snapshots.
        var me = ann.Snapshot!.Players.Single(p => p.PlayerId == ann.SeatId);
        ann.CastSkill(0, me.X + 1f, me.Y);
        Run(() => ann.Snapshot!.SkillCastState.Casts.Any(c => c.CasterEntityId == ann.SeatId && c.SkillId == 2011));
    }

    [Fact]
    public void Refused_joins_show_their_reason()
    {
        // Nothing listens on a port just released.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int closed = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var nowhere = Join("Ann", port: closed);
        var badName = Join("");
        // A bare connection with another build string; it is not kept in _clients, so the Run
        // condition pumps it itself and the using statement disposes it.
        using var otherBuild = new ArenaConnection("127.0.0.1", _server.Port, new JoinRequest("Old", "Warrior", "another-build"));
        Run(() =>
        {
            otherBuild.Pump();
            return nowhere.Failure is not null && badName.Failure is not null && otherBuild.Failure is not null;
        });

        Assert.Equal("Could not connect to the host.", nowhere.Failure);
        Assert.Equal("Use a name of 1–24 visible characters.", badName.Failure);
        Assert.Equal("The host uses a different game build.", otherBuild.Failure);
    }
}

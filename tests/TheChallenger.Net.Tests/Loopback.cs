/*
 * Provides loopback test helpers. LiveRoom builds an ArenaServer for a level with that level's
 * minimum config preset, starts it and runs its loop on a background task until disposal. Join
 * opens a client carrying the simulation's core token, and the static Until polls a condition
 * while pumping the clients, with a 20-second cap. RawPeer wraps a bare PeerConnection, records
 * every received frame and the close, and its own Until drains the connection's dispatcher while
 * polling.
 */
using System.Net;
using TalvoVia;
using TheChallenger.Contracts;
using TheChallenger.Host;
using TheChallenger.Match;
using TheChallenger.Net;

namespace TheChallenger.NetSpecs;

/// <summary>A real arena server on a free loopback port, ticking in the background.</summary>
sealed class LiveRoom : IDisposable
{
    /// <summary>
    /// Loaded once and shared by every LiveRoom and by LobbySpecs.
    /// </summary>
    public static readonly ContentCatalog Content = ContentLoader.Load().Catalog!;
    readonly CancellationTokenSource _stop = new();
    readonly Task _run;

    public LiveRoom(string level = "1")
    {
        var definition = Content.FindLevel(level)!;
        Server = new ArenaServer(Content, definition, ArenaConfigPresets.Minimum(definition, Content), 7, 0, IPAddress.Loopback);
        Server.Start();
        // RunAsync starts only after Start, and its task is kept so that Dispose can wait for the
        // loop.
        _run = Server.RunAsync(_stop.Token);
    }

    public ArenaServer Server { get; }

    public ArenaConnection Join(string name, string classId = "Warrior") =>
        new("127.0.0.1", Server.Port, new JoinRequest(name, classId, ArenaSimulation.SimCoreToken));

    public void Dispose()
    {
        _stop.Cancel();
        // Waits up to 5 s for the cancelled loop to finish before the server is disposed.
        _run.Wait(5000);
        Server.Dispose();
    }

    /// <summary>Pumps the clients until the condition holds (20 s cap).</summary>
    public static void Until(Func<bool> done, params ArenaConnection[] clients)
    {
        var end = DateTime.UtcNow.AddSeconds(20);
        while (!done())
        {
            // Clients are pumped before the deadline check, so a condition satisfied by the last
            // pump is still seen on the next loop test.
            foreach (var client in clients) client.Pump();
            if (DateTime.UtcNow > end) throw new TimeoutException("condition not reached");
            Thread.Sleep(10);
        }
    }
}

/// <summary>A bare peer for what ArenaConnection never sends: raw frames, or nothing at all.</summary>
sealed class RawPeer : IDisposable
{
    readonly MainThreadDispatcher _dispatcher = new();
    readonly PeerConnection _peer;
    public readonly List<Frame> Frames = [];
    public bool Closed;

    public RawPeer(int port)
    {
        // Blocks on the connect, which has a 5-second timeout; handlers are attached before Start
        // so frames are recorded from the beginning.
        _peer = PeerConnection.ConnectAsync("127.0.0.1", port, _dispatcher, TimeSpan.FromSeconds(5)).GetAwaiter().GetResult();
        _peer.FrameReceived += (_, frame) => Frames.Add(frame);
        _peer.Closed += _ => Closed = true;
        _peer.Start();
    }

    public void Send(byte[] frame) => _peer.Send(frame);

    public void Until(Func<bool> done, int seconds = 20)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            // Draining on the polling thread runs the work queued on the dispatcher given to the
            // connection before done is tested again.
            _dispatcher.Drain();
            if (DateTime.UtcNow > end) throw new TimeoutException("condition not reached");
            Thread.Sleep(10);
        }
    }

    public void Dispose() => _peer.Dispose();
}

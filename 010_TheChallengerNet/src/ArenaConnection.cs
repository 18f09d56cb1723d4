/*
 * Connects to an arena host in the background and then runs the handshake, join and match traffic
 * through a dispatcher that the caller empties by calling Pump, so setup, state changes and
 * Message events happen during Pump. Once a server hello matches this build's wire version and sim
 * core token, the join request is sent. Later frames then update Accepted or Room, end the
 * connection with a Failure, or are passed to Message once a seat has been assigned. After the
 * hello, Pump also pings every two seconds and fails the connection after fifteen seconds with
 * nothing received.
 */
using System.Net.Sockets;
using System.Threading.Channels;
using System;
using System.Threading;
using System.Threading.Tasks;
using TalvoVia;

namespace TheChallenger.Net;

/// <summary>Client side of an arena server. Protocol messages are delivered on the thread that calls <see cref="Pump"/>.</summary>
public sealed class ArenaConnection : IDisposable
{
    readonly TalvoVia.MainThreadDispatcher _dispatcher = new();
    readonly CancellationTokenSource _stop = new();
    readonly JoinRequest _join;
    readonly object _lifetime = new();
    bool _disposed;
    PeerConnection? _peer;
    bool _hello;
    /// <summary>
    /// Both clocks start at construction, so the fifteen-second silence limit also covers the time
    /// spent connecting.
    /// </summary>
    DateTime _lastPing = DateTime.UtcNow, _lastReceived = DateTime.UtcNow;

    public JoinAccepted? Accepted { get; private set; }
    public RoomState? Room { get; private set; }
    public string? Failure { get; private set; }
    public event Action<WireOpcode, ReadOnlyMemory<byte>>? Message;

    public ArenaConnection(string host, int port, JoinRequest join)
    {
        _join = join;
        // The task is not awaited, because ConnectAsync catches its own errors and reports them
        // through Failure.
        _ = ConnectAsync(host, port);
    }

    async Task ConnectAsync(string host, int port)
    {
        try
        {
            var peer = await PeerConnection.ConnectAsync(host, port, _dispatcher, TimeSpan.FromSeconds(5), _stop.Token);
            _dispatcher.Post(() =>
            {
                // If Dispose ran before this posted work, the new peer is closed here and never
                // stored.
                if (_stop.IsCancellationRequested) { peer.Dispose(); return; }
                _peer = peer;
                peer.FrameReceived += (_, frame) => Receive(frame);
                // The first failure reason is kept, and closing caused by Dispose sets none.
                peer.Closed += _ => { if (!_disposed && Failure == null) Failure = "Connection lost. Your pilot continues the match."; };
                peer.Start();
                peer.Send(WireProtocol.EncodeClientHello(new ClientHello(WireProtocol.WireVersion)));
            });
        }
        catch (Exception)
        {
            _dispatcher.Post(() => Failure = "Could not connect to the host.");
        }
    }

    void Receive(Frame frame)
    {
        _lastReceived = DateTime.UtcNow;
        if (!_hello)
        {
            // Any first frame that is not a valid 'h' hello, or that reports another version or
            // token, fails the connection.
            var reply = frame.Code == 'h' ? WireProtocol.ReadObjectFrame<ServerHello>(frame) : null;
            if (reply is null || !reply.Accepted || reply.WireVersion != WireProtocol.WireVersion ||
                reply.SimCoreToken != _join.SimCoreToken) { Fail(reply?.Reason ?? "The host uses a different game build."); return; }
            _hello = true;
            Send(WireOpcode.JoinRequest, _join);
            return;
        }
        if (!WireProtocol.TryReadEnvelope(frame, out var opcode, out var payload)) { Fail("Invalid server frame."); return; }
        switch (opcode)
        {
            case WireOpcode.JoinAccepted:
                Accepted = WireProtocol.ReadJson<JoinAccepted>(payload);
                // A seat must be 1 to 4 and a level 1 to 10, or the join counts as failed.
                if (Accepted is null || Accepted.SeatId is < 1 or > 4 || Accepted.LevelNumber is < 1 or > 10) { Fail("Invalid seat assignment."); return; }
                break;
            case WireOpcode.JoinRejected:
            case WireOpcode.ServerNotice:
                Fail(WireProtocol.ReadJson<Rejection>(payload)?.Reason ?? "The host refused the join.");
                return;
            case WireOpcode.RoomState:
                Room = WireProtocol.ReadJson<RoomState>(payload);
                if (Room is not { IsValid: true }) { Room = null; Fail("Invalid room roster."); return; }
                break;
            case WireOpcode.Pong: break;
            default:
                // Match opcodes that arrive before JoinAccepted are treated as a protocol error.
                if (Accepted is null) { Fail("The host sent a match before assigning a seat."); return; }
                Message?.Invoke(opcode, payload);
                break;
        }
    }

    public void Pump()
    {
        _dispatcher.Drain();
        var now = DateTime.UtcNow;
        // After a failure, Pump still runs posted work but does no timeout or ping checks.
        if (Failure != null) return;
        if (now - _lastReceived > TimeSpan.FromSeconds(15)) { Fail("The host stopped responding."); return; }
        // If the last ping was at t=0, a Pump call at t=2.1 s sends the next one, while a call at
        // t=2.0 s does not.
        if (!_hello || now - _lastPing <= TimeSpan.FromSeconds(2)) return;
        _lastPing = now;
        _peer?.Send(WireProtocol.EncodeEnvelope(WireOpcode.Ping, ReadOnlySpan<byte>.Empty));
    }

    /// <summary>
    /// Messages are dropped without notice before the hello or after a failure.
    /// </summary>
    public void Send<T>(WireOpcode opcode, T message) { if (_hello && Failure == null) _peer?.Send(WireProtocol.EncodeJsonEnvelope(opcode, message)); }

    public void Fail(string reason)
    {
        Failure = reason;
        _peer?.Disconnect();
    }

    public void Dispose()
    {
        // The lock and the flag make a second Dispose call return early.
        lock (_lifetime)
        {
            if (_disposed) return;
            _disposed = true;
            _stop.Cancel();
            _peer?.Dispose();
        }
        // Draining after cancelling lets a pending connect callback see the cancellation and
        // dispose its peer.
        _dispatcher.Drain();
    }
}

/*
 * Hosts one multiplayer arena match over TCP, carrying peers from connection through a lobby into
 * a running session. A background accept loop posts each new socket to a dispatcher, and Step
 * drains that queue on the tick that follows, after advancing the server tick. Each peer must send
 * a hello, then a join request that gives it a seat, then mark itself ready. Once every open,
 * seated peer is ready, a session is created and advanced one tick per Step, with snapshots and
 * HUD state sent every fifth tick. RunAsync calls Step every 20 ms until cancelled or idle.
 */
using System.Net;
using System.Net.Sockets;
using TalvoVia;
using LufulusOnline.Simulation.Snapshot;
using TheChallenger.Contracts;
using TheChallenger.Match;
using TheChallenger.Net;

namespace TheChallenger.Host;

/// <summary>Owns the network and the match. Binds loopback unless told otherwise.</summary>
public sealed class ArenaServer : IDisposable
{
    private const int MaximumHumans = 4;
    private const int MaximumConnections = 16;
    /// <summary>
    /// This and ActiveInputSilence are counted in server ticks: at 20 ms per tick, 500 ticks is 10
    /// s for a seatless peer and 750 ticks is 15 s for a seated one.
    /// </summary>
    private const int ServerHelloWait = 500;
    private const int ActiveInputSilence = 750;
    /// <summary>
    /// Snapshots go out every 5 ticks, which is 100 ms, or 10 per second at 50 ticks per second.
    /// </summary>
    private const int SnapshotInterval = 5;
    private const int MaxInputsPerTick = 2;
    private const int WireVersion = 1;
    private const int TickMilliseconds = 20;
    private const int TicksPerSecond = 50;

    private readonly ContentCatalog _content;
    private readonly LevelDefinition _level;
    private readonly ArenaConfig _config;
    private readonly ulong _seed;
    private readonly TcpListener _listener;
    private readonly int _idleSeconds;
    private readonly MainThreadDispatcher _dispatcher = new();
    private readonly CancellationTokenSource _stop = new();
    private readonly List<Peer> _peers = [];
    private ArenaSession? _session;
    private int _serverTick;
    /// <summary>
    /// Starts at 0, so an idle limit is counted from server start until the first human takes a
    /// seat.
    /// </summary>
    private int _lastHumanTick;
    private bool _started;
    private bool _disposed;

    public ArenaServer(
        ContentCatalog content,
        LevelDefinition level,
        ArenaConfig config,
        ulong seed,
        int port = WireProtocol.DefaultPort,
        IPAddress? address = null,
        int idleSeconds = 0)
    {
        _content = content;
        _level = level;
        _config = config;
        _seed = seed;
        _idleSeconds = idleSeconds;
        // Validation runs before the listener is created, so an unacceptable config throws before
        // any socket exists; the listener is not started until Start.
        var check = ArenaConfigValidator.Check(config, level, content);
        if (!check.IsAcceptable) throw new ArgumentException(check.RefusalReason, nameof(config));
        _listener = new TcpListener(address ?? IPAddress.Loopback, port);
    }

    /// <summary>The bound port.</summary>
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public ArenaSession? Session => _session;
    public int ServerTick => _serverTick;
    /// <summary>
    /// Peers that have connected but not yet joined have no seat and are not counted.
    /// </summary>
    public int HumanCount => _peers.Count(p => p.Seat is not null && p.Connection.IsOpen);

    public void Start()
    {
        if (_started) return;
        _started = true;
        // The backlog equals MaximumConnections; the same limit also caps the peer list when
        // accepted sockets are dispatched.
        _listener.Start(MaximumConnections);
        // Fire-and-forget: the loop catches its own cancellation and socket exceptions and ends
        // when _stop is cancelled.
        _ = AcceptAsync();
    }

    private async Task AcceptAsync()
    {
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                TcpClient socket;
                try { socket = await _listener.AcceptTcpClientAsync(_stop.Token); }
                catch (SocketException) when (!_stop.IsCancellationRequested) { continue; }
                _dispatcher.Post(() =>
                {
                    // The capacity check runs when the posted work is drained, and counts every
                    // peer, including those that have not sent a hello.
                    if (_stop.IsCancellationRequested || _peers.Count >= MaximumConnections)
                    {
                        socket.Dispose();
                        return;
                    }
                    var connection = new PeerConnection(socket, _dispatcher);
                    // LastTick starts at the accept tick, so the hello wait is measured from the
                    // moment of acceptance.
                    var peer = new Peer(connection, _serverTick);
                    _peers.Add(peer);
                    // Handlers are attached before Start so that no frame or close is missed.
                    connection.FrameReceived += (_, frame) => Receive(peer, frame);
                    connection.Closed += _ => Depart(peer);
                    connection.Start();
                });
            }
        }
        catch (OperationCanceledException) { }
        catch (SocketException) when (_stop.IsCancellationRequested) { }
    }

    /// <summary>One server tick.</summary>
    public void Step()
    {
        // The tick is advanced before draining, so frames handled in this call are stamped with
        // the new tick.
        _serverTick++;
        _dispatcher.Drain();
        if (HumanCount > 0) _lastHumanTick = _serverTick;
        // The loop walks a copy, because Depart removes peers from _peers. Example: a seatless
        // peer last heard at tick 100 is disconnected at tick 601.
        foreach (var peer in _peers.ToArray())
        {
            var limit = peer.Seat is null ? ServerHelloWait : ActiveInputSilence;
            if (_serverTick - peer.LastTick > limit) peer.Connection.Disconnect();
        }
        if (_session is null) return;
        _session.Tick(1);
        // The HUD state below is sent even when the snapshot was too large to encode.
        if (_serverTick % SnapshotInterval != 0) return;

        var snapshot = _session.Simulation.BuildSnapshot(false, false);
        // A snapshot over the 64 KiB envelope cap is skipped rather than ending the server.
        var fits = WireProtocol.TryEncodeEnvelope(WireOpcode.Snapshot, WorldStateSnapshotSerializer.ToBytes(snapshot), out var bytes);
        foreach (var peer in _peers.Where(p => p.Seat is not null))
        {
            if (fits) peer.Connection.Send(bytes);
            SendState(peer);
        }
    }

    private void Receive(Peer peer, Frame frame)
    {
        if (!peer.Connection.IsOpen) return;
        // The first frame must be an 'H' hello with a matching wire version. A ServerHello reply
        // is sent in every case, and a refused peer is closed once that reply has been flushed.
        if (!peer.Hello)
        {
            var hello = frame.Code == 'H' ? WireProtocol.ReadObjectFrame<ClientHello>(in frame) : null;
            var ok = hello?.WireVersion == WireVersion;
            peer.Connection.Send(WireProtocol.EncodeServerHello(new ServerHello(
                ok, ok ? null : "A matching hello must precede game frames.", WireVersion,
                ArenaSimulation.SimCoreToken)));
            peer.Hello = ok;
            if (!ok) peer.Connection.CloseAfterFlush();
            return;
        }
        // After the hello, every frame must be a valid envelope; anything else drops the
        // connection.
        if (!WireProtocol.TryReadEnvelope(in frame, out var opcode, out var bytes))
        {
            peer.Connection.Disconnect();
            return;
        }
        // Only valid envelopes refresh the timeout, so pings keep a peer alive at any stage.
        peer.LastTick = _serverTick;

        if (opcode == WireOpcode.Ping)
        {
            peer.Connection.Send(WireProtocol.EncodeEnvelope(WireOpcode.Pong, ReadOnlySpan<byte>.Empty));
            return;
        }

        if (peer.Seat is null)
        {
            var join = opcode == WireOpcode.JoinRequest ? WireProtocol.ReadJson<JoinRequest>(bytes) : null;
            // Refusals are checked in order: missing join, JoinGate, match already started, room
            // full. The first one found wins.
            var refusal = join is null ? "Join first." : JoinGate.Refusal(join, ArenaSimulation.SimCoreToken);
            refusal ??= _session is not null ? "The match has started." : HumanCount >= MaximumHumans ? "The room is full." : null;
            if (refusal is not null) { Reject(peer, refusal); return; }
            // Picks the lowest seat id from 1 to 4 that no peer holds. For example, with seats 1
            // and 3 taken, id 2 is chosen.
            int id = Enumerable.Range(1, MaximumHumans).First(id => _peers.All(p => p.Seat?.Id != id));
            peer.Seat = new RoomSeat(id, join!.DisplayName.Trim(), PlayableClasses.Canonical(join.ClassId), Ready: false);
            peer.Connection.Send(WireProtocol.EncodeJsonEnvelope(WireOpcode.JoinAccepted, new JoinAccepted(id, _level.Number)));
            BroadcastRoom();
            return;
        }
        // Ready is only honoured in the lobby. The room is broadcast after BeginMatch, so the
        // RoomState reports that the match has started.
        if (opcode == WireOpcode.Ready && _session is null)
        {
            var ready = WireProtocol.ReadJson<ReadyRequest>(bytes);
            if (ready is not null)
            {
                peer.Seat = peer.Seat with { Ready = ready.Ready };
                if (_peers.Where(p => p.Seat is not null && p.Connection.IsOpen).All(p => p.Seat!.Ready))
                    BeginMatch();
                BroadcastRoom();
                return;
            }
        }
        // Before a match exists, frames that match no earlier case are ignored instead of causing
        // a disconnect.
        if (_session is null || _session.IsFinished) return;
        if (opcode == WireOpcode.ChallengerInput)
        {
            var input = WireProtocol.ReadJson<ChallengerInput>(bytes);
            if (input is { IsValid: true })
            {
                // The per-peer counter resets whenever the server tick changes, so a third input
                // within one tick is dropped.
                if (peer.InputTick != _serverTick)
                {
                    peer.InputTick = _serverTick;
                    peer.Inputs = 0;
                }
                if (++peer.Inputs > MaxInputsPerTick) return;
                // Flag bits 1 and 2 become the two booleans passed to IssueMove, and bit 4 also
                // issues an attack at AttackX/AttackZ.
                _session.World.IssueMove(peer.Seat.Id, input.MoveX, input.MoveZ,
                    (input.Flags & 1) != 0, (input.Flags & 2) != 0);
                if ((input.Flags & 4) != 0)
                    _session.World.IssueAttack(peer.Seat.Id, input.AttackX, input.AttackZ);
                return;
            }
        }
        if (opcode == WireOpcode.CastSkill)
        {
            var cast = WireProtocol.ReadJson<CastSkill>(bytes);
            if (cast is { IsValid: true })
            {
                // One cast per peer per tick is allowed, and only at points the arena's Contains
                // check accepts with the argument 6.
                if (peer.CastTick == _serverTick || !_session.World.Arena.Contains(cast.X, cast.Z, 6)) return;
                peer.CastTick = _serverTick;
                _session.World.IssueCastSkill(peer.Seat.Id, cast.Slot, cast.X, cast.Z);
                return;
            }
        }
        // During a match, any other opcode, or an input or cast that fails validation, ends the
        // connection.
        peer.Connection.Disconnect();
    }

    private void BeginMatch()
    {
        // Only seated peers whose connections are open get a seat in the session.
        var requests = _peers.Where(p => p.Seat is not null && p.Connection.IsOpen)
            .Select(p => new ArenaSeatRequest(p.Seat!.Id, p.Seat.Name, p.Seat.ClassId, false, "normal"))
            .ToArray();
        _session = ArenaSession.Create(_content, _level, _config, requests,
            new ArenaSessionOptions { Seed = _seed });
        _session.Start();
        // The session is ticked once after Start, before the first keyframe and HUD states are
        // built.
        _session.Tick(1);
        BroadcastKeyframe();
        foreach (var peer in _peers.Where(p => p.Seat is not null))
            SendState(peer);
        Console.WriteLine($"START level={_level.Number} humans={requests.Length} seed={_seed}");
    }

    public void BroadcastKeyframe()
    {
        if (_session is null) return;
        // If the keyframe exceeds the envelope cap, nothing is sent.
        if (!WireProtocol.TryEncodeEnvelope(WireOpcode.SnapshotKeyframe,
            WorldStateSnapshotSerializer.ToBytes(_session.Simulation.BuildSnapshot(true, false)), out var bytes)) return;
        foreach (var peer in _peers.Where(p => p.Seat is not null))
            peer.Connection.Send(bytes);
    }

    private void SendState(Peer peer)
    {
        // Callers must ensure a session exists and the peer holds a seat. Results are filled in
        // only once the session is finished.
        var session = _session!;
        var state = new ArenaNetworkState(
            session.World.Arena, session.Director.Phase, session.Outcome,
            session.Director.WaveIndex,
            session.Director.PhaseRemainingTicks(session.CurrentTick),
            session.Director.TimerTicks, session.Director.RunElapsedTicks(session.CurrentTick),
            session.World.LiveUnits().Count(u => !u.IsPlayer),
            session.Director.PendingSpawnCount,
            session.Telegraphs().ToArray(),
            session.IsFinished ? session.BuildResults().ToArray() : [],
            session.Simulation.DescribeHotbar(peer.Seat!.ClassId).ToArray(),
            ArenaSkillVisual.From(session.Simulation.LastSnapshot));
        peer.Connection.Send(WireProtocol.EncodeJsonEnvelope(WireOpcode.HudState, state));
    }

    private void BroadcastRoom()
    {
        Console.WriteLine($"ROOM {HumanCount} {(_session is null ? 0 : 1)}");
        var state = new RoomState(
            _level.Number,
            _session is not null,
            _peers.Where(p => p.Seat is not null && p.Connection.IsOpen).Select(p => p.Seat!).ToArray(),
            ArenaConfigValidator.Check(_config, _level, _content).DifficultyPercent);
        foreach (var peer in _peers.Where(p => p.Seat is not null))
            peer.Connection.Send(WireProtocol.EncodeJsonEnvelope(WireOpcode.RoomState, state));
    }

    private static void Reject(Peer peer, string reason)
    {
        peer.Connection.Send(WireProtocol.EncodeJsonEnvelope(WireOpcode.JoinRejected, new Rejection(reason)));
        // Closing after the flush lets the rejection reach the client before the socket closes.
        peer.Connection.CloseAfterFlush();
    }

    private void Depart(Peer peer)
    {
        _peers.Remove(peer);
        var seat = peer.Seat;
        if (seat is not null && _session is not null)
        {
            // During a match, the departing seat is handed to a pilot; whether the handover
            // succeeded is ignored.
            _session.TryHandSeatToPilot(seat.Id, out _);
        }

        // In the lobby, a departure can leave every remaining peer ready, which starts the match.
        // The Any check is needed because All is true for an empty list. _disposed blocks a start
        // while the server is being torn down.
        if (!_disposed && _session is null && _peers.Any(p => p.Seat is not null && p.Connection.IsOpen)
            && _peers.Where(p => p.Seat is not null && p.Connection.IsOpen).All(p => p.Seat!.Ready))
            BeginMatch();
        BroadcastRoom();
    }

    /// <summary>Runs until the server is stopped, or until no human has been seated
    /// for the idle limit when one was given.</summary>
    public async Task RunAsync(CancellationToken cancellation)
    {
        Start();
        Console.WriteLine($"LISTEN port={Port} level={_level.Number}");
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(TickMilliseconds));
        try
        {
            while (await timer.WaitForNextTickAsync(cancellation))
            {
                Step();
                // Example: with idleSeconds 30, the loop stops after 1500 ticks with no seated
                // human.
                if (_idleSeconds > 0 && _serverTick - _lastHumanTick >= _idleSeconds * TicksPerSecond) break;
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Set first, so Depart calls raised during teardown do not begin a match.
        _disposed = true;
        _stop.Cancel();
        _listener.Stop();
        // Queued work is drained before the connections are disposed and again afterwards, so
        // anything those disposals post is also run before the session is disposed.
        _dispatcher.Drain();
        foreach (var peer in _peers.ToArray()) peer.Connection.Dispose();
        _dispatcher.Drain();
        _session?.Dispose();
        _stop.Dispose();
    }

    private sealed class Peer(PeerConnection connection, int tick)
    {
        public PeerConnection Connection { get; } = connection;
        public bool Hello;
        public RoomSeat? Seat;
        public int LastTick = tick;
        public int InputTick;
        public int Inputs;
        /// <summary>
        /// Starts at -1 so it cannot equal any server tick before the first cast.
        /// </summary>
        public int CastTick = -1;
    }
}

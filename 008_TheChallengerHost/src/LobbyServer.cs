/*
 * Runs a TCP lobby that starts arena rooms as child processes and lists them. A background task
 * accepts sockets and posts each one to a dispatcher. That posted work, and the stdout readers'
 * updates, only run when Step or Dispose drains the dispatcher. A client must first send a hello
 * with the matching wire version, then exactly one request: a room list or a room creation. Each
 * reply closes the connection after it is flushed. A created room runs this host in serve mode on
 * a free port, and the creator gets that port once the child prints a LISTEN line.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using TalvoVia;
using TheChallenger.Contracts;
using TheChallenger.Match;
using TheChallenger.Net;

namespace TheChallenger.Host;

public sealed class LobbyServer : IDisposable
{
    private readonly TcpListener _listener;
    private readonly string _bind;
    private readonly ContentCatalog _content;
    /// <summary>
    /// The accept and process-reading tasks post their changes to _clients and _rooms here, so
    /// those lists are only changed when Step or Dispose drains it.
    /// </summary>
    private readonly MainThreadDispatcher _dispatcher = new();
    private readonly CancellationTokenSource _stop = new();
    private readonly List<Client> _clients = new();
    private readonly List<Room> _rooms = new();
    /// <summary>
    /// Counts Step calls and is compared against each client's Born; at the 20 ms period of
    /// RunAsync, the 500-tick limit in Step is about ten seconds.
    /// </summary>
    private int _tick;
    private bool _started;
    private bool _disposed;

    public LobbyServer(ContentCatalog content, int port = RoomDirectoryClient.DefaultPort, string bind = "127.0.0.1")
    {
        _content = content;
        _bind = bind;
        _listener = new TcpListener(IPAddress.Parse(bind), port);
    }

    /// <summary>
    /// Reads the port actually bound, which differs from the requested one when 0 was passed and
    /// Start has run.
    /// </summary>
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public void Start()
    {
        if (_started)
        {
            return;
        }

        _started = true;
        // Allows a backlog of 16 pending connections; the accept loop runs unawaited until _stop
        // is cancelled.
        _listener.Start(16);
        _ = AcceptAsync();
    }

    private async Task AcceptAsync()
    {
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                TcpClient socket;
                // A SocketException while not stopping skips that accept and keeps looping; once
                // stopping, the outer catches end the loop.
                try { socket = await _listener.AcceptTcpClientAsync(_stop.Token); }
                catch (SocketException) when (!_stop.IsCancellationRequested) { continue; }
                _dispatcher.Post(() =>
                {
                    // The 32-client cap and the disposed check run on the draining thread, where
                    // _clients is consistent; sockets over the cap are closed without any reply.
                    if (_disposed || _clients.Count >= 32)
                    {
                        socket.Dispose();
                        return;
                    }

                    var connection = new PeerConnection(socket, _dispatcher);
                    var client = new Client(connection, _tick);
                    _clients.Add(client);
                    connection.FrameReceived += (_, frame) => Receive(client, frame);
                    // Closing removes the client, so its slot in the cap is freed.
                    connection.Closed += _ => _clients.Remove(client);
                    connection.Start();
                });
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (SocketException) when (_stop.IsCancellationRequested)
        {
        }
    }

    private void Receive(Client client, Frame frame)
    {
        if (!client.Hello)
        {
            // The first frame must be an 'H' frame whose ClientHello has the server's WireVersion.
            // A ServerHello is sent either way, carrying a reason only when refused, and a refused
            // connection closes once that reply is flushed.
            var supported = frame.Code == 'H' && WireProtocol.ReadObjectFrame<ClientHello>(in frame) is { WireVersion: WireProtocol.WireVersion };
            client.Connection.Send(WireProtocol.EncodeServerHello(new ServerHello(supported, supported ? null : "Hello required.", WireProtocol.WireVersion, ArenaSimulation.SimCoreToken)));
            client.Hello = supported;
            if (!supported)
            {
                client.Connection.CloseAfterFlush();
            }

            return;
        }

        // After the hello, only one request is allowed per connection; a second frame or an
        // unreadable envelope drops the connection with no reply.
        if (client.Requested || !WireProtocol.TryReadEnvelope(in frame, out var opcode, out var body))
        {
            client.Connection.Disconnect();
            return;
        }

        client.Requested = true;
        if (opcode == WireOpcode.RoomList)
        {
            // Lists only rooms whose child has printed LISTEN and has not exited.
            Reply(client, opcode, new RoomListing(_rooms.Where(r => r.Listening && !r.Process.HasExited).Select(r => r.Info).ToArray()));
            return;
        }

        // A creation request needs a parsable body, the same simulation token as this build, and a
        // level number present in the catalog.
        if (opcode != WireOpcode.CreateRoom || WireProtocol.ReadJson<CreateRoomRequest>(body) is not { } request || request.SimCoreToken != ArenaSimulation.SimCoreToken || _content.Levels.All(l => l.Number != request.LevelNumber))
        {
            Refuse(client, "A valid level and matching SDK are required.");
            return;
        }

        var level = _content.Levels.Single(l => l.Number == request.LevelNumber);
        var config = ArenaConfigPresets.Minimum(level, _content);
        // Without ConfigJson the level's minimum preset is used. A submitted config replaces it
        // only if it is at most 16000 characters, parses, and passes the validator.
        if (request.ConfigJson is not null)
        {
            if (request.ConfigJson.Length > 16000 || !ArenaConfig.TryParse(request.ConfigJson, out var submitted, out _) || submitted is null || !ArenaConfigValidator.Check(submitted, level, _content).IsAcceptable)
            {
                Refuse(client, "The creature traits do not meet this level's requirements.");
                return;
            }

            config = submitted;
        }

        // Scans 32 ports from FirstRoomPort, skipping those held by tracked rooms and those the
        // probe cannot bind. FirstOrDefault yields 0 when none qualify. For example, if the first
        // two ports are taken, the third is chosen.
        var port = Enumerable.Range(RoomDirectoryClient.FirstRoomPort, 32).FirstOrDefault(p => !_rooms.Any(r => r.Info.Port == p) && Available(p));
        if (port == 0)
        {
            Refuse(client, "All room ports are busy.");
            return;
        }

        // Prefers the native launcher next to this assembly and falls back to running the dll
        // through dotnet.
        var executable = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "TheChallenger.Host.exe" : "TheChallenger.Host");
        var info = new ProcessStartInfo(File.Exists(executable) ? executable : "dotnet") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        if (!File.Exists(executable))
        {
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "TheChallenger.Host.dll"));
        }

        // ArgumentList passes each entry as one argument, so the config JSON needs no manual
        // quoting; the room shuts itself down after 120 idle seconds.
        foreach (var argument in new[] { "--serve", "--level", request.LevelNumber.ToString(), "--port", port.ToString(), "--bind", _bind, "--idle-seconds", "120" })
        {
            info.ArgumentList.Add(argument);
        }

        info.ArgumentList.Add("--config-json");
        info.ArgumentList.Add(config.ToJson());
        try
        {
            // Both redirected pipes are kept read by the two tasks, so the child cannot stall on a
            // full pipe. The requester is held on the room until LISTEN arrives.
            var process = Process.Start(info) ?? throw new IOException("Room process could not start.");
            var room = new Room(process, port, request.LevelNumber, client);
            _rooms.Add(room);
            _ = ReadRoomAsync(room);
            _ = DrainErrorsAsync(process);
        }
        catch (Exception exception) when (exception is IOException or System.ComponentModel.Win32Exception)
        {
            Refuse(client, "The room could not start.");
        }
    }

    private bool Available(int port)
    {
        // Binds the port briefly and reports whether that worked; another process can still take
        // the port before the child binds it.
        var probe = new TcpListener(IPAddress.Parse(_bind), port);
        try
        {
            probe.Start();
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
        finally
        {
            probe.Stop();
        }
    }

    private async Task ReadRoomAsync(Room room)
    {
        try
        {
            while (true)
            {
                // The child reports "LISTEN …" once it accepts connections and "ROOM humans
                // started" on changes; other lines are ignored, and null means its stdout closed.
                var line = await room.Process.StandardOutput.ReadLineAsync(_stop.Token);
                if (line is null) break;
                if (line.StartsWith("LISTEN ", StringComparison.Ordinal))
                {
                    _dispatcher.Post(() =>
                    {
                        room.Listening = true;
                        // The requester is answered once and then cleared, so Step will not later
                        // refuse it.
                        if (room.Requester is not null)
                        {
                            Reply(room.Requester, WireOpcode.CreateRoom, new RoomCreated(room.Info.Port));
                        }

                        room.Requester = null;
                    });
                }
                else if (line.StartsWith("ROOM ", StringComparison.Ordinal))
                {
                    var fields = line.Split(' ');
                    // "ROOM 2 1" sets Humans to 2 and Started to true; lines without exactly three
                    // numeric fields are dropped.
                    if (fields.Length == 3 && int.TryParse(fields[1], out var humans) && int.TryParse(fields[2], out var started))
                    {
                        _dispatcher.Post(() => room.Info = room.Info with { Humans = humans, Started = started != 0 });
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (IOException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
    }

    private async Task DrainErrorsAsync(Process process)
    {
        try
        {
            while (await process.StandardError.ReadLineAsync(_stop.Token) is not null)
            {
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (IOException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
    }

    public void Step()
    {
        // Steps run in order: advance the tick, apply posted work, time out old clients, then reap
        // exited rooms.
        _tick++;
        _dispatcher.Drain();
        foreach (var client in _clients.ToArray())
        {
            if (_tick - client.Born > 500)
            {
                client.Connection.Disconnect();
            }
        }

        foreach (var room in _rooms.Where(r => r.Process.HasExited).ToArray())
        {
            // A room that exited while still holding a requester never printed LISTEN, so its
            // creator is refused.
            if (room.Requester is not null)
            {
                Refuse(room.Requester, "The room exited before listening.");
            }

            _rooms.Remove(room);
            room.Process.Dispose();
        }
    }

    /// <summary>
    /// Every reply ends the connection once it has been sent.
    /// </summary>
    private static void Reply<T>(Client client, WireOpcode opcode, T message)
    {
        client.Connection.Send(WireProtocol.EncodeJsonEnvelope(opcode, message));
        client.Connection.CloseAfterFlush();
    }

    private static void Refuse(Client client, string reason) => Reply(client, WireOpcode.JoinRejected, new Rejection(reason));

    public async Task RunAsync(CancellationToken cancellation)
    {
        Start();
        Console.WriteLine($"LOBBY port={Port}");
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(20));
        try
        {
            while (await timer.WaitForNextTickAsync(cancellation))
            {
                Step();
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Cancelling first stops the accept loop. Draining afterwards lets already-accepted
        // sockets see _disposed and be closed. Room process trees are killed, with up to 5 seconds
        // allowed for each to exit.
        _stop.Cancel();
        _listener.Stop();
        _dispatcher.Drain();
        foreach (var client in _clients.ToArray()) client.Connection.Dispose();
        foreach (var room in _rooms)
        {
            if (!room.Process.HasExited)
            {
                room.Process.Kill(true);
                room.Process.WaitForExit(5000);
            }

            room.Process.Dispose();
        }
    }

    private sealed class Client(PeerConnection connection, int tick)
    {
        public PeerConnection Connection = connection;
        public int Born = tick;
        public bool Hello;
        public bool Requested;
    }

    private sealed class Room
    {
        public Process Process;
        public RoomInfo Info;
        public Client? Requester;
        public bool Listening;

        public Room(Process process, int port, int level, Client requester)
        {
            Process = process;
            Info = new RoomInfo(port, level, 0, false);
            Requester = requester;
        }
    }
}

/*
 * Connects an outside tool to a running game over a local named pipe, and runs that tool's
 * requests on the game thread. Start launches an accept loop that opens a new server instance for
 * each client and serves each client on its own task. That task reads length-prefixed frames, and
 * Answer checks each request before putting it on a shared queue with a TaskCompletionSource.
 * Pump, called every frame on the game thread, takes requests off the queue, runs them through
 * Execute and completes their sources, which wakes the waiting Answer. Dispose cancels the shared
 * token and fails anything still queued.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalvoVia;

/// <summary>
/// The engine's side of the Studio bridge: a local named-pipe server on
/// <see cref="StudioBridgeOptions.PipeName"/>. Each message either way is a 4-byte little-endian
/// length followed by that many bytes of UTF-8 JSON: a <see cref="StudioBridgeRequest"/> in, a
/// <see cref="StudioBridgeResponse"/> with the same id out. Requests with a wrong token or protocol
/// version are refused on the pipe thread; the rest run on the game thread in <see cref="Pump"/>.
/// </summary>
public sealed class StudioBridgeHost : IDisposable
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching, and enums travel
    /// as strings; requests, parameters and responses all use these options.
    /// </summary>
    private static readonly JsonSerializerOptions json = new(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } };

    /// <summary>Method name → the capability it needs.</summary>
    private static readonly Dictionary<string, StudioCapability> methods = new(StringComparer.Ordinal)
    {
        ["health"] = StudioCapability.Health,
        ["content.revision"] = StudioCapability.Health,
        ["content.reload"] = StudioCapability.Reload,
        ["logs"] = StudioCapability.Logs,
        ["snapshot"] = StudioCapability.ActiveRoom,
        ["instances"] = StudioCapability.Instances,
        ["scenario"] = StudioCapability.Scenario,
        ["capture"] = StudioCapability.Capture,
        ["spriteReview.present"] = StudioCapability.SpriteReview,
        ["spriteReview.select"] = StudioCapability.SpriteReview,
        ["spriteReview.decide"] = StudioCapability.SpriteReview,
        ["spriteReview.status"] = StudioCapability.SpriteReview,
        ["spriteReview.clear"] = StudioCapability.SpriteReview,
    };

    private readonly Game game;
    private readonly StudioBridgeOptions options;
    private readonly Func<string> contentRevisionProvider;
    private readonly Action reloadContent;
    /// <summary>
    /// Pipe tasks add to this queue and the game thread drains it; Pump and Dispose are the only
    /// consumers.
    /// </summary>
    private readonly ConcurrentQueue<(StudioBridgeRequest Request, TaskCompletionSource<StudioBridgeResponse> Reply)> commands = new();
    /// <summary>
    /// One token stops the accept loop, every Serve task and every read and write at once.
    /// </summary>
    private readonly CancellationTokenSource stopping = new();
    private Task? acceptLoop;

    private StudioBridgeHost(Game game, StudioBridgeOptions options, Func<string> contentRevisionProvider, Action reloadContent)
    {
        this.game = game ?? throw new ArgumentNullException(nameof(game));
        this.options = options ?? throw new ArgumentNullException(nameof(options));
        this.contentRevisionProvider = contentRevisionProvider ?? throw new ArgumentNullException(nameof(contentRevisionProvider));
        this.reloadContent = reloadContent ?? throw new ArgumentNullException(nameof(reloadContent));
    }

    /// <summary>A bridge serving <paramref name="game"/>; call <see cref="Start"/>, then <see cref="Pump"/> every frame.</summary>
    public static StudioBridgeHost ForGame(Game game, StudioBridgeOptions options, Func<string> contentRevisionProvider, Action reloadContent) =>
        new(game, options, contentRevisionProvider, reloadContent);

    /// <summary>Starts listening on the pipe, on a background task.</summary>
    public void Start()
    {
        // Start works once per host; acceptLoop is never reset, so calling it again, even after
        // Dispose, throws.
        if (acceptLoop is not null)
        {
            throw new InvalidOperationException("The Studio bridge is already started.");
        }

        acceptLoop = Task.Run(() => AcceptLoop(stopping.Token));
        Diagnostic(StudioLogLevel.Information, $"Studio bridge listening on pipe '{options.PipeName}'.");
    }

    /// <summary>Runs queued requests on the calling (game) thread for at most about <paramref name="milliseconds"/>.</summary>
    public void Pump(int milliseconds)
    {
        // The budget is checked after each request, so at least one request runs even with 0 ms,
        // and one slow request can overrun it.
        var started = Stopwatch.GetTimestamp();
        // After a room change (such as a reload) requests wait until the step that loads the new room.
        while (game.ActiveRoom is not { IsLoaded: false } && commands.TryDequeue(out var command))
        {
            // Because the source was made with RunContinuationsAsynchronously, the waiting Answer
            // resumes on the thread pool, not inline here on the game thread.
            command.Reply.TrySetResult(Execute(command.Request));
            if (Stopwatch.GetElapsedTime(started).TotalMilliseconds >= milliseconds)
            {
                break;
            }
        }
    }

    public void Dispose()
    {
        // A second Dispose returns early because the token is already cancelled.
        if (stopping.IsCancellationRequested)
        {
            return;
        }

        stopping.Cancel();
        // Queued requests get SHUTTING_DOWN at once, so their Answer calls return this instead of
        // waiting out CommandTimeout.
        while (commands.TryDequeue(out var command))
        {
            command.Reply.TrySetResult(Fail(command.Request.Id, "SHUTTING_DOWN", "The game is closing."));
        }

        // Waits up to two seconds for the accept loop to see the cancellation; Serve tasks are not
        // awaited.
        try { acceptLoop?.Wait(TimeSpan.FromSeconds(2)); }
        catch (AggregateException) { }
        stopping.Dispose();
    }

    private async Task AcceptLoop(CancellationToken cancel)
    {
        while (!cancel.IsCancellationRequested)
        {
            NamedPipeServerStream pipe;
            try
            {
                // A fresh server instance per client lets several clients stay connected at once.
                // CurrentUserOnly limits clients to the same user account.
                pipe = new NamedPipeServerStream(options.PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await pipe.WaitForConnectionAsync(cancel).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception failure)
            {
                // Any error other than cancellation ends accepting for good, and the failure
                // reaches only the diagnostic sink.
                Diagnostic(StudioLogLevel.Error, $"Studio bridge pipe failed: {failure.Message}");
                return;
            }

            // The connection is served without being awaited, so the loop goes straight back to
            // waiting for the next client.
            _ = Task.Run(() => Serve(pipe, cancel));
        }
    }

    private async Task Serve(NamedPipeServerStream pipe, CancellationToken cancel)
    {
        // The pipe is disposed however Serve ends, including on end of stream or a caught
        // exception.
        await using var _ = pipe;
        var header = new byte[4];
        try
        {
            while (!cancel.IsCancellationRequested && pipe.IsConnected)
            {
                // False means the client closed the stream, either between frames or partway
                // through a header.
                if (!await ReadExactly(pipe, header, cancel).ConfigureAwait(false))
                {
                    return;
                }

                // For example, header bytes 2A 00 00 00 give a 42-byte body; a set top bit reads
                // as a negative length and is refused.
                var length = BinaryPrimitives.ReadInt32LittleEndian(header);
                if (length <= 0 || length > options.MaxMessageBytes)
                {
                    // The rest of the stream cannot be trusted, so the connection ends after the answer.
                    await Write(pipe, Fail(null, "MESSAGE_TOO_LARGE", $"Messages are limited to {options.MaxMessageBytes} bytes."), cancel).ConfigureAwait(false);
                    return;
                }

                // Each body gets its own buffer because Answer holds on to it while the game
                // thread works.
                var body = new byte[length];
                if (!await ReadExactly(pipe, body, cancel).ConfigureAwait(false))
                {
                    return;
                }

                // The next header is read only after this response is written, so each connection
                // has one request in flight and gets answers in order.
                await Write(pipe, await Answer(body).ConfigureAwait(false), cancel).ConfigureAwait(false);
            }
        }
        catch (Exception failure) when (failure is IOException or OperationCanceledException or ObjectDisposedException)
        {
        }
    }

    /// <summary>Checks a request and, when it passes, hands it to the game thread and waits for the result.</summary>
    private async Task<StudioBridgeResponse> Answer(byte[] body)
    {
        StudioBridgeRequest? request;
        try
        {
            // JSON null deserializes to a null request, which the next check catches.
            request = JsonSerializer.Deserialize<StudioBridgeRequest>(body, json);
        }
        catch (JsonException failure)
        {
            return Fail(null, "BAD_REQUEST", failure.Message);
        }

        if (request is null || string.IsNullOrEmpty(request.Id) || string.IsNullOrEmpty(request.Method))
        {
            return Fail(request?.Id, "BAD_REQUEST", "A request needs an id and a method.");
        }

        // The token is checked before the version and method checks, so a client with the wrong
        // token learns nothing about them.
        if (!TokenMatches(request.Token))
        {
            Diagnostic(StudioLogLevel.Warning, $"Studio bridge refused request '{request.Id}': wrong session token.");
            return Fail(request.Id, "UNAUTHORIZED", "The session token does not match.");
        }

        if (request.ProtocolVersion != StudioBridgeOptions.ProtocolVersion)
        {
            return Fail(request.Id, "PROTOCOL_VERSION", $"This game speaks protocol version {StudioBridgeOptions.ProtocolVersion}.");
        }

        if (!methods.TryGetValue(request.Method, out var capability))
        {
            return Fail(request.Id, "UNKNOWN_METHOD", $"Unknown method '{request.Method}'.");
        }

        // Every bit of the required capability must be enabled.
        if ((options.Capabilities & capability) != capability)
        {
            return Fail(request.Id, "CAPABILITY_DISABLED", $"This game does not offer '{request.Method}'.");
        }

        var reply = new TaskCompletionSource<StudioBridgeResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
        commands.Enqueue((request, reply));
        // On timeout the request stays queued, so Pump may still run it later, and its result is
        // then dropped.
        var finished = await Task.WhenAny(reply.Task, Task.Delay(options.CommandTimeout)).ConfigureAwait(false);
        return finished == reply.Task
            ? reply.Task.Result
            : Fail(request.Id, "TIMEOUT", $"The game did not answer within {options.CommandTimeout.TotalSeconds:0.#} s.");
    }

    /// <summary>
    /// FixedTimeEquals takes the same time wherever the bytes differ and returns false for
    /// different lengths; a missing token never matches.
    /// </summary>
    private bool TokenMatches(string? token) =>
        token is not null && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(token), Encoding.UTF8.GetBytes(options.SessionToken));

    /// <summary>Runs one accepted request on the game thread.</summary>
    private StudioBridgeResponse Execute(StudioBridgeRequest request)
    {
        try
        {
            // These arms follow the methods table; the default arm answers a name that is in the
            // table but has no arm here.
            return request.Method switch
            {
                "health" => Ok(request.Id, new
                {
                    protocolVersion = StudioBridgeOptions.ProtocolVersion,
                    capabilities = (int)options.Capabilities,
                    methods = methods.Where(method => (options.Capabilities & method.Value) == method.Value).Select(method => method.Key).ToArray(),
                    processId = Environment.ProcessId,
                    projectRoot = options.ProjectRoot,
                    room = game.ActiveRoom?.RoomName,
                }),
                "content.revision" => Ok(request.Id, new { revision = contentRevisionProvider() }),
                "content.reload" => Reload(request.Id),
                "logs" => Ok(request.Id, Logs(Bind<StudioLogRequest>(request) ?? new StudioLogRequest())),
                "snapshot" => Ok(request.Id, options.SnapshotProvider?.Invoke() ?? Snapshot()),
                "instances" => Ok(request.Id, Instances()),
                "scenario" => Scenario(request),
                "capture" => Capture(request),
                "spriteReview.present" => Ok(request.Id, game.PresentSpriteReview(Required<StudioSpriteReviewPresentRequest>(request))),
                "spriteReview.select" => Ok(request.Id, game.SelectSpriteReview(Required<StudioSpriteReviewSelectRequest>(request))),
                "spriteReview.decide" => Ok(request.Id, game.DecideSpriteReview(Required<StudioSpriteReviewDecisionRequest>(request))),
                "spriteReview.status" => Ok(request.Id, game.SpriteReviewStatus),
                "spriteReview.clear" => Ok(request.Id, game.ClearSpriteReview()),
                _ => Fail(request.Id, "UNKNOWN_METHOD", $"Unknown method '{request.Method}'."),
            };
        }
        catch (Exception failure)
        {
            // Messages of the form "CODE: text" carry their own error code.
            var message = failure.Message;
            var colon = message.IndexOf(':');
            // For example, "BAD_REQUEST: 'capture' needs parameters." gives the code BAD_REQUEST
            // and the text "'capture' needs parameters.". "Value: 3" has lowercase letters before
            // its colon, so it gives COMMAND_FAILED with the whole message.
            var code = colon > 0 && message[..colon].All(c => char.IsUpper(c) || c == '_') ? message[..colon] : "COMMAND_FAILED";
            return Fail(request.Id, code, colon > 0 && code != "COMMAND_FAILED" ? message[(colon + 1)..].Trim() : message);
        }
    }

    private StudioBridgeResponse Reload(string id)
    {
        // The reload runs on the game thread, and the revision is read after it, so the reply
        // carries the revision that was just loaded.
        reloadContent();
        return Ok(id, new { revision = contentRevisionProvider() });
    }

    private IReadOnlyList<StudioLogEntry> Logs(StudioLogRequest request)
    {
        // A negative limit becomes 0. TakeLast keeps only the final limit entries when the
        // provider returns more.
        var limit = Math.Clamp(request.Limit, 0, options.MaxLogEntriesPerRequest);
        return options.LogProvider?.Invoke(limit).TakeLast(limit).ToArray() ?? [];
    }

    /// <summary>
    /// The counts are stored as doubles so they fit one dictionary type; the instance count
    /// includes instances marked for deletion.
    /// </summary>
    private StudioRuntimeSnapshot Snapshot() => new(
        "",
        game.ActiveRoom?.RoomName ?? "",
        new Dictionary<string, double>
        {
            ["instances"] = game.ActiveRoom?.Instances_SortedByCreation.Count ?? 0,
            ["particles"] = game.Particles.AliveCount,
            ["elapsedSeconds"] = game.ElapsedSeconds,
        },
        DateTimeOffset.UtcNow);

    /// <summary>
    /// Each entry is typed as object so the serializer writes it by its runtime type; with no
    /// active room the list is empty.
    /// </summary>
    private object[] Instances() =>
        game.ActiveRoom?.Instances_SortedByCreation.Values.Select(instance => (object)new
        {
            instanceId = instance.InstanceId,
            sceneInstanceId = instance.SceneInstanceId,
            type = instance.GetType().Name,
            x = instance.Position.X,
            y = instance.Position.Y,
            depth = instance.Depth,
            spriteWidth = instance.Sprite?.Texture.Size.X,
            spriteHeight = instance.Sprite?.Texture.Size.Y,
            state = (instance.IsMarkedToBeDeleted ? StudioInstanceLifecycleState.PendingDestroy : StudioInstanceLifecycleState.Active).ToString(),
        }).ToArray() ?? [];

    private StudioBridgeResponse Scenario(StudioBridgeRequest request)
    {
        if (options.ScenarioHandler is null)
        {
            return Fail(request.Id, "NO_SCENARIO_HANDLER", "This game runs no scenarios.");
        }

        var result = options.ScenarioHandler(Required<StudioScenarioRequest>(request));
        // The handler's result is passed through as it is, including its own error code, with this
        // game's protocol version added.
        return new StudioBridgeResponse(request.Id, result.Success, result.Data, result.ErrorCode, result.Message, StudioBridgeOptions.ProtocolVersion);
    }

    private StudioBridgeResponse Capture(StudioBridgeRequest request)
    {
        // Missing parameters throw a "BAD_REQUEST:" message, which Execute turns into that error
        // code.
        var capture = Required<StudioCaptureRequest>(request);
        // A relative output path lands under the project root.
        var path = Path.IsPathRooted(capture.OutputPath) ? capture.OutputPath : Path.Combine(options.ProjectRoot, capture.OutputPath);
        return Ok(request.Id, game.CaptureInstances(capture.InstanceIds, path, capture.Padding, capture.Scale));
    }

    private static T? Bind<T>(StudioBridgeRequest request) where T : class =>
        request.Parameters is { ValueKind: JsonValueKind.Object } parameters ? parameters.Deserialize<T>(json) : null;

    private static T Required<T>(StudioBridgeRequest request) where T : class =>
        Bind<T>(request) ?? throw new ArgumentException($"BAD_REQUEST: '{request.Method}' needs parameters.");

    private static StudioBridgeResponse Ok(string id, object? data) => new(id, true, data, null, null, StudioBridgeOptions.ProtocolVersion);

    /// <summary>
    /// A null id is used when the request's id could not be read, such as bad JSON or an oversized
    /// frame.
    /// </summary>
    private static StudioBridgeResponse Fail(string? id, string code, string message) => new(id, false, null, code, message, StudioBridgeOptions.ProtocolVersion);

    /// <summary>
    /// Without a DiagnosticSink the message is dropped.
    /// </summary>
    private void Diagnostic(StudioLogLevel level, string text) =>
        options.DiagnosticSink?.Invoke(new StudioLogEntry(DateTimeOffset.UtcNow, level, "studio-bridge", text));

    private static async Task<bool> ReadExactly(Stream stream, byte[] buffer, CancellationToken cancel)
    {
        var read = 0;
        while (read < buffer.Length)
        {
            // ReadAsync may return fewer bytes than asked, so this loops until the buffer is full.
            var count = await stream.ReadAsync(buffer.AsMemory(read), cancel).ConfigureAwait(false);
            if (count == 0)
            {
                // A zero-byte read means the stream has ended; any partial data is discarded.
                return false;
            }

            read += count;
        }

        return true;
    }

    private static async Task Write(Stream stream, StudioBridgeResponse response, CancellationToken cancel)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(response, json);
        // The prefix and the body go out in one buffer, so each frame is a single write followed
        // by a flush.
        var frame = new byte[4 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, body.Length);
        body.CopyTo(frame, 4);
        await stream.WriteAsync(frame, cancel).ConfigureAwait(false);
        await stream.FlushAsync(cancel).ConfigureAwait(false);
    }
}

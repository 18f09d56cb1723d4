/*
 * Sends single requests to the room directory. Each call opens its own connection with a private
 * dispatcher, exchanges hellos, sends one JSON request and returns the first reply of the expected
 * kind. Because no Pump caller exists here, RequestAsync drains the dispatcher itself every 5 ms
 * until the result is set. The whole request, connect included, is limited to ten seconds or the
 * caller's cancellation, whichever comes first.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using TalvoVia;

namespace TheChallenger.Net;

/// <summary>Talks to the room directory without joining any room. Room browsing uses this.</summary>
public static class RoomDirectoryClient
{
    /// <summary>
    /// Room ports run from 47880 to 47911 inclusive, which is 32 ports.
    /// </summary>
    public const int DefaultPort = 47878, FirstRoomPort = 47880, LastRoomPort = 47911;
    public static Task<RoomListing> ListAsync(ServerEndpoint endpoint, CancellationToken cancellation = default) => RequestAsync<RoomListing>(endpoint, WireOpcode.RoomList, new RoomListRequest(), cancellation);
    public static Task<RoomCreated> CreateAsync(ServerEndpoint endpoint, CreateRoomRequest request, CancellationToken cancellation = default) => RequestAsync<RoomCreated>(endpoint, WireOpcode.CreateRoom, request, cancellation);

    static async Task<T> RequestAsync<T>(ServerEndpoint endpoint, WireOpcode opcode, object request, CancellationToken cancellation) where T : class
    {
        var dispatcher = new MainThreadDispatcher();
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        stop.CancelAfter(TimeSpan.FromSeconds(10));
        var peer = await PeerConnection.ConnectAsync(endpoint.Host, endpoint.Port, dispatcher, TimeSpan.FromSeconds(5), stop.Token);
        try
        {
            // Continuations run asynchronously, so an awaiting caller never resumes inside the
            // frame handler.
            var result = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            var hello = false;
            peer.FrameReceived += (_, frame) =>
            {
                if (!hello)
                {
                    var reply = frame.Code == 'h' ? WireProtocol.ReadObjectFrame<ServerHello>(frame) : null;
                    // Unlike ArenaConnection, the directory hello checks only acceptance and wire
                    // version, not the sim core token.
                    if (reply is not { Accepted: true } || reply.WireVersion != WireProtocol.WireVersion) { result.TrySetException(new InvalidDataException(reply?.Reason ?? "Directory hello refused.")); return; }
                    hello = true;
                    peer.Send(WireProtocol.EncodeJsonEnvelope(opcode, request));
                    return;
                }
                if (WireProtocol.TryReadEnvelope(frame, out var actual, out var payload))
                {
                    var value = actual == opcode ? WireProtocol.ReadJson<T>(payload) : null;
                    // A listing must pass IsValid, a created room's port must fall inside the room
                    // range, and any other type only has to be non-null. A reply with a different
                    // opcode gives null and is read as a Rejection to get its reason.
                    if (value is RoomListing listing ? listing.IsValid : value is RoomCreated created ? created.Port is >= FirstRoomPort and <= LastRoomPort : value != null) result.TrySetResult(value!);
                    else result.TrySetException(new InvalidDataException(WireProtocol.ReadJson<Rejection>(payload)?.Reason ?? "Invalid directory reply."));
                }
                else result.TrySetException(new InvalidDataException("Invalid directory frame."));
            };
            // TrySetException has no effect once a result is already set, so a close after a good
            // reply is ignored.
            peer.Closed += _ => result.TrySetException(new IOException("The directory closed the connection."));
            peer.Start();
            peer.Send(WireProtocol.EncodeClientHello(new ClientHello(WireProtocol.WireVersion)));
            while (!result.Task.IsCompleted)
            {
                stop.Token.ThrowIfCancellationRequested();
                dispatcher.Drain();
                // The check before the delay saves 5 ms when draining has just completed the
                // result.
                if (!result.Task.IsCompleted) await Task.Delay(5, stop.Token);
            }
            // Awaiting the completed task rethrows any exception that a handler stored.
            return await result.Task;
        }
        finally { peer?.Dispose(); }
    }
}

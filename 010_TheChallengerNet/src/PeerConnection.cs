using System.Buffers;
using System.IO;
using System.Net.Sockets;
using System.Threading.Channels;
using TalvoVia;

namespace TheChallenger.Net;

public sealed class PeerConnection : IDisposable
{
 private const int ReadBufferBytes = 16384;
 private const int OutboundCapacity = 1024;
 private const int InboundCapacity = 128;
 private const int WriteGatherBytes = 64 * 1024;
 private readonly TcpClient? _client;
 private readonly Stream _stream;
 private readonly string _remoteAddress;
 private readonly FrameReader _reader = new();
 private readonly MainThreadDispatcher _dispatcher;
 private readonly Channel<byte[]> _outbound;
 private readonly CancellationTokenSource _cancellation = new();
 private int _closed;
 private int _flushClosing;
 private int _closeReason;
 private bool _started;
 private long _framesSent;
 private long _bytesSent;
 private long _framesReceived;
 private long _bytesReceived;
 private int _peakQueued;
 private int _pendingInbound;
 public DateTime LastSeenUtc {get; private set;} = DateTime.UtcNow;
 /// <summary>
 /// OpenTcp runs before client.Client is read, so a null client throws ArgumentNullException rather
 /// than NullReferenceException.
 /// </summary>
 public PeerConnection(TcpClient client, MainThreadDispatcher dispatcher)
  : this(OpenTcp(client), dispatcher, client.Client.RemoteEndPoint?.ToString() ?? "?")
 {
  _client=client;
 }
 private PeerConnection(Stream stream, MainThreadDispatcher dispatcher, string remoteAddress)
 {
  _dispatcher=dispatcher??throw new ArgumentNullException(nameof(dispatcher));
  _stream=stream; _remoteAddress=remoteAddress;
  _outbound=Channel.CreateBounded<byte[]>(new BoundedChannelOptions(OutboundCapacity)
  {
   SingleReader=true,SingleWriter=false
  });
 }
 private static NetworkStream OpenTcp(TcpClient client)
 {
  ArgumentNullException.ThrowIfNull(client);
  // Nagle is off so a lone small frame goes out at once; the write loop does the coalescing
  // instead.
  client.NoDelay=true;
  return client.GetStream();
 }
 /// <summary>
 /// Frames are decoded on the background read loop and delivered to the game on
 /// MainThreadDispatcher. Inbound decoded frames are capped: when the subscriber
 /// backs up (e.g. a frame storm) the session is dropped rather than growing the
 /// queue without bound — the same policy as the outbound channel.
 /// </summary>
 public event Action<PeerConnection, Frame>? FrameReceived;
 public event Action<PeerConnection>? Closed;
 public bool IsOpen => Volatile.Read(ref _closed)==0;
 public string RemoteAddress => _remoteAddress;
 /// <summary>Product-owned per-connection state; the transport never inspects it.</summary>
 public object? Tag {get; set;}
 public PeerCloseReason CloseReason => (PeerCloseReason)Volatile.Read(ref _closeReason);
 public long FramesSent => Interlocked.Read(ref _framesSent);
 public long BytesSent => Interlocked.Read(ref _bytesSent);
 public long FramesReceived => Interlocked.Read(ref _framesReceived);
 public long BytesReceived => Interlocked.Read(ref _bytesReceived);
 /// <summary>Frames currently waiting for the socket writer.</summary>
 public int QueuedFrames => _outbound.Reader.Count;
 public int PeakQueuedFrames => Volatile.Read(ref _peakQueued);
 public static int OutboundQueueCapacity => OutboundCapacity;
 public void Start()
 {
  if (_started) return;
  _started=true;
  _ = Task.Run(ReadLoopAsync);
  _ = Task.Run(WriteLoopAsync);
 }
 public static async Task<PeerConnection> ConnectAsync(string host,int port,MainThreadDispatcher dispatcher,
  TimeSpan timeout,CancellationToken ct=default)
 {
  // Connect under an explicit deadline so an unreachable host fails fast
  // and can retry.
  var client=new TcpClient();
  using var timeoutSource=CancellationTokenSource.CreateLinkedTokenSource(ct);
  timeoutSource.CancelAfter(timeout);
  try
  {
   await client.ConnectAsync(host,port,timeoutSource.Token).ConfigureAwait(false);
  }
  catch
  {
   client.Dispose();
   throw;
  }
  // The connection is returned unstarted; no reads or writes happen until Start.
  return new PeerConnection(client,dispatcher);
 }
 public void Send(byte[] encodedFrame)
 {
  ArgumentNullException.ThrowIfNull(encodedFrame);
  // After CloseAfterFlush the writer is completed, so TryWrite would fail and be misread as
  // backpressure; late frames are dropped quietly instead.
  if(_closed!=0||Volatile.Read(ref _flushClosing)!=0) return;
  // A full queue of 1024 frames closes the session instead of blocking the caller or growing
  // memory.
  if(!_outbound.Writer.TryWrite(encodedFrame)){Disconnect(PeerCloseReason.Backpressure);return;}
  var queued=_outbound.Reader.Count;
  if(queued>Volatile.Read(ref _peakQueued))Volatile.Write(ref _peakQueued,queued);
 }
 /// <summary>
 /// Marks the queue final and lets the write loop drain every frame already
 /// queued before the TCP close. Producers are rejected immediately, so farewell
 /// frames fit inside the client's bounded close grace.
 /// </summary>
 public void CloseAfterFlush()
 {
  Volatile.Write(ref _flushClosing,1);
  _outbound.Writer.TryComplete();
 }
 public void Disconnect() => Disconnect(PeerCloseReason.Local);
 public void Disconnect(PeerCloseReason reason)
 {
  // The reason is stored only while the field is still zero, so the first caller's reason sticks
  // and the loops' trailing calls cannot overwrite it.
  Interlocked.CompareExchange(ref _closeReason,(int)reason,0);
  // Teardown and the Closed post run at most once, however many threads get here.
  if(Interlocked.Exchange(ref _closed,1)!=0) return;
  _cancellation.Cancel();
  _outbound.Writer.TryComplete();
  try {_stream.Dispose();_client?.Close();}catch(SocketException){}
  _dispatcher.Post(()=>Closed?.Invoke(this));
 }
 public void Dispose(){Disconnect();_client?.Dispose();}
 // Off-thread network I/O.
 private async Task ReadLoopAsync()
 {
  var buffer=new byte[ReadBufferBytes];
  try
  {
   while(!_cancellation.IsCancellationRequested)
   {
    var count=await _stream.ReadAsync(buffer,_cancellation.Token).ConfigureAwait(false);
    if(count<=0) break;
    LastSeenUtc=DateTime.UtcNow;
    Interlocked.Add(ref _bytesReceived,count);
    _reader.Append(buffer,count);
    DecodeStatus status;
    while((status=_reader.Next(out var decoded))==DecodeStatus.Frame)
    {
     // The count rises here and falls on the main thread after the handler runs, so it tracks
     // posted but unhandled frames; the 129th one drops the session.
     if(Interlocked.Increment(ref _pendingInbound)>InboundCapacity)
     {
      // The game is not consuming frames; shed the session, never the queue.
      Interlocked.Decrement(ref _pendingInbound);
      Disconnect(PeerCloseReason.Backpressure);
      return;
     }
     Interlocked.Increment(ref _framesReceived);
     _dispatcher.Post(()=>{try{FrameReceived?.Invoke(this,decoded);}finally{Interlocked.Decrement(ref _pendingInbound);}});
    }
    // Returns before the Remote close below, so a malformed stream is reported as Protocol.
    if(status==DecodeStatus.Corrupt){Disconnect(PeerCloseReason.Protocol);return;}
   }
  }
  catch(Exception ex) when(ex is IOException or SocketException or ObjectDisposedException or OperationCanceledException){}
  // End of stream and I/O errors land here; if Disconnect already ran, Remote is ignored.
  Disconnect(PeerCloseReason.Remote);
 }
 private async Task WriteLoopAsync()
 {
  var batch=new List<byte[]>();
  try
  {
   // This returns false only once the writer is completed and the queue is empty, which is how
   // CloseAfterFlush drains queued frames before the close below.
   while(await _outbound.Reader.WaitToReadAsync(_cancellation.Token).ConfigureAwait(false))
   {
    // Take everything queued so far, bounded by WriteGatherBytes, as one
    // batch. Peers still see whole frames: framing reassembles.
    batch.Clear();
    var batchBytes=0;
    // The limit is checked before each read, so a batch can overshoot: 60 KiB queued plus a 10 KiB
    // frame gives one 70 KiB write.
    while(batchBytes<WriteGatherBytes&&_outbound.Reader.TryRead(out var next))
    {
     batch.Add(next);
     batchBytes+=next.Length;
    }
    if(batch.Count>0)
    {
     // A lone frame is written as is, skipping the copy.
     if(batch.Count==1)
     {
      await _stream.WriteAsync(batch[0],_cancellation.Token).ConfigureAwait(false);
     }
     else
     {
      // Gather into one TCP write instead of one per frame.
      var gathered=ArrayPool<byte>.Shared.Rent(batchBytes);
      try
      {
       var offset=0;
       foreach(var frame in batch){frame.CopyTo(gathered,offset);offset+=frame.Length;}
       await _stream.WriteAsync(gathered.AsMemory(0,batchBytes),_cancellation.Token).ConfigureAwait(false);
      }
      finally{ArrayPool<byte>.Shared.Return(gathered);}
     }
     Interlocked.Add(ref _framesSent,batch.Count);
     Interlocked.Add(ref _bytesSent,batchBytes);
    }
   }
  }
  catch(Exception ex) when(ex is IOException or SocketException or ObjectDisposedException or OperationCanceledException){}
  // Reached after a flush-close drain or a write failure; Local applies only if no earlier reason
  // was recorded.
  Disconnect(PeerCloseReason.Local);
 }
}

using System.IO.Pipes;
using CallControl.Utilities.Pipe.Message;

namespace CallControl.Utilities.Pipe;

/// <summary>
/// The read loop and send that both ends of the pipe share; a server and a client differ only in
/// how a stream is opened and joined to its peer.
/// </summary>
public abstract class PipeEndpoint<TStream, TMessage> : IDisposable where TStream : PipeStream
{
    private readonly IMessageCodec<TMessage> _codec;
    private readonly CancellationTokenSource _stopping = new();
    /// <summary>
    /// Held while one message is written, since Send is called from more than one thread; the read
    /// loop takes it too before it drops the stream, so no write runs on a closed pipe.
    /// </summary>
    private readonly object _sendLock = new();
    private TStream? _stream;
    private Task? _loop;

    public event Action<bool>? OnConnected;
    public event Action<TMessage>? OnMessage;

    protected PipeEndpoint(string pipeName, IMessageCodec<TMessage> codec)
    {
        PipeName = pipeName;
        _codec = codec;
    }

    protected string PipeName { get; }

    protected abstract TStream Open();

    /// <summary>
    /// Returns once a peer is joined; throws OperationCanceledException when the endpoint stops.
    /// </summary>
    protected abstract Task ConnectAsync(TStream stream, CancellationToken cancellationToken);

    public void Start() => _loop ??= Task.Run(() => RunAsync(_stopping.Token));

    /// <summary>
    /// Waits for the loop to end, so OnConnected(false) has been raised for a joined peer when this
    /// returns.
    /// </summary>
    public void Stop()
    {
        _stopping.Cancel();
        _loop?.Wait();
    }

    /// <summary>
    /// Dropped when no peer is joined, or when the peer goes during the write; the read loop reports
    /// the loss.
    /// </summary>
    public void Send(TMessage message)
    {
        lock (_sendLock)
        {
            if (_stream == null)
                return;
            try
            {
                _codec.WriteAsync(_stream, message, _stopping.Token).GetAwaiter().GetResult();
            }
            catch (Exception ex) when (ex is IOException or OperationCanceledException) { }
        }
    }

    public void Dispose() => Stop();

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            using var stream = Open();
            try
            {
                await ConnectAsync(stream, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            lock (_sendLock)
                _stream = stream;
            OnConnected?.Invoke(true);
            try
            {
                while (true)
                {
                    var message = await _codec.ReadAsync(stream, cancellationToken);
                    OnMessage?.Invoke(message);
                }
            }
            catch (Exception ex) when (ex is IOException or OperationCanceledException) { }
            finally
            {
                lock (_sendLock)
                    _stream = null;
                OnConnected?.Invoke(false);
            }
        }
    }
}

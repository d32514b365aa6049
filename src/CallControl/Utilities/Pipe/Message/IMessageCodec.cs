/*
 * Reads or writes one TMessage on a stream asynchronously, taking a cancellation token.
 */
namespace CallControl.Utilities.Pipe.Message;

public interface IMessageCodec<TMessage>
{
    Task<TMessage> ReadAsync(Stream stream, CancellationToken cancellationToken);
    Task WriteAsync(Stream stream, TMessage message, CancellationToken cancellationToken);
}

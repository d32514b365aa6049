using System.Buffers.Binary;
using System.Text.Json;

namespace CallControl.Utilities.Pipe.Message;

/// <summary>
/// Frames each message as a 4-byte little-endian length and UTF-8 JSON, so a reader knows where one
/// message ends on a byte-mode pipe.
/// </summary>
public sealed class JsonMessageCodec<TMessage> : IMessageCodec<TMessage>
{
    /// <summary>
    /// Throws EndOfStreamException at the end of the stream, which is how a closed peer shows.
    /// </summary>
    public async Task<TMessage> ReadAsync(Stream stream, CancellationToken cancellationToken)
    {
        var header = new byte[sizeof(int)];
        await stream.ReadExactlyAsync(header, cancellationToken);
        var payload = new byte[BinaryPrimitives.ReadInt32LittleEndian(header)];
        await stream.ReadExactlyAsync(payload, cancellationToken);
        return JsonSerializer.Deserialize<TMessage>(payload)!;
    }

    /// <summary>
    /// Length and payload go out in one write, so the peer never sees half a frame from this call.
    /// </summary>
    public async Task WriteAsync(Stream stream, TMessage message, CancellationToken cancellationToken)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(message);
        var frame = new byte[sizeof(int) + payload.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, payload.Length);
        payload.CopyTo(frame, sizeof(int));
        await stream.WriteAsync(frame, cancellationToken);
        await stream.FlushAsync(cancellationToken);
    }
}

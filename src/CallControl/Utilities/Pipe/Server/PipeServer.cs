using System.IO.Pipes;
using CallControl.Utilities.Pipe.Message;

namespace CallControl.Utilities.Pipe.Server;

/// <summary>
/// Listens for one client at a time and, when that client goes, waits for the next.
/// </summary>
public sealed class PipeServer<TMessage> : PipeEndpoint<NamedPipeServerStream, TMessage>, IPipeServer<TMessage>
{
    public PipeServer(string pipeName, IMessageCodec<TMessage> codec) : base(pipeName, codec) { }

    protected override NamedPipeServerStream Open() =>
        new(PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

    protected override Task ConnectAsync(NamedPipeServerStream stream, CancellationToken cancellationToken) =>
        stream.WaitForConnectionAsync(cancellationToken);
}

using System.IO.Pipes;
using CallControl.Utilities.Pipe.Message;

namespace CallControl.Utilities.Pipe.Client;

/// <summary>
/// Keeps trying to reach the server of its name, and tries again whenever the server goes.
/// </summary>
public sealed class PipeClient<TMessage> : PipeEndpoint<NamedPipeClientStream, TMessage>, IPipeClient<TMessage>
{
    public PipeClient(string pipeName, IMessageCodec<TMessage> codec) : base(pipeName, codec) { }

    protected override NamedPipeClientStream Open() =>
        new(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);

    /// <summary>
    /// Without a timeout the connect retries until the server is there or the endpoint stops.
    /// </summary>
    protected override Task ConnectAsync(NamedPipeClientStream stream, CancellationToken cancellationToken) =>
        stream.ConnectAsync(cancellationToken);
}

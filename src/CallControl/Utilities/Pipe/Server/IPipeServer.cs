/*
 * Server counterpart of the pipe client contract, with the same events, lifecycle and Send.
 */
namespace CallControl.Utilities.Pipe.Server;

public interface IPipeServer<TMessage> : IDisposable
{
    event Action<bool>? OnConnected;
    event Action<TMessage>? OnMessage;
    void Start();
    void Stop();
    void Send(TMessage message);
}

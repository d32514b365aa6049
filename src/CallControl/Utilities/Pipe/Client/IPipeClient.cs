/*
 * Contract for a typed pipe client: start, stop, send messages and observe connection changes.
 */
namespace CallControl.Utilities.Pipe.Client;

public interface IPipeClient<TMessage> : IDisposable
{
    event Action<bool>? OnConnected;
    event Action<TMessage>? OnMessage;
    void Start();
    void Stop();
    void Send(TMessage message);
}

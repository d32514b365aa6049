using AvayaOneXAgentProxy.ComInterop;
using CallControl.Utilities.Pipe.Client;
using Microsoft.Extensions.Logging;

namespace AvayaOneXAgentProxy;

/// <summary>
/// Joins uC's pipe to the one-X Agent COM client: uC's commands become COM calls, posted to the STA
/// thread that COM needs, and COM events go back to uC as ProxyEventState numbers.
/// </summary>
public sealed class AvayaProxy : IDisposable
{
    private readonly ILogger<AvayaProxy> _logger;
    private readonly IPipeClient<ProxyMessage> _pipe;
    private readonly IAvayaComClient _comClient;
    private readonly IStaDispatcher _dispatcher;

    public AvayaProxy(
        ILogger<AvayaProxy> logger,
        IPipeClient<ProxyMessage> pipe,
        IAvayaComClient comClient,
        IStaDispatcher dispatcher)
    {
        _logger = logger;
        _pipe = pipe;
        _comClient = comClient;
        _dispatcher = dispatcher;
    }

    public void Start()
    {
        _pipe.OnMessage += OnPipeMessage;
        _pipe.OnConnected += OnPipeConnected;
        _comClient.EventReceived += OnComEvent;
        _comClient.ConnectionChanged += OnComConnectionChanged;
        _pipe.Start();
        _dispatcher.Post(() => _comClient.Attach());
    }

    /// <summary>
    /// The COM client's Dispose detaches, so it is posted to the STA thread like every COM call.
    /// </summary>
    public void Stop()
    {
        _dispatcher.Post(_comClient.Dispose);
        _pipe.Stop();
    }

    public void Dispose() => Stop();

    private void OnPipeMessage(ProxyMessage message)
    {
        var callId = (short)message.CallId;
        Action? command = (ProxyCommandState)message.State switch
        {
            ProxyCommandState.AcceptCall => () => _comClient.AnswerCall(callId),
            ProxyCommandState.TerminateCall => () => _comClient.HangupCall(callId),
            ProxyCommandState.HoldCall => () => _comClient.HoldCall(callId),
            ProxyCommandState.ResumeCall => () => _comClient.UnholdCall(callId),
            ProxyCommandState.MuteOnCall => _comClient.MuteCall,
            ProxyCommandState.MuteOffCall => _comClient.UnmuteCall,
            ProxyCommandState.DeviceConnected => () => _comClient.Attach(),
            ProxyCommandState.DeviceDisconnected => _comClient.Detach,
            _ => null
        };
        if (command == null)
        {
            _logger.LogWarning("Ignored command {State} from uC (callId {CallId})", message.State, message.CallId);
            return;
        }
        _logger.LogDebug("Command {State} from uC (callId {CallId})", (ProxyCommandState)message.State, message.CallId);
        _dispatcher.Post(command);
    }

    /// <summary>
    /// A uC that connects after the attach still learns that the device is there.
    /// </summary>
    private void OnPipeConnected(bool connected)
    {
        _logger.LogInformation("uC pipe {State}", connected ? "connected" : "disconnected");
        if (connected && _comClient.IsAttached)
            Send(ProxyEventState.DeviceConnected, 0);
    }

    private void OnComConnectionChanged(bool attached)
    {
        if (attached)
            Send(ProxyEventState.DeviceConnected, 0);
    }

    /// <summary>
    /// Mute carries the raw mute value, not a call, so it goes out with CallId 0.
    /// </summary>
    private void OnComEvent(AvayaEventType type, int value)
    {
        ProxyEventState? state = type switch
        {
            AvayaEventType.Incoming => ProxyEventState.IncomingCall,
            AvayaEventType.Established => ProxyEventState.AnsweredCall,
            AvayaEventType.Created => ProxyEventState.OutgoingCall,
            AvayaEventType.Ended => ProxyEventState.TerminateCall,
            AvayaEventType.Held => ProxyEventState.HoldCall,
            AvayaEventType.Unheld => ProxyEventState.ResumeCall,
            AvayaEventType.Mute => value != 0 ? ProxyEventState.MuteOnCall : ProxyEventState.MuteOffCall,
            _ => null
        };
        if (state is { } known)
            Send(known, type == AvayaEventType.Mute ? 0 : value);
    }

    private void Send(ProxyEventState state, int callId) => _pipe.Send(new ProxyMessage((int)state, callId));
}

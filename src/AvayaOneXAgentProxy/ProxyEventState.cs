namespace AvayaOneXAgentProxy;

/// <summary>
/// Events sent from the proxy to uC (must match uC's EventState enum).
/// </summary>
public enum ProxyEventState
{
    /// <summary>
    /// Numeric values cross the pipe, so order and numbers must not change.
    /// </summary>
    AnsweredCall = 0,
    IncomingCall = 1,
    MuteOnCall = 2,
    OutgoingCall = 3,
    TerminateCall = 4,
    InsertCall = 5,
    ResumeCall = 6,
    HoldCall = 7,
    MuteOffCall = 8,
    DeviceConnected = 9
}

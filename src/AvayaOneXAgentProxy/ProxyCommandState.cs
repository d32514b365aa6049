namespace AvayaOneXAgentProxy;

/// <summary>
/// Commands sent from uC to the proxy (must match uC's CommandState enum).
/// </summary>
public enum ProxyCommandState
{
    /// <summary>
    /// Values are sent as numbers; a renumbering must be matched on the other side.
    /// </summary>
    Unknown = 0,
    AcceptCall = 1,
    TerminateCall = 2,
    HoldCall = 3,
    ResumeCall = 4,
    MuteOnCall = 11,
    MuteOffCall = 12,
    DeviceConnected = 13,
    DeviceDisconnected = 14
}

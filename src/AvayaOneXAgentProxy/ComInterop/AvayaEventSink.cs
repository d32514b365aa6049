using System.Runtime.InteropServices;

namespace AvayaOneXAgentProxy.ComInterop;

/// <summary>
/// Event sink implementation for IAvayaHeadsetInterfaceEvents.
/// This class implements the COM IDispatch-based events interface and bridges
/// native Avaya COM callbacks to managed C# code.
/// </summary>
[ComVisible(true)]
[ClassInterface(ClassInterfaceType.None)]
[ComDefaultInterface(typeof(IAvayaHeadsetInterfaceEvents))]
public sealed class AvayaEventSink : IAvayaHeadsetInterfaceEvents
{
    // Events raised when COM callbacks are received from Avaya
    public event Action<short>? SessionCreated;
    /// <summary>
    /// Events are raised on whichever thread the COM source calls the sink from.
    /// </summary>
    public event Action<short>? Established;
    public event Action<short>? IncomingSession;
    public event Action<short>? SessionEnded;
    public event Action<short>? Held;
    public event Action<short>? Unheld;
    public event Action<ushort>? MuteStateChanged;
    public event Action<short, bool>? SessionCreatedEx;
    public event Action<short, bool>? IncomingSessionEx;

    // IAvayaHeadsetInterfaceEvents — Avaya calls these via IDispatch (Invoke)
    // with signatures (short nConnectionId) / (ushort nMute) IN PARAMS.
    public void SessionCreatedEvent(short nConnectionId) => SessionCreated?.Invoke(nConnectionId);
    /// <summary>
    /// Each method only forwards its arguments; filtering of remote sessions is left to the
    /// subscriber.
    /// </summary>
    public void EstablishedEvent(short nConnectionId) => Established?.Invoke(nConnectionId);
    public void IncomingSessionEvent(short nConnectionId) => IncomingSession?.Invoke(nConnectionId);
    public void SessionEndedEvent(short nConnectionId) => SessionEnded?.Invoke(nConnectionId);
    public void HeldEvent(short nConnectionId) => Held?.Invoke(nConnectionId);
    public void UnheldEvent(short nConnectionId) => Unheld?.Invoke(nConnectionId);
    public void MuteStateEvent(ushort nMute) => MuteStateChanged?.Invoke(nMute);
    /// <summary>
    /// Kept as a no-op so the IDispatch call for this id still resolves.
    /// </summary>
    public void SessionUpdatedEvent(short nConnectionId) { }
    /// <summary>
    /// Must be raised ahead of the matching plain event for the remote filter to drop it.
    /// </summary>
    public void SessionCreatedEventEx(short nConnectionId, bool bRemoteSession) => SessionCreatedEx?.Invoke(nConnectionId, bRemoteSession);
    public void IncomingSessionEventEx(short nConnectionId, bool bRemoteSession) => IncomingSessionEx?.Invoke(nConnectionId, bRemoteSession);
}

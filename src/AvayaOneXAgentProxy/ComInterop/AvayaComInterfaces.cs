using System.Runtime.InteropServices;

namespace AvayaOneXAgentProxy.ComInterop;

/// <summary>
/// Managed COM interop interface for IAvayaHeadsetInterface.
/// Mirrors the Avaya One-X Agent HeadsetInterfaceLib typelib.
/// </summary>
[ComImport]
[Guid(AvayaComGuids.IAvayaHeadsetInterfaceIid)]
[InterfaceType(ComInterfaceType.InterfaceIsDual)]
public interface IAvayaHeadsetInterface
{
    // Registration
    [DispId(1)]
    void Register();

    /// <summary>
    /// Called during Detach before the event sink is unadvised.
    /// </summary>
    [DispId(2)]
    void Unregister();

    // Call control
    [DispId(3)]
    void MakeCall([MarshalAs(UnmanagedType.BStr)] string sNumber, out short nConnectionId);

    /// <summary>
    /// The DispIds here must match the typelib; a wrong id calls a different method through
    /// IDispatch.
    /// </summary>
    [DispId(4)]
    void AnswerCall(short nConnectionId);

    [DispId(5)]
    void HangupCall(short nConnectionId);

    [DispId(6)]
    void IgnoreCall(short nConnectionId, ushort nDenialCode);

    /// <summary>
    /// Hold and Unhold take the same connection id that events report as callId.
    /// </summary>
    [DispId(7)]
    void HoldCall(short nConnectionId);

    [DispId(8)]
    void UnholdCall(short nConnectionId);

    // Mute
    [DispId(9)]
    void MuteCall(ushort nAudio, ushort nVideo);

    /// <summary>
    /// Both arguments are flags; this client always passes audio 1 and video 0.
    /// </summary>
    [DispId(10)]
    void UnmuteCall(ushort nAudio, ushort nVideo);

    // Event filtering
    [DispId(11)]
    void BlacklistEvent([MarshalAs(UnmanagedType.BStr)] string sEventName);
}

/// <summary>
/// Managed COM interop interface for IAvayaHeadsetInterfaceEvents.
/// Defines the event sink callback interface that Avaya calls with call state changes.
/// </summary>
[ComVisible(true)]
[Guid(AvayaComGuids.IAvayaHeadsetInterfaceEventsIid)]
[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
public interface IAvayaHeadsetInterfaceEvents
{
    /// <summary>
    /// DispIds must match the events typelib, because the source calls the sink by id through
    /// IDispatch.
    /// </summary>
    [DispId(1)]
    void SessionCreatedEvent(short nConnectionId);

    [DispId(2)]
    void EstablishedEvent(short nConnectionId);

    [DispId(3)]
    void IncomingSessionEvent(short nConnectionId);

    [DispId(4)]
    void SessionEndedEvent(short nConnectionId);

    [DispId(5)]
    void HeldEvent(short nConnectionId);

    [DispId(6)]
    void UnheldEvent(short nConnectionId);

    [DispId(7)]
    void MuteStateEvent(ushort nMute);

    /// <summary>
    /// Received but never forwarded; the sink ignores it.
    /// </summary>
    [DispId(8)]
    void SessionUpdatedEvent(short nConnectionId);

    /// <summary>
    /// VariantBool marshals the COM VARIANT_BOOL, where true is -1, into a managed bool.
    /// </summary>
    [DispId(9)]
    void SessionCreatedEventEx(short nConnectionId, [MarshalAs(UnmanagedType.VariantBool)] bool bRemoteSession);

    [DispId(10)]
    void IncomingSessionEventEx(short nConnectionId, [MarshalAs(UnmanagedType.VariantBool)] bool bRemoteSession);
}

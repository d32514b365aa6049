/*
 * Wraps a COM headset-interface object. Attach sets the registry threading model, creates the
 * object, advises an IDispatch event sink on its connection point and then calls Register; Detach
 * undoes these steps and clears per-call state. Native callbacks arrive on an AvayaEventSink whose
 * events are wired once in the constructor to handlers that raise EventReceived with an
 * AvayaEventType and an int. The extended created and incoming callbacks only record a remote flag
 * per call id, which the plain callbacks check under _mapLock to drop remote sessions. Every
 * call-control method goes through ExecuteComCommand, which skips when detached and logs failures
 * instead of throwing.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;

namespace AvayaOneXAgentProxy.ComInterop;

/// <summary>
/// Managed wrapper for the Avaya One-X Agent COM object.
/// Handles COM activation, event sink, and command execution.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class AvayaComClient : IAvayaComClient
{
    // Avaya One-X Agent CLSID
    private static readonly Guid AvayaClsid = new(AvayaComGuids.AvayaHeadsetInterfaceClsid);
    // IAvayaHeadsetInterfaceEvents IID
    private static readonly Guid EventsIid = new(AvayaComGuids.IAvayaHeadsetInterfaceEventsIid);

    private readonly ILogger<AvayaComClient> _logger;
    /// <summary>
    /// One sink lives for the whole client and is reused across Attach and Detach cycles, so its
    /// handlers never need rewiring.
    /// </summary>
    private readonly AvayaEventSink _eventSink;
    private readonly IAvayaRegistryHelper _registryHelper;

    private IAvayaHeadsetInterface? _avayaInterface;
    private IConnectionPoint? _connectionPoint;
    /// <summary>
    /// Zero means no advise is active; UnsubscribeFromEvents relies on this to skip Unadvise and
    /// resets it after a successful one.
    /// </summary>
    private int _eventCookie;
    private bool _isAttached;
    /// <summary>
    /// Kept as an int so Dispose can flip it atomically with Interlocked.Exchange.
    /// </summary>
    private int _disposed;

    // CallId -> remote-session flag.
    // SessionCreatedEventEx/IncomingSessionEventEx report with bRemoteSession=true when a
    // session belongs to another endpoint. The flag is stored here keyed by callId and
    // consumed when the matching SessionCreated/IncomingSession event fires, so remote
    // sessions are not reported to listeners.
    private readonly Dictionary<short, bool> _remoteSessionMap = new();
    private readonly Dictionary<short, bool> _remoteIncomingSessionMap = new();
    /// <summary>
    /// Guards both remote maps, because the event handlers and ClearSessionMaps all read or write
    /// them.
    /// </summary>
    private readonly object _mapLock = new();

    public event Action<bool>? ConnectionChanged;
    /// <summary>
    /// The int carries a call id for call events and the mute state for Mute events.
    /// </summary>
    public event Action<AvayaEventType, int>? EventReceived;

    public bool IsAttached => _isAttached;

    public AvayaComClient(
        ILogger<AvayaComClient> logger,
        IAvayaRegistryHelper registryHelper)
    {
        _logger = logger;
        _registryHelper = registryHelper;
        _eventSink = new AvayaEventSink();
        // Wired here rather than in Attach, so re-attaching does not add duplicate handlers.
        WireEventSink();
    }

    /// <summary>
    /// Attach to the Avaya One-X Agent COM object and register for events.
    /// MUST be called from an STA thread.
    /// </summary>
    public bool Attach()
    {
        // A repeated Attach returns true without creating a second COM object or raising
        // ConnectionChanged again.
        if (_isAttached)
        {
            _logger.LogWarning("Already attached to Avaya COM object");
            return true;
        }

        try
        {
            // A failed registry setup is only logged; creation is still tried and fails on its own
            // if the model is required.
            if (!_registryHelper.EnsureApartmentThreadingModel())
            {
                _logger.LogWarning("Failed to setup COM threading model, attempting CoCreateInstance anyway");
            }

            var avayaType = Type.GetTypeFromCLSID(AvayaClsid);
            if (avayaType == null)
            {
                _logger.LogError("Failed to get COM type from CLSID {Clsid}", AvayaClsid);
                return false;
            }

            var comObj = Activator.CreateInstance(avayaType);
            if (comObj == null)
            {
                _logger.LogError("Failed to create COM instance for CLSID {Clsid}", AvayaClsid);
                return false;
            }

            // If the object does not implement the interface, the cast throws and the general
            // catch below unadvises and releases it.
            _avayaInterface = (IAvayaHeadsetInterface)comObj;

            // Subscribe to events BEFORE registering
            SubscribeToEvents(comObj);

            // Register with Avaya
            _avayaInterface.Register();

            // Only set after Register succeeds; a failure in any earlier step leaves the client
            // detached, unadvises the sink and releases the COM object.
            _isAttached = true;
            _logger.LogInformation("Successfully attached to Avaya One-X Agent COM object");
            ConnectionChanged?.Invoke(true);
            return true;
        }
        catch (COMException ex)
        {
            _logger.LogError(ex, "COM error attaching to Avaya One-X Agent (HRESULT: 0x{HResult:X8})", ex.HResult);
            // Unadvising comes before release so the connection point is still usable when the
            // cookie is revoked.
            UnsubscribeFromEvents();
            CleanupComResources();
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error attaching to Avaya One-X Agent");
            UnsubscribeFromEvents();
            CleanupComResources();
            return false;
        }
    }

    /// <summary>
    /// Detach from Avaya One-X Agent COM object.
    /// </summary>
    public void Detach()
    {
        // When not attached this returns before the try, so the session maps are not cleared
        // either.
        if (!_isAttached)
            return;

        try
        {
            // Unregister runs while the object is still held, then events are unadvised, and only
            // then is the object released.
            UnregisterFromAvaya();
            UnsubscribeFromEvents();
            CleanupComResources();
            _isAttached = false;
            _logger.LogInformation("Detached from Avaya One-X Agent COM object");
            ConnectionChanged?.Invoke(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error detaching from Avaya One-X Agent");
            // The client is marked detached even when a step threw, so a later Attach will create
            // a fresh object.
            _isAttached = false;
        }
        finally
        {
            // Clearing here means remote flags left from a previous attachment cannot suppress
            // events for reused call ids after re-attaching.
            ClearSessionMaps();
        }
    }

    /// <summary>
    /// Answer a call by callId.
    /// </summary>
    public void AnswerCall(short callId)
    {
        ExecuteComCommand(() => _avayaInterface?.AnswerCall(callId), "AnswerCall", callId);
    }

    /// <summary>
    /// Hang up a call by callId.
    /// </summary>
    public void HangupCall(short callId)
    {
        ExecuteComCommand(() => _avayaInterface?.HangupCall(callId), "HangupCall", callId);
    }

    /// <summary>
    /// Hold a call by callId.
    /// </summary>
    public void HoldCall(short callId)
    {
        ExecuteComCommand(() => _avayaInterface?.HoldCall(callId), "HoldCall", callId);
    }

    /// <summary>
    /// Unhold a call by callId.
    /// </summary>
    public void UnholdCall(short callId)
    {
        ExecuteComCommand(() => _avayaInterface?.UnholdCall(callId), "UnholdCall", callId);
    }

    /// <summary>
    /// Mute the call audio (audio = 1, video = 0).
    /// </summary>
    public void MuteCall()
    {
        // The 0 is only the call id shown in the log message; muting takes no call id.
        ExecuteComCommand(() => _avayaInterface?.MuteCall(1, 0), "MuteCall", 0);
    }

    /// <summary>
    /// Unmute the call audio (audio = 1, video = 0).
    /// </summary>
    public void UnmuteCall()
    {
        ExecuteComCommand(() => _avayaInterface?.UnmuteCall(1, 0), "UnmuteCall", 0);
    }

    /// <summary>
    /// Callers get no failure signal: a detached client just logs a warning, and COM or other
    /// exceptions are logged and swallowed.
    /// </summary>
    private void ExecuteComCommand(Action command, string commandName, short callId)
    {
        if (!_isAttached || _avayaInterface == null)
        {
            _logger.LogWarning("{Command} skipped - not attached to Avaya COM", commandName);
            return;
        }

        try
        {
            command();
            _logger.LogDebug("{Command} succeeded for callId {CallId}", commandName, callId);
        }
        catch (COMException ex)
        {
            _logger.LogError(ex, "{Command} failed for callId {CallId} (HRESULT: 0x{HResult:X8})", commandName, callId, ex.HResult);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Command} failed for callId {CallId}", commandName, callId);
        }
    }

    private void SubscribeToEvents(object comObject)
    {
        // Without a container no sink is advised and Attach still goes on to Register, so no
        // callbacks will be raised.
        if (comObject is not IConnectionPointContainer connectionPointContainer)
        {
            _logger.LogError("COM object does not support IConnectionPointContainer");
            return;
        }

        var eventsIid = EventsIid;
        // A failing HRESULT here surfaces as a COMException, which Attach catches and cleans up
        // after.
        connectionPointContainer.FindConnectionPoint(ref eventsIid, out _connectionPoint);

        // Advise the connection point with our event sink (IDispatch-based)
        _connectionPoint?.Advise(_eventSink, out _eventCookie);

        _logger.LogDebug("Subscribed to Avaya COM events (cookie: {Cookie})", _eventCookie);
    }

    private void UnsubscribeFromEvents()
    {
        try
        {
            if (_connectionPoint != null && _eventCookie != 0)
            {
                _connectionPoint.Unadvise(_eventCookie);
                _eventCookie = 0;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error unsubscribing from COM events");
        }
        finally
        {
            // The connection point is dropped even if Unadvise threw, so the next Attach looks it
            // up again.
            _connectionPoint = null;
        }
    }

    private void UnregisterFromAvaya()
    {
        try
        {
            _avayaInterface?.Unregister();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error unregistering from Avaya");
        }
    }

    private void CleanupComResources()
    {
        if (_avayaInterface != null)
        {
            try
            {
                // Release errors are ignored so the field is still nulled and a later Attach
                // starts clean.
                Marshal.ReleaseComObject(_avayaInterface);
            }
            catch { }
            _avayaInterface = null;
        }
    }

    private void ClearSessionMaps()
    {
        lock (_mapLock)
        {
            _remoteSessionMap.Clear();
            _remoteIncomingSessionMap.Clear();
        }
    }

    private void WireEventSink()
    {
        _eventSink.SessionCreated += OnSessionCreated;
        _eventSink.Established += OnEstablished;
        _eventSink.IncomingSession += OnIncomingSession;
        _eventSink.SessionEnded += OnSessionEnded;
        _eventSink.Held += OnHeld;
        _eventSink.Unheld += OnUnheld;
        _eventSink.MuteStateChanged += OnMuteStateChanged;
        _eventSink.SessionCreatedEx += OnSessionCreatedEx;
        _eventSink.IncomingSessionEx += OnIncomingSessionEx;
    }

    /// <summary>
    /// Example: SessionCreatedEx(5, true) stores 5 -&gt; true; the following SessionCreated(5)
    /// finds it, removes it and raises nothing. If the Ex flag was false, the entry stays and the
    /// event is raised as usual.
    /// </summary>
    private void OnSessionCreated(short callId)
    {
        lock (_mapLock)
        {
            // The lock is released before logging and raising EventReceived, so listener code
            // never runs while the map is locked.
            if (_remoteSessionMap.TryGetValue(callId, out var isRemote) && isRemote)
            {
                _remoteSessionMap.Remove(callId);
                return;
            }
        }
        _logger.LogDebug("COM event: SessionCreated (callId={CallId})", callId);
        EventReceived?.Invoke(AvayaEventType.Created, callId);
    }

    private void OnEstablished(short callId)
    {
        _logger.LogDebug("COM event: Established (callId={CallId})", callId);
        EventReceived?.Invoke(AvayaEventType.Established, callId);
    }

    private void OnIncomingSession(short callId)
    {
        lock (_mapLock)
        {
            // Same filtering as OnSessionCreated, using the separate incoming map so created and
            // incoming flags for one call id do not consume each other.
            if (_remoteIncomingSessionMap.TryGetValue(callId, out var isRemote) && isRemote)
            {
                _remoteIncomingSessionMap.Remove(callId);
                return;
            }
        }
        _logger.LogDebug("COM event: IncomingSession (callId={CallId})", callId);
        EventReceived?.Invoke(AvayaEventType.Incoming, callId);
    }

    private void OnSessionEnded(short callId)
    {
        _logger.LogDebug("COM event: SessionEnded (callId={CallId})", callId);
        EventReceived?.Invoke(AvayaEventType.Ended, callId);
    }

    private void OnHeld(short callId)
    {
        _logger.LogDebug("COM event: Held (callId={CallId})", callId);
        EventReceived?.Invoke(AvayaEventType.Held, callId);
    }

    private void OnUnheld(short callId)
    {
        _logger.LogDebug("COM event: Unheld (callId={CallId})", callId);
        EventReceived?.Invoke(AvayaEventType.Unheld, callId);
    }

    private void OnMuteStateChanged(ushort nMute)
    {
        _logger.LogDebug("COM event: MuteState (mute={Mute})", nMute);
        // The unsigned mute value widens to int without loss.
        EventReceived?.Invoke(AvayaEventType.Mute, nMute);
    }

    private void OnSessionCreatedEx(short callId, bool isRemote)
    {
        lock (_mapLock)
        {
            // The indexer overwrites any earlier flag for the same call id, so the latest Ex
            // callback wins.
            _remoteSessionMap[callId] = isRemote;
        }
    }

    private void OnIncomingSessionEx(short callId, bool isRemote)
    {
        lock (_mapLock)
        {
            _remoteIncomingSessionMap[callId] = isRemote;
        }
    }

    public void Dispose()
    {
        // Only the first Dispose call, even under races between threads, goes on to Detach.
        if (Interlocked.Exchange(ref _disposed, 1) == 1)
            return;
        Detach();
    }
}

namespace AvayaOneXAgentProxy.ComInterop;

/// <summary>
/// Event types that can be raised by the Avaya One-X Agent COM object.
/// </summary>
public enum AvayaEventType
{
    Established,
    Incoming,
    Mute,
    Created,
    Ended,
    /// <summary>
    /// Updated is never raised by AvayaComClient, because SessionUpdatedEvent is dropped by the
    /// sink.
    /// </summary>
    Updated,
    Unheld,
    Held
}

/// <summary>
/// Public interface for the Avaya One-X Agent COM client.
/// </summary>
public interface IAvayaComClient : IDisposable
{
    /// <summary>
    /// Raised when connection to Avaya COM object established or lost.
    /// </summary>
    event Action<bool>? ConnectionChanged;

    /// <summary>
    /// Raised when a call event is received from Avaya.
    /// </summary>
    event Action<AvayaEventType, int>? EventReceived;

    /// <summary>
    /// Returns true if successfully attached to Avaya One-X Agent COM object.
    /// </summary>
    bool IsAttached { get; }

    /// <summary>
    /// Attempts to attach to the Avaya One-X Agent COM object.
    /// Returns true if successful.
    /// </summary>
    bool Attach();

    /// <summary>
    /// Detaches from the Avaya One-X Agent COM object.
    /// </summary>
    void Detach();

    /// <summary>
    /// Answers an incoming call by call ID.
    /// </summary>
    void AnswerCall(short callId);

    /// <summary>
    /// Hangs up/terminates a call by call ID.
    /// </summary>
    void HangupCall(short callId);

    /// <summary>
    /// Places a call on hold by call ID.
    /// </summary>
    void HoldCall(short callId);

    /// <summary>
    /// Releases a held call by call ID.
    /// </summary>
    void UnholdCall(short callId);

    /// <summary>
    /// Mutes the microphone (sets audio mute flag).
    /// </summary>
    void MuteCall();

    /// <summary>
    /// Unmutes the microphone (clears audio mute flag).
    /// </summary>
    void UnmuteCall();
}

namespace AvayaOneXAgentProxy;

/// <summary>
/// What crosses uC's pipe: State is a ProxyCommandState number from uC or a ProxyEventState number
/// to uC; CallId is the Avaya connection id, 0 where there is none.
/// </summary>
public sealed record ProxyMessage(int State, int CallId);

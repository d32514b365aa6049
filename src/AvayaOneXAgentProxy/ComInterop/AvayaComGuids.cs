namespace AvayaOneXAgentProxy.ComInterop;

/// <summary>
/// Avaya One-X Agent COM object identifiers.
/// These GUIDs identify the Avaya HeadsetInterfaceLib COM component.
/// </summary>
static class AvayaComGuids
{
    /// <summary>
    /// Avaya One-X Agent HeadsetInterface CLSID.
    /// Found at: HKCR\CLSID\{DBF9752A-B1DA-40D4-9C8D-C7CC9D4196E1}
    /// </summary>
    public const string AvayaHeadsetInterfaceClsid = "DBF9752A-B1DA-40D4-9C8D-C7CC9D4196E1";

    /// <summary>
    /// IAvayaHeadsetInterface IID (dual interface, IDispatch enabled).
    /// Found at: HKCR\Interface\{99CA6755-3502-4CDF-ACAF-2260D144ABC9}
    /// </summary>
    public const string IAvayaHeadsetInterfaceIid = "99CA6755-3502-4CDF-ACAF-2260D144ABC9";

    /// <summary>
    /// IAvayaHeadsetInterfaceEvents IID (event sink callback interface).
    /// Found at: HKCR\Interface\{07088456-70F9-443E-B960-E5016F644E7B}
    /// </summary>
    public const string IAvayaHeadsetInterfaceEventsIid = "07088456-70F9-443E-B960-E5016F644E7B";

    /// <summary>
    /// HeadsetInterfaceLib Type Library GUID.
    /// Found at: HKCR\TypeLib\{449507CB-EE4A-4246-B8C3-B904AD62C3F6}
    /// </summary>
    public const string HeadSetInterfaceLibId = "449507CB-EE4A-4246-B8C3-B904AD62C3F6";
}

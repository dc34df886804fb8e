namespace ITMultiTool.Models;

/// <summary>
/// Kind of network adapter, decided by NetworkAdapterService from the interface type and its
/// description.
/// </summary>
public enum AdapterType
{
    Ethernet,
    WiFi,
    Vpn,
    Virtual,
    Other
}

/// <summary>
/// Windows network category of an adapter's connection. Unknown comes first so an adapter whose
/// profile was never read defaults to it.
/// </summary>
public enum NetworkProfileType
{
    Unknown,
    Public,
    Private,
    Domain
}

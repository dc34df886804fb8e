namespace ITMultiTool.Models;

/// <summary>
/// Who and where this PC is, built by IdentityService for the header and the Network tab.
/// </summary>
public class IdentitySummary
{
    public string ComputerName { get; set; } = "Unknown";
    public bool IsDomain { get; set; }
    public string DomainOrWorkgroup { get; set; } = "Unknown";
    /// <summary>DOMAIN\user form.</summary>
    public string UserName { get; set; } = "Unknown";
    /// <summary>"None" when no adapter has an address.</summary>
    public string PrimaryLocalIp { get; set; } = "None";
}

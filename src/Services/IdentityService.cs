using ITMultiTool.Models;
using Microsoft.Management.Infrastructure;

namespace ITMultiTool.Services;

/// <summary>
/// Builds the header's identity from Environment, Win32_ComputerSystem and the adapter service, so
/// the primary IP follows the same picking rule as the Network tab.
/// </summary>
public class IdentityService : IIdentityService
{
    private readonly INetworkAdapterService _adapterService;

    public IdentityService(INetworkAdapterService adapterService)
    {
        _adapterService = adapterService;
    }

    /// <summary>
    /// The user's logon domain stands in for the domain or workgroup until CIM answers, since it is
    /// the nearest thing Environment knows; it shows as a workgroup because only CIM can tell a
    /// domain member apart.
    /// </summary>
    public IdentitySummary GetIdentitySummary()
    {
        var summary = new IdentitySummary
        {
            ComputerName = Environment.MachineName,
            IsDomain = false,
            DomainOrWorkgroup = Environment.UserDomainName,
            UserName = Environment.UserDomainName + "\\" + Environment.UserName
        };

        try
        {
            // A null computer name opens a local session.
            using var session = CimSession.Create(null);
            var query = "SELECT PartOfDomain, Domain, Workgroup FROM Win32_ComputerSystem";
            foreach (var instance in session.QueryInstances("root\\cimv2", "WQL", query))
            {
                bool partOfDomain = instance.CimInstanceProperties["PartOfDomain"]?.Value is true;
                // A domain member carries its name in Domain; a workgroup PC in Workgroup.
                string? name = instance.CimInstanceProperties[partOfDomain ? "Domain" : "Workgroup"]?.Value?.ToString();
                summary.IsDomain = partOfDomain;
                if (!string.IsNullOrWhiteSpace(name))
                    summary.DomainOrWorkgroup = name;
            }
        }
        catch
        {
            // Keep the Environment fallback
        }

        // The adapter service answers null when no connected adapter has an IPv4 address.
        string? ip = _adapterService.GetPrimaryLocalIp(_adapterService.GetAllAdapters());
        summary.PrimaryLocalIp = string.IsNullOrEmpty(ip) ? "None" : ip;
        return summary;
    }
}

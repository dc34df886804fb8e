/*
 * Builds an AdapterInfo for every non-loopback network interface. It combines .NET
 * NetworkInterface data with three CIM queries against root\StandardCimv2: network category, IPv4
 * DNS servers and default gateways. Each query result is keyed case-insensitively by interface
 * alias and looked up by NetworkInterface.Name. CIM data takes precedence; when an adapter has no
 * CIM entry, gateways and DNS fall back to the interface's own IP properties, and the profile
 * becomes Unknown. Adapters are classified from their type and keyword matches on name and
 * description, then sorted by that class. GetVpnStatus and GetPrimaryLocalIp read a list such as
 * the one GetAllAdapters returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using ITMultiTool.Models;

namespace ITMultiTool.Services;

public class NetworkAdapterService : INetworkAdapterService
{
    /// <summary>
    /// Matched as lowercase substrings of name plus description. Broad entries such as "vpn" or
    /// "cisco" mark any adapter whose text contains them.
    /// </summary>
    private static readonly string[] VpnKeywords = new[]
    {
        "wireguard", "openvpn", "tap-windows", "wintun", "anyconnect", "forticlient",
        "globalprotect", "tailscale", "zerotier", "nordlynx", "protonvpn", "surfshark",
        "checkpoint", "sonicwall", "palo alto", "pangp", "cisco", "vpn"
    };

    /// <summary>
    /// Also substring matches, so "switch" or "virtual" anywhere in the text counts. An adapter
    /// matching both keyword sets is classed as VPN, because DetermineType checks isVpn first.
    /// </summary>
    private static readonly string[] VirtualKeywords = new[]
    {
        "hyper-v", "virtual", "vmware", "virtualbox", "vethernet", "loopback", "host-only", "switch"
    };

    public List<AdapterInfo> GetAllAdapters()
    {
        // The three CIM reads run once per call, before enumeration, and each opens its own local
        // session. A failed read yields an empty dictionary, so every adapter then uses the
        // fallbacks.
        var adapters = new List<AdapterInfo>();

        // Query NetworkProfileType from MSFT_NetConnectionProfile
        var profileDict = ReadNetworkProfiles();
        
        // Query DNS Servers from MSFT_DNSClientServerAddress
        var dnsDict = ReadDnsServers();

        // Query Gateways from MSFT_NetRoute
        var gatewayDict = ReadGateways();

        try
        {
            var interfaces = NetworkInterface.GetAllNetworkInterfaces();

            foreach (var iface in interfaces)
            {
                // Skip loopback adapters, but include down/disabled adapters
                if (iface.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;

                var ipProps = iface.GetIPProperties();
                string name = iface.Name;
                string description = iface.Description;
                bool isUp = iface.OperationalStatus == OperationalStatus.Up;
                
                // The two flags are computed independently, so a VPN adapter can also carry
                // IsVirtual = true.
                bool isVpn = DetectIsVpn(iface);
                bool isVirtual = DetectIsVirtual(iface);
                AdapterType type = DetermineType(iface, isVpn, isVirtual);

                // MAC Address
                byte[] macBytes = iface.GetPhysicalAddress().GetAddressBytes();
                // Only 6-byte addresses are formatted, as uppercase two-digit hex bytes joined by
                // colons. Any other length, including empty, becomes "Virtual (N/A)" for virtual
                // adapters and "Unknown" otherwise.
                string macAddress = macBytes.Length == 6
                    ? string.Join(":", macBytes.Select(b => b.ToString("X2")))
                    : (isVirtual ? "Virtual (N/A)" : "Unknown");

                // IPv4 & IPv6
                var ipv4List = new List<string>();
                var subnetMaskList = new List<string>();
                string? ipv6 = null;

                foreach (var unicast in ipProps.UnicastAddresses)
                {
                    if (unicast.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        string ipStr = unicast.Address.ToString();
                        // A mask is added only with a new address, so duplicate addresses keep the
                        // two lists aligned.
                        if (!ipv4List.Contains(ipStr))
                        {
                            ipv4List.Add(ipStr);
                            // Use native IPv4Mask if available
                            string mask = unicast.IPv4Mask?.ToString() ?? "255.255.255.0";
                            subnetMaskList.Add(mask);
                        }
                    }
                    else if (unicast.Address.AddressFamily == AddressFamily.InterNetworkV6 && !unicast.Address.IsIPv6LinkLocal && !unicast.Address.IsIPv6SiteLocal)
                    {
                        // Keeps the first IPv6 address that is neither link-local nor site-local.
                        if (ipv6 == null)
                        {
                            ipv6 = unicast.Address.ToString();
                        }
                    }
                }

                // If no non-link-local IPv6 found, pick the first one regardless
                if (ipv6 == null)
                {
                    // The fallback accepts the first IPv6 address of any scope, so a link-local
                    // address can appear here.
                    var firstIpv6 = ipProps.UnicastAddresses.FirstOrDefault(u => u.Address.AddressFamily == AddressFamily.InterNetworkV6);
                    if (firstIpv6 != null)
                    {
                        ipv6 = firstIpv6.Address.ToString();
                    }
                }

                // Gateways
                var gateways = new List<string>();
                // A CIM entry replaces the interface's own gateway list entirely. The fallback
                // keeps only IPv4 gateways and removes duplicates.
                if (gatewayDict.TryGetValue(name, out var gwFound))
                {
                    gateways.AddRange(gwFound);
                }
                else
                {
                    foreach (var gw in ipProps.GatewayAddresses)
                    {
                        if (gw.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            string gwStr = gw.Address.ToString();
                            if (!gateways.Contains(gwStr)) gateways.Add(gwStr);
                        }
                    }
                }

                // DNS Servers
                var dnsServers = new List<string>();
                // Same precedence as gateways: the CIM IPv4 DNS list wins, otherwise IPv4 DNS
                // addresses from the interface are used without duplicates.
                if (dnsDict.TryGetValue(name, out var dnsFound))
                {
                    dnsServers.AddRange(dnsFound);
                }
                else
                {
                    foreach (var dns in ipProps.DnsAddresses)
                    {
                        if (dns.AddressFamily == AddressFamily.InterNetwork)
                        {
                            string dnsStr = dns.ToString();
                            if (!dnsServers.Contains(dnsStr)) dnsServers.Add(dnsStr);
                        }
                    }
                }

                // DHCP
                bool? isDhcp = null;
                // isDhcp stays null when IPv4 properties are unavailable or the call throws.
                try
                {
                    var ipv4Props = ipProps.GetIPv4Properties();
                    if (ipv4Props != null)
                    {
                        isDhcp = ipv4Props.IsDhcpEnabled;
                    }
                }
                catch
                {
                    // Suppress
                }

                // Formatted Link Speed
                string linkSpeed = "Unknown";
                // Speed is in bits per second. For example, 2,500,000,000 gives 2500 Mbps, shown
                // as "2.5 Gbps"; 100,000,000 is shown as "100 Mbps". Zero or negative speeds stay
                // "Unknown".
                if (iface.Speed > 0 && iface.Speed != -1)
                {
                    double speedMbps = iface.Speed / 1000000.0;
                    linkSpeed = speedMbps >= 1000
                        ? $"{speedMbps / 1000.0:F1} Gbps"
                        : $"{speedMbps:F0} Mbps";
                }

                // Get Network Category (default to Unknown if not found in dictionary)
                NetworkProfileType profile = profileDict.TryGetValue(name, out var categoryFound)
                    ? categoryFound
                    : NetworkProfileType.Unknown;

                // Status is a display string derived from IsUp: "Connected" when the adapter is
                // operationally up.
                adapters.Add(new AdapterInfo
                {
                    Name = name,
                    Description = description,
                    Type = type,
                    Status = isUp ? "Connected" : "Disconnected",
                    IsUp = isUp,
                    IsVirtual = isVirtual,
                    MacAddress = macAddress,
                    IPv4Addresses = ipv4List,
                    SubnetMasks = subnetMaskList,
                    Gateways = gateways,
                    DnsServers = dnsServers,
                    IsDhcp = isDhcp,
                    LinkSpeed = linkSpeed,
                    Profile = profile,
                    IPv6Address = ipv6
                });
            }
        }
        catch
        {
            // Suppress enumeration error
        }

        // Sort: Ethernet -> Wi-Fi -> VPN -> Virtual, then Connected first, then Name
        return adapters.OrderBy(a => a.Type switch
        {
            AdapterType.Ethernet => 0,
            AdapterType.WiFi => 1,
            AdapterType.Vpn => 2,
            AdapterType.Virtual => 3,
            _ => 4
        }).ThenByDescending(a => a.IsUp).ThenBy(a => a.Name).ToList();
    }

    /// <summary>
    /// Picks the first VPN-typed adapter that is up, in the order given. On a GetAllAdapters list,
    /// that is the alphabetically first connected VPN.
    /// </summary>
    public VpnStatus GetVpnStatus(IEnumerable<AdapterInfo> adapters)
    {
        var vpnAdapter = adapters.FirstOrDefault(a => a.Type == AdapterType.Vpn && a.IsUp);
        if (vpnAdapter != null)
        {
            return new VpnStatus { IsActive = true, AdapterName = vpnAdapter.Name };
        }

        return new VpnStatus { IsActive = false };
    }

    public string? GetPrimaryLocalIp(IEnumerable<AdapterInfo> adapters)
    {
        // Only up adapters with at least one IPv4 address qualify. They are ranked Ethernet,
        // Wi-Fi, VPN, then everything else; OrderBy is stable, so ties keep input order. The
        // result is that adapter's first IPv4 address, or null if none qualifies.
        var primary = adapters
            .Where(a => a.IsUp && a.IPv4Addresses.Count > 0)
            .OrderBy(a => a.Type switch
            {
                AdapterType.Ethernet => 0,
                AdapterType.WiFi => 1,
                AdapterType.Vpn => 2,
                _ => 3
            })
            .FirstOrDefault();

        return primary?.IPv4Addresses.FirstOrDefault();
    }

    /// <summary>
    /// Tunnel and PPP interfaces count as VPN whatever their names. Other interfaces fall back to
    /// the keyword list.
    /// </summary>
    private static bool DetectIsVpn(NetworkInterface iface)
    {
        // Check by interface type
        if (iface.NetworkInterfaceType == NetworkInterfaceType.Tunnel ||
            iface.NetworkInterfaceType == NetworkInterfaceType.Ppp)
        {
            return true;
        }

        string combined = (iface.Name + " " + iface.Description).ToLowerInvariant();
        return VpnKeywords.Any(k => combined.Contains(k));
    }

    private static bool DetectIsVirtual(NetworkInterface iface)
    {
        string combined = (iface.Name + " " + iface.Description).ToLowerInvariant();
        return VirtualKeywords.Any(k => combined.Contains(k));
    }

    /// <summary>
    /// Precedence decides overlaps. A "vEthernet" adapter reporting type Ethernet becomes Virtual,
    /// while a wireless adapter with "virtual" in its description stays WiFi.
    /// </summary>
    private static AdapterType DetermineType(NetworkInterface iface, bool isVpn, bool isVirtual)
    {
        if (isVpn) return AdapterType.Vpn;
        if (iface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211) return AdapterType.WiFi;
        if (iface.NetworkInterfaceType == NetworkInterfaceType.Ethernet && !isVirtual) return AdapterType.Ethernet;
        if (isVirtual) return AdapterType.Virtual;
        return AdapterType.Other;
    }

    private static Dictionary<string, NetworkProfileType> ReadNetworkProfiles()
    {
        var dict = new Dictionary<string, NetworkProfileType>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Passing null as the computer name opens a session to the local machine.
            using var session = Microsoft.Management.Infrastructure.CimSession.Create(null);
            var query = "SELECT InterfaceAlias, NetworkCategory FROM MSFT_NetConnectionProfile";
            foreach (var instance in session.QueryInstances("root\\StandardCimv2", "WQL", query))
            {
                string? interfaceAlias = instance.CimInstanceProperties["InterfaceAlias"]?.Value?.ToString();
                object? categoryVal = instance.CimInstanceProperties["NetworkCategory"]?.Value;

                if (!string.IsNullOrEmpty(interfaceAlias) && categoryVal != null && int.TryParse(categoryVal.ToString(), out int category))
                {
                    // NetworkCategory 0, 1 and 2 map to Public, Private and Domain; any other
                    // number maps to Unknown. A later instance with the same alias overwrites the
                    // earlier one.
                    dict[interfaceAlias] = category switch
                    {
                        0 => NetworkProfileType.Public,
                        1 => NetworkProfileType.Private,
                        2 => NetworkProfileType.Domain,
                        _ => NetworkProfileType.Unknown
                    };
                }
            }
        }
        catch
        {
            // Suppress query errors
        }
        return dict;
    }

    private static Dictionary<string, List<string>> ReadDnsServers()
    {
        var dict = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var session = Microsoft.Management.Infrastructure.CimSession.Create(null);
            var query = "SELECT InterfaceAlias, ServerAddresses FROM MSFT_DNSClientServerAddress WHERE AddressFamily = 2"; // IPv4
            foreach (var instance in session.QueryInstances("root\\StandardCimv2", "WQL", query))
            {
                string? interfaceAlias = instance.CimInstanceProperties["InterfaceAlias"]?.Value?.ToString();
                if (!string.IsNullOrEmpty(interfaceAlias))
                {
                    object? addrVal = instance.CimInstanceProperties["ServerAddresses"]?.Value;
                    // Only string-array values are used. Addresses from several instances with the
                    // same alias are merged into one list without duplicates.
                    if (addrVal is string[] addresses)
                    {
                        if (!dict.TryGetValue(interfaceAlias, out var dnsList))
                        {
                            dnsList = new List<string>();
                            dict[interfaceAlias] = dnsList;
                        }
                        foreach (var addr in addresses)
                        {
                            if (!dnsList.Contains(addr)) dnsList.Add(addr);
                        }
                    }
                }
            }
        }
        catch
        {
            // Suppress query errors
        }
        return dict;
    }

    private static Dictionary<string, List<string>> ReadGateways()
    {
        var dict = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var session = Microsoft.Management.Infrastructure.CimSession.Create(null);
            var query = "SELECT InterfaceAlias, NextHop FROM MSFT_NetRoute WHERE DestinationPrefix = '0.0.0.0/0'";
            foreach (var instance in session.QueryInstances("root\\StandardCimv2", "WQL", query))
            {
                string? interfaceAlias = instance.CimInstanceProperties["InterfaceAlias"]?.Value?.ToString();
                string? gateway = instance.CimInstanceProperties["NextHop"]?.Value?.ToString();

                if (!string.IsNullOrEmpty(interfaceAlias) && !string.IsNullOrEmpty(gateway) && gateway != "0.0.0.0")
                {
                    if (!dict.TryGetValue(interfaceAlias, out var gwList))
                    {
                        gwList = new List<string>();
                        dict[interfaceAlias] = gwList;
                    }
                    if (!gwList.Contains(gateway)) gwList.Add(gateway);
                }
            }
        }
        catch
        {
            // Suppress query errors
        }
        return dict;
    }
}

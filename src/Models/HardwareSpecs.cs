/*
 * Data holders for a machine's hardware, operating system and network state, plus read-only
 * display properties that turn those values into text. Most string fields start as "Unknown" and
 * lists start empty, so an object shown before anything fills it still renders. Gateway, DNS and
 * internet test results sit inside one overall result. Each target's status tag is derived from
 * its tested, skipped and success flags.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ITMultiTool.Models
{
    public class HardwareSpecs
    {
        public string CpuSummary { get; set; } = "Unknown";
        public string RamSummary { get; set; } = "Unknown";
        public string RamTopology { get; set; } = "Unknown";
        public List<string> Gpus { get; set; } = new List<string>();
        public string Motherboard { get; set; } = "Unknown";
        public string BiosSummary { get; set; } = "Unknown";
        public string SerialNumber { get; set; } = "Unknown";
        public string SecureBootStatus { get; set; } = "Unknown";
        public string TpmStatus { get; set; } = "Unknown";
        /// <summary>
        /// Computed on each read, so it follows later changes to SecureBootStatus and TpmStatus;
        /// with neither set it reads "Secure Boot: Unknown | TPM: Unknown".
        /// </summary>
        public string SecuritySummary => $"Secure Boot: {SecureBootStatus} | TPM: {TpmStatus}";
        public bool HasBattery { get; set; }
        /// <summary>
        /// Nullable, unlike the other strings, so it may be absent; HasBattery is a separate flag
        /// and nothing here keeps the two in step.
        /// </summary>
        public string? BatterySummary { get; set; }
    }

    public class OsVersionInfo
    {
        public string Edition { get; set; } = "Unknown";
        public string DisplayVersion { get; set; } = "Unknown";
        public string BuildNumber { get; set; } = "Unknown";
        public string? InstallDate { get; set; }
        public string InstalledProductKey { get; set; } = "Unknown";
        public string OemBiosProductKey { get; set; } = "Unknown";
        /// <summary>
        /// Built on every read from the three fields; with defaults it reads "Unknown, Unknown,
        /// Build Unknown".
        /// </summary>
        public string Summary => $"{Edition}, {DisplayVersion}, Build {BuildNumber}";
    }

    public class AdapterInfo
    {
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public AdapterType Type { get; set; } = AdapterType.Other;
        public bool IsUp { get; set; }
        public string Status { get; set; } = "Disconnected";
        public string MacAddress { get; set; } = "Unknown";
        public List<string> IPv4Addresses { get; set; } = new List<string>();
        public List<string> SubnetMasks { get; set; } = new List<string>();
        public List<string> Gateways { get; set; } = new List<string>();
        public List<string> DnsServers { get; set; } = new List<string>();
        public string LinkSpeed { get; set; } = "Unknown";
        public bool? IsDhcp { get; set; }
        public bool IsVirtual { get; set; }
        public NetworkProfileType Profile { get; set; }
        public string? IPv6Address { get; set; }

        /// <summary>
        /// Any enum value not matched by a named arm, including Other, falls through to "Other".
        /// </summary>
        public string TypeDisplay => Type switch
        {
            AdapterType.Ethernet => "Ethernet",
            AdapterType.WiFi => "Wi-Fi",
            AdapterType.Vpn => "VPN",
            AdapterType.Virtual => "Virtual",
            _ => "Other"
        };

        /// <summary>
        /// Three states from the nullable flag: null gives "Unknown", true gives "DHCP" and false
        /// gives "Static".
        /// </summary>
        public string AssignmentMethodDisplay => !IsDhcp.HasValue ? "Unknown" : (IsDhcp.Value ? "DHCP" : "Static");
        /// <summary>
        /// Only Private, Public and Domain are mapped; any other value of Profile, including one
        /// never set, shows as "Unknown".
        /// </summary>
        public string ProfileDisplay => Profile switch
        {
            NetworkProfileType.Private => "Private",
            NetworkProfileType.Public => "Public",
            NetworkProfileType.Domain => "Domain",
            _ => "Unknown"
        };
    }

    public class WifiStatus
    {
        public bool IsConnected { get; set; }
        public string Ssid { get; set; } = string.Empty;
        public int SignalPercent { get; set; }
        public string Band { get; set; } = "Unknown";
        public string LinkSpeed { get; set; } = "Unknown";
        public string? Note { get; set; }

        /// <summary>
        /// A non-empty Note takes priority over connection state; otherwise a disconnected adapter
        /// gives a fixed line and a connected one joins its fields, e.g. SSID "Office", 72, "5
        /// GHz", "866 Mbps" gives "Office (72% signal, 5 GHz, 866 Mbps)".
        /// </summary>
        public string DisplayText => !string.IsNullOrEmpty(Note)
            ? Note
            : !IsConnected ? "Wi-Fi: Not connected" : $"{Ssid} ({SignalPercent}% signal, {Band}, {LinkSpeed})";
    }

    public class VpnStatus
    {
        public bool IsActive { get; set; }
        public string? AdapterName { get; set; }
        /// <summary>
        /// When active with a null AdapterName the text ends right after the dash, since a null
        /// interpolates as empty.
        /// </summary>
        public string DisplayText => !IsActive ? "VPN: Not active" : $"VPN: Active — {AdapterName}";
    }

    public class PublicIpResult
    {
        public string IpAddress { get; set; } = "Unknown";
        public DateTime? LastFetched { get; set; }
        public bool IsSuccess { get; set; }
        public string? ErrorMessage { get; set; }
        public string? SourceService { get; set; }

        /// <summary>
        /// On success shows the address with the fetch time as HH:mm:ss and no date, "Recently"
        /// when LastFetched is null, and " via " plus the service only when one is set; on failure
        /// shows ErrorMessage or a fixed fallback.
        /// </summary>
        public string DisplayText => IsSuccess
            ? $"{IpAddress} (fetched {LastFetched?.ToString("HH:mm:ss") ?? "Recently"}{(!string.IsNullOrEmpty(SourceService) ? " via " + SourceService : "")})"
            : (ErrorMessage ?? "Unknown (offline or lookup failed)");
    }

    public class TargetTestResult
    {
        public string TargetName { get; set; } = string.Empty;
        public string? TargetAddress { get; set; }
        public bool IsTested { get; set; } = false;
        public bool IsSkipped { get; set; } = false;
        public string? SkipReason { get; set; }
        public bool IsSuccess { get; set; } = false;
        /// <summary>
        /// The defaults describe a four-ping run with none lost yet.
        /// </summary>
        public int PingsTotal { get; set; } = 4;
        public int PingsLost { get; set; } = 0;
        public double AverageMs { get; set; } = 0;
        public bool? DnsResolvedOk { get; set; }
        public string StatusMessage { get; set; } = "Ready to test";
        /// <summary>
        /// Checked in order: an untested result is "Ready" even if IsSkipped is set, and a tested,
        /// skipped one is "Skipped" whatever IsSuccess holds.
        /// </summary>
        public string StatusTag => !IsTested ? "Ready" : (IsSkipped ? "Skipped" : (!IsSuccess ? "Failed" : "OK"));
    }

    public class NetworkTestOverallResult
    {
        /// <summary>
        /// All three targets exist from construction with their names set, so a view can list them
        /// before any test has run.
        /// </summary>
        public TargetTestResult Gateway { get; set; } = new TargetTestResult { TargetName = "Default Gateway" };
        public TargetTestResult Dns { get; set; } = new TargetTestResult { TargetName = "Primary DNS" };
        public TargetTestResult Internet { get; set; } = new TargetTestResult { TargetName = "Internet Reachability" };
        public string SummaryLine { get; set; } = "Click 'Test Network' to run connectivity diagnostics.";
        public bool IsCompleted { get; set; } = false;
    }
}

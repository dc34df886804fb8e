namespace ITMultiTool.Models;

/// <summary>
/// User settings, serialized to JSON by SettingsService. Defaults apply to a first start and to a
/// missing or corrupt settings file.
/// </summary>
public class AppSettings
{
    public bool AlwaysOnTop { get; set; }
    public bool MinimizeToTray { get; set; }
    /// <summary>True by default, so the uptime ticker polls unless the user turns it off.</summary>
    public bool AutoRefreshUptime { get; set; } = true;
    public bool ShowDisconnectedVirtualAdapters { get; set; }
    public bool StartWithWindows { get; set; }

    /// <summary>
    /// Internet probe targets of the network test: pinged first, then the fallback; the lookup
    /// host is resolved first, then its fallback.
    /// </summary>
    public string InternetPingTarget { get; set; } = "1.1.1.1";
    public string InternetPingFallbackTarget { get; set; } = "8.8.8.8";
    public string InternetDnsLookupHost { get; set; } = "dns.google";
    public string InternetDnsLookupFallbackHost { get; set; } = "microsoft.com";

    /// <summary>Newest first; settable because SettingsService replaces it when trimming.</summary>
    public List<SpeedtestRecord> SpeedtestHistory { get; set; } = new();
}

/// <summary>One speed test CLI result, kept in the settings history.</summary>
public class SpeedtestRecord
{
    public DateTime Timestamp { get; set; }
    public double DownloadMbps { get; set; }
    public double UploadMbps { get; set; }
    public double PingMs { get; set; }
    public double JitterMs { get; set; }
    public string ServerName { get; set; } = string.Empty;
    public string ServerLocation { get; set; } = string.Empty;
    public string ToolUsed { get; set; } = string.Empty;
}

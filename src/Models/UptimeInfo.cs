namespace ITMultiTool.Models;

/// <summary>
/// Kernel session and true uptime, filled by UptimeService and refreshed by its Tick. Display
/// strings stay "Unknown" until the service can set them.
/// </summary>
public class UptimeInfo
{
    public TimeSpan KernelSessionUptime { get; set; }
    public string KernelSessionDisplay => FormatTimeSpan(KernelSessionUptime);
    public string FastStartupStatus { get; set; } = "Unknown";
    public DateTime? LastPowerOn { get; set; }
    public string LastPowerOnDisplay { get; set; } = "Unknown";
    public string LastBootType { get; set; } = "Unknown";
    public DateTime? LastFullRestart { get; set; }
    public string LastFullRestartDisplay { get; set; } = "Unknown";
    public bool NeedsElevation { get; set; }
    public string? ErrorMessage { get; set; }
    public TimeSpan? TrueUptime { get; set; }
    public string TrueUptimeDisplay { get; set; } = "Unknown";
    public string? FastStartupNote { get; set; }

    /// <summary>
    /// Days, hours and minutes, such as "3d 4h 12m"; leading zero units are left out, so ten
    /// minutes reads "10m".
    /// </summary>
    public static string FormatTimeSpan(TimeSpan span)
    {
        if (span.Days > 0) return $"{span.Days}d {span.Hours}h {span.Minutes}m";
        if (span.Hours > 0) return $"{span.Hours}h {span.Minutes}m";
        return $"{span.Minutes}m";
    }
}

namespace ITMultiTool.Models;

public enum WindowsUpdateScanType
{
    Online,
    Cached
}

/// <summary>
/// Result of one Windows Update scan. A null PendingCount means no reliable count, unlike zero.
/// </summary>
public class WindowsUpdateInfo
{
    public WindowsUpdateScanType ScanType { get; set; } = WindowsUpdateScanType.Cached;
    public DateTime ScanTimestamp { get; set; }
    public bool? RebootPending { get; set; }
    public string? RebootPendingReason { get; set; }
    public string RebootPendingDisplay { get; set; } = "Unknown";
    public string? LastCheckTime { get; set; } = "Unknown";
    public int? PendingCount { get; set; }
    public bool IsSuccess { get; set; }
    public string PendingDisplay { get; set; } = "Unknown";
    public List<string> UpdateTitles { get; set; } = new();
    public string? ErrorMessage { get; set; }

    /// <summary>A failed scan that carries its reason, with the count unknown.</summary>
    public static WindowsUpdateInfo CreateUnknown(string message) => new()
    {
        ScanTimestamp = DateTime.Now,
        IsSuccess = false,
        PendingCount = null,
        PendingDisplay = $"Unknown — {message}",
        ErrorMessage = message
    };
}

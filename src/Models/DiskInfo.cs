namespace ITMultiTool.Models;

/// <summary>
/// One volume from DiskService. Sizes are in bytes; the GB figures use 1024^3, as the
/// sanitization certificate does.
/// </summary>
public class DiskInfo
{
    private const double BytesPerGb = 1073741824.0;

    public string DriveLetter { get; set; } = string.Empty;
    public string VolumeLabel { get; set; } = string.Empty;
    public string FileSystem { get; set; } = "Unknown";
    public long TotalBytes { get; set; }
    public long FreeBytes { get; set; }
    public string BitLockerStatus { get; set; } = "Unknown";
    public string SmartHealthStatus { get; set; } = "Unknown";
    public bool IsRemovable { get; set; }

    public string DisplayName => string.IsNullOrEmpty(VolumeLabel) ? DriveLetter : $"{DriveLetter} ({VolumeLabel})";
    public double TotalGb => TotalBytes / BytesPerGb;
    public double FreeGb => FreeBytes / BytesPerGb;
    public double UsedGb => (TotalBytes - FreeBytes) / BytesPerGb;
    /// <summary>Zero for a zero-size volume rather than a division by zero.</summary>
    public double UsedPercent => TotalBytes == 0 ? 0 : 100.0 * (TotalBytes - FreeBytes) / TotalBytes;
    public double FreePercent => TotalBytes == 0 ? 0 : 100.0 * FreeBytes / TotalBytes;
    public string SpaceSummary => $"{FreeGb:F1} GB free of {TotalGb:F1} GB";
}

using ITMultiTool.Models;
using Xunit;

namespace ITMultiTool.Tests;

public class ModelRuleTests
{
    [Theory]
    [InlineData(3, 4, 12, "3d 4h 12m")]
    [InlineData(0, 4, 12, "4h 12m")]
    [InlineData(0, 0, 7, "7m")]
    public void FormatTimeSpan_LeavesOutLeadingZeroUnits(int days, int hours, int minutes, string expected)
    {
        Assert.Equal(expected, UptimeInfo.FormatTimeSpan(new TimeSpan(days, hours, minutes, 0)));
    }

    [Fact]
    public void DiskInfo_ZeroSizeVolumeHasZeroPercentages()
    {
        var disk = new DiskInfo { DriveLetter = "E:", TotalBytes = 0, FreeBytes = 0 };

        Assert.Equal(0, disk.UsedPercent);
        Assert.Equal(0, disk.FreePercent);
        Assert.Equal("E:", disk.DisplayName);
    }

    [Fact]
    public void DiskInfo_ComputesGibibytesAndPercentages()
    {
        var disk = new DiskInfo { DriveLetter = "C:", VolumeLabel = "System", TotalBytes = 4L << 30, FreeBytes = 1L << 30 };

        Assert.Equal("C: (System)", disk.DisplayName);
        Assert.Equal(75, disk.UsedPercent);
        Assert.Equal(3, disk.UsedGb);
        Assert.Equal($"{1.0:F1} GB free of {4.0:F1} GB", disk.SpaceSummary);
    }
}

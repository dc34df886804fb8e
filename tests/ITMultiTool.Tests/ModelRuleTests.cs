/*
 * Checks two model rules: uptime text as days, hours and minutes, and zero percentages for a disk
 * whose total size is zero.
 */
using ITMultiTool.Models;
using Xunit;

namespace ITMultiTool.Tests;

public class ModelRuleTests
{
    [Fact]
    public void FormatTimeSpan_ShowsDaysHoursAndMinutes()
    {
        Assert.Equal("3d 4h 12m", UptimeInfo.FormatTimeSpan(new TimeSpan(3, 4, 12, 0)));
    }

    [Fact]
    public void DiskInfo_ZeroSizeVolumeHasZeroPercentages()
    {
        var disk = new DiskInfo { DriveLetter = "E:", TotalBytes = 0, FreeBytes = 0 };

        Assert.Equal(0, disk.UsedPercent);
        Assert.Equal(0, disk.FreePercent);
        Assert.Equal("E:", disk.DisplayName);
    }
}

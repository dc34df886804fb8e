/*
 * Tests uptime reporting: kernel uptime when no restart comes from the event log, and the true
 * uptime Tick derives from a given last full restart.
 */
using ITMultiTool.Models;
using ITMultiTool.Services;
using Xunit;

namespace ITMultiTool.Tests;

public class UptimeTests
{
    [Fact]
    public void GetUptimeInfo_WithoutTheEventLog_KeepsKernelUptimeAndLeavesTheRestartUnknown()
    {
        var info = new UptimeService().GetUptimeInfo();

        Assert.True(info.KernelSessionUptime > TimeSpan.Zero);
        // The test expects these fixed texts whenever no restart can be read from the event log,
        // while kernel uptime stays positive.
        Assert.Equal("Unknown — could not determine last full restart from the event log", info.LastFullRestartDisplay);
        Assert.Equal("Unknown", info.TrueUptimeDisplay);
    }

    /// <summary>
    /// 303 minutes gives 5h 3m; -60 puts the restart an hour in the future, and the expected 0 and
    /// '0m' mean Tick clamps that negative span to zero. The int cast drops the seconds that pass
    /// before Tick runs.
    /// </summary>
    [Theory]
    [InlineData(303, 303, "5h 3m")]
    [InlineData(-60, 0, "0m")]
    public void Tick_MeasuresTrueUptimeFromTheLastFullRestart(int restartMinutesAgo, int expectedMinutes, string expectedDisplay)
    {
        var info = new UptimeInfo { LastFullRestart = DateTime.Now.AddMinutes(-restartMinutesAgo) };

        new UptimeService().Tick(info);

        Assert.Equal(expectedMinutes, (int)info.TrueUptime!.Value.TotalMinutes);
        Assert.Equal(expectedDisplay, info.TrueUptimeDisplay);
    }
}

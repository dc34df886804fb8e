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
}

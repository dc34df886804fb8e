/*
 * Checks QuickActionService's failure paths: a blank adapter name is refused with a message, and a
 * command that cannot start gives a failed result with exit code -1.
 */
using ITMultiTool.Services;
using Xunit;

namespace ITMultiTool.Tests;

public class QuickActionTests
{
    [Fact]
    public async Task RestartAdapter_WithoutAName_IsRefusedBeforeAnyCommand()
    {
        // A name of only whitespace counts as no name.
        var result = await new QuickActionService().RestartAdapterAsync("  ");

        Assert.False(result.Success);
        Assert.Equal("No adapter selected.", result.Message);
    }

    /// <summary>ipconfig.exe does not exist on Linux, so the command cannot start.</summary>
    [Fact]
    public async Task FlushDns_WhenTheCommandCannotStart_ReturnsAFailedResult()
    {
        var result = await new QuickActionService().FlushDnsAsync();

        Assert.False(result.Success);
        Assert.Equal(-1, result.ExitCode);
        Assert.StartsWith("Failed to run ipconfig.exe", result.Message);
    }
}

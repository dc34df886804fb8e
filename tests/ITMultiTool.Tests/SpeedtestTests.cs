/*
 * Runs the Tools tab's speed test through SpeedtestService against a script placed at the CLI
 * path. Covers a saved result, clearing history, cancelling and non-JSON output. Dispose deletes
 * the script after each test.
 */
using System.Diagnostics;
using ITMultiTool.Services;
using ITMultiTool.ViewModels;
using Xunit;

namespace ITMultiTool.Tests;

/// <summary>
/// The speed test job runs through the real SpeedtestService against a stand-in CLI written
/// where the service looks for it (beside the program), since the real CLI reaches the internet.
/// </summary>
[Collection(SettingsTests.Collection)]
public class SpeedtestTests : IDisposable
{
    /// <summary>
    /// The test expects these bandwidths as 100 and 20 Mbps, matching 12,500,000 × 8 / 1,000,000
    /// and 2,500,000 × 8 / 1,000,000.
    /// </summary>
    private const string SampleJson =
        "{\"ping\":{\"jitter\":1.5,\"latency\":12.25},\"download\":{\"bandwidth\":12500000},"
        + "\"upload\":{\"bandwidth\":2500000},\"server\":{\"name\":\"Example ISP\",\"location\":\"Springfield\"}}";

    private readonly string _cliPath = Path.Combine(AppContext.BaseDirectory, "speedtest.exe");

    public void Dispose() => File.Delete(_cliPath);

    private static ToolsViewModel CreateToolsTab(ISettingsService settings, List<string> toasts) =>
        new(new QuickActionService(), settings, new NetworkAdapterService(), new SysinternalsService(),
            new SpeedtestService(), toasts.Add, () => { }, () => { }, () => { });

    [Fact]
    public async Task ToolsTab_RunsTheCliSavesTheResultAndClearsTheHistory()
    {
        // The script echoes the JSON as the CLI's output; history is cleared first because other
        // tests in the collection share the settings file.
        TestEnvironment.WriteShellScript(_cliPath, $"echo '{SampleJson}'");
        var settings = new SettingsService();
        settings.ClearSpeedtestHistory();
        var toasts = new List<string>();
        var vm = CreateToolsTab(settings, toasts);

        await vm.RunSpeedtestCommand.ExecuteAsync(null);

        Assert.Single(vm.SpeedtestHistory);
        // A new SettingsService reads the file, showing the result was saved and not only shown;
        // rounding absorbs floating-point error from the Mbps conversion.
        var saved = Assert.Single(new SettingsService().Current.SpeedtestHistory);
        Assert.Equal((100.0, 20.0, 12.25, 1.5, "Example ISP", "Springfield"),
            (Math.Round(saved.DownloadMbps, 6), Math.Round(saved.UploadMbps, 6), saved.PingMs, saved.JitterMs, saved.ServerName, saved.ServerLocation));
        Assert.Contains(toasts, t => t.StartsWith("Speed test: Down 100.0 Mbps"));

        vm.ClearSpeedtestHistoryCommand.Execute(null);

        Assert.Empty(vm.SpeedtestHistory);
        Assert.Empty(new SettingsService().Current.SpeedtestHistory);
    }

    [Fact]
    public async Task ToolsTab_CancelKillsTheCli()
    {
        string pidFile = Path.Combine(TestEnvironment.DataHome, "speedtest.pid");
        // The script writes its own process id and then sleeps, so the test can later check that
        // cancelling ended that process.
        TestEnvironment.WriteShellScript(_cliPath, $"echo $$ > '{pidFile}'\nsleep 30");
        var toasts = new List<string>();
        var vm = CreateToolsTab(new SettingsService(), toasts);

        var run = vm.RunSpeedtestCommand.ExecuteAsync(null);
        // Waiting for the trailing newline avoids reading a half-written id.
        Assert.True(SpinWait.SpinUntil(() => File.Exists(pidFile) && File.ReadAllText(pidFile).EndsWith('\n'), 10_000));
        vm.RunSpeedtestCancelCommand.Execute(null);
        await run;

        int pid = int.Parse(File.ReadAllText(pidFile));
        Assert.True(SpinWait.SpinUntil(() => !IsRunning(pid), 5000));
        // The toast carries the status the tab set; the service's queued progress report may
        // still overwrite the status itself.
        Assert.Equal("Speed test cancelled.", Assert.Single(toasts));
    }

    private static bool IsRunning(int pid)
    {
        try
        {
            // GetProcessById throws ArgumentException once no process has that id, which counts as
            // not running.
            using var process = Process.GetProcessById(pid);
            return !process.HasExited;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    [Fact]
    public void ParseSpeedtestJson_TextThatIsNotJson_GivesNull()
    {
        // Plain text from the CLI must give null, not throw.
        Assert.Null(new SpeedtestService().ParseSpeedtestJson("Speedtest failed: no servers"));
    }
}

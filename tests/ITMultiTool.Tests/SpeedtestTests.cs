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
    private const string SampleJson =
        "{\"ping\":{\"jitter\":1.5,\"latency\":12.25},\"download\":{\"bandwidth\":12500000},"
        + "\"upload\":{\"bandwidth\":2500000},\"server\":{\"name\":\"Example ISP\",\"location\":\"Springfield\"}}";

    private readonly string _cliPath = Path.Combine(AppContext.BaseDirectory, "speedtest.exe");

    private void WriteStandInCli(string body)
    {
        File.WriteAllText(_cliPath, "#!/bin/sh\n" + body + "\n");
        File.SetUnixFileMode(_cliPath, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    public void Dispose() => File.Delete(_cliPath);

    private static ToolsViewModel CreateToolsTab(ISettingsService settings, List<string> toasts) =>
        new(new QuickActionService(), settings, new NetworkAdapterService(), new SysinternalsService(),
            new SpeedtestService(), toasts.Add, () => { }, () => { }, () => { });

    [Fact]
    public async Task ToolsTab_RunsTheCliSavesTheResultAndClearsTheHistory()
    {
        WriteStandInCli($"echo '{SampleJson}'");
        var settings = new SettingsService();
        settings.ClearSpeedtestHistory();
        var toasts = new List<string>();
        var vm = CreateToolsTab(settings, toasts);

        await vm.RunSpeedtestCommand.ExecuteAsync(null);

        var record = Assert.Single(vm.SpeedtestHistory);
        Assert.Equal(100, record.DownloadMbps, 6);
        Assert.Same(record, Assert.Single(settings.Current.SpeedtestHistory));
        Assert.Contains(toasts, t => t.StartsWith("Speed test: Down 100.0 Mbps"));

        vm.ClearSpeedtestHistoryCommand.Execute(null);

        Assert.Empty(vm.SpeedtestHistory);
        Assert.Empty(new SettingsService().Current.SpeedtestHistory);
    }

    [Fact]
    public async Task ToolsTab_CancelStopsTheCliAndKeepsTheHistory()
    {
        WriteStandInCli("sleep 30");
        var settings = new SettingsService();
        settings.ClearSpeedtestHistory();
        var vm = CreateToolsTab(settings, new List<string>());
        var watch = Stopwatch.StartNew();

        var run = vm.RunSpeedtestCommand.ExecuteAsync(null);
        await Task.Delay(300);
        vm.RunSpeedtestCancelCommand.Execute(null);
        await run;

        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(20));
        Assert.Empty(vm.SpeedtestHistory);
        Assert.Empty(settings.Current.SpeedtestHistory);
    }

    [Fact]
    public void ParseSpeedtestJson_ConvertsBandwidthAndReadsTheServer()
    {
        var record = new SpeedtestService().ParseSpeedtestJson(SampleJson);

        Assert.NotNull(record);
        Assert.Equal(100, record.DownloadMbps, 6);
        Assert.Equal(20, record.UploadMbps, 6);
        Assert.Equal(12.25, record.PingMs);
        Assert.Equal(1.5, record.JitterMs);
        Assert.Equal("Example ISP", record.ServerName);
        Assert.Equal("Springfield", record.ServerLocation);
        Assert.Null(new SpeedtestService().ParseSpeedtestJson("Speedtest failed: no servers"));
    }
}

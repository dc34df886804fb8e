/*
 * Checks three things about SettingsService: a save is reloaded from the per-user settings file,
 * an unreadable file gives defaults, and speedtest history is trimmed. The constructor and Dispose
 * both delete the file, so each test starts and ends without it.
 */
using ITMultiTool.Models;
using ITMultiTool.Services;
using Xunit;

namespace ITMultiTool.Tests;

/// <summary>
/// SettingsService keeps one settings file whose path is fixed when its type loads, so every test
/// that creates a SettingsService belongs to this collection and none of them runs in parallel.
/// </summary>
[Collection(Collection)]
public sealed class SettingsTests : IDisposable
{
    public const string Collection = "Settings";

    /// <summary>
    /// Must match the path SettingsService uses, since the tests write and delete this file
    /// directly.
    /// </summary>
    private static readonly string SettingsFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IT Multi-Tool", "settings.json");

    public SettingsTests() => Dispose();

    public void Dispose()
    {
        if (File.Exists(SettingsFile)) File.Delete(SettingsFile);
    }

    [Fact]
    public void Save_IsReadBackByANewInstance()
    {
        var saved = new SettingsService();
        saved.Current.AlwaysOnTop = true;
        saved.Current.MinimizeToTray = true;
        saved.Current.AutoRefreshUptime = false;
        saved.Current.ShowDisconnectedVirtualAdapters = true;
        saved.Current.StartWithWindows = true;
        saved.Current.InternetPingTarget = "127.0.0.1";
        saved.Save();

        // A fresh instance reads the file, so each assertion checks the round trip through disk;
        // several values differ from the defaults checked below.
        var loaded = new SettingsService().Current;

        Assert.True(loaded.AlwaysOnTop);
        Assert.True(loaded.MinimizeToTray);
        Assert.False(loaded.AutoRefreshUptime);
        Assert.True(loaded.ShowDisconnectedVirtualAdapters);
        Assert.True(loaded.StartWithWindows);
        Assert.Equal("127.0.0.1", loaded.InternetPingTarget);
    }

    [Theory]
    [InlineData("{ \"AlwaysOnTop\": tru")]
    [InlineData("null")]
    public void UnreadableFile_GivesDefaults(string content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
        File.WriteAllText(SettingsFile, content);

        var settings = new SettingsService().Current;

        Assert.False(settings.AlwaysOnTop);
        Assert.True(settings.AutoRefreshUptime);
        Assert.Equal("1.1.1.1", settings.InternetPingTarget);
        Assert.Empty(settings.SpeedtestHistory);
    }

    [Fact]
    public void AppendSpeedtestRecord_KeepsTheNewestTenNewestFirst()
    {
        var service = new SettingsService();
        for (int i = 1; i <= 12; i++)
            service.AppendSpeedtestRecord(new SpeedtestRecord { DownloadMbps = i });

        var history = new SettingsService().Current.SpeedtestHistory;

        // After appending 1 through 12, only the last ten remain, newest first: 12, 11, …, 3.
        Assert.Equal(Enumerable.Range(3, 10).Reverse().Select(i => (double)i), history.Select(r => r.DownloadMbps));
    }
}

/*
 * Runs WingetService against a shell script standing in for winget.exe, checking that upgrade rows
 * are read out of console output full of progress noise and that an absent executable is reported
 * as not installed.
 */
using ITMultiTool.Services;
using Xunit;

namespace ITMultiTool.Tests;

/// <summary>
/// The scan runs a stand-in winget.exe written where WingetService looks first, the WindowsApps
/// folder under the tests' local application data; each test removes it, so the tests of this
/// class (which never run in parallel) see it only where they write it.
/// </summary>
public class WingetTests : IDisposable
{
    /// <summary>
    /// On Linux this folder resolves under XDG_DATA_HOME, which the module initializer has already
    /// pointed at the per-process temp folder, so the script never lands in a real profile.
    /// </summary>
    private static readonly string StandInPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "WindowsApps", "winget.exe");

    public void Dispose()
    {
        if (File.Exists(StandInPath)) File.Delete(StandInPath);
    }

    [Fact]
    public async Task ScanUpgradesAsync_ReadsRowsBetweenProgressAndSummary()
    {
        // Spinner frames and the progress bar are split by bare \r, and the header begins after
        // leftover spaces and a \r; only the three lines between the dashed rule and the summary
        // are apps. The Notepad++ row's '< 8.6.0' contains a space and must still come back as one
        // version.
        string output =
            "   - \r   \\ \r  ██████████████████████  1.20 MB / 1.20 MB\r\n" +
            "   \rName                             Id                             Version        Available      Source\r\n" +
            "-----------------------------------------------------------------------------------------------------\r\n" +
            "Microsoft Edge WebView2 Runtime  Microsoft.EdgeWebView2Runtime  120.0.2210.91  121.0.2277.83  winget\r\n" +
            "7-Zip 23.01 (x64)                7zip.7zip                      23.01          24.08          winget\r\n" +
            "Notepad++ (64-bit x64)           Notepad++.Notepad++            < 8.6.0        8.6.9          winget\r\n" +
            "3 upgrades available.\r\n";
        // printf '%s' prints the text verbatim with its \r and \n kept; the output holds no single
        // quote, so the quoting stays intact.
        TestEnvironment.WriteShellScript(StandInPath, "printf '%s' '" + output + "'");

        var result = await new WingetService().ScanUpgradesAsync();

        var apps = result.Apps;
        Assert.Equal(new[] { "Microsoft.EdgeWebView2Runtime", "7zip.7zip", "Notepad++.Notepad++" }, apps.Select(a => a.Id));
        Assert.Equal("Microsoft Edge WebView2 Runtime", apps[0].Name);
        Assert.Equal(("120.0.2210.91", "121.0.2277.83"), (apps[0].InstalledVersion, apps[0].AvailableVersion));
        Assert.Equal(("< 8.6.0", "8.6.9"), (apps[2].InstalledVersion, apps[2].AvailableVersion));
        // The expected status is the service's own wording, not winget's summary line.
        Assert.Equal("3 app upgrades available", result.StatusMessage);
    }

    [Fact]
    public async Task ScanUpgradesAsync_WithoutWinget_ReportsNotInstalled()
    {
        var service = new WingetService();

        var result = await service.ScanUpgradesAsync();

        Assert.False(service.IsInstalled());
        Assert.False(result.IsWingetInstalled);
        Assert.Empty(result.Apps);
    }
}

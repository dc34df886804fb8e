using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using ITMultiTool.Models;

namespace ITMultiTool.Services;

/// <summary>
/// Runs the winget CLI: `winget upgrade` lists what can be upgraded, `winget upgrade --id` applies
/// one upgrade. winget has no machine-readable output for upgrades, so the list is read from its
/// text table.
/// </summary>
public class WingetService : IWingetService
{
    /// <summary>APPINSTALLER_CLI_ERROR_UPDATE_NOT_APPLICABLE (0x8A15002B): nothing newer applies.</summary>
    private const int UpdateNotApplicable = -1978335189;

    /// <summary>APPINSTALLER_CLI_ERROR_NO_APPLICATIONS_FOUND (0x8A150014): nothing matched.</summary>
    private const int NoApplicationsFound = -1978335212;

    public bool IsInstalled() => FindWingetExe() != null;

    public async Task<WingetScanResult> ScanUpgradesAsync(
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        string? exePath = FindWingetExe();
        if (exePath == null)
            return new WingetScanResult { IsWingetInstalled = false, StatusMessage = "winget is not installed on this PC" };

        progress?.Report("Running winget upgrade...");

        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = exePath,
                Arguments = "upgrade --accept-source-agreements --disable-interactivity",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8
            };

            using var process = Process.Start(startInfo);
            if (process == null)
                return new WingetScanResult { StatusMessage = "Winget check failed: winget did not start" };

            // Cancelling kills the whole winget process tree, so no source update keeps running in
            // the background.
            using var _ = cancellationToken.Register(() =>
            {
                try
                {
                    if (!process.HasExited)
                    {
                        process.Kill(entireProcessTree: true);
                    }
                }
                catch { /* ignore */ }
            });

            // Reading output starts before the wait, so a full stdout pipe cannot stall winget.
            var outputTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
            await process.WaitForExitAsync(cancellationToken);
            string output = await outputTask;

            var apps = ParseUpgradeTable(output);
            // An empty table is only "up to date" when winget says so; any other exit code means
            // the list could not be read (a source failed, for instance).
            if (apps.Count == 0 && process.ExitCode is not (0 or UpdateNotApplicable or NoApplicationsFound))
                return new WingetScanResult { StatusMessage = $"Winget check failed (exit code 0x{process.ExitCode:X8})" };

            return new WingetScanResult { Apps = apps, StatusMessage = DescribeUpgrades(apps.Count) };
        }
        catch (OperationCanceledException)
        {
            // A result rather than an exception, so the view model shows the same text its cancel
            // command set instead of reporting a failure.
            return new WingetScanResult { StatusMessage = "Winget scan cancelled." };
        }
        catch (Win32Exception)
        {
            // The alias or PATH entry exists but cannot be started (App Installer removed or
            // broken), which for the user is the same as not installed.
            return new WingetScanResult { IsWingetInstalled = false, StatusMessage = "winget is not installed on this PC" };
        }
        catch (Exception ex)
        {
            return new WingetScanResult { StatusMessage = "Winget check failed: " + ex.Message };
        }
    }

    /// <summary>The scan's status line for the number of upgrades found.</summary>
    private static string DescribeUpgrades(int count) => count switch
    {
        0 => "All apps are up to date",
        1 => "1 app upgrade available",
        _ => $"{count} app upgrades available"
    };

    /// <summary>
    /// Reads the rows of `winget upgrade`'s table. Columns are cut at the header's positions,
    /// since names and versions ("&lt; 1.2") can contain spaces. Progress output before the header
    /// and the summary lines after the rows are skipped; the rows end at the first line that does
    /// not line up with the columns.
    /// </summary>
    private static List<WingetAppItem> ParseUpgradeTable(string output)
    {
        var apps = new List<WingetAppItem>();
        var lines = output.Split('\n').Select(l => l.TrimEnd('\r')).ToList();

        int header = lines.FindIndex(l =>
            l.Contains("Name") && l.Contains(" Id ") && l.Contains(" Version ") && l.Contains(" Available"));
        if (header < 0) return apps;

        // The header often shares its line with the erased spinner or progress bar ("\r", "\b",
        // spaces), so the columns are measured from "Name", where the rows start too.
        string h = lines[header];
        h = h[h.IndexOf("Name")..];
        int idStart = h.IndexOf(" Id ") + 1;
        int versionStart = h.IndexOf(" Version ") + 1;
        int availableStart = h.IndexOf(" Available") + 1;
        int sourceStart = h.IndexOf(" Source");
        sourceStart = sourceStart < 0 ? int.MaxValue : sourceStart + 1;

        foreach (var line in lines.Skip(header + 1))
        {
            string trimmed = line.Trim();
            if (trimmed.Length == 0 || trimmed.All(c => c == '-')) continue;

            // Every row has a space just before each column start and fills the first four
            // columns; summary text such as "3 upgrades available." does neither, which ends the
            // table.
            if (!IsColumnStart(line, idStart) || !IsColumnStart(line, versionStart) || !IsColumnStart(line, availableStart))
                break;

            var app = new WingetAppItem
            {
                Name = Cell(line, 0, idStart),
                Id = Cell(line, idStart, versionStart),
                InstalledVersion = Cell(line, versionStart, availableStart),
                AvailableVersion = Cell(line, availableStart, sourceStart)
            };
            if (app.Name.Length == 0 || app.Id.Length == 0 || app.Id.Contains(' ')
                || app.InstalledVersion.Length == 0 || app.AvailableVersion.Length == 0)
                break;
            apps.Add(app);
        }
        return apps;
    }

    /// <summary>
    /// The token is not used to kill the upgrade: stopping an installer halfway can leave the app
    /// broken, and the view model checks the token between apps, letting the current one finish.
    /// </summary>
    public async Task<WingetItemStatus?> UpdateAppAsync(
        WingetAppItem app,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        progress?.Report($"Updating {app.Name}...");
        WingetItemStatus status;
        try
        {
            string exePath = FindWingetExe() ?? throw new FileNotFoundException("winget.exe");
            var startInfo = new ProcessStartInfo
            {
                FileName = exePath,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            // ArgumentList passes the Id as one argument, so no quoting of it is needed.
            foreach (var arg in new[] { "upgrade", "--id", app.Id, "--exact", "--silent",
                         "--accept-package-agreements", "--accept-source-agreements", "--disable-interactivity" })
                startInfo.ArgumentList.Add(arg);

            using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("winget did not start");
            // The output is drained so a full pipe cannot stall the installer.
            var outputTask = process.StandardOutput.ReadToEndAsync();
            await process.WaitForExitAsync();
            await outputTask;

            status = process.ExitCode switch
            {
                0 => WingetItemStatus.Success,
                UpdateNotApplicable => WingetItemStatus.Skipped,
                _ => WingetItemStatus.Failed
            };
        }
        catch
        {
            status = WingetItemStatus.Failed;
        }
        app.Status = status;
        return status;
    }

    public void OpenAppInstallerStorePage()
    {
        try
        {
            Process.Start(new ProcessStartInfo("ms-windows-store://pdp/?productid=9NBLGGH4NNS1") { UseShellExecute = true });
        }
        catch { /* ignore */ }
    }

    private static bool IsColumnStart(string line, int start) =>
        start >= line.Length || char.IsWhiteSpace(line[start - 1]);

    private static string Cell(string line, int start, int end) =>
        start >= line.Length ? string.Empty : line[start..Math.Min(end, line.Length)].Trim();

    /// <summary>
    /// winget is an App Installer execution alias in the user's WindowsApps folder, which is
    /// normally on PATH but may not be for a process started without the user's environment.
    /// </summary>
    private static string? FindWingetExe()
    {
        string alias = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Microsoft", "WindowsApps", "winget.exe");
        if (File.Exists(alias)) return alias;

        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
                     .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            string candidate = Path.Combine(dir.Trim('"'), "winget.exe");
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }
}

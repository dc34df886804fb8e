/*
 * Reports pending Windows updates and the machine's restart state. SearchUpdatesAsync runs on a
 * thread-pool task. It first fills reboot status and last-check time from registry reads, then
 * creates a Windows Update Agent session through COM late binding and searches either online or
 * the cached catalog, recording the count and titles. A search failure yields a result marked
 * unsuccessful with a null count rather than an exception, and the COM objects are released
 * afterwards. The registry helpers are public and also usable on their own.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using ITMultiTool.Models;
using Microsoft.Win32;

namespace ITMultiTool.Services;

public class WindowsUpdateService : IWindowsUpdateService
{
    public async Task<WindowsUpdateInfo> SearchUpdatesAsync(bool online, IProgress<string>? progress = null, CancellationToken cancellationToken = default)
    {
        return await Task.Run(() =>
        {
            var result = new WindowsUpdateInfo
            {
                ScanType = online ? WindowsUpdateScanType.Online : WindowsUpdateScanType.Cached,
                ScanTimestamp = DateTime.Now
            };

            // Check reboot status first (fast, no network needed)
            var (rebootPending, rebootReason) = CheckRebootPending();
            result.RebootPending = rebootPending;
            result.RebootPendingReason = rebootReason;
            // A null flag means the registry read failed, so the display shows "Unknown" rather
            // than "No".
            result.RebootPendingDisplay = rebootPending == true
                ? $"Yes ({rebootReason})"
                : rebootPending == false ? "No" : "Unknown";

            // Get last check time from registry
            result.LastCheckTime = GetLastCheckTime();

            // Declared outside the try so the finally block can release whichever objects were
            // created before a failure.
            dynamic? session = null;
            dynamic? searcher = null;

            try
            {
                progress?.Report(online ? "Connecting to Windows Update online..." : "Checking cached Windows Updates...");

                var sessionType = Type.GetTypeFromProgID("Microsoft.Update.Session");
                if (sessionType == null)
                    return WindowsUpdateInfo.CreateUnknown("Windows Update Agent COM service is not registered.");

                session = Activator.CreateInstance(sessionType)!;
                if (session == null)
                    return WindowsUpdateInfo.CreateUnknown("Could not initialize Windows Update session.");

                searcher = session.CreateUpdateSearcher();
                searcher.Online = online;

                // Cancellation is checked only here; the token is not passed to Search, so a
                // cancel after this point waits for the search to finish.
                if (cancellationToken.IsCancellationRequested)
                    return WindowsUpdateInfo.CreateUnknown("Scan cancelled by user.");

                progress?.Report(online ? "Scanning for online updates..." : "Reading cached update catalog...");

                // IsInstalled = 0 and Type = 'Software' gives us pending installable updates
                dynamic searchResult = searcher.Search("IsInstalled=0 and Type='Software' and IsHidden=0");

                // Count and display are set before the title loop, so a failure while enumerating
                // lets the catch overwrite them. Example: 1 gives "1 update pending", 3 gives "3
                // updates pending".
                int count = (int)searchResult.Updates.Count;
                result.PendingCount = count;
                result.IsSuccess = true;
                result.PendingDisplay = $"{count} {(count == 1 ? "update" : "updates")} pending";

                // Get update titles
                foreach (var update in searchResult.Updates)
                {
                    // A null title gets a placeholder so the list keeps one entry per update.
                    string title = update.Title?.ToString() ?? "Unknown update";
                    result.UpdateTitles.Add(title);
                }
            }
            catch (Exception ex)
            {
                // Reboot and last-check fields set earlier are kept, as are any titles added
                // before the failure.
                result.IsSuccess = false;
                result.PendingCount = null;
                result.PendingDisplay = "Unknown — Windows did not report a reliable count.";
                result.ErrorMessage = ex.Message;
            }
            finally
            {
                if (searcher != null)
                {
                    // Release failures are swallowed so cleanup cannot replace the result being
                    // returned; the searcher is released before the session that created it.
                    try { Marshal.ReleaseComObject(searcher); } catch { }
                }
                if (session != null)
                {
                    try { Marshal.ReleaseComObject(session); } catch { }
                }
            }

            return result;
        }, cancellationToken);
    }

    /// <summary>
    /// Checks three registry markers in order and returns on the first match, so the reason names
    /// only that source. No match gives (false, null); any exception, such as denied access, gives
    /// (null, "Unknown").
    /// </summary>
    public (bool? RebootRequired, string? ReasonKindLabel) CheckRebootPending()
    {
        try
        {
            // Check Component Based Servicing
            using var cbsKey = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending");
            if (cbsKey != null)
                return (true, "Component Based Servicing requires a reboot");

            // Check Windows Update
            using var wuKey = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired");
            if (wuKey != null)
                return (true, "Windows Update requires a restart");

            // Check pending file renames
            using var fileKey = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\Session Manager");
            // The value is read as a multi-string; a value of another type becomes null here and
            // counts as no pending renames.
            var pendingFileOps = fileKey?.GetValue("PendingFileRenameOperations") as string[];
            if (pendingFileOps != null && pendingFileOps.Length > 0)
                return (true, "Pending file rename operations require a restart");

            return (false, null);
        }
        catch
        {
            return (null, "Unknown");
        }
    }

    /// <summary>
    /// Returns the raw LastSuccessTime text, never null: detection results first, then install
    /// results, and "Unknown" when both are empty or missing or the read throws.
    /// </summary>
    public string? GetLastCheckTime()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\Results\Detect");
            var lastCheck = key?.GetValue("LastSuccessTime")?.ToString();
            if (!string.IsNullOrEmpty(lastCheck))
                return lastCheck;

            // Fallback: try Install results
            using var installKey = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\Results\Install");
            lastCheck = installKey?.GetValue("LastSuccessTime")?.ToString();
            return string.IsNullOrEmpty(lastCheck) ? "Unknown" : lastCheck;
        }
        catch
        {
            return "Unknown";
        }
    }

    public void OpenWindowsUpdateSettings()
    {
        try
        {
            // Shell execution is needed for the ms-settings URI to be resolved; failures are
            // ignored.
            Process.Start(new ProcessStartInfo("ms-settings:windowsupdate") { UseShellExecute = true });
        }
        catch { /* ignore */ }
    }
}

/*
 * Builds inventories of installed programs and driver packages on a background task, and opens the
 * matching Windows consoles. Programs come from three Uninstall registry keys in a fixed order:
 * the 64-bit machine view, the 32-bit machine view, then the current user. They are filtered and
 * de-duplicated by name and version, so the first view that lists a pair wins. Drivers come from
 * running pnputil /enum-drivers and parsing its text output, where each "Published Name" line
 * starts a new record. Errors in a registry key, a hive or the process launch are swallowed, so
 * callers get partial or empty lists instead of exceptions.
 */
using ITMultiTool.Models;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace ITMultiTool.Services;

public class InventoryService : IInventoryService
{
    public Task<List<InstalledProgramItem>> GetInstalledProgramsAsync()
    {
        return Task.Run(() =>
        {
            // Keys are compared case-insensitively, so "App|1.0" and "app|1.0" collapse into one
            // entry.
            var programMap = new Dictionary<string, InstalledProgramItem>(StringComparer.OrdinalIgnoreCase);

            // Query registry paths: 64-bit, 32-bit, and Current User
            var registryPaths = new[]
            {
                (Hive: RegistryHive.LocalMachine, View: RegistryView.Registry64, Path: @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", Arch: "64-bit"),
                (Hive: RegistryHive.LocalMachine, View: RegistryView.Registry32, Path: @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", Arch: "32-bit"),
                (Hive: RegistryHive.CurrentUser, View: RegistryView.Default, Path: @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", Arch: "User")
            };

            // The order of registryPaths matters because de-duplication keeps the first hit. A
            // program listed in both machine views therefore reports Architecture "64-bit".
            foreach (var path in registryPaths)
            {
                try
                {
                    using var baseKey = RegistryKey.OpenBaseKey(path.Hive, path.View);
                    using var uninstallKey = baseKey.OpenSubKey(path.Path);
                    // A view that lacks the Uninstall key is skipped instead of failing the whole
                    // scan.
                    if (uninstallKey == null) continue;

                    foreach (var subKeyName in uninstallKey.GetSubKeyNames())
                    {
                        try
                        {
                            using var subKey = uninstallKey.OpenSubKey(subKeyName);
                            if (subKey == null) continue;

                            // DisplayName is required for valid entries
                            object? displayNameObj = subKey.GetValue("DisplayName");
                            string? displayName = displayNameObj?.ToString()?.Trim();
                            if (string.IsNullOrEmpty(displayName)) continue;

                            // Skip system components and uninstaller updates
                            object? systemComponent = subKey.GetValue("SystemComponent");
                            // Only a boxed int equal to 1 hides the entry, which matches a DWORD
                            // value. A string value of "1" would not match and the entry is kept.
                            if (systemComponent is int sc && sc == 1) continue;

                            object? parentKeyName = subKey.GetValue("ParentKeyName");
                            // Any non-empty ParentKeyName marks the entry as attached to another
                            // product, and such entries are dropped.
                            if (!string.IsNullOrEmpty(parentKeyName?.ToString())) continue;

                            // A missing value becomes "Unknown" here. A value that is present but
                            // blank trims to "" and is replaced only when the item is built. The
                            // map key below uses this variable as it stands, so a missing version
                            // keys as "Name|Unknown" while a blank one keys as "Name|".
                            string version = subKey.GetValue("DisplayVersion")?.ToString()?.Trim() ?? "Unknown";
                            string publisher = subKey.GetValue("Publisher")?.ToString()?.Trim() ?? "Unknown";
                            string installDate = subKey.GetValue("InstallDate")?.ToString()?.Trim() ?? "Unknown";
                            string uninstallString = subKey.GetValue("UninstallString")?.ToString()?.Trim() ?? string.Empty;

                            // Format InstallDate from YYYYMMDD to YYYY-MM-DD
                            if (installDate.Length == 8 && int.TryParse(installDate, out _))
                            {
                                // Eight digits are split 4-2-2 and joined with hyphens. Values of
                                // any other length, or ones int.TryParse rejects, pass through
                                // unchanged.
                                installDate = $"{installDate.Substring(0, 4)}-{installDate.Substring(4, 2)}-{installDate.Substring(6, 2)}";
                            }

                            var item = new InstalledProgramItem
                            {
                                DisplayName = displayName,
                                Version = string.IsNullOrEmpty(version) ? "Unknown" : version,
                                Publisher = string.IsNullOrEmpty(publisher) ? "Unknown" : publisher,
                                InstallDate = string.IsNullOrEmpty(installDate) ? "Unknown" : installDate,
                                UninstallString = uninstallString,
                                Architecture = path.Arch
                            };

                            // De-duplicate based on DisplayName + Version composite key
                            string mapKey = $"{displayName}|{version}";
                            // First entry wins. Later views never overwrite an earlier view's
                            // Architecture or UninstallString for the same name and version.
                            if (!programMap.ContainsKey(mapKey))
                            {
                                programMap[mapKey] = item;
                            }
                        }
                        catch
                        {
                            // Ignore single key parsing error and continue
                        }
                    }
                }
                catch
                {
                    // Ignore single hive access error and continue
                }
            }

            // The result is ordered by name case-insensitively, independent of which hive each
            // entry came from.
            return programMap.Values.OrderBy(p => p.DisplayName, StringComparer.OrdinalIgnoreCase).ToList();
        });
    }

    /// <summary>
    /// Runs pnputil and turns its block-structured text into one InstalledDriverItem per "Published
    /// Name" block. If the process cannot start, it returns an empty list.
    /// </summary>
    public Task<List<InstalledDriverItem>> GetInstalledDriversAsync()
    {
        return Task.Run(() =>
        {
            var results = new List<InstalledDriverItem>();

            try
            {
                var startInfo = new ProcessStartInfo
                {
                    FileName = "pnputil.exe",
                    Arguments = "/enum-drivers",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    StandardOutputEncoding = Encoding.UTF8
                };

                using var process = Process.Start(startInfo);
                if (process != null)
                {
                    // All of standard output is read before waiting. The 5-second limit therefore
                    // only bounds the wait after the output stream has closed, not the read
                    // itself.
                    string output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit(5000); // 5 seconds maximum timeout

                    // Parse pnputil output structure 
                    var lines = output.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
                    // Stays null until the first "Published Name" line, so any header text before
                    // it is ignored.
                    InstalledDriverItem? currentDriver = null;

                    foreach (var rawLine in lines)
                    {
                        string line = rawLine.Trim();
                        if (line.StartsWith("Published Name", StringComparison.OrdinalIgnoreCase))
                        {
                            // A new header closes the previous record. Records whose PublishedName
                            // came back blank are discarded.
                            if (currentDriver != null && !string.IsNullOrEmpty(currentDriver.PublishedName))
                            {
                                results.Add(currentDriver);
                            }
                            currentDriver = new InstalledDriverItem
                            {
                                PublishedName = GetValueAfterColon(line)
                            };
                        }
                        else if (currentDriver != null)
                        {
                            // Lines are matched by the English label prefix after trimming. Any
                            // line that matches none of these labels is ignored.
                            if (line.StartsWith("Original Name", StringComparison.OrdinalIgnoreCase))
                            {
                                currentDriver.OriginalName = GetValueAfterColon(line);
                            }
                            else if (line.StartsWith("Provider Name", StringComparison.OrdinalIgnoreCase))
                            {
                                currentDriver.ProviderName = GetValueAfterColon(line);
                            }
                            else if (line.StartsWith("Class Name", StringComparison.OrdinalIgnoreCase))
                            {
                                currentDriver.ClassName = GetValueAfterColon(line);
                            }
                            else if (line.StartsWith("Driver Version", StringComparison.OrdinalIgnoreCase))
                            {
                                currentDriver.DriverVersion = GetValueAfterColon(line);
                            }
                            else if (line.StartsWith("Driver Date", StringComparison.OrdinalIgnoreCase))
                            {
                                currentDriver.DriverDate = GetValueAfterColon(line);
                            }
                            else if (line.StartsWith("Signer Name", StringComparison.OrdinalIgnoreCase))
                            {
                                // Any signer text counts as signed, except the blank value and
                                // the "Unknown" returned for it.
                                currentDriver.IsSigned = GetValueAfterColon(line) is not ("" or "Unknown");
                            }
                        }
                    }

                    // The last block has no following header to close it, so it is added here.
                    if (currentDriver != null && !string.IsNullOrEmpty(currentDriver.PublishedName))
                    {
                        results.Add(currentDriver);
                    }
                }
            }
            catch
            {
                // Suppress and return results parsed so far on process error
            }

            return results
                .OrderBy(d => d.ClassName)
                .ThenBy(d => d.ProviderName)
                .ThenBy(d => d.PublishedName)
                .ToList();
        });
    }

    /// <summary>
    /// Returns the trimmed text after the first colon. For example, "Class Name:   Display" gives
    /// "Display". With no colon, or a colon as the last character, it returns "Unknown". A colon
    /// followed only by spaces returns "", which is why the callers test for both "" and "Unknown".
    /// </summary>
    private static string GetValueAfterColon(string line)
    {
        int colonIdx = line.IndexOf(':');
        if (colonIdx < 0 || colonIdx >= line.Length - 1) return "Unknown";
        return line.Substring(colonIdx + 1).Trim();
    }

    /// <summary>
    /// Opens Programs and Features through the shell. A launch failure is silently ignored.
    /// </summary>
    public void OpenInstalledAppsSettings()
    {
        try
        {
            // Launch classic Windows Control Panel "Programs and Features"
            Process.Start(new ProcessStartInfo("appwiz.cpl") { UseShellExecute = true });
        }
        catch
        {
            // Suppress launch error
        }
    }

    /// <summary>
    /// Opens Device Manager through the shell. Errors are ignored, as in OpenInstalledAppsSettings.
    /// </summary>
    public void OpenDeviceManager()
    {
        try
        {
            // Launch Microsoft Management Console for Device Manager
            Process.Start(new ProcessStartInfo("devmgmt.msc") { UseShellExecute = true });
        }
        catch
        {
            // Suppress error
        }
    }
}

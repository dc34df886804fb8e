/*
 * Manages a per-user Windows autostart entry by writing or deleting one value under the current
 * user's Run registry key. All failures are swallowed: IsRegistered reports false and SetStartup
 * does nothing. SyncWithCurrentPath rewrites the entry with the current executable path, but only
 * when an entry already exists.
 */
using System;
using System.Diagnostics;
using Microsoft.Win32;

namespace ITMultiTool.Services
{
    public class StartupRegistrationService : IStartupRegistrationService
    {
        private const string RunRegistrySubKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string ValueName = "ITMultiTool";

        public bool IsRegistered()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RunRegistrySubKey, writable: false);
                // Any value counts as registered, whatever path it holds.
                return key?.GetValue(ValueName) != null;
            }
            catch
            {
                return false;
            }
        }

        public void SetStartup(bool enable)
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RunRegistrySubKey, writable: true);
                if (key == null) return;

                if (enable)
                {
                    // Environment.ProcessPath is tried first, and the main module's file name is
                    // used only when it is null.
                    string? exePath = Environment.ProcessPath
                                      ?? Process.GetCurrentProcess().MainModule?.FileName;
                    if (!string.IsNullOrEmpty(exePath))
                    {
                        // Quoted so that a path containing spaces starts as one command.
                        key.SetValue(ValueName, $"\"{exePath}\"");
                    }
                }
                else
                {
                    // Removing an absent value is not an error.
                    key.DeleteValue(ValueName, throwOnMissingValue: false);
                }
            }
            catch
            {
                // Silent fail
            }
        }

        public void SyncWithCurrentPath()
        {
            // If already registered, update path to handle portable folder moves / version updates
            if (IsRegistered())
            {
                SetStartup(true);
            }
        }
    }
}

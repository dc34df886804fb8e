/*
 * Backs a tools page and exposes each action as a generated command. The actions include system
 * repair commands, network quick actions, a locked-handle finder, a binary signature scanner,
 * Sysmon checks and a speed test CLI whose history is kept in settings. Results go into observable
 * status properties that the view binds to, and short messages go out through the injected toast
 * callback. The constructor loads adapters, Sysmon state and speed test history immediately, so
 * every injected service must be usable at construction. Flush DNS, release/renew and restart
 * adapter share IsActionRunning so they cannot overlap; the SFC, DISM, spooler and update-cache
 * actions neither read nor set it.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ITMultiTool.Services;
using ITMultiTool.Models;
using ITMultiTool.Helpers;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace ITMultiTool.ViewModels
{
    public partial class ToolsViewModel : ObservableObject
    {
        private readonly IQuickActionService _quickActionService;
        private readonly ISettingsService _settingsService;
        private readonly INetworkAdapterService _adapterService;
        private readonly ISysinternalsService _sysinternalsService;
        private readonly ISpeedtestService _speedtestService;
        /// <summary>
        /// Callback the commands use to show a short toast message instead of a dialog.
        /// </summary>
        private readonly Action<string> _toastNotifier;
        /// <summary>
        /// Host-supplied actions that the RunNetworkTestsShortcut, CopyAll and Export commands
        /// invoke unchanged; nothing here depends on what they do.
        /// </summary>
        private readonly Action _runNetworkTestsShortcut;
        private readonly Action _copyAllAction;
        private readonly Action _exportAction;

        /// <summary>
        /// Adapter names offered for selection; LoadAdapters rebuilds it and leaves out blank
        /// names.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<string> _activeAdapters = new();

        /// <summary>
        /// Adapter targeted by release/renew and restart; LoadAdapters preselects the adapter
        /// holding the primary local IP when it can find one.
        /// </summary>
        [ObservableProperty]
        private string? _selectedAdapter;

        /// <summary>
        /// Set while Flush DNS, Release/Renew or Restart Adapter is awaiting its service; each of
        /// those returns at once while it is true.
        /// </summary>
        [ObservableProperty]
        private bool _isActionRunning;

        /// <summary>
        /// Wall-clock time (HH:mm:ss) of the last action, shown as an em dash until one runs.
        /// </summary>
        [ObservableProperty]
        private string _lastActionTimestamp = "—";

        [ObservableProperty]
        private string _lastActionResult = "—";

        [ObservableProperty]
        private string _lastActionMessage = "No actions run yet.";

        // Sysinternals Handle.exe Locked File Scanner
        [ObservableProperty]
        private string _lockedFilePath = string.Empty;

        /// <summary>
        /// True while FindLocksAsync awaits the service; its finally block resets it even when the
        /// scan throws.
        /// </summary>
        [ObservableProperty]
        private bool _isSearchingHandles;

        /// <summary>
        /// Results of the latest handle scan; emptied at the start of every scan, so a scan that
        /// throws leaves it empty.
        /// </summary>
        public ObservableCollection<LockedHandleInfo> LockedHandles { get; } = new();

        [ObservableProperty]
        private string _handleSearchStatus = "Ready to inspect locked file or folder.";

        // Sysinternals Sigcheck Binary Analyzer
        [ObservableProperty]
        private string _scanFilePath = string.Empty;

        /// <summary>
        /// True while ScanBinaryAsync awaits the service; reset in its finally block.
        /// </summary>
        [ObservableProperty]
        private bool _isScanningBinary;

        /// <summary>
        /// Latest sigcheck result; a scan that throws leaves the previous result in place.
        /// </summary>
        [ObservableProperty]
        private SigcheckResult? _currentSigcheck;

        [ObservableProperty]
        private string _sigcheckStatus = "Ready to verify digital signatures and hashes.";

        // Sysinternals Sysmon & SYSTEM Shell Monitor
        [ObservableProperty]
        private bool _isSysmonRunning;

        // Speed test CLI
        [ObservableProperty]
        private string _speedtestStatus = "Ready to run the speed test CLI.";

        /// <summary>
        /// The settings' history, newest first; rebuilt after each run or clear.
        /// </summary>
        public ObservableCollection<SpeedtestRecord> SpeedtestHistory { get; } = new();

        /// <summary>
        /// All dependencies are stored before the three load calls below, because those calls read
        /// the fields.
        /// </summary>
        public ToolsViewModel(IQuickActionService quickActionService, ISettingsService settingsService, INetworkAdapterService adapterService, ISysinternalsService sysinternalsService, ISpeedtestService speedtestService, Action<string> toastNotifier, Action runNetworkTestsShortcut, Action copyAllAction, Action exportAction)
        {
            _quickActionService = quickActionService;
            _settingsService = settingsService;
            _adapterService = adapterService;
            _sysinternalsService = sysinternalsService;
            _speedtestService = speedtestService;
            _toastNotifier = toastNotifier;
            _runNetworkTestsShortcut = runNetworkTestsShortcut;
            _copyAllAction = copyAllAction;
            _exportAction = exportAction;

            // LoadAdapters swallows its own errors, but CheckSysmonStatus and LoadSpeedtestHistory
            // do not, so a throwing service there throws out of the constructor.
            LoadAdapters();
            CheckSysmonStatus();
            LoadSpeedtestHistory();
        }

        /// <summary>
        /// Runs the speed test CLI; the generated cancel command stops it. Without the CLI its
        /// download page is opened instead.
        /// </summary>
        [RelayCommand(IncludeCancelCommand = true)]
        public async Task RunSpeedtestAsync(CancellationToken cancellationToken)
        {
            // Without the CLI the method returns before any progress or record handling, so
            // history is left unchanged.
            if (!_speedtestService.IsCliInstalled())
            {
                _speedtestService.OpenDownloadPage();
                SpeedtestStatus = "Speed test CLI not installed.";
                _toastNotifier("Speed test CLI not found — opening its download page");
                return;
            }

            // Progress<string> posts each message to the context it was created on, so status text
            // updates arrive there rather than on the service's thread.
            var progress = new Progress<string>(msg => SpeedtestStatus = msg);
            var record = await _speedtestService.RunSpeedtestAsync(progress, cancellationToken);
            // A null record means no result; whether the token was cancelled at this point picks
            // the "cancelled" or "failed" wording.
            if (record == null)
            {
                SpeedtestStatus = cancellationToken.IsCancellationRequested ? "Speed test cancelled." : "Speed test failed.";
                _toastNotifier(SpeedtestStatus);
                return;
            }

            // The record is persisted through settings first and the bound list is then rebuilt
            // from settings, so the view always shows what settings holds.
            _settingsService.AppendSpeedtestRecord(record);
            LoadSpeedtestHistory();
            // F1 and F0 round for display: 95.27 down, 10.04 up and 12.6 ping give "Down 95.3
            // Mbps, Up 10.0 Mbps, Ping 13 ms".
            SpeedtestStatus = $"Down {record.DownloadMbps:F1} Mbps, Up {record.UploadMbps:F1} Mbps, Ping {record.PingMs:F0} ms";
            _toastNotifier($"Speed test: {SpeedtestStatus}");
        }

        [RelayCommand]
        public void ClearSpeedtestHistory()
        {
            _settingsService.ClearSpeedtestHistory();
            LoadSpeedtestHistory();
        }

        /// <summary>
        /// Copies settings' history into the bound collection in its stored order; clearing first
        /// keeps repeated calls from duplicating entries.
        /// </summary>
        private void LoadSpeedtestHistory()
        {
            SpeedtestHistory.Clear();
            foreach (var record in _settingsService.Current.SpeedtestHistory)
                SpeedtestHistory.Add(record);
        }

        [RelayCommand]
        public void OpenWebSpeedtest(string? url)
        {
            // A null or empty parameter falls back to the public speed test site.
            if (string.IsNullOrEmpty(url))
                url = "https://www.speedtest.net";

            try
            {
                // UseShellExecute hands the URL to the shell, which opens it in the default
                // browser instead of trying to run it as an executable.
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
                _toastNotifier("Opening Speedtest in browser...");
            }
            catch (Exception ex)
            {
                _toastNotifier($"Could not open browser: {ex.Message}");
            }
        }

        [RelayCommand]
        public async Task RunSfcScanAsync()
        {
            // Confirmation comes first; answering No returns without touching any of the
            // last-action fields.
            var result = System.Windows.MessageBox.Show(
                "This will launch Windows System File Checker (SFC /scannow) in an elevated console to verify and repair system files.\n\nDo you want to proceed?",
                "System File Checker",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question);

            if (result != System.Windows.MessageBoxResult.Yes) return;

            // Only the message is set before the await; result and timestamp change once the
            // elevated run returns.
            LastActionMessage = "Running System File Checker (SFC)...";
            try
            {
                // With cmd's single &, the second command runs after the first whatever its
                // result, so "pause" keeps the elevated console open to show the sfc output.
                var cmdResult = await ElevatedRunner.RunElevatedAsync("cmd.exe", "/c sfc /scannow & pause");
                LastActionResult = cmdResult.Success ? "Success" : "Failed";
                LastActionTimestamp = DateTime.Now.ToString("HH:mm:ss");
                LastActionMessage = cmdResult.Success ? "SFC Completed successfully." : cmdResult.Message;
                _toastNotifier(LastActionMessage);
            }
            catch (Exception ex)
            {
                // On an exception the timestamp is left as it was and no toast is shown, unlike
                // the success and failure paths.
                LastActionResult = "Failed";
                LastActionMessage = ex.Message;
            }
        }

        [RelayCommand]
        public async Task RunDismRestoreHealthAsync()
        {
            var result = System.Windows.MessageBox.Show(
                "This will run Deployment Image Servicing and Management (DISM /Online /Cleanup-Image /RestoreHealth) in an elevated console to repair the Windows component store.\n\nDo you want to proceed?",
                "DISM Component Store Repair",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question);

            if (result != System.Windows.MessageBoxResult.Yes) return;

            // Same confirm, run, report pattern as the SFC command, with only the command line and
            // wording changed.
            LastActionMessage = "Running DISM Component Repair...";
            try
            {
                // The trailing pause again keeps the elevated console open after DISM finishes.
                var cmdResult = await ElevatedRunner.RunElevatedAsync("cmd.exe", "/c dism /Online /Cleanup-Image /RestoreHealth & pause");
                LastActionResult = cmdResult.Success ? "Success" : "Failed";
                LastActionTimestamp = DateTime.Now.ToString("HH:mm:ss");
                LastActionMessage = cmdResult.Success ? "DISM Repair Completed." : cmdResult.Message;
                _toastNotifier(LastActionMessage);
            }
            catch (Exception ex)
            {
                LastActionResult = "Failed";
                LastActionMessage = ex.Message;
            }
        }

        [RelayCommand]
        public async Task ResetPrintSpoolerAsync()
        {
            var result = System.Windows.MessageBox.Show(
                "This will stop the Print Spooler service, purge all stuck print jobs from spool directory, and restart the spooler.\n\nDo you want to proceed?",
                "Reset Print Spooler",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question);

            if (result != System.Windows.MessageBoxResult.Yes) return;

            LastActionMessage = "Purging Print Spooler...";
            try
            {
                // Steps joined with single & run in order regardless of each one's exit code, so
                // the spooler start is attempted even if the stop or delete fails. %systemroot% is
                // expanded by cmd, and del's /Q, /F and /S mean no prompt, include read-only files
                // and recurse into subfolders.
                string args = "/c net stop spooler & del /Q /F /S \"%systemroot%\\System32\\Spool\\Printers\\*.*\" & net start spooler";
                var cmdResult = await ElevatedRunner.RunElevatedAsync("cmd.exe", args);
                LastActionResult = cmdResult.Success ? "Success" : "Failed";
                LastActionTimestamp = DateTime.Now.ToString("HH:mm:ss");
                LastActionMessage = cmdResult.Success ? "Print Spooler cleared and restarted." : cmdResult.Message;
                _toastNotifier(LastActionMessage);
            }
            catch (Exception ex)
            {
                LastActionResult = "Failed";
                LastActionMessage = ex.Message;
            }
        }

        [RelayCommand]
        public async Task ResetWindowsUpdateCacheAsync()
        {
            var result = System.Windows.MessageBox.Show(
                "This will stop Windows Update services, clear the downloaded update cache folder (SoftwareDistribution\\Download), and restart update services.\n\nDo you want to proceed?",
                "Reset Windows Update Cache",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question);

            if (result != System.Windows.MessageBoxResult.Yes) return;

            LastActionMessage = "Resetting Windows Update Cache...";
            try
            {
                // wuauserv is stopped before bits and started after it, so the cache delete runs
                // with both services stopped; every step runs even if an earlier one fails.
                string args = "/c net stop wuauserv & net stop bits & del /Q /F /S \"%systemroot%\\SoftwareDistribution\\Download\\*.*\" & net start bits & net start wuauserv";
                var cmdResult = await ElevatedRunner.RunElevatedAsync("cmd.exe", args);
                LastActionResult = cmdResult.Success ? "Success" : "Failed";
                LastActionTimestamp = DateTime.Now.ToString("HH:mm:ss");
                LastActionMessage = cmdResult.Success ? "Windows Update cache reset successfully." : cmdResult.Message;
                _toastNotifier(LastActionMessage);
            }
            catch (Exception ex)
            {
                LastActionResult = "Failed";
                LastActionMessage = ex.Message;
            }
        }

        [RelayCommand]
        public void LaunchAdminTool(string? tool)
        {
            // A null or empty tool does nothing and shows no toast.
            if (string.IsNullOrEmpty(tool)) return;
            try
            {
                // The tool string goes to the shell as a file name, so anything the shell can open
                // or resolve by name can be launched this way.
                Process.Start(new ProcessStartInfo { FileName = tool, UseShellExecute = true });
                _toastNotifier($"Launched {tool}");
            }
            catch (Exception ex)
            {
                _toastNotifier($"Failed to launch {tool}: {ex.Message}");
            }
        }

        /// <summary>
        /// Public so the view can refresh the list. Any exception, including from the service call,
        /// is swallowed and leaves the current state.
        /// </summary>
        public void LoadAdapters()
        {
            try
            {
                // The full list is kept for choosing the primary adapter, even for adapters whose
                // blank names are left out of ActiveAdapters.
                var adapters = _adapterService.GetAllAdapters();
                // Clearing happens only after the service call succeeds, so a failed fetch keeps
                // the previous list.
                ActiveAdapters.Clear();
                
                foreach (var adapter in adapters)
                {
                    if (!string.IsNullOrWhiteSpace(adapter.Name))
                    {
                        ActiveAdapters.Add(adapter.Name);
                    }
                }

                // Selection cascade: first the adapter whose IPv4 list contains the primary IP,
                // then the first adapter that is up and not virtual, then the first adapter of any
                // kind. If primaryIp is empty the first test matches nothing and the cascade moves
                // on.
                var primaryIp = _adapterService.GetPrimaryLocalIp(adapters);
                var primaryAdapter = adapters.FirstOrDefault(a => !string.IsNullOrEmpty(primaryIp) && a.IPv4Addresses.Contains(primaryIp))
                    ?? adapters.FirstOrDefault(a => a.IsUp && !a.IsVirtual)
                    ?? adapters.FirstOrDefault();

                // A found adapter with a name always overrides the current selection.
                if (primaryAdapter != null && !string.IsNullOrEmpty(primaryAdapter.Name))
                {
                    SelectedAdapter = primaryAdapter.Name;
                }
                else if (ActiveAdapters.Count > 0 && string.IsNullOrEmpty(SelectedAdapter))
                {
                    // Reached when there are no adapters (the list is then empty as well) or when
                    // the chosen adapter has no name; a non-empty existing selection is kept.
                    SelectedAdapter = ActiveAdapters[0];
                }
            }
            catch
            {
                // Silently fallback if adapter list fetch fails
            }
        }

        [RelayCommand]
        public async Task FlushDnsAsync()
        {
            // Checked before the dialog, so a second click during a running action shows no
            // prompt.
            if (IsActionRunning) return;

            var result = System.Windows.MessageBox.Show(
                "This clears the local DNS cache. It will not disconnect you.\n\nDo you want to proceed?",
                "Confirm Flush DNS",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question);

            if (result != System.Windows.MessageBoxResult.Yes) return;

            IsActionRunning = true;
            // The timestamp records when the action starts, not when it finishes.
            LastActionTimestamp = DateTime.Now.ToString("HH:mm:ss");

            try
            {
                // Here the message comes straight from the service result, whether the flush
                // succeeded or failed.
                var cmdResult = await _quickActionService.FlushDnsAsync();
                LastActionResult = cmdResult.Success ? "Success" : "Failed";
                LastActionMessage = cmdResult.Message;
                _toastNotifier(cmdResult.Success ? "DNS Resolver Cache flushed" : "Flush DNS failed");
            }
            catch (Exception ex)
            {
                LastActionResult = "Failed";
                LastActionMessage = ex.Message;
            }
            finally
            {
                IsActionRunning = false;
            }
        }

        [RelayCommand]
        public async Task ReleaseRenewIpAsync()
        {
            if (IsActionRunning) return;

            var result = System.Windows.MessageBox.Show(
                "This will briefly disconnect this PC from the network while it gets a new address.\n\nDo you want to proceed?",
                "Confirm Release / Renew IP",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning);

            if (result != System.Windows.MessageBoxResult.Yes) return;

            IsActionRunning = true;
            LastActionTimestamp = DateTime.Now.ToString("HH:mm:ss");

            try
            {
                // With no adapter selected an empty string is passed; what that means is left to
                // the quick action service.
                var cmdResult = await _quickActionService.ReleaseRenewIpAsync(SelectedAdapter ?? "");
                // An exit code equal to ElevatedRunner.ErrorCancelled is reported as "Cancelled"
                // instead of "Failed". Success is tested first, so a successful result never shows
                // as cancelled.
                LastActionResult = cmdResult.Success ? "Success" : (cmdResult.ExitCode == ElevatedRunner.ErrorCancelled ? "Cancelled" : "Failed");
                LastActionMessage = cmdResult.Message;
                _toastNotifier(cmdResult.Success ? "IP address released & renewed" : (cmdResult.ExitCode == ElevatedRunner.ErrorCancelled ? "Action cancelled" : "Release/Renew failed"));
            }
            catch (Exception ex)
            {
                LastActionResult = "Failed";
                LastActionMessage = ex.Message;
            }
            finally
            {
                IsActionRunning = false;
            }
        }

        [RelayCommand]
        public async Task RestartAdapterAsync()
        {
            if (IsActionRunning) return;
            // Restarting needs a specific adapter, so a missing selection ends with an information
            // box before any confirmation.
            if (string.IsNullOrWhiteSpace(SelectedAdapter))
            {
                System.Windows.MessageBox.Show(
                    "Please select an adapter to restart.",
                    "No Adapter Selected",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
                return;
            }

            var result = System.Windows.MessageBox.Show(
                $"This will disable and re-enable '{SelectedAdapter}'. You will briefly lose network on that adapter.\n\nDo you want to proceed?",
                "Confirm Restart Adapter",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning);

            if (result != System.Windows.MessageBoxResult.Yes) return;

            // Set only after both checks and the confirmation pass, so an early return never
            // leaves the flag stuck on.
            IsActionRunning = true;
            LastActionTimestamp = DateTime.Now.ToString("HH:mm:ss");

            try
            {
                var cmdResult = await _quickActionService.RestartAdapterAsync(SelectedAdapter);
                // The same three-way outcome mapping as release/renew: Success, Cancelled or
                // Failed.
                LastActionResult = cmdResult.Success ? "Success" : (cmdResult.ExitCode == ElevatedRunner.ErrorCancelled ? "Cancelled" : "Failed");
                LastActionMessage = cmdResult.Message;
                _toastNotifier(cmdResult.Success ? $"Adapter '{SelectedAdapter}' restarted" : (cmdResult.ExitCode == ElevatedRunner.ErrorCancelled ? "Action cancelled" : "Restart adapter failed"));
            }
            catch (Exception ex)
            {
                LastActionResult = "Failed";
                LastActionMessage = ex.Message;
            }
            finally
            {
                IsActionRunning = false;
            }
        }

        [RelayCommand]
        public void CopyAll()
        {
            // Each of these three commands only invokes the matching host callback.
            _copyAllAction();
        }

        [RelayCommand]
        public void Export()
        {
            _exportAction();
        }

        [RelayCommand]
        public void RunNetworkTestsShortcut()
        {
            _runNetworkTestsShortcut();
        }

        // -------------------------------------------------------------------------
        // Handle.exe: Locked File / Folder Inspector
        // -------------------------------------------------------------------------

        [RelayCommand]
        public void BrowseLockedFile()
        {
            // CheckFileExists makes the dialog itself refuse a path that does not exist.
            var dialog = new OpenFileDialog
            {
                Title = "Select Locked File to Inspect",
                Filter = "All Files (*.*)|*.*",
                CheckFileExists = true
            };

            if (dialog.ShowDialog() == true)
            {
                LockedFilePath = dialog.FileName;
                // The scan task is not awaited, so the browse command returns while FindLocksAsync
                // runs on and reports through its own status and toast.
                FindLocksAsync();
            }
        }

        [RelayCommand]
        public async Task FindLocksAsync()
        {
            // An empty path only sets the status; the previous results and the searching flag are
            // left as they were.
            if (string.IsNullOrWhiteSpace(LockedFilePath))
            {
                HandleSearchStatus = "Please specify a file or folder path.";
                return;
            }

            IsSearchingHandles = true;
            HandleSearchStatus = $"Scanning kernel handles for: {Path.GetFileName(LockedFilePath)}...";
            // Cleared before the await so stale rows never show beside a new scan's status text.
            LockedHandles.Clear();

            try
            {
                // Rows are added one at a time into the bound collection, which raises a change
                // event for each.
                var handles = await _sysinternalsService.FindLockedHandlesAsync(LockedFilePath);
                foreach (var h in handles)
                {
                    LockedHandles.Add(h);
                }

                // The count is read from the collection after filling, so an empty result from the
                // service gives the "no locks" message.
                if (LockedHandles.Count == 0)
                {
                    HandleSearchStatus = "No active locks found holding this file.";
                    _toastNotifier("No locking processes found.");
                }
                else
                {
                    HandleSearchStatus = $"Found {LockedHandles.Count} locking process handle(s).";
                    _toastNotifier($"Found {LockedHandles.Count} locking process(es).");
                }
            }
            catch (Exception ex)
            {
                // Errors only update the status line; no toast is shown.
                HandleSearchStatus = $"Error scanning handles: {ex.Message}";
            }
            finally
            {
                IsSearchingHandles = false;
            }
        }

        [RelayCommand]
        public async Task KillLockingProcessAsync(LockedHandleInfo? handle)
        {
            // A null handle parameter ends the command silently.
            if (handle == null) return;

            var result = System.Windows.MessageBox.Show(
                $"Are you sure you want to terminate process '{handle.ProcessName}' (PID: {handle.ProcessId}) to unlock the file?\n\nAny unsaved data in that process will be lost.",
                "Kill Locking Process",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning);

            if (result != System.Windows.MessageBoxResult.Yes) return;

            // The service reports success as a bool; failure only produces a toast suggesting
            // missing privileges.
            var success = await _sysinternalsService.KillProcessAsync(handle.ProcessId);
            if (success)
            {
                _toastNotifier($"Terminated {handle.ProcessName} (PID: {handle.ProcessId})");
                // Awaiting the re-scan refreshes the list for the current LockedFilePath, so a
                // killed process drops out if its handle is gone.
                await FindLocksAsync(); // Re-scan after kill
            }
            else
            {
                _toastNotifier($"Failed to terminate PID {handle.ProcessId}. May require higher privileges.");
            }
        }

        // -------------------------------------------------------------------------
        // Sigcheck: Binary Signature & Hash Analyzer
        // -------------------------------------------------------------------------

        [RelayCommand]
        public void BrowseBinaryFile()
        {
            // The first filter limits the dialog to common binary types; the second allows any
            // file.
            var dialog = new OpenFileDialog
            {
                Title = "Select Binary to Inspect",
                Filter = "Executables & Binaries (*.exe;*.dll;*.sys;*.msi)|*.exe;*.dll;*.sys;*.msi|All Files (*.*)|*.*",
                CheckFileExists = true
            };

            if (dialog.ShowDialog() == true)
            {
                ScanFilePath = dialog.FileName;
                // Not awaited, as with BrowseLockedFile; ScanBinaryAsync reports progress and
                // errors through its own status text.
                ScanBinaryAsync();
            }
        }

        [RelayCommand]
        public async Task ScanBinaryAsync()
        {
            // An empty path only sets the status and keeps the previous result.
            if (string.IsNullOrWhiteSpace(ScanFilePath))
            {
                SigcheckStatus = "Please specify a binary file path.";
                return;
            }

            IsScanningBinary = true;
            SigcheckStatus = $"Analyzing signature & hashes for {Path.GetFileName(ScanFilePath)}...";

            try
            {
                // The new result replaces CurrentSigcheck only when the call returns; the status
                // and toast then read its Verified value.
                var result = await _sysinternalsService.ScanBinaryAsync(ScanFilePath);
                CurrentSigcheck = result;
                SigcheckStatus = $"Analysis complete: {CurrentSigcheck.Verified}";
                _toastNotifier($"Analyzed {CurrentSigcheck.FileName}: {CurrentSigcheck.Verified}");
            }
            catch (Exception ex)
            {
                // Errors only update the status line; no toast is shown.
                SigcheckStatus = $"Error analyzing binary: {ex.Message}";
            }
            finally
            {
                IsScanningBinary = false;
            }
        }

        [RelayCommand]
        public void CopyHash(string? hash)
        {
            // An empty or null hash does nothing.
            if (string.IsNullOrEmpty(hash)) return;

            // The toast appears only when TrySetText reports success; a failed copy shows no
            // message.
            if (ClipboardHelper.TrySetText(hash))
            {
                _toastNotifier("Copied hash to clipboard.");
            }
        }

        // -------------------------------------------------------------------------
        // Sysmon & PsExec: High-Privilege Process Monitor
        // -------------------------------------------------------------------------

        [RelayCommand]
        public void LaunchSystemCmd()
        {
            try
            {
                // Any exception from the service becomes a failure toast instead of propagating to
                // the view.
                _sysinternalsService.LaunchPsexecSystemShell();
                _toastNotifier("Launched elevated NT AUTHORITY\\SYSTEM shell via PsExec");
            }
            catch (Exception ex)
            {
                _toastNotifier($"Failed to launch SYSTEM shell: {ex.Message}");
            }
        }

        [RelayCommand]
        public void CheckSysmonStatus()
        {
            // Reads the state once; running the command again refreshes it, as nothing here polls.
            IsSysmonRunning = _sysinternalsService.IsSysmonRunning();
        }

        [RelayCommand]
        public void OpenSysmonLog()
        {
            try
            {
                // Exceptions from the service become a toast, matching LaunchSystemCmd.
                _sysinternalsService.OpenSysmonEventLog();
                _toastNotifier("Opening Sysmon Event Viewer Log...");
            }
            catch (Exception ex)
            {
                _toastNotifier($"Could not open Event Viewer: {ex.Message}");
            }
        }
    }
}

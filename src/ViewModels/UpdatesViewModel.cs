/*
 * Runs two separate checks for an updates panel: a Windows Update search, either cached or online,
 * and a winget upgrade scan, and it also runs winget updates for one app or for all listed apps.
 * Each check gets its own CancellationTokenSource, stopwatch and one-second DispatcherTimer, and
 * it runs the service call in Task.Run. Results come back through the dispatcher and are dropped
 * if that check's token was cancelled by then. The constructor reads whether winget is present,
 * then starts a cached Windows Update scan through LoadInitialData. Updates run after a Yes/No
 * dialog, and results are passed to the toast callback.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ITMultiTool.Helpers;
using ITMultiTool.Models;
using ITMultiTool.Services;

namespace ITMultiTool.ViewModels;

public partial class UpdatesViewModel : ObservableObject
{
    private readonly IWindowsUpdateService _updateService;
    private readonly IHardwareService _hardwareService;
    private readonly IWingetService _wingetService;
    private readonly Action<string> _toastNotifier;
    /// <summary>
    /// Replaced on every RunScan. Only the newest source is uncancelled, and CancelScan cancels it.
    /// </summary>
    private CancellationTokenSource? _scanCts;
    private CancellationTokenSource? _wingetScanCts;
    /// <summary>
    /// A new source is created for each update-all run. The loop checks its token between apps.
    /// </summary>
    private CancellationTokenSource? _wingetUpdateCts;
    private readonly System.Diagnostics.Stopwatch _stopwatch = new();
    private readonly System.Diagnostics.Stopwatch _wingetStopwatch = new();
    private readonly DispatcherTimer _elapsedTimer;
    private readonly DispatcherTimer _wingetElapsedTimer;
    /// <summary>
    /// Set by RunScan so that the shared elapsed-timer tick can choose the cached or online
    /// wording.
    /// </summary>
    private bool _isOnlineScan;

    /// <summary>
    /// The CommunityToolkit source generator turns each [ObservableProperty] field into a public
    /// property, such as OsSummary, that raises change notifications. Bindings and the code below
    /// use those properties.
    /// </summary>
    [ObservableProperty]
    private string _osSummary = "Loading OS info...";

    [ObservableProperty]
    private WindowsUpdateInfo _updateInfo = new();

    [ObservableProperty]
    private bool _isScanning;

    [ObservableProperty]
    private string _scanStatusText = string.Empty;

    // Winget state
    public ObservableCollection<WingetAppItem> WingetApps { get; } = new();

    [ObservableProperty]
    private bool _isWingetScanning;

    [ObservableProperty]
    private string _wingetScanStatusText = "Not checked (click to check)";

    [ObservableProperty]
    private bool _isWingetUpdating;

    [ObservableProperty]
    private string _wingetUpdateProgressText = string.Empty;

    /// <summary>
    /// Starts as true but is overwritten in the constructor by IsInstalled(), and later by each
    /// completed winget scan result.
    /// </summary>
    [ObservableProperty]
    private bool _isWingetInstalled = true;

    /// <summary>
    /// Recomputed only when a scan result is applied, as WingetApps.Count &gt; 0.
    /// </summary>
    [ObservableProperty]
    private bool _hasWingetApps;

    public UpdatesViewModel(
        IWindowsUpdateService updateService,
        IHardwareService hardwareService,
        IWingetService wingetService,
        Action<string> toastNotifier)
    {
        _updateService = updateService;
        _hardwareService = hardwareService;
        _wingetService = wingetService;
        _toastNotifier = toastNotifier;
        // A DispatcherTimer ticks on the dispatcher of the thread that creates it, so the ticks
        // rewrite status text on that thread.
        _elapsedTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _elapsedTimer.Tick += (s, e) =>
        {
            // The timer runs for both kinds of scan, so the text names the one in flight.
            if (IsScanning)
                ScanStatusText = _isOnlineScan
                    ? $"Scanning online ({_stopwatch.Elapsed.TotalSeconds:F0}s elapsed)..."
                    : $"Checking cached Windows Updates ({_stopwatch.Elapsed.TotalSeconds:F0}s elapsed)...";
        };
        _wingetElapsedTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _wingetElapsedTimer.Tick += (s, e) =>
        {
            if (IsWingetScanning)
                WingetScanStatusText = $"Checking winget ({_wingetStopwatch.Elapsed.TotalSeconds:F0}s elapsed)...";
        };
        // Read before LoadInitialData so that the winget status text is already set when the panel
        // first appears.
        IsWingetInstalled = _wingetService.IsInstalled();
        if (!IsWingetInstalled)
            WingetScanStatusText = "winget is not installed on this PC";
        // Starts a cached scan right away. Constructing the view model therefore already starts a
        // background search.
        LoadInitialData();
    }

    /// <summary>
    /// Calling this again restarts the cached scan, and RunScan cancels whatever scan is running,
    /// including an online one.
    /// </summary>
    public void LoadInitialData()
    {
        var os = _hardwareService.GetOsVersionInfo();
        OsSummary = os.Summary;
        // Auto-check pending cached updates on load, so the panel isn't empty
        // until you remember to click "Check for Updates".
        RunScan(false);
    }

    [RelayCommand]
    public void CheckOnline()
    {
        // Ignores repeated clicks during a scan. LoadInitialData has no such guard.
        if (IsScanning) return;
        RunScan(true);
    }

    [RelayCommand]
    public void CancelScan()
    {
        // The background block returns early once its token is cancelled, so the flags, stopwatch
        // and timer must be reset here or the panel would stay in the scanning state.
        if (_scanCts != null && !_scanCts.IsCancellationRequested)
        {
            _scanCts.Cancel();
            ScanStatusText = "Scan cancelled.";
            IsScanning = false;
            _stopwatch.Stop();
            _elapsedTimer.Stop();
        }
    }

    [RelayCommand]
    public void OpenWindowsUpdateSettings()
    {
        _updateService.OpenWindowsUpdateSettings();
    }

    [RelayCommand]
    public void CheckWinget()
    {
        if (IsWingetScanning || IsWingetUpdating) return;
        if (!IsWingetInstalled)
        {
            WingetScanStatusText = "winget is not installed on this PC";
            return;
        }

        // CheckWinget returns while a scan is running, so this mainly releases a source that
        // CancelWingetScan already cancelled.
        _wingetScanCts?.Cancel();
        _wingetScanCts = new CancellationTokenSource();
        var token = _wingetScanCts.Token;

        IsWingetScanning = true;
        _wingetStopwatch.Restart();
        _wingetElapsedTimer.Start();
        WingetScanStatusText = "Checking winget…";

        // Progress<T> captures the SynchronizationContext of the thread that creates it, so
        // service messages are posted back to update WingetScanStatusText.
        var progress = new Progress<string>(msg => WingetScanStatusText = msg);
        // The task is discarded, so faults must be handled inside. Passing the token also stops
        // the task from starting if it is cancelled first.
        _ = Task.Run(async () =>
        {
            try
            {
                var result = await _wingetService.ScanUpgradesAsync(progress, token);
                // Invoke blocks the pool thread until the UI has applied the result, so the
                // stopwatch and timer stop in the same dispatcher turn as the list refresh. A
                // cancelled check applies nothing, so it cannot overwrite a newer check's state.
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    if (token.IsCancellationRequested) return;
                    // Clear and re-add replaces the whole list with the new result instead of
                    // merging it.
                    WingetApps.Clear();
                    foreach (var app in result.Apps)
                        WingetApps.Add(app);
                    HasWingetApps = WingetApps.Count > 0;
                    IsWingetInstalled = result.IsWingetInstalled;
                    IsWingetScanning = false;
                    _wingetStopwatch.Stop();
                    _wingetElapsedTimer.Stop();
                    WingetScanStatusText = result.StatusMessage;
                    _toastNotifier(result.StatusMessage);
                });
            }
            catch (Exception ex)
            {
                // A cancellation exception from the service also lands here, but the token check
                // below then skips it, so no failure text overwrites "Winget scan cancelled."
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    if (token.IsCancellationRequested) return;
                    IsWingetScanning = false;
                    _wingetStopwatch.Stop();
                    _wingetElapsedTimer.Stop();
                    WingetScanStatusText = "Winget check failed — " + ex.Message;
                });
            }
        }, token);
    }

    [RelayCommand]
    public void CancelWingetScan()
    {
        // Mirrors CancelScan: the late result will be ignored, so the UI state is reset
        // immediately.
        if (_wingetScanCts != null && !_wingetScanCts.IsCancellationRequested)
        {
            _wingetScanCts.Cancel();
            WingetScanStatusText = "Winget scan cancelled.";
            IsWingetScanning = false;
            _wingetStopwatch.Stop();
            _wingetElapsedTimer.Stop();
        }
    }

    [RelayCommand]
    public async Task UpdateAllWingetAsync()
    {
        // An empty list returns before the confirmation, so the dialog never offers to update
        // nothing. A running check would clear WingetApps while the loop enumerates it.
        if (IsWingetUpdating || IsWingetScanning || WingetApps.Count == 0) return;

        var result = MessageBox.Show(
            "This will update all apps listed above via winget. Apps may close while they update, and some may ask for admin permission. This can take several minutes.\n\nDo you want to proceed?",
            "Confirm Winget Update",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes) return;

        IsWingetUpdating = true;
        _wingetUpdateCts = new CancellationTokenSource();
        var token = _wingetUpdateCts.Token;

        int success = 0, failed = 0, skipped = 0;

        try
        {
            // Apps update one at a time. Each await resumes on the caller's context, so status
            // changes and the progress text update between items.
            foreach (var app in WingetApps)
            {
                // Cancellation is checked only between apps. Breaking still falls through to the
                // summary, which then counts only the apps that were processed.
                if (token.IsCancellationRequested) break;
                app.Status = WingetItemStatus.Updating;
                // The position is the number of finished items plus one. For example, after 2
                // successes and 1 skip, the fourth app shows "(4/N)", where N is the list count.
                WingetUpdateProgressText = $"Updating {app.Name} ({success + failed + skipped + 1}/{WingetApps.Count})...";

                var itemResult = await _wingetService.UpdateAppAsync(app, null, token);
                switch (itemResult)
                {
                    case WingetItemStatus.Success: success++; break;
                    case WingetItemStatus.Skipped: skipped++; break;
                    // Every result other than Success or Skipped counts as failed.
                    default: failed++; break;
                }
            }
            WingetUpdateProgressText = $"Completed: {success} updated, {failed} failed, {skipped} skipped";
            _toastNotifier(WingetUpdateProgressText);
        }
        finally
        {
            // Runs even if UpdateAppAsync throws, so the update commands unlock. The summary and
            // toast are then skipped and the exception propagates.
            IsWingetUpdating = false;
        }
    }

    [RelayCommand]
    public async Task UpdateSingleAppAsync(WingetAppItem? app)
    {
        // A null parameter from the binding does nothing, and so does a call while another update
        // holds the flag.
        if (app == null || IsWingetUpdating) return;
        var result = MessageBox.Show(
            $"This will update {app.Name} via winget. The app may close while updating and may request admin permission.\n\nDo you want to proceed?",
            $"Update {app.Name}",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes) return;

        IsWingetUpdating = true;
        app.Status = WingetItemStatus.Updating;
        WingetUpdateProgressText = $"Updating {app.Name}...";

        try
        {
            // The default token cannot be cancelled. The returned status is ignored, and the
            // message below reads app.StatusDisplay after the call instead.
            await _wingetService.UpdateAppAsync(app, null, default);
            WingetUpdateProgressText = $"{app.Name}: {app.StatusDisplay}";
            _toastNotifier($"{app.Name}: {app.StatusDisplay}");
        }
        finally
        {
            IsWingetUpdating = false;
        }
    }

    [RelayCommand]
    public void InstallWinget()
    {
        _wingetService.OpenAppInstallerStorePage();
    }

    private void RunScan(bool online)
    {
        // Cancelling the previous scan first means only the newest token is live. An older search
        // that finishes late finds its token cancelled in the dispatcher block and applies
        // nothing.
        _scanCts?.Cancel();
        _scanCts = new CancellationTokenSource();
        var token = _scanCts.Token;

        IsScanning = true;
        _isOnlineScan = online;
        // Restart resets the elapsed time to zero, so the timer text counts from this scan's
        // start.
        _stopwatch.Restart();
        _elapsedTimer.Start();
        ScanStatusText = online
            ? "Starting online update check..."
            : "Checking cached Windows Updates...";

        var progress = new Progress<string>(msg => ScanStatusText = msg);
        _ = Task.Run(async () =>
        {
            try
            {
                var result = await _updateService.SearchUpdatesAsync(online, progress, token);
                // Invoke runs on the UI thread. If Application.Current is null, the result is
                // silently not applied.
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    if (token.IsCancellationRequested) return;
                    UpdateInfo = result;
                    IsScanning = false;
                    _stopwatch.Stop();
                    _elapsedTimer.Stop();
                    // The timestamp uses 24-hour HH:mm:ss, for example "Last scan: Online at
                    // 14:05:09" when ScanType is "Online".
                    ScanStatusText = $"Last scan: {result.ScanType} at {result.ScanTimestamp:HH:mm:ss}";
                    _toastNotifier(result.PendingDisplay);
                });
            }
            catch (Exception ex)
            {
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    if (token.IsCancellationRequested) return;
                    // A failure replaces UpdateInfo with a CreateUnknown result carrying the
                    // exception message, rather than keeping the last good result.
                    UpdateInfo = WindowsUpdateInfo.CreateUnknown(ex.Message);
                    IsScanning = false;
                    _stopwatch.Stop();
                    _elapsedTimer.Stop();
                    ScanStatusText = "Scan failed.";
                });
            }
        }, token);
    }

    [RelayCommand]
    public void CopyField(string? value)
    {
        // Null or empty values are ignored. The toast appears only when ClipboardHelper reports
        // that the text was set.
        if (string.IsNullOrEmpty(value)) return;
        if (ClipboardHelper.TrySetText(value))
            _toastNotifier($"Copied: {value}");
    }
}

/*
 * Supplies the data behind a specs and uptime view. OS version and uptime are read synchronously,
 * while hardware specs are fetched on a background task and assigned back on the UI dispatcher,
 * with IsLoading covering that gap. A 60-second dispatcher timer advances the existing Uptime
 * object in place. The copy commands write to the clipboard through a helper and report success
 * through the injected toast callback.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ITMultiTool.Helpers;
using ITMultiTool.Models;
using ITMultiTool.Services;

namespace ITMultiTool.ViewModels;

/// <summary>
/// ViewModel for the PC Specs &amp; True Uptime tab. Loads OS/hardware specs and
/// uptime info. The uptime ticker respects the Settings "Auto-refresh uptime"
/// toggle so users can disable background polling.
/// </summary>
public partial class SpecsViewModel : ObservableObject
{
    private readonly IHardwareService _hardwareService;
    private readonly IUptimeService _uptimeService;
    private readonly ISettingsService _settingsService;
    private readonly Action<string> _toastNotifier;
    private readonly DispatcherTimer _uptimeTimer;

    [ObservableProperty]
    private HardwareSpecs _specs = new();

    [ObservableProperty]
    private OsVersionInfo _osInfo = new();

    [ObservableProperty]
    private UptimeInfo _uptime = new();

    [ObservableProperty]
    private bool _isLoading;

    public SpecsViewModel(
        IHardwareService hardwareService,
        IUptimeService uptimeService,
        ISettingsService settingsService,
        Action<string> toastNotifier)
    {
        _hardwareService = hardwareService;
        _uptimeService = uptimeService;
        _settingsService = settingsService;
        _toastNotifier = toastNotifier;

        // The timer keeps running whatever the setting says; AutoRefreshUptime is read on every
        // tick, so a change takes effect at the next tick without restarting the timer.
        _uptimeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
        _uptimeTimer.Tick += (_, _) =>
        {
            if (_settingsService.Current.AutoRefreshUptime)
            {
                // Tick updates the same UptimeInfo instance. Assigning that reference back through
                // the generated setter would compare equal and not notify, so the change is raised
                // explicitly on the next line.
                _uptimeService.Tick(Uptime);
                OnPropertyChanged(nameof(Uptime));
            }
        };
        _uptimeTimer.Start();

        // Gives the first load, so the view has data without any user action.
        LoadSpecs();
    }

    [RelayCommand]
    public void Refresh()
    {
        LoadSpecs();
        // The toast appears at once, before the background hardware fetch has finished.
        _toastNotifier("PC specs & uptime refreshed");
    }

    public void LoadSpecs()
    {
        IsLoading = true;
        OsInfo = _hardwareService.GetOsVersionInfo();
        Uptime = _uptimeService.GetUptimeInfo();

        // The task is discarded so this method returns immediately; Specs keeps its previous value
        // until the dispatcher callback runs.
        _ = Task.Run(async () =>
        {
            var hw = await _hardwareService.GetHardwareSpecsAsync();
            // Specs and IsLoading are set on the UI thread. If Application.Current is null,
            // neither is assigned.
            Application.Current?.Dispatcher.Invoke(() =>
            {
                Specs = hw;
                IsLoading = false;
            });
        });
    }

    [RelayCommand]
    public void CopyField(string? value)
    {
        // A null or empty value copies nothing and shows no toast.
        if (string.IsNullOrEmpty(value)) return;
        // The toast appears only when the helper reports that the copy succeeded.
        if (ClipboardHelper.TrySetText(value))
            _toastNotifier("Copied: " + value);
    }

    [RelayCommand]
    public void CopyAllSpecs()
    {
        StringBuilder sb = new();
        sb.AppendLine("--- PC SPECS ---");
        sb.AppendLine($"OS: {OsInfo.Summary}");
        if (!string.IsNullOrEmpty(OsInfo.InstallDate))
            sb.AppendLine($"Install Date: {OsInfo.InstallDate}");
        sb.AppendLine($"CPU: {Specs.CpuSummary}");
        sb.AppendLine($"RAM: {Specs.RamSummary}");
        // Each GPU gets its own line; an empty list writes no GPU line.
        foreach (var gpu in Specs.Gpus) sb.AppendLine($"GPU: {gpu}");
        sb.AppendLine($"Motherboard: {Specs.Motherboard}");
        sb.AppendLine($"BIOS: {Specs.BiosSummary}");
        sb.AppendLine($"Serial Number: {Specs.SerialNumber}");
        sb.AppendLine($"Security: {Specs.SecuritySummary}");
        // The battery line is written only when a battery is present and its summary is non-empty.
        if (Specs.HasBattery && !string.IsNullOrEmpty(Specs.BatterySummary))
            sb.AppendLine($"Battery Health: {Specs.BatterySummary}");
        sb.AppendLine();
        sb.AppendLine("--- TRUE UPTIME ---");
        sb.AppendLine($"Headline True Uptime: {Uptime.TrueUptimeDisplay}");
        sb.AppendLine($"Last Full Restart: {Uptime.LastFullRestartDisplay}");
        sb.AppendLine($"Kernel Session: {Uptime.KernelSessionDisplay}");
        sb.AppendLine($"Fast Startup: {Uptime.FastStartupStatus}");
        sb.AppendLine($"Last Boot Type: {Uptime.LastBootType}");
        sb.AppendLine($"Last Power-On: {Uptime.LastPowerOnDisplay}");
        if (!string.IsNullOrEmpty(Uptime.FastStartupNote))
            sb.AppendLine(Uptime.FastStartupNote);

        if (ClipboardHelper.TrySetText(sb.ToString()))
            _toastNotifier("All specs & uptime copied to clipboard");
    }
}

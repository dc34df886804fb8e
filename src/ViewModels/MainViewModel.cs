/*
 * Acts as the main window's view model: it shows who and where the machine is (computer name,
 * domain or workgroup, user, local IP), builds the seven tab view models from the injected
 * services and owns the one toast notification they all share. Every tab receives ShowToast as a
 * callback, and ToolsTab also gets RunNetworkTestsShortcut, CopyAll and Export, so its buttons run
 * the same code as the main window's commands. The constructor loads settings, syncs startup
 * registration, reads the identity and then subscribes to network-change events before starting
 * the monitor. GenerateFullReport turns the state the tabs already hold into one text report, used
 * for both the clipboard and file export.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using ITMultiTool.Helpers;
using ITMultiTool.Services;
using ITMultiTool.Views;

namespace ITMultiTool.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private readonly ISettingsService _settingsService;
    private readonly IStartupRegistrationService _startupService;
    private readonly IIdentityService _identityService;
    private readonly INetworkMonitorService _networkMonitorService;
    /// <summary>
    /// One-shot timer that hides the toast: its Tick handler stops it, so it fires once for each
    /// ShowToast call.
    /// </summary>
    private readonly DispatcherTimer _toastTimer;

    [ObservableProperty]
    private int _selectedTabIndex;

    [ObservableProperty]
    private bool _alwaysOnTop;

    // Keep Awake (Caffeine) Toggle Support (System-Wide Prevention)
    [ObservableProperty]
    private bool _isKeepAwakeActive;

    /// <summary>
    /// Toolkit-generated hook that runs whenever IsKeepAwakeActive changes. Combining ES_CONTINUOUS
    /// with the system and display flags keeps both awake until a later call changes the state.
    /// </summary>
    partial void OnIsKeepAwakeActiveChanged(bool value)
    {
        if (value)
        {
            NativeMethods.SetThreadExecutionState(
                NativeMethods.EXECUTION_STATE.ES_SYSTEM_REQUIRED |
                NativeMethods.EXECUTION_STATE.ES_DISPLAY_REQUIRED |
                NativeMethods.EXECUTION_STATE.ES_CONTINUOUS);
            ShowToast("Keep Awake (Caffeine) Enabled: Sleep disabled");
        }
        else
        {
            // Calling with ES_CONTINUOUS alone clears the earlier system and display requirements,
            // which lets Windows sleep normally again.
            NativeMethods.SetThreadExecutionState(NativeMethods.EXECUTION_STATE.ES_CONTINUOUS);
            ShowToast("Keep Awake Disabled: Normal sleep restored");
        }
    }

    public string WindowTitle => "IT Multi-Tool";
    /// <summary>
    /// Computed once, when the object is created. It is passed to the About and Settings windows.
    /// </summary>
    public string Version { get; } = GetVersion();

    // Identity & System Context
    [ObservableProperty]
    private string _computerName = Environment.MachineName;

    [ObservableProperty]
    private string _domainLabel = "Workgroup:";

    /// <summary>
    /// These Environment-based defaults show only until the constructor's RefreshIdentity replaces
    /// them with the identity service's values.
    /// </summary>
    [ObservableProperty]
    private string _domainOrWorkgroup = Environment.UserDomainName;

    [ObservableProperty]
    private string _loggedInUser = $"{Environment.UserDomainName}\\{Environment.UserName}";

    [ObservableProperty]
    private string _primaryIp = "Detecting...";

    [ObservableProperty]
    private string _lastRefreshed = "Just now";

    // Tab Child ViewModels (initialized in constructor)
    public NetworkViewModel NetworkTab { get; }
    public DisksViewModel DisksTab { get; }
    public SpecsViewModel SpecsTab { get; }
    public UpdatesViewModel UpdatesTab { get; }
    public ToolsViewModel ToolsTab { get; }
    public SoftwareAndDriversViewModel SoftwareTab { get; }
    public SanitizerViewModel SanitizerTab { get; }

    // Toast Notifications State
    [ObservableProperty]
    private string _toastMessage = string.Empty;

    [ObservableProperty]
    private bool _isToastVisible;

    public MainViewModel(
        ISettingsService settingsService,
        IStartupRegistrationService startupService,
        IIdentityService identityService,
        IPublicIpService publicIpService,
        IWifiService wifiService,
        INetworkAdapterService adapterService,
        INetworkTestService networkTestService,
        INetworkMonitorService networkMonitorService,
        IDiskService diskService,
        IHardwareService hardwareService,
        IUptimeService uptimeService,
        IWindowsUpdateService updateService,
        IWingetService wingetService,
        IQuickActionService quickActionService,
        IDiskWipeService diskWipeService,
        IInventoryService inventoryService,
        ISysinternalsService sysinternalsService,
        ISpeedtestService speedtestService)
    {
        _settingsService = settingsService;
        _startupService = startupService;
        _identityService = identityService;
        _networkMonitorService = networkMonitorService;

        // Seeded from saved settings here and read again only after the Settings dialog is saved.
        AlwaysOnTop = _settingsService.Current.AlwaysOnTop;

        // The timer is created before the tabs are built, so a tab that calls ShowToast while it
        // is being constructed finds the timer ready.
        _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1500) };
        _toastTimer.Tick += (s, e) =>
        {
            _toastTimer.Stop();
            IsToastVisible = false;
        };

        // Initialize tab view models
        NetworkTab = new NetworkViewModel(identityService, publicIpService, wifiService, adapterService, networkTestService, settingsService, sysinternalsService, ShowToast);
        DisksTab = new DisksViewModel(diskService, ShowToast);
        SpecsTab = new SpecsViewModel(hardwareService, uptimeService, settingsService, ShowToast);
        UpdatesTab = new UpdatesViewModel(updateService, hardwareService, wingetService, ShowToast);
        // Method groups are passed as delegates, so the Tools tab's report and network-test
        // actions call straight into this instance.
        ToolsTab = new ToolsViewModel(quickActionService, settingsService, adapterService, sysinternalsService, speedtestService, ShowToast, RunNetworkTestsShortcut, CopyAll, Export);
        SanitizerTab = new SanitizerViewModel(diskWipeService, ShowToast);
        SoftwareTab = new SoftwareAndDriversViewModel(inventoryService, sysinternalsService, ShowToast);

        // Synchronize startup registration
        _startupService.SyncWithCurrentPath();

        // Initial load of network identity
        RefreshIdentity();

        // Event listening for auto-refresh on network changes
        _networkMonitorService.NetworkChanged += (s, e) =>
        {
            // Invoke runs the refresh synchronously on the UI dispatcher, whatever thread raised
            // the event. The null check skips the refresh when no Application exists.
            Application.Current?.Dispatcher.Invoke(() =>
            {
                RefreshIdentity();
                NetworkTab.LoadAllData(true);
                ShowToast("Network change detected — refreshed");
            });
        };
        // The monitor is started only after the handler is attached, so the first change it
        // reports is not lost.
        _networkMonitorService.Start();
    }

    [RelayCommand]
    public void Refresh()
    {
        // Reloads identity, Network, Disks, Specs and Updates. The Tools, Software and Sanitizer
        // tabs are not reloaded here.
        RefreshIdentity();
        NetworkTab.LoadAllData(true);
        DisksTab.LoadDisks();
        SpecsTab.LoadSpecs();
        UpdatesTab.LoadInitialData();
        ShowToast("Data refreshed");
    }

    private void RefreshIdentity()
    {
        // Overwrites every identity field in one pass and stamps LastRefreshed with local time in
        // yyyy-MM-dd HH:mm:ss format.
        var identity = _identityService.GetIdentitySummary();
        ComputerName = identity.ComputerName;
        DomainLabel = identity.IsDomain ? "Domain:" : "Workgroup:";
        DomainOrWorkgroup = identity.DomainOrWorkgroup;
        LoggedInUser = identity.UserName;
        PrimaryIp = identity.PrimaryLocalIp;
        LastRefreshed = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
    }

    [RelayCommand]
    public void CopyIp()
    {
        var ip = PrimaryIp;
        // When the local IP is empty or one of the placeholder values "Unknown" or "None", the
        // public IP display text is copied instead.
        if (string.IsNullOrEmpty(ip) || ip == "Unknown" || ip == "None")
            ip = NetworkTab.PublicIpDisplay;

        // The toast appears only when the clipboard write succeeds, so a failed copy shows no
        // message.
        if (ClipboardHelper.TrySetText(ip))
            ShowToast($"Copied IP: {ip}");
    }

    [RelayCommand]
    public void CopyComputerName()
    {
        if (ClipboardHelper.TrySetText(ComputerName))
            ShowToast($"Copied PC Name: {ComputerName}");
    }

    [RelayCommand]
    public void CopyDomain()
    {
        if (ClipboardHelper.TrySetText(DomainOrWorkgroup))
            ShowToast($"Copied {DomainLabel} {DomainOrWorkgroup}");
    }

    /// <summary>
    /// Builds the report only from values the tabs already hold and triggers no loading. Sections
    /// whose data was never loaded show whatever defaults the tabs hold.
    /// </summary>
    public string GenerateFullReport()
    {
        var sb = new StringBuilder();
        sb.AppendLine($"IT Multi-Tool report — {ComputerName} — {LastRefreshed}");
        sb.AppendLine($"PC: {ComputerName} | {DomainLabel} {DomainOrWorkgroup}");
        sb.AppendLine($"User: {LoggedInUser}");
        sb.AppendLine($"Primary Local IP: {PrimaryIp}");
        sb.AppendLine($"Public IP: {NetworkTab.PublicIpDisplay}");
        sb.AppendLine(NetworkTab.Wifi.DisplayText);
        sb.AppendLine(NetworkTab.Vpn.DisplayText);
        sb.AppendLine();

        sb.AppendLine("--- NETWORK ADAPTERS ---");
        foreach (var adapter in NetworkTab.DisplayedAdapters)
        {
            sb.AppendLine($"Adapter: {adapter.Name} ({adapter.Description})");
            sb.AppendLine($"  Status: {adapter.Status} | Type: {adapter.TypeDisplay} | MAC: {adapter.MacAddress}");
            // An empty gateway list prints "None", while empty IPv4 or DNS lists print nothing
            // after their labels.
            sb.AppendLine($"  IPv4: {string.Join(", ", adapter.IPv4Addresses)} | Gateway: {(adapter.Gateways.Count > 0 ? string.Join(", ", adapter.Gateways) : "None")} | DNS: {string.Join(", ", adapter.DnsServers)} | Assignment: {adapter.AssignmentMethodDisplay}");
            // Profile and link speed lines are left out when their value is "Unknown".
            if (adapter.ProfileDisplay != "Unknown")
                sb.AppendLine($"  Profile: {adapter.ProfileDisplay}");
            if (adapter.LinkSpeed != "Unknown")
                sb.AppendLine($"  Link Speed: {adapter.LinkSpeed}");
        }
        sb.AppendLine();

        sb.AppendLine("--- DISKS ---");
        // Fixed drives are always listed. The removable heading and its entries appear only when
        // at least one removable drive exists.
        foreach (var drive in DisksTab.FixedDrives)
        {
            sb.AppendLine($"{drive.DisplayName}: {drive.SpaceSummary} | FS: {drive.FileSystem} | BitLocker: {drive.BitLockerStatus}");
        }
        if (DisksTab.RemovableDrives.Count > 0)
        {
            sb.AppendLine("Removable Drives:");
            foreach (var drive in DisksTab.RemovableDrives)
            {
                sb.AppendLine($"{drive.DisplayName}: {drive.SpaceSummary} | FS: {drive.FileSystem} | BitLocker: {drive.BitLockerStatus}");
            }
        }
        sb.AppendLine();

        sb.AppendLine("--- PC SPECS ---");
        sb.AppendLine($"OS: {SpecsTab.OsInfo.Summary}");
        if (!string.IsNullOrEmpty(SpecsTab.OsInfo.InstallDate)) sb.AppendLine($"Install Date: {SpecsTab.OsInfo.InstallDate}");
        sb.AppendLine($"Installed Product Key: {SpecsTab.OsInfo.InstalledProductKey}");
        // The OEM key line is skipped when it holds the exact "not present in BIOS" text.
        if (SpecsTab.OsInfo.OemBiosProductKey != "None (or not present in BIOS)") sb.AppendLine($"OEM BIOS Key: {SpecsTab.OsInfo.OemBiosProductKey}");
        sb.AppendLine($"CPU: {SpecsTab.Specs.CpuSummary}");
        sb.AppendLine($"RAM: {SpecsTab.Specs.RamSummary}");
        foreach (var gpu in SpecsTab.Specs.Gpus)
        {
            sb.AppendLine($"GPU: {gpu}");
        }
        sb.AppendLine($"Motherboard: {SpecsTab.Specs.Motherboard}");
        sb.AppendLine($"BIOS: {SpecsTab.Specs.BiosSummary}");
        sb.AppendLine($"Serial Number: {SpecsTab.Specs.SerialNumber}");
        sb.AppendLine($"Security: {SpecsTab.Specs.SecuritySummary}");
        // The battery line requires both HasBattery and a non-empty summary.
        if (SpecsTab.Specs.HasBattery && !string.IsNullOrEmpty(SpecsTab.Specs.BatterySummary))
            sb.AppendLine($"Battery Health: {SpecsTab.Specs.BatterySummary}");
        sb.AppendLine();

        sb.AppendLine("--- TRUE UPTIME ---");
        sb.AppendLine($"Headline True Uptime: {SpecsTab.Uptime.TrueUptimeDisplay}");
        sb.AppendLine($"Last Full Restart: {SpecsTab.Uptime.LastFullRestartDisplay}");
        sb.AppendLine($"Kernel Session: {SpecsTab.Uptime.KernelSessionDisplay}");
        sb.AppendLine($"Fast Startup: {SpecsTab.Uptime.FastStartupStatus}");
        sb.AppendLine($"Last Boot Type: {SpecsTab.Uptime.LastBootType}");
        sb.AppendLine($"Last Power-On: {SpecsTab.Uptime.LastPowerOnDisplay}");
        if (!string.IsNullOrEmpty(SpecsTab.Uptime.FastStartupNote)) sb.AppendLine(SpecsTab.Uptime.FastStartupNote);
        sb.AppendLine();

        sb.AppendLine("--- WINDOWS UPDATES ---");
        sb.AppendLine($"Pending: {UpdatesTab.UpdateInfo.PendingDisplay}");
        // ScanTimestamp is formatted inline with the same pattern that LastRefreshed uses.
        sb.AppendLine($"Scan Type: {UpdatesTab.UpdateInfo.ScanType} at {UpdatesTab.UpdateInfo.ScanTimestamp:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine($"Reboot Pending: {UpdatesTab.UpdateInfo.RebootPendingDisplay}");
        sb.AppendLine($"Last Check Time: {UpdatesTab.UpdateInfo.LastCheckTime}");
        if (UpdatesTab.UpdateInfo.UpdateTitles.Count > 0)
        {
            sb.AppendLine("Updates:");
            foreach (var title in UpdatesTab.UpdateInfo.UpdateTitles)
            {
                sb.AppendLine($" - {title}");
            }
        }
        sb.AppendLine();

        sb.AppendLine("--- WINGET APP UPDATES ---");
        // Three cases: winget is missing, no upgrades are listed (the scan status text is shown
        // instead), or each app is listed with its installed and available versions.
        if (!UpdatesTab.IsWingetInstalled)
        {
            sb.AppendLine("Winget: not installed");
        }
        else if (UpdatesTab.WingetApps.Count == 0)
        {
            sb.AppendLine($"Winget: {UpdatesTab.WingetScanStatusText}");
        }
        else
        {
            sb.AppendLine($"Winget upgrades available ({UpdatesTab.WingetApps.Count}):");
            foreach (var app in UpdatesTab.WingetApps)
            {
                sb.AppendLine($" - {app.Name} ({app.Id}): {app.InstalledVersion} -> {app.AvailableVersion} [{app.StatusDisplay}]");
            }
        }

        return sb.ToString();
    }

    [RelayCommand]
    public void CopyAll()
    {
        if (ClipboardHelper.TrySetText(GenerateFullReport()))
            ShowToast("Report copied to clipboard");
    }

    [RelayCommand]
    public void Export()
    {
        // The default file name joins the computer name, "-info-" and today's local date in
        // yyyy-MM-dd, ending in .txt.
        var dialog = new SaveFileDialog
        {
            FileName = $"{ComputerName}-info-{DateTime.Now:yyyy-MM-dd}.txt",
            Filter = "Text Documents (*.txt)|*.txt|All Files (*.*)|*.*",
            DefaultExt = ".txt"
        };

        // ShowDialog returns a nullable bool, so comparing with true treats both cancel and null
        // as "do nothing".
        if (dialog.ShowDialog() == true)
        {
            // Exceptions from building the report or writing the file become a toast with the
            // exception message, so the command never throws to the UI.
            try
            {
                var report = GenerateFullReport();
                File.WriteAllText(dialog.FileName, report);
                ShowToast($"Report saved to {Path.GetFileName(dialog.FileName)}");
            }
            catch (Exception ex)
            {
                ShowToast($"Export failed: {ex.Message}");
            }
        }
    }

    // Keyboard Shortcut Triggers
    [RelayCommand]
    public void RunNetworkTestsShortcut()
    {
        // Tab index 0 is selected before the Network tab's RunNetworkTests command is executed.
        SelectedTabIndex = 0;
        NetworkTab.RunNetworkTestsCommand.Execute(null);
    }

    [RelayCommand]
    public void OpenAbout(Window owner)
    {
        // Setting Owner makes the dialog modal to the passed window.
        var about = new AboutWindow(Version) { Owner = owner };
        about.ShowDialog();
    }

    [RelayCommand]
    public void OpenSettings(Window owner)
    {
        var settingsWindow = new SettingsWindow(_settingsService, _startupService, Version) { Owner = owner };
        // Settings are re-read only when the dialog returns true. The tray refresh runs only if
        // the owner is a MainWindow; any other owner skips it.
        if (settingsWindow.ShowDialog() == true)
        {
            AlwaysOnTop = _settingsService.Current.AlwaysOnTop;
            (owner as MainWindow)?.UpdateTrayVisibility();
            ShowToast("Settings saved");
        }
    }

    [RelayCommand]
    public void SwitchTab(object param)
    {
        // Accepts any parameter whose ToString parses as an integer from 0 to 5. For example, the
        // string "3" selects index 3, while "6", "abc" or null leave the selection unchanged.
        if (param != null && int.TryParse(param.ToString(), out int index) && index >= 0 && index <= 5)
        {
            SelectedTabIndex = index;
        }
    }

    /// <summary>
    /// Stop followed by Start restarts the countdown, so every message gets the full 1.5 seconds.
    /// If a second toast arrives 1 second after the first, it stays visible until 1.5 seconds after
    /// the second call.
    /// </summary>
    public void ShowToast(string message)
    {
        ToastMessage = message;
        IsToastVisible = true;
        _toastTimer.Stop();
        _toastTimer.Start();
    }

    private static string GetVersion()
    {
        var assembly = Assembly.GetExecutingAssembly();
        var informationalVersion = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informationalVersion))
        {
            var metadataSeparator = informationalVersion.IndexOf('+');
            return metadataSeparator >= 0 ? informationalVersion[..metadataSeparator] : informationalVersion;
        }

        var version = assembly.GetName().Version;
        return version is null ? "Unknown" : $"{version.Major}.{version.Minor}.{version.Build}";
    }
}

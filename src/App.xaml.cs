using System.Windows;
using ITMultiTool.Services;
using ITMultiTool.ViewModels;
using ITMultiTool.Views;

namespace ITMultiTool;

/// <summary>
/// Start-up: one instance per user, the disclaimer, then every service handed to the main view
/// model. The app shuts down explicitly, so closing the disclaimer does not end it early.
/// </summary>
public partial class App : Application
{
    private SingleInstanceService? _singleInstance;
    private NetworkMonitorService? _networkMonitor;

    private void Application_Startup(object sender, StartupEventArgs e)
    {
        _singleInstance = new SingleInstanceService();
        if (!_singleInstance.IsFirstInstance)
        {
            // A second start only brings the running window to the front.
            _singleInstance.SignalExistingInstance();
            Shutdown();
            return;
        }

        if (new StartupDisclaimerWindow().ShowDialog() != true)
        {
            Shutdown();
            return;
        }

        var settingsService = new SettingsService();
        var adapterService = new NetworkAdapterService();
        _networkMonitor = new NetworkMonitorService();

        var mainViewModel = new MainViewModel(
            settingsService,
            new StartupRegistrationService(),
            new IdentityService(adapterService),
            new PublicIpService(),
            new WifiService(),
            adapterService,
            new NetworkTestService(settingsService),
            _networkMonitor,
            new DiskService(),
            new HardwareService(),
            new UptimeService(),
            new WindowsUpdateService(),
            new WingetService(),
            new QuickActionService(),
            new DiskWipeService(),
            new InventoryService(),
            new SysinternalsService(),
            new SpeedtestService());

        var mainWindow = new MainWindow(mainViewModel, settingsService);
        MainWindow = mainWindow;
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        mainWindow.UpdateTrayVisibility();
        mainWindow.Show();

        _singleInstance.StartListening(() =>
        {
            mainWindow.Show();
            if (mainWindow.WindowState == WindowState.Minimized)
                mainWindow.WindowState = WindowState.Normal;
            mainWindow.Activate();
        });
    }

    private void Application_Exit(object sender, ExitEventArgs e)
    {
        _networkMonitor?.Dispose();
        _singleInstance?.Dispose();
    }
}

using System.Windows;
using ITMultiTool.Services;
using ITMultiTool.ViewModels;

namespace ITMultiTool;

/// <summary>
/// The main window. Its only logic is the tray icon, which WPF lacks, so a Windows Forms
/// NotifyIcon stands in while the MinimizeToTray setting is on.
/// </summary>
public partial class MainWindow : Window
{
    private readonly ISettingsService _settingsService;
    private System.Windows.Forms.NotifyIcon? _trayIcon;

    public MainWindow(MainViewModel viewModel, ISettingsService settingsService)
    {
        InitializeComponent();
        DataContext = viewModel;
        _settingsService = settingsService;
    }

    /// <summary>
    /// Shows or hides the tray icon from the current setting; App calls it at start and
    /// MainViewModel.OpenSettings after a save, so the setting takes effect without a restart.
    /// </summary>
    public void UpdateTrayVisibility()
    {
        if (_trayIcon == null)
        {
            _trayIcon = new System.Windows.Forms.NotifyIcon
            {
                Icon = System.Drawing.SystemIcons.Application,
                Text = "IT Multi-Tool"
            };
            _trayIcon.DoubleClick += (s, e) =>
            {
                Show();
                WindowState = WindowState.Normal;
                Activate();
            };
        }
        _trayIcon.Visible = _settingsService.Current.MinimizeToTray;
    }

    /// <summary>
    /// With the setting on, minimizing hides the window so only the tray icon remains; the setting
    /// is read each time, so turning it off restores the normal taskbar minimize.
    /// </summary>
    protected override void OnStateChanged(EventArgs e)
    {
        base.OnStateChanged(e);
        if (WindowState == WindowState.Minimized && _settingsService.Current.MinimizeToTray)
            Hide();
    }

    /// <summary>
    /// A NotifyIcon left undisposed stays in the tray after the process ends until the mouse
    /// passes over it.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        _trayIcon?.Dispose();
        base.OnClosed(e);
    }
}

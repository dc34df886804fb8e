/*
 * Edits the shared settings object in a modal dialog. The constructor copies its values into
 * checkboxes, and Save writes them back, applies startup registration, and persists. Cancel closes
 * without touching the settings. The dialog also opens the About window with the version string it
 * was given.
 */
using System.Windows;
using ITMultiTool.Models;
using ITMultiTool.Services;

namespace ITMultiTool.Views;

public partial class SettingsWindow : Window
{
    private readonly ISettingsService _settingsService;
    private readonly IStartupRegistrationService _startupService;
    private readonly string _appVersion;

    public SettingsWindow(ISettingsService settingsService, IStartupRegistrationService startupService, string appVersion)
    {
        InitializeComponent();
        _settingsService = settingsService;
        _startupService = startupService;
        _appVersion = appVersion;
        LoadValues();
    }

    private void LoadValues()
    {
        var s = _settingsService.Current;
        AlwaysOnTopCheckBox.IsChecked = s.AlwaysOnTop;
        MinimizeToTrayCheckBox.IsChecked = s.MinimizeToTray;
        AutoRefreshUptimeCheckBox.IsChecked = s.AutoRefreshUptime;
        ShowDisconnectedAdaptersCheckBox.IsChecked = s.ShowDisconnectedVirtualAdapters;
        StartWithWindowsCheckBox.IsChecked = s.StartWithWindows;
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        var s = _settingsService.Current;
        // IsChecked is nullable, and comparing with true turns an indeterminate box into false.
        s.AlwaysOnTop = AlwaysOnTopCheckBox.IsChecked == true;
        s.MinimizeToTray = MinimizeToTrayCheckBox.IsChecked == true;
        s.AutoRefreshUptime = AutoRefreshUptimeCheckBox.IsChecked == true;
        s.ShowDisconnectedVirtualAdapters = ShowDisconnectedAdaptersCheckBox.IsChecked == true;

        bool newStart = StartWithWindowsCheckBox.IsChecked == true;
        s.StartWithWindows = newStart;
        // Startup registration is applied immediately, and settings are persisted only after
        // SetStartup returns.
        _startupService.SetStartup(newStart);

        _settingsService.Save();
        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void AboutButton_Click(object sender, RoutedEventArgs e)
    {
        // Setting Owner ties the About window to this dialog, and ShowDialog blocks until it
        // closes.
        var aboutWin = new AboutWindow(_appVersion) { Owner = this };
        aboutWin.ShowDialog();
    }
}

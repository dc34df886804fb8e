using System.Windows;
using ITMultiTool.Services;
using ITMultiTool.ViewModels;

namespace ITMultiTool;

public partial class MainWindow : Window
{
    private readonly ISettingsService _settingsService;

    public MainWindow(MainViewModel viewModel, ISettingsService settingsService)
    {
        InitializeComponent();
        DataContext = viewModel;
        _settingsService = settingsService;
    }

    public void UpdateTrayVisibility()
    {
    }
}

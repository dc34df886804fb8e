/*
 * A modal disclaimer: Agree returns a true DialogResult, Decline returns false, and both close the
 * window.
 */
using System.Windows;

namespace ITMultiTool.Views;

public partial class StartupDisclaimerWindow : Window
{
    public StartupDisclaimerWindow()
    {
        InitializeComponent();
    }

    private void AgreeButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private void DeclineButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}

/*
 * Window code-behind that shows the given version as "Version …" and closes from its button.
 */
using System.Windows;

namespace ITMultiTool.Views;

public partial class AboutWindow : Window
{
    public AboutWindow(string version)
    {
        InitializeComponent();
        VersionText.Text = $"Version {version}";
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
}

/*
 * Turns clicks on the three target radio buttons into a SelectedTargetMode value on the
 * SanitizerViewModel. If the DataContext is anything else, the clicks do nothing.
 */
using ITMultiTool.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace ITMultiTool.Views;

public partial class SanitizerTabView : UserControl
{
    public SanitizerTabView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Each handler only assigns the mode property; no other state in this view changes.
    /// </summary>
    private void RadioPhysical_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is SanitizerViewModel vm)
        {
            vm.SelectedTargetMode = Models.TargetMode.PhysicalDrive;
        }
    }

    private void RadioPartition_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is SanitizerViewModel vm)
        {
            vm.SelectedTargetMode = Models.TargetMode.Partition;
        }
    }

    private void RadioFile_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is SanitizerViewModel vm)
        {
            vm.SelectedTargetMode = Models.TargetMode.FileFolder;
        }
    }
}

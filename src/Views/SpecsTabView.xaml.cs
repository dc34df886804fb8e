/*
 * Code-behind for a tab view that only loads its XAML.
 */
using System.Windows.Controls;

namespace ITMultiTool.Views;

public partial class SpecsTabView : UserControl
{
    public SpecsTabView()
    {
        InitializeComponent();
    }
}

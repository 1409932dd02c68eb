using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Valdarex.Ui.Core.Views.CostSheets;

namespace Valdarex.WinUI.Views;

/// <summary>XAML code-behind for the CostSheetTagPicker view.</summary>
public sealed partial class CostSheetTagPicker : UserControl
{
    public CostSheetTagPicker()
    {
        this.InitializeComponent();
    }

    private void OnQueryKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != Windows.System.VirtualKey.Enter) return;
        if (DataContext is not CostSheetTagPickerViewModel vm) return;

        // Enter in the query box runs the create command when it is available.
        if (vm.CreateCommand.CanExecute(null))
        {
            vm.CreateCommand.Execute(null);
            e.Handled = true;
        }
    }
}

/*
 * Code-behind for a dialog view that passes a clicked tag element's chip to its view model's
 * toggle command.
 */
using Valdarex.Ui.Core.Views.CostSheets;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.Views;

public sealed partial class PrintCostSheetsDialogView : UserControl
{
    public PrintCostSheetsDialogView()
    {
        InitializeComponent();
    }

    private void OnTagClick(object sender, RoutedEventArgs e)
    {
        // Silently ignores the click unless the view's context is the dialog view model and the
        // sender's context is a chip.
        if (DataContext is PrintCostSheetsDialogViewModel vm
            && sender is FrameworkElement fe
            && fe.DataContext is CostSheetTagChip chip)
        {
            vm.ToggleTagCommand.Execute(chip);
        }
    }
}

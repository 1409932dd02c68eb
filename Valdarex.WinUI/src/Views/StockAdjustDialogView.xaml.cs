/*
 * Code-behind whose constructor builds the control tree declared in the paired XAML markup.
 */
using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.Views;

public sealed partial class StockAdjustDialogView : UserControl
{
    public StockAdjustDialogView()
    {
        // Named elements from the XAML stay null until this call completes.
        InitializeComponent();
    }
}

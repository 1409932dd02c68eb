/*
 * Code-behind that sends each sale row's edit and cancel clicks to the matching command of the
 * view model in DataContext, passing the row read from the clicked element's Tag.
 */
using Valdarex.Ui.Core.Views.Orders;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.Views;

public sealed partial class PosOrdersDrawerView : UserControl
{
    public PosOrdersDrawerView()
    {
        InitializeComponent();
    }

    private PosOrdersDrawerViewModel? Vm => DataContext as PosOrdersDrawerViewModel;

    private static SaleRow? RowOf(object sender) => (sender as FrameworkElement)?.Tag as SaleRow;

    private void OnEdit(object sender, RoutedEventArgs e)
    {
        // With no SaleRow in Tag or no such view model, the click does nothing.
        if (RowOf(sender) is { } row) Vm?.EditCommand.Execute(row);
    }

    private void OnCancelOrder(object sender, RoutedEventArgs e)
    {
        if (RowOf(sender) is { } row) Vm?.CancelOrderCommand.Execute(row);
    }
}

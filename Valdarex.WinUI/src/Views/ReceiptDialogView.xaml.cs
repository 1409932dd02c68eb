/*
 * Gives each payment row's first button the DataContext's public ConfirmPaymentCommand, looked up
 * by reflection, with that row's item as its parameter.
 */
using System.Linq;
using System.Reflection;
using System.Windows.Input;
using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.Views;

public sealed partial class ReceiptDialogView : UserControl
{
    public ReceiptDialogView()
    {
        InitializeComponent();
    }

    private void Payments_ElementPrepared(ItemsRepeater sender, ItemsRepeaterElementPreparedEventArgs args)
    {
        if (args.Element is not StackPanel panel)
        {
            return;
        }

        if (panel.Children.OfType<Button>().FirstOrDefault() is not { } button)
        {
            return;
        }

        // A null DataContext, a missing property or a value that is not an ICommand all leave the
        // button with a null Command.
        button.Command = DataContext?
            .GetType()
            .GetProperty("ConfirmPaymentCommand", BindingFlags.Instance | BindingFlags.Public)?
            .GetValue(DataContext) as ICommand;

        // An index outside the items source gives a null parameter.
        button.CommandParameter = sender.ItemsSourceView is { } source && args.Index >= 0 && args.Index < source.Count
            ? source.GetAt(args.Index)
            : null;
    }
}

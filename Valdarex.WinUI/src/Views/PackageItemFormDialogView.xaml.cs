/*
 * Code-behind for an item form whose Enter key handler in the barcode field runs the data
 * context's lookup command, found by property name through reflection.
 */
using System.Reflection;
using Valdarex.Ui.Core.ViewModels;
using Valdarex.WinUI.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using System.Windows.Input;

namespace Valdarex.WinUI.Views;

public sealed partial class PackageItemFormDialogView : UserControl
{
    public PackageItemFormDialogView()
    {
        this.InitializeComponent();
    }

    // Enter on the scanner fires this; route it to the barcode lookup command.
    private void BarcodeInput_PreviewKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != Windows.System.VirtualKey.Enter) return;
        // Enter is consumed first, so it never reaches the field even when no command runs.
        e.Handled = true;
        // A null context, a missing property, a value that is not an ICommand or a false
        // CanExecute all leave nothing executed.
        if (DataContext?.GetType().GetProperty("LookupBarcodeCommand", BindingFlags.Instance | BindingFlags.Public)
                ?.GetValue(DataContext) is ICommand cmd && cmd.CanExecute(null))
            cmd.Execute(null);
    }
}

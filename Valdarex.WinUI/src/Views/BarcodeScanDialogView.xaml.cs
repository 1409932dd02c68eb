/*
 * Code-behind whose constructor only loads the barcode scan dialog's XAML layout.
 */
using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.Views;

public sealed partial class BarcodeScanDialogView : UserControl
{
    public BarcodeScanDialogView()
    {
        this.InitializeComponent();
    }
}

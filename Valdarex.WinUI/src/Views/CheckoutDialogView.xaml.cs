/*
 * Checkout dialog body; the constructor only builds its layout from markup.
 */
using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.Views;

public sealed partial class CheckoutDialogView : UserControl
{
    public CheckoutDialogView()
    {
        InitializeComponent();
    }
}

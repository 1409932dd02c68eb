/*
 * Code-behind for the cart-line edit dialog body, which only loads its markup layout.
 */
using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.Views;

/// <summary>Content of the POS cart-line edit dialog.</summary>
public sealed partial class CartLineDialogView : UserControl
{
    public CartLineDialogView() => InitializeComponent();
}

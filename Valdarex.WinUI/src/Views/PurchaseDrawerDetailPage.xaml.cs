/*
 * Code-behind for a user control whose constructor only loads its XAML layout.
 */
using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.Views;

public sealed partial class PurchaseActionBar : UserControl
{
    public PurchaseActionBar()
    {
        InitializeComponent();
    }
}

/*
 * The body of the adjust-price drawer (AdjustPriceDialogViewModel as DataContext): the stored and calculated price, and the sale-price section of its editor.
 */
using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.Views;

public sealed partial class AdjustPriceDialogView : UserControl
{
    public AdjustPriceDialogView()
    {
        InitializeComponent();
    }
}

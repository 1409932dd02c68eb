/*
 * The sale prices of a product (SalePriceSectionViewModel as DataContext): the margin, one price a currency with the fixed one marked, and the cost and warnings beside them.
 */
using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.Views;

public sealed partial class SalePriceSectionView : UserControl
{
    public SalePriceSectionView()
    {
        InitializeComponent();
    }
}

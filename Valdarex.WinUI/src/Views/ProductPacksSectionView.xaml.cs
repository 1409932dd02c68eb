/*
 * Code-behind for the packs section, which shows or hides itself from its data context.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.Views;

public sealed partial class ProductPacksSectionView : UserControl
{
    public ProductPacksSectionView()
    {
        InitializeComponent();

        // La sección sólo es visible cuando tiene un DataContext asignado.
        DataContextChanged += (_, _) =>
            Visibility = DataContext is null ? Visibility.Collapsed : Visibility.Visible;
        // Starts hidden, since the handler above runs only when the context later changes.
        Visibility = Visibility.Collapsed;
    }
}

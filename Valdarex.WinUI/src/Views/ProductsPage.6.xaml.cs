/*
 * Five width values for the product list's category, brand, presentation, cost and active columns,
 * each stored as a double dependency property registered on the page. Because they are dependency
 * properties, XAML bindings, styles and code can all set them and get change notification.
 */
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Views.Movements;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Windows.ApplicationModel.DataTransfer;
using Windows.UI;

namespace Valdarex.WinUI.Views;

public sealed partial class ProductsPage : ViewModelPage
{
    /// <summary>
    /// The default is 120 effective pixels. The name comes from nameof, so it stays matched to the
    /// wrapper below. No change callback is registered.
    /// </summary>
    public static readonly DependencyProperty CategoryColumnWidthProperty =
        DependencyProperty.Register(nameof(CategoryColumnWidth), typeof(double), typeof(ProductsPage), new PropertyMetadata(120d));
    /// <summary>
    /// Keep this wrapper to GetValue and SetValue only. XAML bindings write the dependency property
    /// directly, so any extra logic here would not run for them.
    /// </summary>
    public double CategoryColumnWidth
    {
        get => (double)GetValue(CategoryColumnWidthProperty);
        set => SetValue(CategoryColumnWidthProperty, value);
    }

    public static readonly DependencyProperty BrandColumnWidthProperty =
        DependencyProperty.Register(nameof(BrandColumnWidth), typeof(double), typeof(ProductsPage), new PropertyMetadata(90d));
    public double BrandColumnWidth
    {
        get => (double)GetValue(BrandColumnWidthProperty);
        set => SetValue(BrandColumnWidthProperty, value);
    }

    /// <summary>
    /// The defaults differ per column: presentation 110, cost 80, brand and active 90.
    /// </summary>
    public static readonly DependencyProperty PresentationColumnWidthProperty =
        DependencyProperty.Register(nameof(PresentationColumnWidth), typeof(double), typeof(ProductsPage), new PropertyMetadata(110d));
    public double PresentationColumnWidth
    {
        get => (double)GetValue(PresentationColumnWidthProperty);
        set => SetValue(PresentationColumnWidthProperty, value);
    }

    public static readonly DependencyProperty CostColumnWidthProperty =
        DependencyProperty.Register(nameof(CostColumnWidth), typeof(double), typeof(ProductsPage), new PropertyMetadata(80d));
    public double CostColumnWidth
    {
        get => (double)GetValue(CostColumnWidthProperty);
        set => SetValue(CostColumnWidthProperty, value);
    }

    public static readonly DependencyProperty ActiveColumnWidthProperty =
        DependencyProperty.Register(nameof(ActiveColumnWidth), typeof(double), typeof(ProductsPage), new PropertyMetadata(90d));
    public double ActiveColumnWidth
    {
        get => (double)GetValue(ActiveColumnWidthProperty);
        set => SetValue(ActiveColumnWidthProperty, value);
    }
}

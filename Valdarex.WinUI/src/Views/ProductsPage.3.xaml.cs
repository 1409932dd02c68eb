/*
 * Code-behind for the product catalog page. It holds static formatting and visibility helpers that
 * the row template calls through x:Bind, and it sends row button clicks to the view model. Each
 * row handler reads the clicked element's DataContext as a ProductRowViewModel and does nothing
 * when it isn't one. Category chip handlers write ViewModel.SelectedCategory and
 * CategoryEditor.SelectedId.
 */
using Valdarex.Ui.Core.Views.Products;
using Valdarex.Ui.Core.Views.Movements;
using Valdarex.WinUI.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Shared.Models.Enums;
using CatalogEntity = Valdarex.Catalog.Entities.Catalog;
using CategoryEntity = Valdarex.Catalog.Entities.Category;
using ProductEntity = Valdarex.Catalog.Entities.Product;

namespace Valdarex.WinUI.Views;

public sealed partial class ProductsPage : ViewModelPage
{
    /// <summary>Ancho "auto" de las columnas de apoyo (todas las columnas salvo el código de barras y el nombre), igual al auto de la tabla de ventas.</summary>
    public double CategoryColumnWidth { get; } = ProductRowGrid.WidthAuto;

    /// <summary>
    /// The column header binds these instance properties, but each row template binds
    /// ProductRowGrid.WidthAuto directly, so header and rows line up only while these keep that
    /// value.
    /// </summary>
    public double BrandColumnWidth { get; } = ProductRowGrid.WidthAuto;

    public double PresentationColumnWidth { get; } = ProductRowGrid.WidthAuto;

    public double CostColumnWidth { get; } = ProductRowGrid.WidthAuto;

    public double ActiveColumnWidth { get; } = ProductRowGrid.WidthAuto;

    public static string FormatMoney(decimal value) => MoneyFormat.FormatCop(value);

    /// <summary>
    /// Only the number is formatted, using ValdarexBackCulture.System, with no label or unit added.
    /// </summary>
    public static string FormatMinStock(decimal minStock) => minStock.ToString(ValdarexBackCulture.System);

    /// <summary>
    /// The checks run in order and the first match wins: stock 0 with isLow gives the danger brush,
    /// stock 0 without it gives the muted brush, and any other stock gives the warning brush.
    /// </summary>
    public static object? StockNumberBrush(decimal? stock, bool isLow)
    {
        // Se busca en cada evaluación, porque el recurso hereda el tema de la ventana.
        if (isLow && stock <= 0)
        {
            return Application.Current.Resources["ValdarexDangerTextBrush"];
        }

        // A null stock makes this comparison false, so a null stock that isn't low ends on the
        // warning brush.
        if (stock <= 0)
        {
            return Application.Current.Resources["ValdarexTextMuted"];
        }

        return Application.Current.Resources["ValdarexWarningTextBrush"];
    }

    /// <summary>"Stock bajo" marcado con borde y texto del color de advertencia, para que destaque en la fila.</summary>
    public static Microsoft.UI.Xaml.Visibility StockWarningChipVisibility(decimal? stock, bool isLow) =>
        isLow ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Null compares false, so the "Sin stock" chip shows only for a known stock of zero or less.
    /// </summary>
    public static Microsoft.UI.Xaml.Visibility StockDangerChipVisibility(decimal? stock) =>
        stock <= 0 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Any value, zero included, shows the subtitle; only null hides it.
    /// </summary>
    public static Microsoft.UI.Xaml.Visibility MinStockSubtitleVisibility(decimal? minStock) =>
        minStock.HasValue ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Both a null category and a null name show the em dash.
    /// </summary>
    public static string CategoryName(CategoryEntity? category) =>
        category?.Name ?? "—";

    // =========================================================
    // Acciones de fila
    // =========================================================

    private void OnAdjust(object sender, RoutedEventArgs e)
    {
        if (RowFromSender(sender) is { } row)
        {
            ViewModel.AdjustStockCommand.Execute(row);
        }
    }

    private void OnMovements(object sender, RoutedEventArgs e)
    {
        if (RowFromSender(sender) is { } row)
        {
            ViewModel.OpenMovementsCommand.Execute(row);
        }
    }

    private void OnReorder(object sender, RoutedEventArgs e)
    {
        if (RowFromSender(sender) is { } row)
        {
            // This calls a view-model method directly instead of a command, so there is no
            // CanExecute check here.
            ViewModel.ReorderSelection(row);
        }
    }

    private void OnPin(object sender, RoutedEventArgs e)
    {
        if (RowFromSender(sender) is { } row)
        {
            ViewModel.TogglePinCommand.Execute(row);
        }
    }

    /// <summary>
    /// The buttons live inside the item template, so their DataContext is the row; any other sender
    /// gives null.
    /// </summary>
    private ProductRowViewModel? RowFromSender(object sender) =>
        (sender as FrameworkElement)?.DataContext as ProductRowViewModel;

    // --- Chips de categoría ---

    private void OnCategoryNoneClick(object sender, RoutedEventArgs e)
    {
        ViewModel.SelectedCategory = null;
        CategoryEditor.SelectedId = null; // por si estaba editando
    }

    private void OnCategoryChipClick(object sender, RoutedEventArgs e)
    {
        // Un clic sobre el chip ya seleccionado lo deselecciona, así alcanza con mirar la
        // propiedad Selected del chip sin necesitar un enlace bidireccional entre cada uno
        // y la selección del VM.
        if (sender is CategoryChipBar.CategoryChip { Category: { } category })
        {
            ViewModel.SelectedCategory = category.Selected ? category : null;
        }
    }

    private void OnEditCategoryClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: CategoryEntity category })
        {
            // Each edit button carries its category in Tag, and the editor is pointed at it by Id
            // rather than by reference.
            CategoryEditor.SelectedId = category.Id;
        }
    }

    private void OnNewCategoryClick(object sender, RoutedEventArgs e)
    {
        CategoryEditor.SelectedId = null;
    }
}

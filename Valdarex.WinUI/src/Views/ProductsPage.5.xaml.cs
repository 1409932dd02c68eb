/*
 * Sets up this part of ProductsPage: five page-level column widths, fields for the controls of a
 * movements tab and a products tab, two display helpers, and the code that binds those controls to
 * the page. ApplyBindings sends every control property through BindToPage, which builds a binding
 * whose source is the page itself. As a result, a path such as "ViewModel.Products" or
 * "MovementsViewModel.Rows" is resolved starting from the page object. The control fields must be
 * assigned before ApplyBindings runs; any field still null is skipped without an error, and that
 * control is left unbound.
 */
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Mvvm;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Valdarex.WinUI.Controls;

namespace Valdarex.WinUI.Views;

public sealed partial class ProductsPage : ViewModelPage
{
    /// <summary>
    /// The default new GridLength(200) is an absolute 200-pixel width. ApplyBindings binds
    /// categoryColumn.Width to this property, so setting it on the page resizes that column.
    /// </summary>
    public static readonly DependencyProperty CategoryColumnWidthProperty =
        DependencyProperty.Register(
            nameof(CategoryColumnWidth),
            typeof(GridLength),
            typeof(ProductsPage),
            new PropertyMetadata(new GridLength(200)));

    public static readonly DependencyProperty BrandColumnWidthProperty =
        DependencyProperty.Register(
            nameof(BrandColumnWidth),
            typeof(GridLength),
            typeof(ProductsPage),
            new PropertyMetadata(new GridLength(200)));

    /// <summary>
    /// Defaults to an absolute 140 pixels. Through ApplyBindings it drives presentationColumn's
    /// width.
    /// </summary>
    public static readonly DependencyProperty PresentationColumnWidthProperty =
        DependencyProperty.Register(
            nameof(PresentationColumnWidth),
            typeof(GridLength),
            typeof(ProductsPage),
            new PropertyMetadata(new GridLength(140)));

    public static readonly DependencyProperty CostColumnWidthProperty =
        DependencyProperty.Register(
            nameof(CostColumnWidth),
            typeof(GridLength),
            typeof(ProductsPage),
            new PropertyMetadata(new GridLength(140)));

    /// <summary>
    /// Defaults to 110 pixels, the narrowest of the five column widths registered here.
    /// </summary>
    public static readonly DependencyProperty ActiveColumnWidthProperty =
        DependencyProperty.Register(
            nameof(ActiveColumnWidth),
            typeof(GridLength),
            typeof(ProductsPage),
            new PropertyMetadata(new GridLength(110)));

    // Movements tab
    private DataTableShell movementsTable;
    /// <summary>
    /// These movements-tab controls get their bindings only if they are non-null when ApplyBindings
    /// runs.
    /// </summary>
    private DateRangeFilterBar movementsDateRange;
    private FormComboBox movementTypeComboBox;
    private Button printMovementsButton;
    private Button newTransferButton;

    // Products tab
    private DataTableShell productsTable;
    private SearchBar productSearchBar;
    /// <summary>
    /// Bound two-way to ViewModel.OnlyLowStock, so toggling the button writes the flag back to the
    /// view model. The view model can also set the toggle.
    /// </summary>
    private ToggleButton lowStockToggle;
    private ToggleButton suppliesToggle;
    private CategoryChipBar categoryChipBar;
    /// <summary>
    /// Unlike the other fields, these column definitions are bound to the page's own width
    /// properties rather than to a view model.
    /// </summary>
    private ColumnDefinition categoryColumn;
    private ColumnDefinition brandColumn;
    private ColumnDefinition presentationColumn;
    private ColumnDefinition costColumn;
    private ColumnDefinition activeColumn;
    private Button printProductsButton;
    private Button countButton;
    private Button writeOffButton;
    private Button addProductButton;
    /// <summary>
    /// Both tab buttons bind to the same CatalogViewModel.SetTabCommand path.
    /// </summary>
    private SettingsTabButton productsTabButton;
    private SettingsTabButton movementsTabButton;

    public GridLength CategoryColumnWidth
    {
        // GetValue returns the registered default of 200 pixels until a value is set or bound.
        get => (GridLength)GetValue(CategoryColumnWidthProperty);
        set => SetValue(CategoryColumnWidthProperty, value);
    }

    public GridLength BrandColumnWidth
    {
        get => (GridLength)GetValue(BrandColumnWidthProperty);
        set => SetValue(BrandColumnWidthProperty, value);
    }

    public GridLength PresentationColumnWidth
    {
        get => (GridLength)GetValue(PresentationColumnWidthProperty);
        set => SetValue(PresentationColumnWidthProperty, value);
    }

    public GridLength CostColumnWidth
    {
        get => (GridLength)GetValue(CostColumnWidthProperty);
        set => SetValue(CostColumnWidthProperty, value);
    }

    public GridLength ActiveColumnWidth
    {
        get => (GridLength)GetValue(ActiveColumnWidthProperty);
        set => SetValue(ActiveColumnWidthProperty, value);
    }

    /// <summary>
    /// Maps true to Visible and false to Collapsed, so a hidden element also gives up its layout
    /// space.
    /// </summary>
    public Visibility ToVisibility(bool value)
        => value ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Pluralises by appending "s" unless total is exactly 1: 1 gives "1 resultado", while 0 and 5
    /// give "0 resultados" and "5 resultados".
    /// </summary>
    public string FormatCount(int total)
        => $"{total} resultado{(total == 1 ? "" : "s")}";

    /// <summary>
    /// Each call is independent, so the order only groups them by tab. A call whose target field is
    /// null is dropped silently.
    /// </summary>
    private void ApplyBindings()
    {
        // Movements tab
        BindToPage(movementsTable, DataTableShell.ItemsSourceProperty, "MovementsViewModel.Rows");
        // ItemCount follows the Count path on the rows collection. It updates only when that
        // collection reports Count as changed.
        BindToPage(movementsTable, DataTableShell.ItemCountProperty, "MovementsViewModel.Rows.Count");
        BindToPage(movementsTable, DataTableShell.IsLoadingProperty, "MovementsViewModel.IsLoading");
        BindToPage(movementsTable, DataTableShell.CurrentPageProperty, "MovementsViewModel.CurrentPage");
        BindToPage(movementsTable, DataTableShell.PageCountProperty, "MovementsViewModel.PageCount");
        BindToPage(movementsTable, DataTableShell.RangeTextProperty, "MovementsViewModel.RangeText");
        BindToPage(movementsTable, DataTableShell.GoToPageCommandProperty, "MovementsViewModel.GoToPageCommand");
        BindToPage(movementsTable, DataTableShell.SortOptionsProperty, "MovementsViewModel.SortOptions");
        // TwoWay lets a sort chosen in the table flow back into MovementsViewModel.SelectedSort.
        // The one-way bindings only push values from the view model to the control.
        BindToPage(movementsTable, DataTableShell.SelectedSortProperty, "MovementsViewModel.SelectedSort", BindingMode.TwoWay);
        // Both date ends are two-way, so edits in the filter bar update FromDate and ToDate on the
        // movements view model.
        BindToPage(movementsDateRange, DateRangeFilterBar.FromDateProperty, "MovementsViewModel.FromDate", BindingMode.TwoWay);
        BindToPage(movementsDateRange, DateRangeFilterBar.ToDateProperty, "MovementsViewModel.ToDate", BindingMode.TwoWay);
        BindToPage(movementTypeComboBox, FormComboBox.ItemsSourceProperty, "MovementsViewModel.TypeOptions");
        BindToPage(movementTypeComboBox, FormComboBox.SelectedItemProperty, "MovementsViewModel.SelectedType", BindingMode.TwoWay);
        BindToPage(printMovementsButton, ButtonBase.CommandProperty, "MovementsViewModel.PrintCommand");
        BindToPage(newTransferButton, ButtonBase.CommandProperty, "MovementsViewModel.NewTransferCommand");

        // Products tab
        BindToPage(productsTable, DataTableShell.ItemsSourceProperty, "ViewModel.Products");
        BindToPage(productsTable, DataTableShell.ItemCountProperty, "ViewModel.Products.Count");
        BindToPage(productsTable, DataTableShell.IsLoadingProperty, "ViewModel.IsLoading");
        BindToPage(productsTable, DataTableShell.CurrentPageProperty, "ViewModel.CurrentPage");
        BindToPage(productsTable, DataTableShell.PageCountProperty, "ViewModel.PageCount");
        BindToPage(productsTable, DataTableShell.RangeTextProperty, "ViewModel.RangeText");
        BindToPage(productsTable, DataTableShell.GoToPageCommandProperty, "ViewModel.GoToPageCommand");
        BindToPage(productsTable, DataTableShell.SortOptionsProperty, "ViewModel.SortOptions");
        BindToPage(productsTable, DataTableShell.SelectedSortProperty, "ViewModel.SelectedSort", BindingMode.TwoWay);
        // The products table binds three things the movements table does not: an error message, a
        // reorder switch and a row reorder command.
        BindToPage(productsTable, DataTableShell.ErrorMessageProperty, "ViewModel.ErrorMessage");
        BindToPage(productsTable, DataTableShell.IsReorderEnabledProperty, "ViewModel.CanReorder");
        BindToPage(productsTable, DataTableShell.ReorderCommandProperty, "ViewModel.ReorderRowCommand");
        // Two-way, so typed search text is written into ViewModel.SearchText.
        BindToPage(productSearchBar, SearchBar.TextProperty, "ViewModel.SearchText", BindingMode.TwoWay);
        BindToPage(lowStockToggle, ToggleButton.IsCheckedProperty, "ViewModel.OnlyLowStock", BindingMode.TwoWay);
        BindToPage(suppliesToggle, ToggleButton.IsCheckedProperty, "ViewModel.OnlySupplies", BindingMode.TwoWay);
        BindToPage(categoryChipBar, CategoryChipBar.CategoriesProperty, "ViewModel.Categories");
        BindToPage(categoryChipBar, CategoryChipBar.SelectCommandProperty, "ViewModel.SelectCategoryCommand");
        // nameof produces the plain property name, so the path resolves to the page's own
        // dependency property. For example, setting CategoryColumnWidth to 250 resizes
        // categoryColumn to 250.
        BindToPage(categoryColumn, ColumnDefinition.WidthProperty, nameof(CategoryColumnWidth));
        BindToPage(brandColumn, ColumnDefinition.WidthProperty, nameof(BrandColumnWidth));
        BindToPage(presentationColumn, ColumnDefinition.WidthProperty, nameof(PresentationColumnWidth));
        BindToPage(costColumn, ColumnDefinition.WidthProperty, nameof(CostColumnWidth));
        BindToPage(activeColumn, ColumnDefinition.WidthProperty, nameof(ActiveColumnWidth));
        BindToPage(printProductsButton, ButtonBase.CommandProperty, "ViewModel.PrintCommand");
        BindToPage(addProductButton, ButtonBase.CommandProperty, "ViewModel.AddProductCommand");

        // Catalog actions and tabs
        BindToPage(countButton, ButtonBase.CommandProperty, "CatalogViewModel.OpenCountCommand");
        BindToPage(writeOffButton, ButtonBase.CommandProperty, "CatalogViewModel.OpenWriteOffCommand");
        BindToPage(productsTabButton, SettingsTabButton.CommandProperty, "CatalogViewModel.SetTabCommand");
        BindToPage(movementsTabButton, SettingsTabButton.CommandProperty, "CatalogViewModel.SetTabCommand");
    }

    /// <summary>
    /// Defaults to OneWay, so a binding only writes back when a caller passes TwoWay explicitly.
    /// </summary>
    private void BindToPage(DependencyObject target, DependencyProperty property, string path, BindingMode mode = BindingMode.OneWay)
    {
        // A null target ends the call without creating a binding.
        if (target is null)
        {
            return;
        }

        // Source is set to the page rather than left to DataContext, so the path is resolved
        // against the page object.
        BindingOperations.SetBinding(target, property, new Binding
        {
            Source = this,
            Path = new PropertyPath(path),
            Mode = mode,
        });
    }
}

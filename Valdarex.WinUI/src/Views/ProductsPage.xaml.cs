/*
 * Renders a catalog page that shows either a product table or a movement log, depending on the
 * shared catalog view model's current tab. On navigation the page takes that view model from its
 * DataContext and subscribes to its tab changes. Each navigation or tab change loads the active
 * tab's view model, then recomputes the column widths and refreshes the compiled bindings. The
 * widths are dependency properties computed from the page's actual width and the cost permission.
 * They are pushed into each product row's Grid when the repeater prepares the row and, for rows
 * already on screen, on every recompute. Static helpers format the cells for the XAML bindings,
 * and money formatting reads a static currency code that is set once the products tab has loaded.
 */
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Views.Movements;
using Valdarex.Ui.Core.Views.Products;
using Valdarex.WinUI.Controls;
using Valdarex.WinUI.Localization;
using Valdarex.WinUI.Navigation;
using Valdarex.WinUI.Responsive;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Navigation;
using System;
using System.Globalization;
using System.Threading.Tasks;

namespace Valdarex.WinUI.Views;

/// <summary>Native catalog page.
///   <para>The flat product list: name, category, brand, default
///   presentation, cost, stock and active.</para>
///   <para>The movement log: date, type, product, quantity and the
///   move's details.</para>
///   <para>Which of the two is shown follows the catalog's current tab.</para></summary>
public sealed partial class ProductsPage : ViewModelPage
{
    // Shared headline currency, set by the page once the rows are loaded so
    // the column's number-formatting helper (a static method, which
    // cannot reach the instance VM) can read it.
    private static string _baseCurrencyCode = string.Empty;

    /// <summary>
    /// Each default matches the star weight RecomputeColumnWidths gives a visible column, so every
    /// collapsing column, Cost included, shows at full weight until the first recompute with a
    /// positive width.
    /// </summary>
    public static readonly DependencyProperty CategoryColumnWidthProperty = DependencyProperty.Register(nameof(CategoryColumnWidth), typeof(GridLength), typeof(ProductsPage), new PropertyMetadata(new GridLength(0.8, GridUnitType.Star)));
    public static readonly DependencyProperty BrandColumnWidthProperty = DependencyProperty.Register(nameof(BrandColumnWidth), typeof(GridLength), typeof(ProductsPage), new PropertyMetadata(new GridLength(0.9, GridUnitType.Star)));
    public static readonly DependencyProperty PresentationColumnWidthProperty = DependencyProperty.Register(nameof(PresentationColumnWidth), typeof(GridLength), typeof(ProductsPage), new PropertyMetadata(new GridLength(0.55, GridUnitType.Star)));
    public static readonly DependencyProperty CostColumnWidthProperty = DependencyProperty.Register(nameof(CostColumnWidth), typeof(GridLength), typeof(ProductsPage), new PropertyMetadata(new GridLength(0.85, GridUnitType.Star)));
    public static readonly DependencyProperty ActiveColumnWidthProperty = DependencyProperty.Register(nameof(ActiveColumnWidth), typeof(GridLength), typeof(ProductsPage), new PropertyMetadata(new GridLength(0.55, GridUnitType.Star)));

    public ProductsPage()
    {
        InitializeComponent();

        // Besides following window resizes, this is the retry path when the page had no width yet
        // at navigation time.
        SizeChanged += (_, _) => RecomputeColumnWidths();

        // Every realized product row passes through here, so the column
        // widths and the row's action buttons are applied as it appears.
        Table.RowElementPrepared += Table_RowElementPrepared;
    }

    /// <summary>Caches the product rows' repeater and applies the column
    /// widths and action commands to the prepared row.</summary>
    private void Table_RowElementPrepared(Microsoft.UI.Xaml.Controls.ItemsRepeater sender, ItemsRepeaterElementPreparedEventArgs args)
    {
        // The repeater is captured only here, so ReapplyColumnWidthsToRealizedRows does nothing
        // until at least one row has been prepared.
        _rowsRepeater = sender;

        // Only elements whose root is a Border wrapping a Grid get widths and commands; any other
        // element is left untouched.
        if (args.Element is not Microsoft.UI.Xaml.Controls.Border border || border.Child is not Microsoft.UI.Xaml.Controls.Grid rowGrid)
            return;

        ApplyColumnWidths(rowGrid);

        // The row's action buttons don't reach the page's view model
        // through the row template, so the page passes it and its
        // commands in explicitly.
        var actionButtons = FindRowActionButtons(rowGrid);
        // If no catalog view model is set when the row is prepared, the page and both commands are
        // assigned as null.
        if (actionButtons is not null)
        {
            actionButtons.Page = ViewModel;
            actionButtons.EditCommand = ViewModel?.EditProductCommand;
            actionButtons.DeleteCommand = ViewModel?.DeleteProductCommand;
        }
    }

    /// <summary>Finds the <c>RowActionButtons</c> control hosting a row's
    /// edit/delete buttons. The action column is column 8: the control itself
    /// when it sits directly in the column, or a panel (<c>Grid</c>,
    /// <c>StackPanel</c>, …) wrapping it.</summary>
    private static RowActionButtons? FindRowActionButtons(Microsoft.UI.Xaml.Controls.Grid rowGrid)
    {
        foreach (var child in rowGrid.Children)
        {
            // Column 8 is the last of the nine columns that ApplyColumnWidths requires, and it
            // holds the actions.
            if (child is not FrameworkElement c || Microsoft.UI.Xaml.Controls.Grid.GetColumn(c) != 8) continue;

            if (c is RowActionButtons direct) return direct;

            // Only one level of wrapping is searched, so a RowActionButtons nested deeper is not
            // found and the row gets no commands.
            if (c is Panel container)
                foreach (var inner in container.Children)
                    if (inner is RowActionButtons nested) return nested;
        }
        return null;
    }

    private Microsoft.UI.Xaml.Controls.ItemsRepeater? _rowsRepeater;
    private ProductCatalogViewModel? _catalogViewModel;

    /// <summary>The shared catalog container this page renders.</summary>
    public ProductCatalogViewModel? CatalogViewModel
    {
        get => _catalogViewModel;
        // The old container is unsubscribed before the new one is attached, so the page never
        // holds duplicate handlers or keeps reacting to a container it no longer shows.
        private set
        {
            if (_catalogViewModel != null)
                _catalogViewModel.PropertyChanged -= CatalogViewModel_PropertyChanged;
            _catalogViewModel = value;
            if (_catalogViewModel != null)
                _catalogViewModel.PropertyChanged += CatalogViewModel_PropertyChanged;
            // ViewModel and MovementsViewModel are computed from this property and raise no change
            // notification of their own, so the compiled bindings are refreshed by hand.
            Bindings.Update();
        }
    }

    /// <summary>The products tab's browser state, exposed for the XAML
    /// bindings. <c>null</c> while the container isn't set.</summary>
    public ProductsViewModel? ViewModel => CatalogViewModel?.ProductsViewModel;

    /// <summary>The movements tab's browser state, exposed for the XAML
    /// bindings. <c>null</c> while the container isn't set or the tab
    /// isn't active.</summary>
    public MovementsViewModel? MovementsViewModel => CatalogViewModel?.CurrentTabViewModel as MovementsViewModel;

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // When DataContext is not a ProductCatalogViewModel this becomes null and
        // LoadCurrentTabAsync returns at once.
        CatalogViewModel = DataContext as ProductCatalogViewModel;

        RecomputeColumnWidths();
        // The task is discarded, so an exception from InitializeAsync is not observed here.
        _ = LoadCurrentTabAsync();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        // Clearing the container detaches the PropertyChanged handler, so tab changes made after
        // leaving no longer trigger loads on this page.
        CatalogViewModel = null;
    }

    private void CatalogViewModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only a change of CurrentTab reloads; every other property change on the container is
        // ignored.
        if (e.PropertyName != nameof(ProductCatalogViewModel.CurrentTab)) return;
        // MovementsViewModel is derived from CurrentTabViewModel, so the bindings must be
        // refreshed before the movements view model is read.
        Bindings.Update();
        _ = LoadCurrentTabAsync();
    }

    private async Task LoadCurrentTabAsync()
    {
        // With no container set, neither tab can load and the widths are left as they were.
        if (CatalogViewModel == null) return;

        if (CatalogViewModel.IsMovementsTab)
        {
            if (MovementsViewModel != null)
                await MovementsViewModel.InitializeAsync();
        }
        else if (ViewModel is { } products)
        {
            // The money columns read the browser's headline currency.
            await products.InitializeAsync();
            // The field is static, so it is shared by every instance of the page, and the most
            // recent products load decides the currency FormatMoney uses.
            _baseCurrencyCode = products.BaseCurrencyCode;
        }

        // Recomputing after the load lets the Cost column follow ViewModel.CanSeeCost as it stands
        // once initialized.
        RecomputeColumnWidths();
        Bindings.Update();
    }

    // Column widths, recomputed in RecomputeColumnWidths from the page width
    // and the privilege-gated Cost column, so the collapsing columns shrink
    // away on narrow windows.
    public GridLength CategoryColumnWidth
    {
        get => (GridLength)GetValue(CategoryColumnWidthProperty);
        private set => SetValue(CategoryColumnWidthProperty, value);
    }

    public GridLength BrandColumnWidth
    {
        get => (GridLength)GetValue(BrandColumnWidthProperty);
        private set => SetValue(BrandColumnWidthProperty, value);
    }

    public GridLength PresentationColumnWidth
    {
        get => (GridLength)GetValue(PresentationColumnWidthProperty);
        private set => SetValue(PresentationColumnWidthProperty, value);
    }

    public GridLength CostColumnWidth
    {
        get => (GridLength)GetValue(CostColumnWidthProperty);
        private set => SetValue(CostColumnWidthProperty, value);
    }

    public GridLength ActiveColumnWidth
    {
        get => (GridLength)GetValue(ActiveColumnWidthProperty);
        private set => SetValue(ActiveColumnWidthProperty, value);
    }

    /// <summary>Sets each collapsing column's <see cref="GridLength"/> for the
    /// current page width: <see cref="ZeroWidth"/> when its priority tier
    /// sits below its breakpoint, otherwise its star weight. The Cost column
    /// also needs the user's permission to see costs.</summary>
    private void RecomputeColumnWidths()
    {
        var pageWidth = ActualWidth;
        if (pageWidth <= 0) return; // not laid out yet; the SizeChanged handler will retry

        // Category and Active share the Standard tier, while Brand, Presentation and Cost share
        // the Detail tier. At a width where only Standard is visible, Category keeps 0.8 star and
        // Active 0.55, while the other three drop to zero.
        CategoryColumnWidth = ColumnVisibility.IsVisible(ColumnPriority.Standard, pageWidth)
            ? new GridLength(0.8, GridUnitType.Star) : ZeroWidth;
        ActiveColumnWidth = ColumnVisibility.IsVisible(ColumnPriority.Standard, pageWidth)
            ? new GridLength(0.55, GridUnitType.Star) : ZeroWidth;

        var detailVisible = ColumnVisibility.IsVisible(ColumnPriority.Detail, pageWidth);
        BrandColumnWidth = detailVisible
            ? new GridLength(0.9, GridUnitType.Star) : ZeroWidth;
        PresentationColumnWidth = detailVisible
            ? new GridLength(0.55, GridUnitType.Star) : ZeroWidth;
        // Cost needs both the Detail tier and permission, and with no products view model it
        // always collapses.
        CostColumnWidth = detailVisible && (ViewModel?.CanSeeCost ?? false)
            ? new GridLength(0.85, GridUnitType.Star) : ZeroWidth;

        // Rows already realized don't pick the new widths up on their own,
        // so they are updated directly.
        ReapplyColumnWidthsToRealizedRows();
    }

    private void ReapplyColumnWidthsToRealizedRows()
    {
        if (_rowsRepeater is null || ViewModel is null) return;

        // TryGetElement gives null for indexes that are not realized; those rows get their widths
        // later, in Table_RowElementPrepared.
        for (var i = 0; i < ViewModel.Products.Count; i++)
        {
            if (_rowsRepeater.TryGetElement(i) is Microsoft.UI.Xaml.Controls.Border { Child: Microsoft.UI.Xaml.Controls.Grid rowGrid })
                ApplyColumnWidths(rowGrid);
        }
    }

    /// <summary>Sets a product row <c>Grid</c>'s <i>ColumnDefinitions[N].Width</i>
    /// so the collapsing columns reflect the current page width. Grids that
    /// don't have the row's nine columns are left alone.</summary>
    private void ApplyColumnWidths(Microsoft.UI.Xaml.Controls.Grid rowGrid)
    {
        // The index map is 1 Category, 2 Brand, 3 Presentation, 4 Cost and 7 Active; columns 0, 5,
        // 6 and 8 keep their template widths.
        if (rowGrid.ColumnDefinitions.Count != 9) return;

        rowGrid.ColumnDefinitions[1].Width = CategoryColumnWidth;
        rowGrid.ColumnDefinitions[2].Width = BrandColumnWidth;
        rowGrid.ColumnDefinitions[3].Width = PresentationColumnWidth;
        rowGrid.ColumnDefinitions[4].Width = CostColumnWidth;
        rowGrid.ColumnDefinitions[7].Width = ActiveColumnWidth;
    }

    #region Formatting

    /// <summary>A money column cell in the headline currency
    /// (<see cref="CatalogTextFormat.Money"/>).</summary>
    public static string FormatMoney(decimal? amount)
        => CatalogTextFormat.Money(amount, _baseCurrencyCode, CultureInfo.CurrentCulture);

    /// <summary>Presents the stored presentation label, falling back to
    /// the catalog label derived from the numeric content.</summary>
    public static string FormatPresentation(string? presentation, decimal? content, string? unitAbbreviation)
        => presentation ?? CatalogTextFormat.Presentation(content, unitAbbreviation, CultureInfo.CurrentCulture);

    /// <summary>A product's category name; a product without one shows the
    /// muted placeholder.</summary>
    public static string CategoryName(Catalog.Entities.Category? category) => category?.Name ?? "—";

    /// <summary>A product's brand name; a product without one shows the
    /// muted placeholder.</summary>
    public static string BrandName(Catalog.Entities.Brand? brand) => brand?.Name ?? "—";

    /// <summary>
    /// A null stock means the product is not stock-tracked and shows the localized label instead of
    /// a number.
    /// </summary>
    public static string StockNumberText(decimal? stock)
        => stock is { } units ? CatalogTextFormat.Quantity(units, CultureInfo.CurrentCulture) : Loc("Str_Products_StockNotTracked");

    /// <summary>
    /// Zero takes precedence over the low flag: stock 0 with isLow true is drawn in the danger
    /// brush. A null stock never equals 0, so it falls to the low flag.
    /// </summary>
    public static Microsoft.UI.Xaml.Media.Brush StockNumberBrush(decimal? stock, bool isLow)
        => stock == 0 ? ThemeBrush("DangerBrush") : isLow ? ThemeBrush("WarningDarkBrush") : ThemeBrush("TextPrimaryBrush");

    /// <summary>
    /// Only an exact zero shows the danger chip; null stock keeps it collapsed.
    /// </summary>
    public static Microsoft.UI.Xaml.Visibility StockDangerChipVisibility(decimal? stock)
        => stock == 0 ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;

    /// <summary>
    /// The two chips never show together, because stock 0 shows only the danger chip. A null stock
    /// counts as non-zero here, so with isLow true it still shows the warning chip.
    /// </summary>
    public static Microsoft.UI.Xaml.Visibility StockWarningChipVisibility(decimal? stock, bool isLow)
        => isLow && stock != 0 ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;

    /// <summary>
    /// The minimum-stock subtitle is hidden for products whose stock is not tracked.
    /// </summary>
    public static Microsoft.UI.Xaml.Visibility MinStockSubtitleVisibility(decimal? stock)
        => stock is null ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;

    /// <summary>
    /// In a .NET custom format the '/' and ':' are replaced by the culture's separators, but the
    /// day-month-year order and the 24-hour clock stay fixed in every culture.
    /// </summary>
    public static string FormatMovementDate(DateTime value)
        => LocalDay.ToLocal(value).ToString("dd/MM/yy HH:mm", CultureInfo.CurrentCulture);

    /// <summary>One-way bool→Visibility helper for the movement rows.</summary>
    public static Microsoft.UI.Xaml.Visibility VisibleWhen(bool value)
        => value ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;

    /// <summary>
    /// The button's DataContext is the MovementRow of its line. The command runs only when the
    /// movements tab's view model is present and CanExecute allows that row.
    /// </summary>
    private void ReprintTransfer_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: MovementRow row } || MovementsViewModel is not { } page) return;
        if (page.ReprintTransferCommand.CanExecute(row)) page.ReprintTransferCommand.Execute(row);
    }

    /// <summary>A movement's quantity in the current culture.</summary>
    public static string FormatMovementNumber(decimal value)
        => CatalogTextFormat.Quantity(value, CultureInfo.CurrentCulture);

    /// <summary>A pill chip's colours per movement type — success for an entry,
    /// warning for a correction, danger for a write-off, primary for the rest.</summary>
    public static Microsoft.UI.Xaml.Media.Brush MovementChipBackground(Inventory.Enums.LotMovementType type)
        => ThemeBrush(type switch
        {
            Inventory.Enums.LotMovementType.Entry => "SuccessLightBrush",
            Inventory.Enums.LotMovementType.Correction => "WarningLightBrush",
            Inventory.Enums.LotMovementType.WriteOff => "DangerLightBrush",
            _ => "PrimaryLightBrush",
        });

    /// <summary>
    /// These foregrounds pair with MovementChipBackground, dark over light per type; every type
    /// without its own case uses PrimaryBrush.
    /// </summary>
    public static Microsoft.UI.Xaml.Media.Brush MovementChipForeground(Inventory.Enums.LotMovementType type)
        => ThemeBrush(type switch
        {
            Inventory.Enums.LotMovementType.Entry => "SuccessDarkBrush",
            Inventory.Enums.LotMovementType.Correction => "WarningDarkBrush",
            Inventory.Enums.LotMovementType.WriteOff => "DangerDarkBrush",
            _ => "PrimaryBrush",
        });

    /// <summary>
    /// Uses the same culture-aware quantity format as the stock figure, so the minimum and the
    /// current stock read alike.
    /// </summary>
    public static string FormatMinStock(decimal minStock)
        => CatalogTextFormat.Quantity(minStock, CultureInfo.CurrentCulture);

    /// <summary>Dims an inactive product row to 55% opacity.</summary>
    public static double ActiveOpacity(bool active)
        => active ? 1.0 : 0.55;

    /// <summary>
    /// The key is read from the application's resources and cast to Brush, so every key passed here
    /// must exist there as a Brush.
    /// </summary>
    private static Microsoft.UI.Xaml.Media.Brush ThemeBrush(string key)
        => (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources[key];

    /// <summary>
    /// When no localization provider is set, or it returns null, the key itself is shown as the
    /// text.
    /// </summary>
    private static string Loc(string key) => StrExtension.Localization?.Get(key) ?? key;

    /// <summary>Record count for the header.</summary>
    public string FormatCount(int count)
        => count.ToString(CultureInfo.CurrentCulture);

    /// <summary>One-way bool→Visibility helper for the page bindings.</summary>
    public Microsoft.UI.Xaml.Visibility ToVisibility(bool value)
        => value ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;

    /// <summary>Runs <see cref="ProductsViewModel.ToggleActiveCommand"/> for the
    /// <see cref="ProductRow"/> read off the toggled switch's
    /// <see cref="Microsoft.UI.Xaml.FrameworkElement.DataContext"/>.</summary>
    private void ActiveToggle_Toggled(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // With no products view model there is no command to run, so the toggle does nothing.
        if (ViewModel is null) return;
        // Only a ToggleSwitch whose DataContext is a ProductRow counts, so the row reaches the
        // command unchanged.
        if (sender is not Microsoft.UI.Xaml.Controls.ToggleSwitch { DataContext: ProductRow row }) return;
        if (ViewModel.ToggleActiveCommand.CanExecute(row)) ViewModel.ToggleActiveCommand.Execute(row);
    }

    // The row buttons read their ProductRow off the DataContext and run the products view
    // model's command for it; each command checks the user's right itself.
    private void OnPin(object sender, RoutedEventArgs e) => RunForRow(sender, ViewModel?.TogglePinCommand);

    private void OnReorder(object sender, RoutedEventArgs e) => RunForRow(sender, ViewModel?.BuyProductCommand);

    private void OnAdjust(object sender, RoutedEventArgs e) => RunForRow(sender, ViewModel?.AdjustStockCommand);

    private void OnMovements(object sender, RoutedEventArgs e) => RunForRow(sender, ViewModel?.ShowProductMovementsCommand);

    private static void RunForRow(object sender, System.Windows.Input.ICommand? command)
    {
        if (command is null || sender is not FrameworkElement { DataContext: ProductRow row }) return;
        if (command.CanExecute(row)) command.Execute(row);
    }

    // A zero width collapses the column in the header and in every row.
    private static readonly GridLength ZeroWidth = new(0);

    #endregion
}

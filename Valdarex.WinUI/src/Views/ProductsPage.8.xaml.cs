/*
 * Code-behind for a two-tab catalog page, with a products table and a movements table. On
 * navigation the page takes its catalog view model from DataContext, follows that model's
 * CurrentTab changes, initializes whichever tab view model is current and refreshes the x:Bind
 * bindings. Column widths are computed from the page width and the cost permission, stored in
 * dependency properties, and pushed into each row grid of the table's ItemsRepeater, both as rows
 * are prepared and again whenever the widths change. The static helpers are the formatting
 * functions that the table templates bind to, and FormatMoney reads a static currency code that
 * the products load writes.
 */
using Valdarex.Catalog.Entities;
using Valdarex.Inventory.Entities;
using Valdarex.Inventory.Enums;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Resources;
using Valdarex.Ui.Core.Views.Movements;
using Valdarex.Ui.Core.Views.Products;
using Valdarex.WinUI.Common;
using Valdarex.WinUI.Controls;
using Valdarex.WinUI.Localization;
using Valdarex.WinUI.Responsive;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System;
using System.ComponentModel;
using System.Globalization;
using System.Threading.Tasks;

namespace Valdarex.WinUI.Views;

public sealed partial class ProductsPage : ViewModelPage
{
    /// <summary>
    /// The default star widths equal the values RecomputeColumnWidths assigns to a visible column,
    /// so before the first recompute every column shows at its normal share. For example, Category
    /// takes 0.8 and Brand 0.9 of the star space.
    /// </summary>
    public static readonly DependencyProperty CategoryColumnWidthProperty =
        DependencyProperty.Register(
            nameof(CategoryColumnWidth),
            typeof(GridLength),
            typeof(ProductsPage),
            new PropertyMetadata(new GridLength(0.8, GridUnitType.Star)));

    public static readonly DependencyProperty BrandColumnWidthProperty =
        DependencyProperty.Register(
            nameof(BrandColumnWidth),
            typeof(GridLength),
            typeof(ProductsPage),
            new PropertyMetadata(new GridLength(0.9, GridUnitType.Star)));

    public static readonly DependencyProperty PresentationColumnWidthProperty =
        DependencyProperty.Register(
            nameof(PresentationColumnWidth),
            typeof(GridLength),
            typeof(ProductsPage),
            new PropertyMetadata(new GridLength(0.55, GridUnitType.Star)));

    public static readonly DependencyProperty CostColumnWidthProperty =
        DependencyProperty.Register(
            nameof(CostColumnWidth),
            typeof(GridLength),
            typeof(ProductsPage),
            new PropertyMetadata(new GridLength(0.85, GridUnitType.Star)));

    public static readonly DependencyProperty ActiveColumnWidthProperty =
        DependencyProperty.Register(
            nameof(ActiveColumnWidth),
            typeof(GridLength),
            typeof(ProductsPage),
            new PropertyMetadata(new GridLength(0.55, GridUnitType.Star)));

    /// <summary>
    /// A fixed 0-pixel width hides a column but keeps the nine column definitions, so
    /// ApplyColumnWidths' count check still passes.
    /// </summary>
    private static readonly GridLength ZeroWidth = new(0);
    /// <summary>
    /// This field is static because FormatMoney is static. It is shared by every page instance and
    /// keeps the last code loaded, until LoadCurrentTabAsync replaces it after a products load.
    /// </summary>
    private static string _baseCurrencyCode = string.Empty;

    /// <summary>
    /// Captured from the first row-prepared event. While it is null,
    /// ReapplyColumnWidthsToRealizedRows does nothing.
    /// </summary>
    private Microsoft.UI.Xaml.Controls.ItemsRepeater? _rowsRepeater;

    // Catalog page VM drives the segmented toggle and resolves the matching
    // tab VM; the per-tab VMs (ProductsViewModel, MovementsViewModel) carry
    // their own state. Bindings follow the catalog VM's CurrentTab change.
    private ProductCatalogViewModel? _catalogViewModel;
    public ProductCatalogViewModel? CatalogViewModel
    {
        get => _catalogViewModel;
        // The old model is unsubscribed before the swap so that it can no longer trigger reloads.
        // Bindings.Update is needed because ViewModel and MovementsViewModel are derived from this
        // property and raise no change notification of their own. Setting null detaches the page
        // completely.
        private set
        {
            if (_catalogViewModel is not null)
            {
                _catalogViewModel.PropertyChanged -= CatalogViewModel_PropertyChanged;
            }

            _catalogViewModel = value;

            if (_catalogViewModel is not null)
            {
                _catalogViewModel.PropertyChanged += CatalogViewModel_PropertyChanged;
            }

            Bindings.Update();
        }
    }

    /// <summary>
    /// Products-tab VM, exposed for the (x:Bind-based) data table columns.
    /// </summary>
    public ProductsViewModel? ViewModel => CatalogViewModel?.ProductsViewModel;

    /// <summary>Movements-tab VM, exposed for the (x:Bind-based) movements table columns.</summary>
    public MovementsViewModel? MovementsViewModel =>
        CatalogViewModel?.CurrentTabViewModel as MovementsViewModel;

    public ProductsPage()
    {
        InitializeComponent();
        // Widths are recomputed on every resize. The repeater hook applies the current widths to
        // each row as it is realized or recycled.
        SizeChanged += (_, _) => RecomputeColumnWidths();
        Table.RowElementPrepared += Table_RowElementPrepared;
    }

    /// <summary>
    /// Rows that are not a Border wrapping a Grid are ignored. For the rest, the current widths are
    /// applied first so that new rows match the header. The action buttons then get the products
    /// view model and its edit and delete commands, which are null when no products model is
    /// loaded.
    /// </summary>
    private void Table_RowElementPrepared(Microsoft.UI.Xaml.Controls.ItemsRepeater sender, Microsoft.UI.Xaml.Controls.ItemsRepeaterElementPreparedEventArgs args)
    {
        _rowsRepeater = sender;

        if (args.Element is not Microsoft.UI.Xaml.Controls.Border { Child: Microsoft.UI.Xaml.Controls.Grid rowGrid })
        {
            return;
        }

        ApplyColumnWidths(rowGrid);

        var actionButtons = FindRowActionButtons(rowGrid);
        if (actionButtons is not null)
        {
            actionButtons.Page = ViewModel;
            actionButtons.EditCommand = ViewModel?.EditProductCommand;
            actionButtons.DeleteCommand = ViewModel?.DeleteProductCommand;
        }
    }

    /// <summary>
    /// Returns the first RowActionButtons in column 8, the Actions cell, looking either at the
    /// direct child or one level inside a Panel. It returns null when neither holds one.
    /// </summary>
    private static RowActionButtons? FindRowActionButtons(Microsoft.UI.Xaml.Controls.Grid rowGrid)
    {
        foreach (var child in rowGrid.Children)
        {
            if (child is not FrameworkElement element ||
                Microsoft.UI.Xaml.Controls.Grid.GetColumn(element) != 8)
            {
                continue;
            }

            if (element is RowActionButtons buttons)
            {
                return buttons;
            }

            // The Actions cell may be a panel wrapping the buttons.
            // Descend one level to find the actual RowActionButtons inside.
            if (element is Microsoft.UI.Xaml.Controls.Panel panel)
            {
                foreach (var inner in panel.Children)
                {
                    if (inner is RowActionButtons nested)
                    {
                        return nested;
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// The view model is set first so that the subscription and bindings exist before anything
    /// loads. The recompute may exit early when ActualWidth is still 0 before layout. The load is
    /// fire-and-forget, so its exceptions are not observed here.
    /// </summary>
    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        CatalogViewModel = DataContext as ProductCatalogViewModel;
        RecomputeColumnWidths();
        _ = LoadCurrentTabAsync();
    }

    protected override void OnNavigatedFrom(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        CatalogViewModel = null;
    }

    /// <summary>
    /// Every property other than CurrentTab is ignored. Bindings are refreshed before loading so
    /// that MovementsViewModel, which depends on CurrentTabViewModel, is re-evaluated.
    /// </summary>
    private void CatalogViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(ProductCatalogViewModel.CurrentTab))
        {
            return;
        }

        Bindings.Update();
        _ = LoadCurrentTabAsync();
    }

    /// <summary>
    /// On the movements tab, the movements model exists only when CurrentTabViewModel is a
    /// MovementsViewModel. The products path copies the base currency code after initialization.
    /// Widths are recomputed afterwards so that the cost column reflects CanSeeCost as it stands
    /// once loaded, and the final Bindings.Update re-runs the formatters with the new currency.
    /// </summary>
    private async Task LoadCurrentTabAsync()
    {
        if (CatalogViewModel is null)
        {
            return;
        }

        if (CatalogViewModel.IsMovementsTab)
        {
            if (MovementsViewModel is { } movements)
            {
                await movements.InitializeAsync();
            }
        }
        else if (ViewModel is not null)
        {
            await ViewModel.InitializeAsync();
            _baseCurrencyCode = ViewModel.BaseCurrencyCode;
        }

        RecomputeColumnWidths();
        Bindings.Update();
    }

    // Category / brand / presentation are hideable metadata columns; cost is
    // also gated on whether the user may see cost and the width of the screen.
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

    /// <summary>
    /// With a width of 0 or less, before the first layout, the previous widths are kept. Standard
    /// priority gates Category and Active, and Detail priority gates Brand, Presentation and Cost.
    /// Cost also needs CanSeeCost, which counts as false when no products model exists. For
    /// example, at a width where Detail is hidden but Standard is shown, Brand, Presentation and
    /// Cost become 0 while Category and Active keep 0.8 and 0.55 stars.
    /// </summary>
    private void RecomputeColumnWidths()
    {
        var availableWidth = ActualWidth;
        if (availableWidth <= 0)
        {
            return;
        }

        CategoryColumnWidth = ColumnVisibility.IsVisible(ColumnPriority.Standard, availableWidth)
            ? new GridLength(0.8, GridUnitType.Star)
            : ZeroWidth;

        ActiveColumnWidth = ColumnVisibility.IsVisible(ColumnPriority.Standard, availableWidth)
            ? new GridLength(0.55, GridUnitType.Star)
            : ZeroWidth;

        var showDetailColumns = ColumnVisibility.IsVisible(ColumnPriority.Detail, availableWidth);
        BrandColumnWidth = showDetailColumns ? new GridLength(0.9, GridUnitType.Star) : ZeroWidth;
        PresentationColumnWidth = showDetailColumns ? new GridLength(0.55, GridUnitType.Star) : ZeroWidth;
        CostColumnWidth = showDetailColumns && (ViewModel?.CanSeeCost ?? false)
            ? new GridLength(0.85, GridUnitType.Star)
            : ZeroWidth;

        ReapplyColumnWidthsToRealizedRows();
    }

    /// <summary>
    /// Re-applies the column widths to already-materialized rows. During navigation the page
    /// can size before the rows are created, so a width change must be pushed explicitly.
    /// </summary>
    private void ReapplyColumnWidthsToRealizedRows()
    {
        // Indices run from 0 to Products.Count - 1. TryGetElement returns null for rows that are
        // not realized; those are skipped and get their widths when they are prepared later.
        if (_rowsRepeater is null || ViewModel is null)
        {
            return;
        }

        for (var i = 0; i < ViewModel.Products.Count; i++)
        {
            if (_rowsRepeater.TryGetElement(i) is Microsoft.UI.Xaml.Controls.Border { Child: Microsoft.UI.Xaml.Controls.Grid rowGrid })
            {
                ApplyColumnWidths(rowGrid);
            }
        }
    }

    /// <summary>
    /// The row grid definitions are: 0 Image, 1 Category, 2 Brand, 3 Presentation,
    /// 4 Cost, 5 Price, 6 Stock, 7 Active, 8 Actions.
    /// </summary>
    private void ApplyColumnWidths(Microsoft.UI.Xaml.Controls.Grid rowGrid)
    {
        // Only grids with exactly nine column definitions are changed. Columns 0, 5, 6 and 8 keep
        // their template widths.
        if (rowGrid.ColumnDefinitions.Count != 9)
        {
            return;
        }

        rowGrid.ColumnDefinitions[1].Width = CategoryColumnWidth;
        rowGrid.ColumnDefinitions[2].Width = BrandColumnWidth;
        rowGrid.ColumnDefinitions[3].Width = PresentationColumnWidth;
        rowGrid.ColumnDefinitions[4].Width = CostColumnWidth;
        rowGrid.ColumnDefinitions[7].Width = ActiveColumnWidth;
    }

    /// <summary>
    /// These helpers are static so that templates can call them as x:Bind functions. Money
    /// formatting uses the shared currency code and the current culture.
    /// </summary>
    public static string FormatMoney(decimal? amount) =>
        CatalogTextFormat.Money(amount, _baseCurrencyCode, CultureInfo.CurrentCulture);

    public static string FormatPresentation(decimal? content, string? unitAbbreviation) =>
        CatalogTextFormat.Presentation(content, unitAbbreviation, CultureInfo.CurrentCulture);

    /// <summary>
    /// A missing category or brand is shown as an em dash.
    /// </summary>
    public static string CategoryName(Category? category) => category?.Name ?? "—";

    public static string BrandName(Brand? brand) => brand?.Name ?? "—";

    /// <summary>
    /// A null stock means the stock is not tracked, and a localized label is shown; any value,
    /// including 0, is formatted as a quantity.
    /// </summary>
    public static string StockNumberText(decimal? stock) =>
        stock is null
            ? Loc("Str_Products_StockNotTracked")
            : CatalogTextFormat.Quantity(stock.Value, CultureInfo.CurrentCulture);

    /// <summary>
    /// A stock of exactly 0 takes precedence over isLow. For example, stock 0 with isLow true gives
    /// the danger brush, shows the danger chip and hides the warning chip, while a null stock with
    /// isLow true shows the warning chip, because null is not 0.
    /// </summary>
    public static Brush StockNumberBrush(decimal? stock, bool isLow) =>
        stock is 0
            ? ThemeBrush("DangerBrush")
            : ThemeBrush(isLow ? "WarningDarkBrush" : "TextPrimaryBrush");

    public static Visibility StockDangerChipVisibility(decimal? stock) =>
        stock is 0 ? Visibility.Visible : Visibility.Collapsed;

    public static Visibility StockWarningChipVisibility(decimal? stock, bool isLow) =>
        isLow && stock is not 0 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The minimum-stock subtitle appears only for tracked stock.
    /// </summary>
    public static Visibility MinStockSubtitleVisibility(decimal? stock) =>
        stock.HasValue ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The pattern is fixed, but "/" and ":" in a custom format are replaced by the current
    /// culture's date and time separators.
    /// </summary>
    public static string FormatMovementDate(DateTime value) => value.ToString("dd/MM/yy HH:mm", CultureInfo.CurrentCulture);

    public static Visibility VisibleWhen(bool value) => value ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The row comes from the clicked element's DataContext. The handler does nothing when that is
    /// not a MovementRow, when the movements tab is not current, or when the command refuses the
    /// row.
    /// </summary>
    private void ReprintTransfer_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: MovementRow row })
        {
            return;
        }

        if (MovementsViewModel is { } vm && vm.ReprintTransferCommand.CanExecute(row))
        {
            vm.ReprintTransferCommand.Execute(row);
        }
    }

    public static string FormatMovementNumber(decimal value) => CatalogTextFormat.Quantity(value, CultureInfo.CurrentCulture);

    /// <summary>
    /// Entry, Adjust and Loss each get their own color family, and every other movement type falls
    /// back to the primary colors. The foreground mapping below pairs with this one, case for case.
    /// </summary>
    public static Microsoft.UI.Xaml.Media.Brush MovementChipBackground(LotMovementType type) => type switch
    {
        LotMovementType.Entry => ThemeBrush("SuccessLightBrush"),
        LotMovementType.Adjust => ThemeBrush("WarningLightBrush"),
        LotMovementType.Loss => ThemeBrush("DangerLightBrush"),
        _ => ThemeBrush("PrimaryLightBrush"),
    };

    public static Microsoft.UI.Xaml.Media.Brush MovementChipForeground(LotMovementType type) => type switch
    {
        LotMovementType.Entry => ThemeBrush("SuccessDarkBrush"),
        LotMovementType.Adjust => ThemeBrush("WarningDarkBrush"),
        LotMovementType.Loss => ThemeBrush("DangerDarkBrush"),
        _ => ThemeBrush("PrimaryBrush"),
    };

    public static string FormatMinStock(decimal minStock) => CatalogTextFormat.Quantity(minStock, CultureInfo.CurrentCulture);

    /// <summary>
    /// Inactive rows are dimmed to 0.55 opacity rather than hidden.
    /// </summary>
    public static double ActiveOpacity(bool active) => active ? 1d : 0.55d;

    /// <summary>
    /// The brush is looked up in the application resources on every call and cast to Brush.
    /// </summary>
    private static Microsoft.UI.Xaml.Media.Brush ThemeBrush(string key) =>
        (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources[key];

    /// <summary>
    /// The key itself is returned when no localization service is set or when the lookup yields
    /// null.
    /// </summary>
    private static string Loc(string key) =>
        StrExtension.Localization?.Get(key) ?? key;

    public string FormatCount(int count) => count.ToString(CultureInfo.CurrentCulture);

    public Visibility ToVisibility(bool value) => value ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The row comes from the switch's DataContext. The handler ignores the event when no products
    /// model is loaded, when the DataContext is not a ProductRow, or when the command refuses the
    /// row.
    /// </summary>
    private void ActiveToggle_Toggled(object sender, RoutedEventArgs e)
    {
        if (ViewModel is null)
        {
            return;
        }

        if (sender is not ToggleSwitch { DataContext: ProductRow row })
        {
            return;
        }

        if (ViewModel.ToggleActiveCommand.CanExecute(row))
        {
            ViewModel.ToggleActiveCommand.Execute(row);
        }
    }
}

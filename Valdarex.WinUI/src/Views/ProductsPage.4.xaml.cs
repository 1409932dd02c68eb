/*
 * Backs the products page: it closes the grid's inline flyouts when the grid resizes or the wheel
 * scrolls, refreshes bindings when the view model changes, and maps row flags to chip visibility
 * and brushes, resolving brushes through ResolveBrush.
 */
using Valdarex.Ui.Core.Mvvm;
using Valdarex.Ui.Core.Views.Products;
using Valdarex.WinUI.Controls;
namespace Valdarex.WinUI.Views;

public sealed partial class ProductsPage : ViewModelPage
{
    public ProductsPage()
    {
        InitializeComponent();

        Grid.SizeChanged += (_, _) => ProductActions.CloseAllInlineFlyouts(Grid);
        Grid.PointerWheelChanged += (_, e) =>
        {
            // Only a real wheel step closes flyouts; a wheel event with zero delta leaves them
            // open.
            if (e.GetCurrentPoint(Grid).Properties.MouseWheelDelta != 0)
                ProductActions.CloseAllInlineFlyouts(Grid);
        };
    }

    protected override void OnViewModelChanged(ViewModelBase? oldValue, ViewModelBase? newValue)
    {
        base.OnViewModelChanged(oldValue, newValue);
        // Bindings may be null, and then no update runs.
        Bindings?.Update();
    }

    #region Formatting helpers

    private string? _dot;
    private string? _fg;
    private string? _warnFg;
    private string? _warnBg;

    protected sealed override Microsoft.UI.Xaml.Media.Brush ResolveChipBrush(string fgKey)
        => ResolveBrush(fgKey);

    public Microsoft.UI.Xaml.Visibility SupplyChipVisibility(bool isSupply)
        => isSupply ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;

    /// <summary>
    /// Stock 5 with actual 3 and cost visible gives Visible; an actual of null or 5 gives
    /// Collapsed.
    /// </summary>
    public Microsoft.UI.Xaml.Visibility ActualStockChipVisibility(bool canSeeCost, decimal stock, decimal? actualStock)
        => (canSeeCost && actualStock is not null && actualStock != stock)
            ? Microsoft.UI.Xaml.Visibility.Visible
            : Microsoft.UI.Xaml.Visibility.Collapsed;

    public Microsoft.UI.Xaml.Visibility WarningChipVisibility(bool isLow)
        => isLow ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;

    /// <summary>
    /// Low stock uses the warning foreground key, otherwise the StockOk chip's key.
    /// </summary>
    public Microsoft.UI.Xaml.Media.Brush StockNumberBrush(bool isLow)
        => ResolveBrush(isLow ? ChipParts.WarnFg : RetailOpsChip.StockOk.FgKey);

    public Microsoft.UI.Xaml.Visibility StockWarningChipVisibility(bool isLow)
        => WarningChipVisibility(isLow);

    #endregion

    protected override void OnThemeChanged(object? sender,
        Microsoft.UI.Xaml.Data.PropertyChangedEventArgs e)
    {
        // The four string fields are reset before the base theme handling runs.
        _dot = _fg = _warnFg = _warnBg = null;
        base.OnThemeChanged(sender, e);
    }
}

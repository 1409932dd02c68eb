/*
 * The ProductsPage row template copies one ProductRow's values directly into that row's controls.
 * Bind first sets the action buttons' parameter. It then fills product fields only when a Product
 * is present, and fills cost, price, stock and badge state from the row itself. The stock chips,
 * stock colour and min-stock subtitle are all derived from the same Stock value, and IsLow also
 * feeds the warning chip and the colour.
 */
using Valdarex.Ui.Core.Views.Products;
using Valdarex.WinUI.Controls;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;

namespace Valdarex.WinUI.Views;

public sealed partial class ProductsPage : ViewModelPage
{
    // Elements of one row in the product list template and the values bound to them.
    private sealed class ProductRowTemplate
    {
        /// <summary>
        /// Root is the only nullable element, and its opacity is set only when it exists. The other
        /// elements are declared with null! and must be supplied at init, or Bind throws.
        /// </summary>
        public Border? Root { get; init; }
        public TextBlock BrandText { get; init; } = null!;
        public TextBlock PresentationText { get; init; } = null!;
        public TextBlock CostText { get; init; } = null!;
        public TextBlock PriceText { get; init; } = null!;
        public ToggleSwitch ActiveSwitch { get; init; } = null!;
        public RowActionButtons ActionButtons { get; init; } = null!;
        public TextBlock MinStockSubtitle { get; init; } = null!;
        public Run MinStockRun { get; init; } = null!;
        public Border StockDangerChip { get; init; } = null!;
        public Border StockWarningChip { get; init; } = null!;
        public TextBlock StockText { get; init; } = null!;
        public TextBlock CategoryText { get; init; } = null!;
        public Border ReorderBadge { get; init; } = null!;
        public TextBlock BarcodeText { get; init; } = null!;
        public Border PinnedBadge { get; init; } = null!;
        public Border SupplyBadge { get; init; } = null!;
        public Border PackOfBadge { get; init; } = null!;

        public void Bind(ProductRow? row)
        {
            // This is set before the null check, so a null row also clears the parameter instead
            // of leaving the previous row's value.
            ActionButtons.CommandParameter = row;
            if (row is null)
                return;

            var product = row.Product;
            // Without a Product, the active state, brand, presentation, min stock, category and
            // the barcode, pinned and supply elements keep whatever values they already had.
            if (product is not null)
            {
                if (Root is not null)
                    Root.Opacity = ActiveOpacity(product.Active);
                ActiveSwitch.IsOn = product.Active;
                BrandText.Text = BrandName(product.Brand);
                // When UnitOfMeasure is null, PresentationText is left unchanged rather than
                // cleared.
                if (product.UnitOfMeasure is not null)
                    PresentationText.Text = FormatPresentation(row.Presentation, product.Content, product.UnitOfMeasure.Abbreviation);
                MinStockRun.Text = FormatMinStock(product.MinStock);
                CategoryText.Text = CategoryName(product.Category);
                BarcodeText.Text = product.Barcode ?? string.Empty;
                BarcodeText.Visibility = VisibilityHelpers.StringToVisibility(product.Barcode);
                PinnedBadge.Visibility = VisibilityHelpers.BoolToVisibility(product.IsPinned);
                SupplyBadge.Visibility = VisibilityHelpers.BoolToVisibility(product.IsSupply);
            }

            CostText.Visibility = VisibilityHelpers.BoolToVisibility(row.CanSeeCost);
            // The cost text is filled even when CanSeeCost is false; only the visibility set on
            // the line above hides it.
            CostText.Text = FormatMoney(row.UnitCost);
            PriceText.Text = FormatMoney(row.Price);
            MinStockSubtitle.Visibility = MinStockSubtitleVisibility(row.Stock);
            StockDangerChip.Visibility = StockDangerChipVisibility(row.Stock);
            StockWarningChip.Visibility = StockWarningChipVisibility(row.Stock, row.IsLow);
            StockText.Foreground = StockNumberBrush(row.Stock, row.IsLow);
            StockText.Text = StockNumberText(row.Stock);
            ReorderBadge.Visibility = VisibilityHelpers.BoolToVisibility(row.CanReorder);
            PackOfBadge.Visibility = VisibilityHelpers.StringToVisibility(row.PackOf);
        }
    }
}

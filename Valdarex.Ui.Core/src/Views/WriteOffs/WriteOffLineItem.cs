/*
 * Holds one voucher line as observable state for the bindings: its product, its decimal quantity
 * and, for manufacture, its cost text. The view model sets ShowsCost and CostLabel when it creates
 * the line, then fills SuggestedCostText and CostText once the line is added. Comparing those two
 * strings is how the save decides whether a cost was typed.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Valdarex.Catalog.Entities;
using Valdarex.Ui.Core.Formatting;

namespace Valdarex.Ui.Core.Views.WriteOffs;

/// <summary>
/// One product on a write-off, adjustment or production document — held
/// in the view model, not saved on its own. The quantity is decimal, and
/// the text beside it follows every change.
/// </summary>
/// <remarks>
/// The cost line is manufacture-only — <see cref="ShowsCost"/>
/// decides whether a line row shows it. The cost starts from the
/// suggested value and can be typed over.
/// </remarks>
public sealed partial class WriteOffLineItem : ObservableObject
{
    public WriteOffLineItem(Product product, decimal quantity)
    {
        Product = product;
        // Writing the field directly sets the starting quantity without raising change
        // notifications during construction.
        _quantity = quantity;
        CostLabel = string.Empty;
        _costText = string.Empty;
        SuggestedCostText = string.Empty;
    }

    public Product Product { get; }

    public string Name => Product.Name;

    /// <summary>
    /// Re-announces the quantity to the bindings.
    /// </summary>
    public void Refresh() => OnPropertyChanged(nameof(Quantity));

    /// <summary>
    /// Recomputed on read; the generated Quantity setter also announces it.
    /// </summary>
    public string QuantityText => CatalogTextFormat.Quantity(Quantity, CultureInfo.CurrentCulture);

    /// <summary>
    /// The generated Quantity property raises change notices for both Quantity and QuantityText.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(QuantityText))]
    private decimal _quantity;

    /// <summary>False everywhere but manufacture — the row then
    /// shows no cost.</summary>
    public bool ShowsCost { get; init; }

    /// <summary>The unit-cost column label.</summary>
    public string CostLabel { get; init; } = string.Empty;

    /// <summary>
    /// Bound to the cost input; it starts empty until the view model copies the suggestion into it.
    /// </summary>
    [ObservableProperty]
    private string _costText;

    /// <summary>
    /// The suggested cost kept as the text itself (formatted once by
    /// the view model), so the save can tell an untouched suggestion
    /// from a typed number with a plain comparison.
    /// </summary>
    public string SuggestedCostText { get; set; }
}

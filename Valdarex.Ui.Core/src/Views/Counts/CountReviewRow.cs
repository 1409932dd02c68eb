using System.Globalization;
using Valdarex.Catalog.Entities;
using Valdarex.Ui.Core.Formatting;

namespace Valdarex.Ui.Core.Views.Counts;

/// <summary>
/// One product's line on the close-time review: what the system expected, what was
/// counted, the difference, and whether there is a lot for it.
/// </summary>
public sealed record CountReviewRow(Product Product, decimal SystemQuantity,
    decimal CountedQuantity, bool HasLot)
{
    /// <summary>The product's name, for the grid.</summary>
    public string Name => Product.Name;

    /// <summary>How far counted has moved from system.</summary>
    public decimal Difference => CountedQuantity - SystemQuantity;

    /// <summary>True when the two disagree.</summary>
    public bool Differs => Difference != 0;

    /// <summary>True while there is a difference and no lot for it.</summary>
    public bool Blocked => Differs && !HasLot;

    public string SystemText => CatalogTextFormat.Quantity(SystemQuantity, CultureInfo.CurrentCulture);

    public string CountedText => CatalogTextFormat.Quantity(CountedQuantity, CultureInfo.CurrentCulture);

    /// <summary>The difference, signed, in the same format as the other two quantities.</summary>
    public string DifferenceText =>
        (Difference > 0 ? "+" : string.Empty) + CatalogTextFormat.Quantity(Difference, CultureInfo.CurrentCulture);
}

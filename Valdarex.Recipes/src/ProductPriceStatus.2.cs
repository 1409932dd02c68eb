using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Recipes.Abstractions;
using Valdarex.Recipes.Enums;

namespace Valdarex.Recipes;

/// <summary>
/// Where a product's price stands against what it costs
/// (want to save and was not able to).
/// </summary>
/// <param name="Stored">The receipt price — what the register rings up and the quotation reads.</param>
/// <param name="Calculated">
/// The draft, from the product's own formula; <c>null</c> when it has no basis to calculate
/// from — no sheet and no purchase in stock.
/// </param>
/// <param name="SourceCurrencyId">
/// The currency of the lot the draft came from; <c>null</c> when the draft came from the
/// sheet or there is no draft.
/// </param>
/// <param name="SourceAmount">The cost as the document stated it.</param>
public sealed record ProductPriceStatus(
    Guid ProductId,
    decimal Stored,
    decimal? Calculated,
    Guid? SourceCurrencyId,
    decimal? SourceAmount)
{
    /// <summary>
    /// The draft is to show — there is one and it moved: a cost that matches the receipt has
    /// nothing to say.
    /// </summary>
    public bool Differs => Calculated is { } calculated && calculated != Stored;
}

/// <summary>
/// Result of the background re-price.
/// </summary>
public sealed record RecalculateResult(int Updated, int Skipped);

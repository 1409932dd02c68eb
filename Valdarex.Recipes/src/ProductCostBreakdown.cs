using Valdarex.Catalog.Abstractions;
using Valdarex.Inventory.Abstractions;
using Valdarex.Recipes.Abstractions;
using Valdarex.Recipes.Enums;

namespace Valdarex.Recipes;

/// <summary>
/// What a lot paid beside today's quote — only when both travelled in another currency.
/// </summary>
/// <param name="LotUnitCost">The cost as the delivery document stated it.</param>
/// <param name="LotCurrencyId">The currency of that document.</param>
public sealed partial record ProductCostBreakdown(
    decimal Paid,
    decimal? LotUnitCost = null,
    Guid? LotCurrencyId = null)
{
    /// <summary>The cost came from a lot bought in another currency, whose own figure is kept.</summary>
    public bool HasForeignLot => LotUnitCost is not null && LotCurrencyId is not null;

    public decimal TodayAt(decimal? rateToBase)
        => HasForeignLot && rateToBase is > 0
            ? decimal.Round(LotUnitCost!.Value * rateToBase.Value, 2)
            : Paid;
}

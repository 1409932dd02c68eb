using Valdarex.Catalog.Abstractions;
using Valdarex.Inventory.Abstractions;
using Valdarex.Recipes.Abstractions;
using Valdarex.Recipes.Enums;

namespace Valdarex.Recipes;

/// <summary>
/// Settles what a product costs, drawing on the recipe or on the lots.
/// </summary>
/// <remarks>
/// Two sources with unlike weight, in this order:
///
/// <list type="number">
///   <item>
///     <b>The sheet.</b> The recipe with its quantities — a product with components: a bread, a
///     preparation. That cost is discretionary: it moves when someone edits the recipe or clicks
///     "recalculate".
///   </item>
///   <item>
///     <b>Lots.</b> What it cost to <em>purchase</em>, in any currency. It is a fact, it does not
///     wait for anyone, and it is reported in the base currency to compare like with like.
///   </item>
/// </list>
///
/// Returning <c>null</c> "for lack of data" was wrong — it gave a purchased product a cost of
/// <c>0 ₡</c>. Falling back to the lot is what keeps the cost sheet and the dashboard from
/// telling different stories.
/// </remarks>
public class ProductCostResolver : IProductCostResolver
{
    private readonly ICostSheetRepository _costSheets;
    private readonly ICostSheetCalculator _calculator;
    private readonly ILotRepository _lots;
    private readonly ICurrencyRepository _currencies;

    public ProductCostResolver(
        ICostSheetRepository costSheets,
        ICostSheetCalculator calculator,
        ILotRepository lots,
        ICurrencyRepository currencies)
    {
        _costSheets = costSheets;
        _calculator = calculator;
        _lots = lots;
        _currencies = currencies;
    }

    public async Task<decimal?> ResolveAsync(Guid organizationId, Guid productId, CostMarginFormula formula, CancellationToken ct = default)
    {
        var sheet = await _costSheets.GetCurrentByProductAsync(productId, ct);

        if (await FromSheetAsync(sheet, formula, ct) is { } fromSheet)
        {
            return fromSheet;
        }

        var baseCurrency = await _currencies.GetBaseAsync(organizationId, ct);
        return baseCurrency is null
            ? null
            : await FromNewestLotAsync(organizationId, productId, baseCurrency.Id, ct);
    }

    public async Task<ProductCostBreakdown?> ResolveBreakdownAsync(
        Guid organizationId,
        Guid productId,
        CostMarginFormula formula,
        CancellationToken ct = default)
    {
        var sheet = await _costSheets.GetCurrentByProductAsync(productId, ct);

        if (await FromSheetAsync(sheet, formula, ct) is { } fromSheet)
        {
            return new ProductCostBreakdown(fromSheet);
        }

        // A purchased product has no sheet: its cost is the newest lot's.
        var baseCurrency = await _currencies.GetBaseAsync(organizationId, ct);
        if (baseCurrency is null)
        {
            return null;
        }

        var lot = (await _lots.GetByProductAsync(organizationId, productId, ct))
            .OrderByDescending(l => l.CreatedAt)
            .FirstOrDefault();
        if (lot is null)
        {
            return null;
        }

        // Settled in base, as always.
        if (lot.CostCurrencyId == baseCurrency.Id)
        {
            return new ProductCostBreakdown(lot.FinalUnitCost);
        }

        // What the document stated, and at what rate it was converted — apart.
        return new ProductCostBreakdown(
            Math.Round(lot.FinalUnitCost * lot.AppliedRate, 2),
            lot.FinalUnitCost,
            lot.CostCurrencyId);
    }

    public async Task<decimal?> ResolveFromLotAsync(Guid organizationId, Guid productId, CancellationToken ct = default)
    {
        var baseCurrency = await _currencies.GetBaseAsync(organizationId, ct);
        return baseCurrency is null
            ? null
            : await FromNewestLotAsync(organizationId, productId, baseCurrency.Id, ct);
    }

    public async Task<(decimal Cost, Guid CurrencyId)?> ResolveFromLotInLotCurrencyAsync(Guid organizationId, Guid productId, CancellationToken ct = default)
    {
        var lot = (await _lots.GetByProductAsync(organizationId, productId, ct))
            .OrderByDescending(l => l.CreatedAt)
            .FirstOrDefault();

        return lot is null ? null : (lot.FinalUnitCost, lot.CostCurrencyId);
    }

    public async Task<IReadOnlyDictionary<Guid, decimal>> ResolveManyAsync(
        Guid organizationId,
        IReadOnlyList<Guid> productIds,
        CostMarginFormula formula,
        CancellationToken ct = default)
    {
        var result = new Dictionary<Guid, decimal>();
        if (productIds.Count == 0)
        {
            return result;
        }

        var sheets = await _costSheets.GetCurrentByProductsAsync(organizationId, productIds, ct);
        var baseCurrency = await _currencies.GetBaseAsync(organizationId, ct);

        foreach (var productId in productIds)
        {
            sheets.TryGetValue(productId, out var sheet);

            if (await FromSheetAsync(sheet, formula, ct) is { } fromSheet)
            {
                result[productId] = fromSheet;
                continue;
            }

            // Without a sheet the lot speaks — in base, to compare like with like.
            if (baseCurrency is null)
            {
                continue;
            }

            if (await FromNewestLotAsync(organizationId, productId, baseCurrency.Id, ct) is { } lotCost)
            {
                result[productId] = lotCost;
            }
        }

        return result;
    }

    /// <summary>The recipe's cost; <c>null</c> for a product without sheet or with an incomplete one.</summary>
    private async Task<decimal?> FromSheetAsync(Entities.CostSheet? sheet, CostMarginFormula formula, CancellationToken ct)
    {
        if (sheet is null)
        {
            return null;
        }

        try
        {
            var result = await _calculator.CalculateAsync(sheet, formula, ct);
            return result.TotalUnitCost;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    private async Task<decimal?> FromNewestLotAsync(Guid organizationId, Guid productId, Guid baseCurrencyId, CancellationToken ct)
    {
        var lot = (await _lots.GetByProductAsync(organizationId, productId, ct))
            .OrderByDescending(l => l.CreatedAt)
            .FirstOrDefault();

        if (lot is null)
        {
            return null;
        }

        // Already in base: what was paid is the cost.
        if (lot.CostCurrencyId == baseCurrencyId)
        {
            return lot.FinalUnitCost;
        }

        // Bought entirely in another currency: the cost comes out of the document itself, at
        // the rate it registered. Today's quote comes later and is not asked here.
        return Math.Round(lot.FinalUnitCost * lot.AppliedRate, 2);
    }
}

using Valdarex.Catalog.Entities;
using Valdarex.Purchasing.Entities;
namespace Valdarex.Purchasing;
/// <summary>One row of a package's cost-by-currency breakout: <see cref="Amount"/> is what was paid in
/// the document currency <paramref name="CurrencyId"/>; <paramref name="AmountInBase"/> is the same
/// total converted to the base currency at each item's frozen rate.
/// The base currency's own row, when there is one, shows the two equal (its rate is 1). There is no
/// entity for this &#8212; it's computed on demand by <see cref="PackageCurrencyBreakdown.Compute"/>.</summary>
public sealed record CurrencyBreakdownEntry(Guid CurrencyId, decimal Amount, decimal AmountInBase);

/// <summary>Derives a package's "what was paid, broken down by currency". The numbers are the sum of
/// each item's quantity &#215; purchase cost, and that &#215; its frozen <c>AppliedRate</c>, already
/// on every <see cref="PackageItem"/>, grouped by the item's <see cref="PackageItem.PurchaseCurrencyId"/>.
/// The base currency isn't hardcoded &#8212; it's read off <see cref="Currency.IsBase"/> in the list
/// passed in, and a document currency missing from that list is ordered with an empty code.</summary>
public static class PackageCurrencyBreakdown
{
    /// <summary>One <see cref="CurrencyBreakdownEntry"/> per distinct currency on the package's items,
    /// the other currencies first in code order, the base currency (when there is one) last.</summary>
    public static IReadOnlyList<CurrencyBreakdownEntry> Compute(IEnumerable<PackageItem> items, IReadOnlyList<Currency> currencies)
    {
        var byId = currencies.ToDictionary(c => c.Id);
        return items
            .GroupBy(i => i.PurchaseCurrencyId)
            .Select(g => new CurrencyBreakdownEntry(g.Key, g.Sum(i => i.Quantity * i.PurchaseCost), g.Sum(i => i.Quantity * i.PurchaseCost * i.AppliedRate)))
            .OrderBy(e => byId.TryGetValue(e.CurrencyId, out var c) && c.IsBase ? 1 : 0)
            .ThenBy(e => byId.TryGetValue(e.CurrencyId, out var c) ? c.Code : string.Empty, StringComparer.Ordinal)
            .ToList();
    }
}

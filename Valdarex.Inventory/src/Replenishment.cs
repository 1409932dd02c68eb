namespace Valdarex.Inventory;

/// <param name="AllowsDecimals">Whether the product can be serviced in fractions.</param>
public readonly record struct ReplenishmentCandidate(
    Guid ProductId,
    decimal SoldInDestination,
    decimal StockAtDestination,
    decimal StockAtOrigin,
    bool AllowsDecimals = true);

public readonly record struct ReplenishmentSuggestion(Guid ProductId, decimal Quantity);

/// <summary>
/// Deterministic replenishment rule: suggest exactly what is missing to offer
/// the period's sales, capped by what the general view has available.
/// </summary>
public static class ReplenishmentRule
{
    /// <summary>Days of sales the request covers.</summary>
    public const int WindowDays = 7;

    /// <summary>What to send from a given candidate. Zero if there is nothing to send.</summary>
    public static decimal SuggestedQuantity(ReplenishmentCandidate c)
    {
        // Nothing to give at the source → nothing to suggest.
        if (c.StockAtOrigin <= 0)
            return 0;

        var deficit = Math.Max(c.SoldInDestination, 0) - c.StockAtDestination;

        // If there is no stock at the destination, cover 1 at least.
        if (c.StockAtDestination <= 0 && deficit < 1)
            deficit = 1;

        if (deficit <= 0)
            return 0;

        // Products that cannot be split are sent in whole units.
        var origin = c.StockAtOrigin;
        if (!c.AllowsDecimals)
        {
            deficit = Math.Ceiling(deficit);
            origin = Math.Floor(origin);
        }

        return Math.Max(Math.Min(deficit, origin), 0);
    }

    /// <summary>Turn candidates into suggestions, leaving out the ones with nothing to send.</summary>
    public static IReadOnlyList<ReplenishmentSuggestion> Suggest(IEnumerable<ReplenishmentCandidate> candidates)
    {
        return [.. candidates
            .Select(c => new ReplenishmentSuggestion(c.ProductId, SuggestedQuantity(c)))
            .Where(s => s.Quantity > 0)];
    }
}

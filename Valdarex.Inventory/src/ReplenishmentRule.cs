/*
 * Computes how much of each product to move from an origin shop to a destination. The target is
 * the destination's sales less what it already holds, with an empty shelf raised to at least one.
 * The amount is capped by what the origin holds, and for whole-unit products both figures are
 * rounded. Suggest applies this to each candidate and keeps only positive quantities.
 */
namespace Valdarex.Inventory;

/// <summary>
/// One product's figures for a replenishment suggestion: what the destination sold,
/// what it holds, and what the origin holds.
/// </summary>
public readonly record struct ReplenishmentCandidate(
    Guid ProductId, decimal SoldInDestination, decimal StockAtDestination,
    decimal StockAtOrigin, bool AllowsDecimals = true);

public readonly record struct ReplenishmentSuggestion(Guid ProductId, decimal Quantity);

/// <summary>
/// The suggestion that keeps the list HONEST. A permissive origin lot can hold
/// negative stock (negative-stock-rule.md). Nothing at the origin ⇒ nothing
/// suggested; the ledger, not intent, sets the ceiling. A product with no stock
/// at the destination still gets at least one when the origin has some.
/// </summary>
public static class ReplenishmentRule
{
    public const int WindowDays = 7;

    public static decimal SuggestedQuantity(ReplenishmentCandidate c)
    {
        if (c.StockAtOrigin <= 0) return 0;                       // an honest list: the ceiling is the origin's stock
        // Negative sales count as zero. For example, sold 5.4 with 2 at the destination gives a
        // need of 3.4.
        var need = Math.Max(c.SoldInDestination, 0) - c.StockAtDestination;
        if (c.StockAtDestination <= 0 && need < 1) need = 1;      // an empty shelf still gets one
        if (need <= 0) return 0;
        var available = c.StockAtOrigin;
        // Rounding the need up and the stock down keeps whole-unit quantities from exceeding the
        // origin. With need 3.4 and origin 10 the result is 4. With origin 0.5, the floor is 0 and
        // nothing is suggested.
        if (!c.AllowsDecimals)                                    // whole units only
        { need = Math.Ceiling(need); available = Math.Floor(available); }
        return Math.Max(Math.Min(need, available), 0);
    }

    public static IReadOnlyList<ReplenishmentSuggestion> Suggest(
        IEnumerable<ReplenishmentCandidate> candidates)
    {
        // Candidate order is kept, and products whose suggestion comes to zero are dropped.
        return [.. candidates
            .Select(c => new ReplenishmentSuggestion(c.ProductId, SuggestedQuantity(c)))
            .Where(s => s.Quantity > 0)];
    }
}

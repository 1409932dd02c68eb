/*
 * Works out the money a purchase order needs from four figures already in the same currency terms.
 * Compute only subtracts, and PurchaseBudgetResult keeps Replenish and Grow exactly as given.
 * Total, the floored ToBuy and NothingToBuy are derived from those two on every read, so the guard
 * against a negative order lives in the record and not in Compute.
 */
namespace Valdarex.Ui.Core.Views.Reports;

/// <summary>The figures behind a purchase order, in the current currency terms.</summary>
/// <param name="Replenish">What expected sales (less what is already ordered) call for
/// buying, so that every received unit has a sale behind it.</param>
/// <param name="Grow">What it takes to bring the shelf to the wanted inventory. It is
/// negative when the shelf already holds more than was wanted.</param>
public sealed record PurchaseBudgetResult(decimal Replenish, decimal Grow)
{
    /// <summary>What the build puts into the order, and what the order asks to be paid
    /// for. It is negative when stock on order plus stock on the shelf cover more
    /// inventory than was ever wanted, and a purchase order never goes out in the red.</summary>
    public decimal Total => Replenish + Grow;

    /// <summary>What the order goes for, floored at zero.</summary>
    public decimal ToBuy => Math.Max(Total, 0m);

    /// <summary>Whether there is nothing to buy: true when the total comes to zero or
    /// less --- the card then says so instead of offering an empty document.</summary>
    public bool NothingToBuy => Total <= 0m;
}

/// <summary>The arithmetic of the <c>BUDGET</c> planning agent, and nothing else: what a
/// purchase order buys once the cost of the stock already on order and the stock already
/// on the shelf has come off the money.</summary>
/// <remarks>
/// Kept apart from <see cref="PurchasingPlanner"/> so the numbers can be reasoned about
/// without standing up a database or a cost resolver, and so the one rule that is easy to
/// get wrong --- a negative purchase order --- has a single place to be guarded.
/// </remarks>
public static class PurchaseBudget
{
    /// <summary>Computes the budget from figures that are already in the same money.</summary>
    public static PurchaseBudgetResult Compute(
        decimal expectedSalesAtCost,
        decimal wantedInventory,
        decimal currentInventory,
        decimal onTheWay)
    {
        // Nothing is clamped here, so a negative Grow offsets Replenish. Example: expected 1000,
        // on the way 300, wanted 500 and shelf 800 give Replenish 700 and Grow -300, so Total and
        // ToBuy are both 400. With 1200 on the shelf, Total is 0 and NothingToBuy is true.
        return new PurchaseBudgetResult(
            Replenish: expectedSalesAtCost - onTheWay,
            Grow: wantedInventory - currentInventory);
    }
}

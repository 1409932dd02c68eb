/*
 * Defines the records for a stock count: each counted quantity and each changed line, plus the
 * exception used to reject a count on business grounds.
 */
using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Entities;

namespace Valdarex.Inventory;

/// <summary>
/// One counted product's quantity.
/// </summary>
public readonly record struct CountedProduct(Guid ProductId, decimal Quantity);

/// <summary>
/// One changed line: what the system holds, what the shelf says, and whether a lot
/// exists for it. <see cref="Difference"/> is counted minus system quantity.
/// </summary>
public readonly record struct StockCountDifference(
    Guid ProductId, decimal SystemQuantity, decimal CountedQuantity, bool HasLot)
{
    /// <summary>
    /// A negative value means the shelf holds less than the system: system 10 and counted 7 give
    /// -3.
    /// </summary>
    public decimal Difference => CountedQuantity - SystemQuantity;
}

/// <summary>
/// Business-rule rejection — the screen shows the message; nothing was saved.
/// </summary>
public sealed class StockCountException(string message) : InvalidOperationException(message);

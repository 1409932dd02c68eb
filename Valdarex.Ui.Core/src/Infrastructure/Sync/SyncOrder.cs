/*
 * The order in which entity types travel: every type after the types it refers to, so a device
 * that applies events in this order never meets a row whose parent has not arrived yet. The change
 * log is written in this order (ValdarexDbContext), pushed in this order (SyncCycle.NextPageAsync,
 * through RankExpression, which EF turns into a CASE) and a completed snapshot reports all of it.
 * A type not listed ranks after every listed one.
 */
using System.Linq.Expressions;
using Valdarex.Sync;

namespace Valdarex.Ui.Core.Infrastructure.Sync;

/// <summary>Dependency order of the synchronized entity types, by entity type name.</summary>
public static class SyncOrder
{
    private static readonly string[] Order =
    [
        // Identity and access.
        "Role", "User", "EmailDomain", "UserRole", "RolePermission",
        // Reference data.
        "Currency", "ExchangeRate", "UnitOfMeasure", "Brand", "Category", "Customer", "Supplier",
        "Location", "CashRegister", "Setting", "NotificationMute",
        "ExpenseCategory", "PaymentAccount", "PurchaseExpenseConcept", "WriteOffReason",
        "JobPosition", "CostSheetTag",
        // Catalog.
        "Product", "ProductPrice", "ProductImage", "ProductPack", "ProductPackImage",
        // Purchasing and lots.
        "Package", "PackageItem", "PackageTotal", "PackageExpense", "Lot", "LotOrigin",
        // Sales and cash.
        "Shift", "ShiftCashCount", "Sale", "Cancellation", "Expense", "CashWithdrawal",
        // Cost sheets.
        "CostSheet", "CostSheetExpenseRow", "CostSheetTagLink",
        // Inventory documents.
        "StockTransfer", "StockTransferLine", "StockCount", "StockCountLine",
        "StockWriteOff", "StockWriteOffLine", "StockProduction", "StockProductionLine",
        // Facts that point at any of the above.
        "LotMovement", "AuditLogEntry",
    ];

    private static readonly Dictionary<string, int> Ranks =
        Order.Select((name, rank) => (name, rank)).ToDictionary(p => p.name, p => p.rank, StringComparer.Ordinal);

    /// <summary>Every synchronized entity type name, in push and apply order.</summary>
    public static IEnumerable<string> All => Order;

    /// <summary>The position of a type in the order; an unlisted type comes after all of them.</summary>
    public static int RankOf(string entityType) =>
        Ranks.TryGetValue(entityType, out var rank) ? rank : Order.Length;

    /// <summary>
    /// <see cref="RankOf"/> as an expression over <see cref="ChangeLog.EntityType"/> that a query
    /// provider can translate (a chain of conditionals).
    /// </summary>
    public static Expression<Func<ChangeLog, int>> RankExpression()
    {
        var evt = Expression.Parameter(typeof(ChangeLog), "c");
        var type = Expression.Property(evt, nameof(ChangeLog.EntityType));
        Expression body = Expression.Constant(Order.Length);
        for (var rank = Order.Length - 1; rank >= 0; rank--)
        {
            body = Expression.Condition(
                Expression.Equal(type, Expression.Constant(Order[rank])),
                Expression.Constant(rank),
                body);
        }
        return Expression.Lambda<Func<ChangeLog, int>>(body, evt);
    }
}

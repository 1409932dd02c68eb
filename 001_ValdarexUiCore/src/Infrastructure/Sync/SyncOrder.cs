/*
 * Ranks every synchronized entity type, parents before the rows that point at them, in the
 * order SyncInitialUpload walks the tables. The change-log writer orders a save's rows by this
 * rank, and the push reads pending rows in the same order.
 */
using System.Linq.Expressions;
using Valdarex.Audit.Entities;
using Valdarex.Auth.Entities;
using Valdarex.Catalog.Entities;
using Valdarex.Inventory.Entities;
using Valdarex.POS.Entities;
using Valdarex.Purchasing.Entities;
using Valdarex.Recipes.Entities;
using Valdarex.Sync;

namespace Valdarex.Ui.Core.Infrastructure.Sync;

public static class SyncOrder
{
    /// <summary>Entity type names, parents first.</summary>
    public static readonly IReadOnlyList<string> All =
    [
        nameof(Currency), nameof(Brand), nameof(EmailDomain), nameof(Category), nameof(UnitOfMeasure),
        nameof(Customer), nameof(PaymentAccount), nameof(ExpenseCategory), nameof(PurchaseExpenseConcept),
        nameof(Supplier), nameof(Location), nameof(CashRegister), nameof(ExchangeRate),
        nameof(Setting), nameof(NotificationMute), nameof(WriteOffReason),
        nameof(Role), nameof(User), nameof(UserRole), nameof(RolePermission),
        nameof(Product), nameof(ProductPrice), nameof(ProductImage), nameof(ProductPack), nameof(ProductPackImage),
        nameof(JobPosition), nameof(CostSheetExpenseRow), nameof(CostSheetTag), nameof(CostSheet), nameof(CostSheetTagLink),
        nameof(Package), nameof(PackageItem), nameof(PackageTotal), nameof(PackageExpense), nameof(Lot), nameof(LotOrigin),
        nameof(Shift), nameof(ShiftCashCount), nameof(Sale), nameof(Cancellation), nameof(LotMovement),
        nameof(StockTransfer), nameof(StockTransferLine), nameof(StockCount), nameof(StockCountLine),
        nameof(StockWriteOff), nameof(StockWriteOffLine), nameof(StockProduction), nameof(StockProductionLine),
        nameof(Expense), nameof(CashWithdrawal),
        nameof(AuditLogEntry),
    ];

    /// <summary>Position of a type name in <see cref="All"/>; an unknown name ranks last.</summary>
    public static int RankOf(string entityType)
    {
        for (var i = 0; i < All.Count; i++)
            if (All[i] == entityType) return i;
        return All.Count;
    }

    /// <summary>The same rank as a CASE expression a query can order by.</summary>
    public static Expression<Func<ChangeLog, int>> RankExpression()
    {
        var log = Expression.Parameter(typeof(ChangeLog), "c");
        var type = Expression.Property(log, nameof(ChangeLog.EntityType));
        Expression rank = Expression.Constant(All.Count);
        for (var i = All.Count - 1; i >= 0; i--)
            rank = Expression.Condition(Expression.Equal(type, Expression.Constant(All[i])), Expression.Constant(i), rank);
        return Expression.Lambda<Func<ChangeLog, int>>(rank, log);
    }
}

/*
 * Filters, totals and sorts incoming transfer payments as plain LINQ over SalePayment, with no UI
 * or database involved. Filter narrows the payments by account and confirmation state and returns
 * them newest first. TotalsByCurrency sums the rows it is given per currency, and Sort reorders
 * them by a clicked column. IsCancelled is shared by Filter and TotalsByCurrency, so a payment of
 * a cancelled sale drops out of the Confirmed and Pending views and out of every total. It still
 * appears under any other state. Each method returns a materialised list rather than a deferred
 * query.
 */
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;

namespace Valdarex.Ui.Core.Views.Reports;

/// <summary>
/// Criteria predicates for the "transfers in" report.
/// All framework-free: the window turns the pick-lists into these calls and owns the filter
/// and sort state, so the criteria are tested without a Window or a database.
/// </summary>
public static class TransferPayments
{
    /// <summary>
    /// A payment belongs to a cancelled sale.
    /// A null sale (unloaded navigation) counts as not cancelled.
    /// </summary>
    public static bool IsCancelled(SalePayment payment) =>
        payment.Sale?.Fulfilment == SaleFulfilment.Cancelled;

    /// <param name="state">What the two filters resolved to: every payment, only what still counts (awaiting confirmation), or only what is actually received.</param>
    /// <param name="accountId">The account filter; <c>null</c> = all accounts.</param>
    public static IReadOnlyList<SalePayment> Filter(
        IEnumerable<SalePayment> payments,
        TransferStateFilter state,
        Guid? accountId = null) =>
        payments
            .Where(p => accountId is null || p.PaymentAccountId == accountId)
            .Where(p => state switch
            {
                TransferStateFilter.Confirmed => !p.IsPendingConfirmation && !IsCancelled(p),
                TransferStateFilter.Pending   => p.IsPendingConfirmation && !IsCancelled(p),
                _                             => true,
            })
            .OrderByDescending(p => p.CreatedAt)
            .ToList();

    /// <summary>
    /// Totals per currency of the visible (already filtered) rows, largest first. One total per
    /// currency, never a sum of the amounts themselves: collecting 100 USD and 5 000 CUP
    /// is not "5 100" of anything.
    /// Cancelled rows do not count.
    /// </summary>
    public static IReadOnlyList<(Guid CurrencyId, decimal Amount)> TotalsByCurrency(IEnumerable<SalePayment> payments) =>
        payments
            .Where(p => !IsCancelled(p))
            .GroupBy(p => p.CurrencyId)
            .Select(g => (CurrencyId: g.Key, Amount: g.Sum(p => p.Amount)))
            .OrderByDescending(t => t.Amount)
            .ToList();

    /// <summary>
    /// Sorts the payments by the column the user clicked.
    ///
    /// The account lives in reference data, not in the payment, so the window supplies its
    /// sort key (<paramref name="accountOf"/>), ordered with <paramref name="comparer"/>
    /// (current culture, ignoring case, when none is given). The amount is
    /// <c>Amount × AppliedRate</c>; any other column sorts by date.
    /// In every order the most recent transfer comes first among equal keys
    /// (<c>ThenByDescending</c>).
    /// </summary>
    public static IReadOnlyList<SalePayment> Sort(
        IEnumerable<SalePayment> payments,
        string sortBy,
        bool descending,
        Func<SalePayment, string> accountOf,
        IComparer<string>? comparer = null)
    {
        // The fallback is assigned here rather than as the parameter default because a default
        // value must be a compile-time constant, and a StringComparer instance is not.
        comparer ??= StringComparer.CurrentCultureIgnoreCase;

        // The sortBy match is exact and case-sensitive, so "Amount" or any unknown key falls to
        // the date branch instead of throwing. The amount key is the product, so 10 at rate 120 (1
        // 200) sorts above 1 000 at rate 1 (1 000).
        var primary = sortBy switch
        {
            "account" => descending
                ? payments.OrderByDescending(accountOf, comparer)
                : payments.OrderBy(accountOf, comparer),
            "amount" => descending
                ? payments.OrderByDescending(p => p.Amount * p.AppliedRate)
                : payments.OrderBy(p => p.Amount * p.AppliedRate),
            _ => descending
                ? payments.OrderByDescending(p => p.CreatedAt)
                : payments.OrderBy(p => p.CreatedAt),
        };

        // The date branch ties only on identical timestamps, and LINQ's stable sort keeps those in
        // input order. ToList runs the ordering, and every accountOf call, once, instead of on
        // each enumeration.
        return primary.ThenByDescending(p => p.CreatedAt).ToList();
    }
}

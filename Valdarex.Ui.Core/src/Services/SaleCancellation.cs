/*
 * Decides whether a session may cancel a sale, and performs the cancellation. RunAsync repeats the
 * Can check, asks the user for a reason through the supplied dialog, and only then calls the sale
 * service.
 */
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Views.Common;

namespace Valdarex.Ui.Core.Services;

/// <summary>
/// Whether one cashier may annul ONE sale, and how.
/// Shared by every screen that offers it, so a sale one desk would refuse is not
/// one another desk lets you cancel.
/// </summary>
public static class SaleCancellation
{
    /// <summary>
    /// Whether this session may cancel this sale at all — the permission, the
    /// state and the ownership. This is what decides whether the action is
    /// offered, so it must be decided HERE rather than in
    /// <see cref="Valdarex.POS.Abstractions.ISaleService.CancelAsync"/>.
    /// </summary>
    public static bool Can(ISessionService session, Sale? sale)
    {
        if (sale is null || sale.Fulfilment == SaleFulfilment.Cancelled) return false;
        if (!session.Can("sales.cancel")) return false;
        // With sales.view_all any sale qualifies; without it, only sales this user created.
        return session.Can("sales.view_all") || sale.CreatedByUserId == session.UserId;
    }

    public static async Task<bool> RunAsync(
        ISessionService session, ILocalizationService loc,
        Func<string, string, Task<SimpleNameResult?>> askReason,
        Valdarex.POS.Abstractions.ISaleService saleService, Sale sale)
    {
        if (!Can(session, sale)) return false;

        // No reason, no cancellation.
        SimpleNameResult? reason = await askReason(
            loc.Get("Str_Reports_CancelSaleTitle"), loc.Get("Str_Reports_CancelReason"));
        // A null or blank answer ends here with false and nothing sent. Otherwise the reason text
        // goes to CancelAsync as typed, untrimmed.
        if (reason is null || string.IsNullOrWhiteSpace(reason.Name)) return false;

        // Exceptions from the service propagate; true is returned only after the call completes.
        await saleService.CancelAsync(sale.Id, session.UserId, reason.Name);
        return true;
    }
}

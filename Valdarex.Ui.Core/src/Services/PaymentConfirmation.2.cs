/*
 * Confirms one pending payment. It returns false when the session lacks payments.confirm or the
 * user declines the localized prompt. Otherwise it confirms the payment through the sale service
 * and then has the monitor recount the pending payments.
 */
using Valdarex.Ui.Core.Localization;
using Valdarex.POS.Abstractions;

namespace Valdarex.Ui.Core.Services;

/// <summary>
/// Confirms a pending payment once the user agrees, then refreshes the pending
/// payments monitor.
/// </summary>
public static class PaymentConfirmation
{
    public static async Task<bool> RunAsync(
        ISessionService session,
        ILocalizationService loc,
        Func<string, string, string, Task<bool>> confirm,
        ISaleService saleService,
        IPendingPaymentsMonitor monitor,
        Guid saleId,
        Guid paymentId)
    {
        if (!session.Can("payments.confirm"))
            return false;
        if (!await confirm(loc.Get("Str_PendingPayments_ConfirmTitle"), loc.Get("Str_PendingPayments_ConfirmMessage"), loc.Get("Str_PendingPayments_Confirm")))
            return false;
        // The monitor is refreshed only after ConfirmPaymentAsync completes, so its recount comes
        // after the confirmation.
        await saleService.ConfirmPaymentAsync(saleId, paymentId);
        await monitor.RefreshAsync();
        return true;
    }
}

/*
 * Confirms one pending payment in three guarded steps. Without payments.confirm it returns false
 * and never prompts. Otherwise it asks through the caller's confirm callback with localised texts.
 * Only on acceptance does it confirm the payment through the sale service and refresh the
 * pending-payments monitor, so the monitor's count follows.
 */
using Valdarex.POS.Abstractions;
using Valdarex.Ui.Core.Localization;

namespace Valdarex.Ui.Core.Services;

/// <summary>
/// Marks a pending payment confirmed, asking first.
/// </summary>
/// <remarks>
/// One path for the badge popup and the month-income activity, rather than
/// each carrying its own prompt and its own refresh.
/// </remarks>
public static class PaymentConfirmation
{
    /// <param name="confirm">
    /// <c>(title, message, acceptText)</c>, answering whether to proceed. The
    /// dialog lives with whoever can show one.
    /// </param>
    /// <returns>Whether the payment was confirmed; false when declined.</returns>
    public static async Task<bool> RunAsync(ISessionService session,
        ILocalizationService loc,
        Func<string, string, string, Task<bool>> confirm,
        ISaleService saleService, IPendingPaymentsMonitor monitor,
        Guid saleId, Guid paymentId)
    {
        if (!session.Can("payments.confirm"))
        {
            return false;
        }

        var proceed = await confirm(
            loc.Get("Str_PendingPayments_ConfirmTitle"),
            loc.Get("Str_PendingPayments_ConfirmMessage"),
            loc.Get("Str_PendingPayments_Confirm"));
        if (!proceed)
        {
            return false;
        }

        await saleService.ConfirmPaymentAsync(saleId, paymentId);
        // Refreshing after the confirmation lets CountChanged subscribers update. If
        // ConfirmPaymentAsync throws, the refresh is skipped and the exception reaches the caller.
        await monitor.RefreshAsync();
        return true;
    }
}

/*
 * Gathers everything the close dialog needs, all scoped to the session's organization, then waits
 * for the cashier's counts and asks the shift service to close with them. A cancelled dialog
 * returns before any close is attempted.
 */
using Valdarex.Catalog.Abstractions;
using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;

namespace Valdarex.Ui.Core.Services;

/// <summary>
/// The close-shift workflow: load the org's currencies and the shift's sales
/// payments, collect the counts through
/// <see cref="IDialogService.ShowCloseShiftDialogAsync"/>, then close the shift
/// through <see cref="IShiftService.CloseAsync"/>. A failure to close comes back
/// as a result, not an exception.
/// </summary>
public sealed class ShiftClosingFlow(
    ICurrencyRepository currencyRepo,
    ISaleRepository saleRepo,
    IDialogService dialogService,
    IShiftService shiftService,
    ISessionService session)
{
    public async Task<ShiftClosingResult> RunAsync(Shift shift)
    {
        var orgId = session.OrganizationId;
        var currencies = await currencyRepo.GetAllAsync(orgId);
        var payments = await saleRepo.GetPaymentsByShiftAsync(orgId, shift.Id);
        var counts = await dialogService.ShowCloseShiftDialogAsync(shift, payments, currencies, session.UserName);
        // A null from the dialog means the cashier cancelled, and the shift is left untouched.
        if (counts is null) return ShiftClosingResult.Cancelled;

        try
        {
            // Only InvalidOperationException is turned into a failed result. Any other exception
            // from the close propagates to the caller.
            await shiftService.CloseAsync(shift.Id, counts);
            return new ShiftClosingResult(true, string.Empty);
        }
        catch (InvalidOperationException ex)
        {
            // Already closed or not open: surfaces the real error,
            // the window stays open.
            return new ShiftClosingResult(false, ex.Message);
        }
    }
}

/*
 * Decides which register a new shift opens on and with which opening counts, then opens it through
 * the shift service. The register comes either from the terminal's existing binding or from the
 * cashier's pick in the dialog. The binding is written only after OpenAsync succeeds, so a failed
 * or cancelled open leaves the terminal unbound.
 */
using Valdarex.Catalog.Abstractions;
using Valdarex.POS.Abstractions;
using Valdarex.Ui.Core.Localization;

namespace Valdarex.Ui.Core.Services;

/// <summary>
/// The open-shift workflow. Load the org's currencies; if the session terminal is
/// already bound to a register, collect the opening counts through
/// <see cref="IDialogService.ShowOpenShiftDialogAsync"/>. If it is unbound, fetch
/// the register choices and offer the counts-plus-register picker; when no register
/// is picked, a free choice (or the first one) is used, and the terminal is bound to
/// it once the shift has opened. The cashier-visible failure (another shift already
/// open) comes back as a result, not an exception.
/// </summary>
public sealed class ShiftOpeningFlow(
    ICurrencyRepository currencyRepo,
    ICurrentRegister currentRegister,
    IDialogService dialogService,
    IShiftService shiftService,
    ISessionService session,
    ILocalizationService loc)
{
    public async Task<ShiftOpeningResult> RunAsync()
    {
        var orgId = session.OrganizationId;
        var currencies = await currencyRepo.GetAllAsync(orgId);
        var register = await currentRegister.GetAsync(orgId);

        // Register choices are only needed when this terminal is not bound yet.
        var choices = register is null
            ? await currentRegister.GetChoicesAsync(orgId)
            : Array.Empty<Valdarex.POS.Entities.CashRegister>();
        // An unbound terminal with no register to choose from cannot open a shift, so the
        // localized no-register message is returned before any dialog is shown.
        if (register is null && choices.Count == 0)
            return new ShiftOpeningResult(false, loc.Get("Str_Shift_NoRegister"));

        // Each branch yields its own answer shape; on a cancel we stop and return
        // before touching the register.
        IReadOnlyList<POS.Entities.ShiftCashCount> counts;
        Guid registerId;
        if (register is not null)
        {
            var manualCounts = await dialogService.ShowOpenShiftDialogAsync(currencies);
            if (manualCounts is null) return ShiftOpeningResult.Cancelled;
            counts = manualCounts;
            registerId = register.Id;
        }
        else
        {
            var answer = await dialogService.ShowOpenShiftWithRegisterDialogAsync(currencies, choices);
            if (answer is null) return ShiftOpeningResult.Cancelled;
            counts = answer.Counts;
            // A picked id that is not among the choices resolves to null here and is treated the
            // same as no pick.
            var chosen = answer.RegisterId is { } id
                ? choices.FirstOrDefault(c => c.Id == id)
                : null;
            // No register picked: fall back to a free choice, else the first one.
            chosen ??= await currentRegister.GetFreeChoiceAsync(orgId) ?? choices[0];
            // chosen is never null here: the emptiness check above guarantees that choices[0]
            // exists as the last fallback.
            registerId = chosen.Id;
        }

        try
        {
            // Only InvalidOperationException becomes a failed result; other exceptions propagate
            // to the caller.
            await shiftService.OpenAsync(orgId, registerId, session.UserId, counts);
            // The terminal is bound only when it was unbound before, and only after the shift
            // opened. If OpenAsync throws, this line is skipped.
            if (register is null) currentRegister.Assign(registerId);
            return new ShiftOpeningResult(true, string.Empty);
        }
        catch (InvalidOperationException ex)
        {
            // Another shift already open on this register: surfaces the real
            // error, the window stays open.
            return new ShiftOpeningResult(false, ex.Message);
        }
    }
}

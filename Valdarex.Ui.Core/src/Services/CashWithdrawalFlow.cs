/*
 * Runs one cash-in or cash-out against a shift. It reloads the shift and keeps only the
 * organization's currencies that have a cash count on it. It then asks the withdrawal service what
 * each of those currencies can give, shows the dialog, and registers the movement with a rate to
 * the base currency. Every outcome comes back as a result record; only exceptions other than
 * InvalidOperationException escape.
 */
using Valdarex.Catalog.Abstractions;
using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;
using Valdarex.Ui.Core.Localization;

namespace Valdarex.Ui.Core.Services;

/// <summary>
/// The UI's use-case for removing or adding cash to the drawer (audit 3.36): gather the
/// shift's counted currencies and what each can give (<see cref="ICashWithdrawalService.AvailableAsync"/>),
/// ask for the amount, and register it as a withdrawal or a deposit for the current user.
/// </summary>
public sealed class CashWithdrawalFlow
{
    private readonly ICashWithdrawalService _withdrawals;
    private readonly IShiftRepository _shifts;
    private readonly ICurrencyRepository _currencyRepo;
    private readonly IExchangeRateRepository _rateRepo;
    private readonly IDialogService _dialogService;
    private readonly ISessionService _session;
    private readonly ILocalizationService _loc;

    public CashWithdrawalFlow(
        ICashWithdrawalService withdrawals, IShiftRepository shifts,
        ICurrencyRepository currencyRepo, IExchangeRateRepository rateRepo,
        IDialogService dialogService, ISessionService session, ILocalizationService loc)
    {
        _withdrawals = withdrawals;
        _shifts = shifts;
        _currencyRepo = currencyRepo;
        _rateRepo = rateRepo;
        _dialogService = dialogService;
        _session = session;
        _loc = loc;
    }

    public async Task<CashWithdrawalResult> RunAsync(Shift shift)
    {
        var orgId = _session.OrganizationId;

        // Re-read the shift: CashCounts are attached per loaded instance, and the
        // host's card may hold a snapshot from before the sale posted.
        var current = await _shifts.GetByIdAsync(shift.Id) ?? shift;
        var all = await _currencyRepo.GetAllAsync(orgId);
        // A currency is offered only if the reloaded shift holds at least one cash count for it.
        // With none, the dialog never opens and a localized error is returned.
        var counted = all.Where(c => current.CashCounts.Any(cc => cc.CurrencyId == c.Id)).ToList();
        if (counted.Count == 0)
            return new CashWithdrawalResult(false, _loc.Get("Str_Shift_CashNoCurrency"));

        var available = new Dictionary<Guid, decimal>();
        foreach (var currency in counted)
            available[currency.Id] = await _withdrawals.AvailableAsync(current.Id, currency.Id);

        var answer = await _dialogService.ShowWithdrawCashDialogAsync(counted, available);
        if (answer is null) return CashWithdrawalResult.Cancelled;

        // Rate to the base currency for the multi-currency valuation; 1 when it IS the base.
        var baseCurrency = all.FirstOrDefault(c => c.IsBase);
        // The rate is 1 when there is no base currency, when the chosen currency is the base, or
        // when no current rate is stored. Otherwise the stored rate, for example 36.5, is passed
        // through unchanged.
        var rateToBase = baseCurrency is null || answer.CurrencyId == baseCurrency.Id
            ? 1m
            : (await _rateRepo.GetCurrentAsync(orgId, answer.CurrencyId, baseCurrency.Id))?.Rate ?? 1m;

        try
        {
            await _withdrawals.RegisterAsync(
                current.Id, answer.CurrencyId, answer.Amount, rateToBase, answer.Reason, _session.UserId, answer.IsDeposit);
            return new CashWithdrawalResult(true, string.Empty, answer.IsDeposit);
        }
        catch (InvalidOperationException ex)
        {
            return new CashWithdrawalResult(false, ex.Message);
        }
    }
}

/// <summary>The outcome of <see cref="CashWithdrawalFlow.RunAsync"/> — a cancelled dialog is not an error.</summary>
public sealed record CashWithdrawalResult(bool Done, string Error, bool IsDeposit = false)
{
    public static CashWithdrawalResult Cancelled { get; } = new(false, string.Empty);
}

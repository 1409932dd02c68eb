/*
 * Decorates the core cash withdrawal service so that registering or cancelling a till withdrawal
 * or deposit also writes an operational audit record. Each write goes to the core service first,
 * and the audit call runs only after that returns, so a failed core call leaves no record. The
 * event key and the localized text both depend on whether the entry is a deposit. Cancellation
 * reads the entry from the repository before handing off, so the record can still state its kind
 * and amount. Reads go straight to the core service.
 */
using System.Globalization;
using Valdarex.Audit;
using Valdarex.Audit.Abstractions;
using Valdarex.POS;
using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;
using Valdarex.Ui.Core.Localization;

namespace Valdarex.Ui.Core.Infrastructure.Services;

/// <summary>Wraps <see cref="CashWithdrawalService"/> (cash withdrawals and cash deposits from the till): on
/// NEW entries — withdrawals AND deposits — it writes an <see cref="AuditCategory.Data"/> audit record
/// with the amount, reason and currency. The reads delegate to the inner
/// service.</summary>
public class AuditingCashWithdrawalService : ICashWithdrawalService
{
    private readonly CashWithdrawalService _inner;
    private readonly ICashWithdrawalRepository _repo;
    private readonly IAuditLogger _auditLogger;
    private readonly ILocalizationService _loc;

    public AuditingCashWithdrawalService(CashWithdrawalService inner, ICashWithdrawalRepository repo,
        IAuditLogger auditLogger, ILocalizationService loc)
    {
        _inner = inner;
        _repo = repo;
        _auditLogger = auditLogger;
        _loc = loc;
    }

    public async Task<CashWithdrawal> RegisterAsync(Guid shiftId, Guid currencyId, decimal amount,
        decimal appliedRate, string reason, Guid userId, bool deposit = false, CancellationToken ct = default)
    {
        // The audit branch uses the IsDeposit value of the returned entry rather than the deposit
        // argument, so the event key follows what was stored.
        var w = await _inner.RegisterAsync(shiftId, currencyId, amount, appliedRate, reason, userId, deposit, ct);

        // Amount and Reason go in as the first and second format arguments; the currency appears
        // only as CurrencyId in newValues, not in the text.
        await _auditLogger.LogAsync(
            w.IsDeposit ? "shift.cash_deposited" : "shift.cash_withdrawn",
            AuditCategory.Data,
            string.Format(CultureInfo.CurrentCulture,
                _loc.Get(w.IsDeposit ? "Str_Audit_CashDeposited" : "Str_Audit_CashWithdrawn"), w.Amount, w.Reason),
            nameof(CashWithdrawal), w.Id, metadata: new { CurrencyId = w.CurrencyId }, ct: ct);

        return w;
    }

    public async Task CancelAsync(Guid withdrawalId, CancellationToken ct = default)
    {
        // This lookup runs before the core cancel so that IsDeposit and Amount are known for the
        // record; an unknown id throws InvalidOperationException before the core service is
        // called.
        var w = await _repo.GetByIdAsync(withdrawalId, ct) ?? throw new InvalidOperationException($"No hay un retiro o depósito de caja con id {withdrawalId}.");
        await _inner.CancelAsync(withdrawalId, ct);

        await _auditLogger.LogAsync(
            w.IsDeposit ? "shift.cash_deposit_cancelled" : "shift.cash_withdrawal_cancelled",
            AuditCategory.Data,
            string.Format(CultureInfo.CurrentCulture,
                _loc.Get(w.IsDeposit ? "Str_Audit_CashDepositCancelled" : "Str_Audit_CashWithdrawalCancelled"),
                w.Amount),
            nameof(CashWithdrawal), withdrawalId, ct: ct);
    }

    // Reads — no audit
    public Task<IReadOnlyList<CashWithdrawal>> GetByShiftAsync(Guid shiftId, CancellationToken ct = default)
        => _inner.GetByShiftAsync(shiftId, ct);

    /// <summary>
    /// Passes through without an audit record, like GetByShiftAsync.
    /// </summary>
    public Task<decimal> AvailableAsync(Guid shiftId, Guid currencyId, CancellationToken ct = default)
        => _inner.AvailableAsync(shiftId, currencyId, ct);
}

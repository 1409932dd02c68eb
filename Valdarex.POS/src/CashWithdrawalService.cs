/*
 * Takes cash out of a shift's drawer, or puts it in, mid-shift. A withdrawal may not take more than
 * the drawer holds in that currency: what it holds is ShiftCash.InDrawer over the shift's opening
 * counts, its cash payments, its expenses and the withdrawals not cancelled, the same figure the
 * close expects. Registering and cancelling run under a gate keyed by the shift, as the close does,
 * and a closed shift takes neither. A refusal is an InvalidOperationException whose message the
 * POS shows.
 */
using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;
using Valdarex.Sync;

namespace Valdarex.POS;

public class CashWithdrawalService : ICashWithdrawalService
{
    private readonly ICashWithdrawalRepository _withdrawals;
    private readonly IShiftRepository _shifts;
    private readonly ISaleRepository _sales;
    private readonly IExpenseRepository _expenses;

    public CashWithdrawalService(
        ICashWithdrawalRepository withdrawals,
        IShiftRepository shifts,
        ISaleRepository sales,
        IExpenseRepository expenses)
    {
        _withdrawals = withdrawals;
        _shifts = shifts;
        _sales = sales;
        _expenses = expenses;
    }

    public async Task<CashWithdrawal> RegisterAsync(
        Guid shiftId, Guid currencyId, decimal amount,
        decimal appliedRate, string reason, Guid userId, bool deposit = false,
        CancellationToken ct = default)
    {
        using var _ = await KeyedGate.EnterAsync(shiftId, ct);

        var shift = await OpenShiftAsync(shiftId, ct);
        if (amount <= 0m)
            throw new InvalidOperationException("The amount has to be above zero.");
        if (!deposit && amount > await InDrawerAsync(shift, currencyId, ct))
            throw new InvalidOperationException("The drawer does not hold that much cash in this currency.");

        var withdrawal = new CashWithdrawal
        {
            OrganizationId = shift.OrganizationId,
            ShiftId = shiftId,
            CurrencyId = currencyId,
            Amount = amount,
            AppliedRate = appliedRate,
            Reason = reason.Trim(),
            UserId = userId,
            IsDeposit = deposit,
        };
        await _withdrawals.SaveAsync(withdrawal, ct);
        return withdrawal;
    }

    public async Task CancelAsync(Guid withdrawalId, CancellationToken ct = default)
    {
        var withdrawal = await _withdrawals.GetByIdAsync(withdrawalId, ct)
            ?? throw new InvalidOperationException($"Cash withdrawal {withdrawalId} not found.");

        using var _ = await KeyedGate.EnterAsync(withdrawal.ShiftId, ct);
        await OpenShiftAsync(withdrawal.ShiftId, ct);
        if (withdrawal.CancelledAt is not null)
            return;

        withdrawal.CancelledAt = DateTime.UtcNow;
        withdrawal.UpdatedAt = withdrawal.CancelledAt.Value;
        await _withdrawals.SaveAsync(withdrawal, ct);
    }

    public Task<IReadOnlyList<CashWithdrawal>> GetByShiftAsync(Guid shiftId, CancellationToken ct = default)
        => _withdrawals.GetByShiftAsync(shiftId, ct);

    public async Task<decimal> AvailableAsync(Guid shiftId, Guid currencyId, CancellationToken ct = default)
    {
        var shift = await _shifts.GetByIdAsync(shiftId, ct)
            ?? throw new InvalidOperationException($"Shift {shiftId} not found.");
        return await InDrawerAsync(shift, currencyId, ct);
    }

    private async Task<Shift> OpenShiftAsync(Guid shiftId, CancellationToken ct)
    {
        var shift = await _shifts.GetByIdAsync(shiftId, ct)
            ?? throw new InvalidOperationException($"Shift {shiftId} not found.");
        if (shift.Status == ShiftStatus.Closed)
            throw new InvalidOperationException("Shift is already closed.");
        return shift;
    }

    /// <summary>The cash the drawer holds now, counted as the close counts it.</summary>
    private async Task<decimal> InDrawerAsync(Shift shift, Guid currencyId, CancellationToken ct)
    {
        var payments = await _sales.GetPaymentsByShiftAsync(shift.OrganizationId, shift.Id, ct);
        var cashPayments = payments
            .Where(p => p.Method == PaymentMethod.Cash && p.Sale?.Fulfilment != SaleFulfilment.Cancelled);
        var expenses = await _expenses.GetByShiftAsync(shift.Id, ct);
        var withdrawals = await _withdrawals.GetByShiftAsync(shift.Id, ct);

        return ShiftCash.InDrawer(shift, cashPayments, expenses, withdrawals).GetValueOrDefault(currencyId);
    }
}

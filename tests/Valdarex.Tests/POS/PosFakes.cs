/*
 * Implements six POS repository interfaces and the device context on one object backed by public
 * lists, so a test can pass the same instance into every repository slot of a service and then
 * seed or inspect the lists directly. Lookups are linear LINQ scans. Most saves add an object only
 * when the list does not already contain it, so a service that saves, changes and saves again
 * leaves one row. Tests see the change because the list holds that same object. Members written
 * here with a throw body report NotSupportedException instead of answering.
 */
using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;
using Valdarex.Sync;

namespace Valdarex.Tests.POS;

/// <summary>
/// In-memory stand-in for the POS repositories and the device context (the EF Core repositories
/// and the session in Ui.Core do not compile yet). Only what the POS services call is kept.
/// </summary>
internal sealed class PosFakes :
    ISaleRepository, IShiftRepository, ICancellationRepository, ICashRegisterRepository,
    ICashWithdrawalRepository, IExpenseRepository, IDeviceContext
{
    /// <summary>
    /// Lists are public so tests can seed rows and assert on them; the repository members that
    /// answer read or write only these lists.
    /// </summary>
    public List<Sale> Sales { get; } = [];
    public List<Shift> Shifts { get; } = [];
    public List<Cancellation> Cancellations { get; } = [];
    public List<CashRegister> Registers { get; } = [];
    public List<CashWithdrawal> Withdrawals { get; } = [];
    public List<Expense> Expenses { get; } = [];
    /// <summary>
    /// A fresh device id per instance; the sale tests check that a created sale carries this value.
    /// </summary>
    public Guid? DeviceId { get; set; } = Guid.NewGuid();

    /// <summary>
    /// Implemented explicitly because several interfaces here declare GetByIdAsync with the same
    /// parameters but different return types, which C# cannot overload on; each explicit member
    /// searches its own list.
    /// </summary>
    Task<Sale?> ISaleRepository.GetByIdAsync(Guid id, CancellationToken ct) => Task.FromResult(Sales.FirstOrDefault(s => s.Id == id));
    /// <summary>
    /// Takes the highest sequence among the organization's sales from that device and adds one;
    /// DefaultIfEmpty yields 0 when there are none, so the first sale gets 1, and with saved
    /// sequences 1 and 2 the next is 3. A sale counts only after SaveAsync has added it.
    /// </summary>
    public Task<int> GetNextSequenceAsync(Guid organizationId, Guid deviceId, CancellationToken ct = default)
        => Task.FromResult(Sales.Where(s => s.OrganizationId == organizationId && s.DeviceId == deviceId).Select(s => s.Sequence).DefaultIfEmpty().Max() + 1);
    /// <summary>
    /// A sale already in the list is not added a second time; any other sale is appended.
    /// </summary>
    public Task SaveAsync(Sale sale, CancellationToken ct = default) { if (!Sales.Contains(sale)) Sales.Add(sale); return Task.CompletedTask; }
    /// <summary>
    /// Flattens the payments of every stored sale and filters on the shift alone; organizationId is
    /// not consulted.
    /// </summary>
    public Task<IReadOnlyList<SalePayment>> GetPaymentsByShiftAsync(Guid organizationId, Guid shiftId, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<SalePayment>>(Sales.SelectMany(s => s.Payments).Where(p => p.ShiftId == shiftId).ToList());
    /// <summary>
    /// Asking for an idempotency key throws, so a test whose service path needs one fails at once.
    /// </summary>
    public Task<Sale?> GetByIdempotencyKeyAsync(Guid organizationId, string key, CancellationToken ct = default) => throw new NotSupportedException();
    Task<IReadOnlyList<Sale>> ISaleRepository.GetByShiftAsync(Guid shiftId, CancellationToken ct) => throw new NotSupportedException();
    public Task<IReadOnlyList<Sale>> GetTouchingShiftAsync(Guid organizationId, Guid shiftId, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<IReadOnlyList<Sale>> GetByDateRangeAsync(Guid organizationId, DateTime fromDate, DateTime toDate, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<PagedResult<Sale>> GetPageAsync(Guid organizationId, int skip, int take, IReadOnlyList<SaleFulfilment>? fulfilments = null,
        string? search = null, string? sortBy = null, bool sortDescending = false, CancellationToken ct = default) => throw new NotSupportedException();
    Task<IReadOnlyList<Sale>> ISaleRepository.GetOpenAsync(Guid organizationId, CancellationToken ct) => throw new NotSupportedException();
    public Task<IReadOnlyList<SalePayment>> GetPaymentsByDateRangeAsync(Guid organizationId, DateTime fromDate, DateTime toDate, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<PagedResult<Sale>> GetByCustomerAsync(Guid organizationId, Guid customerId, int skip, int take, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<IReadOnlyList<Sale>> GetPendingPaymentAsync(Guid organizationId, CancellationToken ct = default) => throw new NotSupportedException();

    Task<Shift?> IShiftRepository.GetByIdAsync(Guid id, CancellationToken ct) => Task.FromResult(Shifts.FirstOrDefault(s => s.Id == id));
    /// <summary>
    /// Returns the first open shift for the register; organizationId is ignored, so a shift from
    /// any organization on that register matches.
    /// </summary>
    Task<Shift?> IShiftRepository.GetOpenAsync(Guid organizationId, Guid cashRegisterId, CancellationToken ct)
        => Task.FromResult(Shifts.FirstOrDefault(s => s.CashRegisterId == cashRegisterId && s.Status == ShiftStatus.Open));
    Task<IReadOnlyList<Shift>> IShiftRepository.GetAllAsync(Guid organizationId, ShiftStatus? status, CancellationToken ct) => throw new NotSupportedException();
    public Task SaveAsync(Shift shift, CancellationToken ct = default) { if (!Shifts.Contains(shift)) Shifts.Add(shift); return Task.CompletedTask; }

    /// <summary>
    /// Appends on every call with no Contains check, so each save of a cancellation adds a row; the
    /// sale tests' single-cancellation assertion counts these rows.
    /// </summary>
    public Task SaveAsync(Cancellation cancellation, CancellationToken ct = default) { Cancellations.Add(cancellation); return Task.CompletedTask; }
    public Task<Cancellation?> GetBySaleIdAsync(Guid saleId, CancellationToken ct = default) => Task.FromResult(Cancellations.FirstOrDefault(c => c.SaleId == saleId));

    Task<CashRegister?> ICashRegisterRepository.GetByIdAsync(Guid id, CancellationToken ct) => Task.FromResult(Registers.FirstOrDefault(r => r.Id == id));
    Task<IReadOnlyList<CashRegister>> ICashRegisterRepository.GetAllAsync(Guid organizationId, bool includeInactive, CancellationToken ct) => throw new NotSupportedException();
    /// <summary>
    /// Registers are never saved through here; tests put them straight into Registers.
    /// </summary>
    public Task SaveAsync(CashRegister cashRegister, CancellationToken ct = default) => throw new NotSupportedException();

    Task<CashWithdrawal?> ICashWithdrawalRepository.GetByIdAsync(Guid id, CancellationToken ct) => Task.FromResult(Withdrawals.FirstOrDefault(w => w.Id == id));
    /// <summary>
    /// Returns every withdrawal of the shift as a new list, cancelled ones included.
    /// </summary>
    Task<IReadOnlyList<CashWithdrawal>> ICashWithdrawalRepository.GetByShiftAsync(Guid shiftId, CancellationToken ct)
        => Task.FromResult<IReadOnlyList<CashWithdrawal>>(Withdrawals.Where(w => w.ShiftId == shiftId).ToList());
    public Task SaveAsync(CashWithdrawal withdrawal, CancellationToken ct = default) { if (!Withdrawals.Contains(withdrawal)) Withdrawals.Add(withdrawal); return Task.CompletedTask; }

    Task<Expense?> IExpenseRepository.GetByIdAsync(Guid id, CancellationToken ct) => Task.FromResult(Expenses.FirstOrDefault(e => e.Id == id));
    Task<IReadOnlyList<Expense>> IExpenseRepository.GetByShiftAsync(Guid shiftId, CancellationToken ct)
        => Task.FromResult<IReadOnlyList<Expense>>(Expenses.Where(e => e.ShiftId == shiftId).ToList());
    public Task SaveAsync(Expense expense, CancellationToken ct = default) { if (!Expenses.Contains(expense)) Expenses.Add(expense); return Task.CompletedTask; }
    Task<IReadOnlyList<Expense>> IExpenseRepository.GetByDateRangeAsync(Guid organizationId, DateTime fromDate, DateTime toDate, Guid? categoryId,
        string? sortBy, bool sortDescending, CancellationToken ct) => throw new NotSupportedException();
    public Task<IReadOnlyList<Expense>> GetApplyingAsync(Guid organizationId, DateOnly from, DateOnly to, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<IReadOnlySet<Guid>> GetExistingIdsAsync(IReadOnlyCollection<Guid> ids, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<IReadOnlyList<Expense>> GetSeriesRowsAsync(Guid organizationId, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<int> AddMissingAsync(IReadOnlyList<Expense> expenses, CancellationToken ct = default) => throw new NotSupportedException();
    /// <summary>
    /// Removes every expense with the id; deleting an unknown id changes nothing.
    /// </summary>
    public Task DeleteAsync(Guid id, CancellationToken ct = default) { Expenses.RemoveAll(e => e.Id == id); return Task.CompletedTask; }
}

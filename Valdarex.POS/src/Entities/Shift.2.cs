/*
 * A cash register session, opened and closed by ShiftService, holding the drawer's per-currency
 * counts in CashCounts and the expenses recorded against it.
 */
using Valdarex.POS.Enums;
using Valdarex.Sync;

namespace Valdarex.POS.Entities;

public class Shift : SyncableEntity
{
    public Guid CashRegisterId { get; init; }
    public Guid UserId { get; init; }
    public ShiftStatus Status { get; set; }
    public DateTime OpenedAt { get; init; } = DateTime.UtcNow;
    public DateTime? ClosedAt { get; set; }
    public ICollection<ShiftCashCount> CashCounts { get; init; } = [];
    public ICollection<Expense> Expenses { get; init; } = [];
}

/*
 * Stores cash withdrawals and lists a shift's withdrawals oldest first, through the shared
 * ValdarexDbContext.
 */
using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;
using Microsoft.EntityFrameworkCore;

namespace Valdarex.Ui.Core.Infrastructure.Data.Repositories;

public class CashWithdrawalRepository : ICashWithdrawalRepository
{
    private readonly ValdarexDbContext _db;

    public CashWithdrawalRepository(ValdarexDbContext db) => _db = db;

    public async Task<CashWithdrawal?> GetByIdAsync(Guid id, CancellationToken ct = default)
        => await _db.Set<CashWithdrawal>().FindAsync(new object[] { id }, ct);

    /// <summary>
    /// Ordered by CreatedAt ascending, the reverse of the newest-first order used for expenses by
    /// shift.
    /// </summary>
    public async Task<IReadOnlyList<CashWithdrawal>> GetByShiftAsync(Guid shiftId, CancellationToken ct = default)
        => await _db.Set<CashWithdrawal>()
            .Where(w => w.ShiftId == shiftId)
            .OrderBy(w => w.CreatedAt)
            .ToListAsync(ct);

    /// <summary>
    /// A detached withdrawal is always inserted as new. A tracked one only has its changes saved,
    /// along with anything else the context tracks.
    /// </summary>
    public async Task SaveAsync(CashWithdrawal withdrawal, CancellationToken ct = default)
    {
        if (_db.Entry(withdrawal).State == EntityState.Detached)
            _db.Set<CashWithdrawal>().Add(withdrawal);

        await _db.SaveChangesAsync(ct);
    }
}

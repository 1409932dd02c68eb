/*
 * Keeps cash registers per organization in the EF Core context. Lookups by id use FindAsync,
 * listings filter by organization and the Active flag and sort by name, and SaveAsync serves both
 * for insert and update.
 */
using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;
using Microsoft.EntityFrameworkCore;

namespace Valdarex.Ui.Core.Infrastructure.Data.Repositories;

public class CashRegisterRepository : ICashRegisterRepository
{
    private readonly ValdarexDbContext _db;

    public CashRegisterRepository(ValdarexDbContext db) => _db = db;

    public async Task<CashRegister?> GetByIdAsync(Guid id, CancellationToken ct = default)
        => await _db.Set<CashRegister>().FindAsync([id], ct);

    public async Task<IReadOnlyList<CashRegister>> GetAllAsync(Guid organizationId, bool includeInactive = false, CancellationToken ct = default)
    {
        var query = _db.Set<CashRegister>().Where(r => r.OrganizationId == organizationId);
        // Inactive registers are left out unless includeInactive is true.
        if (!includeInactive) query = query.Where(r => r.Active);
        return await query.OrderBy(r => r.Name).ToListAsync(ct);
    }

    public async Task SaveAsync(CashRegister cashRegister, CancellationToken ct = default)
    {
        // A detached instance counts as new and is added. A tracked one is only saved, and the
        // change tracker picks up its edits.
        if (_db.Entry(cashRegister).State == Microsoft.EntityFrameworkCore.EntityState.Detached)
            _db.Set<CashRegister>().Add(cashRegister);
        await _db.SaveChangesAsync(ct);
    }
}

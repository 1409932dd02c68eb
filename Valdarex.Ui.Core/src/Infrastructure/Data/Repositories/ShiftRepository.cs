/*
 * Loads and saves cash register shifts, always with their physical cash counts included. Shifts
 * can be read by id, as the open shift of a register, or as an organization's list filtered by
 * status.
 */
using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;
using Microsoft.EntityFrameworkCore;

namespace Valdarex.Ui.Core.Infrastructure.Data.Repositories;

public class ShiftRepository : IShiftRepository
{
    private readonly ValdarexDbContext _db;

    public ShiftRepository(ValdarexDbContext db) => _db = db;

    /// <summary>
    /// Tracked query with the CashCounts collection loaded. It returns null when no shift has this
    /// id.
    /// </summary>
    public async Task<Shift?> GetByIdAsync(Guid id, CancellationToken ct = default)
        => await _db.Set<Shift>()
            .Include(s => s.CashCounts)  // Conteos físicos
            .FirstOrDefaultAsync(s => s.Id == id, ct);

    /// <summary>
    /// Finds the organization's shift on this register whose status is Open. No ordering is
    /// applied, so FirstOrDefaultAsync takes whichever row matches first.
    /// </summary>
    public async Task<Shift?> GetOpenAsync(Guid organizationId, Guid cashRegisterId, CancellationToken ct = default)
        => await _db.Set<Shift>()
            .Include(s => s.CashCounts)
            .FirstOrDefaultAsync(s =>
                s.OrganizationId == organizationId &&
                s.CashRegisterId == cashRegisterId &&
                s.Status == ShiftStatus.Open, ct);

    public async Task<IReadOnlyList<Shift>> GetAllAsync(Guid organizationId, ShiftStatus? status = null, CancellationToken ct = default)
    {
        var query = _db.Set<Shift>()
            .Include(s => s.CashCounts)
            .Where(s => s.OrganizationId == organizationId);

        // A null status returns shifts of every status.
        if (status.HasValue)
            query = query.Where(s => s.Status == status.Value);

        // The most recently opened shift comes first.
        return await query
            .OrderByDescending(s => s.OpenedAt)
            .ToListAsync(ct);
    }

    public async Task SaveAsync(Shift shift, CancellationToken ct = default)
    {
        // A detached shift is added as new. A tracked one, such as one loaded by the methods
        // above, is saved with its edits.
        if (_db.Entry(shift).State == Microsoft.EntityFrameworkCore.EntityState.Detached)
            _db.Set<Shift>().Add(shift);
        await _db.SaveChangesAsync(ct);
    }
}

/*
 * Treats the pair of organization and expense category as the key of a CostSheetExpenseRow: one
 * method lists an organization's rows, and the other upserts the row value for one pair and saves
 * only when something was added or changed.
 */
using Valdarex.Recipes.Abstractions;
using Valdarex.Recipes.Entities;
using Valdarex.Recipes.Enums;
using Microsoft.EntityFrameworkCore;

namespace Valdarex.Ui.Core.Infrastructure.Data.Repositories;

/// <summary>
/// EF üzerinden <see cref="CostSheetExpenseRow"/> (gider→sabit-gider satırı eşlemesi) persistance.
/// Kiracı (organization) ve gider kategorisi başına bir satır; UPSERT.
/// </summary>
public class CostSheetExpenseRowRepository : ICostSheetExpenseRowRepository
{
    private readonly ValdarexDbContext _db;

    public CostSheetExpenseRowRepository(ValdarexDbContext db)
    {
        _db = db;
    }

    public async Task<IReadOnlyList<CostSheetExpenseRow>> GetAllAsync(Guid organizationId, CancellationToken ct = default)
    {
        return await _db.Set<CostSheetExpenseRow>()
            .Where(r => r.OrganizationId == organizationId)
            .ToListAsync(ct);
    }

    public async Task SetAsync(Guid organizationId, Guid expenseCategoryId, OfficialRow? row, CancellationToken ct = default)
    {
        // FirstOrDefaultAsync returns the first match for the pair, or null when there is none,
        // which leads to the insert branch.
        var existing = await _db.Set<CostSheetExpenseRow>()
            .FirstOrDefaultAsync(r => r.OrganizationId == organizationId && r.ExpenseCategoryId == expenseCategoryId, ct);
        if (existing == null)
        {
            _db.Set<CostSheetExpenseRow>().Add(new CostSheetExpenseRow
            {
                OrganizationId = organizationId,
                ExpenseCategoryId = expenseCategoryId,
                Row = row
            });
        }
        else if (existing.Row != row)
        {
            // A null row is stored as given, so null clears the value but keeps the entity;
            // UpdatedAt is stamped only on this path, not on insert.
            existing.Row = row;
            existing.UpdatedAt = DateTime.UtcNow;
        }
        else
        {
            // The stored value already equals the requested one, so the method returns before
            // SaveChangesAsync and a repeated call writes nothing.
            return;
        }

        await _db.SaveChangesAsync(ct);
    }
}

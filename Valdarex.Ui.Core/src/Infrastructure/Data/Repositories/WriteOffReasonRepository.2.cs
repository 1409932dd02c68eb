/*
 * Reads and saves write-off reasons for an organization, returning lists sorted so system reasons
 * come first in SystemReasons order and custom ones follow by name.
 */
using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Entities;
using Microsoft.EntityFrameworkCore;

namespace Valdarex.Ui.Core.Infrastructure.Data.Repositories;

public class WriteOffReasonRepository : IWriteOffReasonRepository
{
    private readonly ValdarexDbContext _db;

    public WriteOffReasonRepository(ValdarexDbContext db)
    {
        _db = db;
    }

    public async Task<WriteOffReason?> GetByIdAsync(Guid id, CancellationToken ct = default) =>
        await _db.Set<WriteOffReason>().FirstOrDefaultAsync(r => r.Id == id, ct);

    public async Task<IReadOnlyList<WriteOffReason>> GetAllAsync(Guid organizationId,
        CancellationToken ct = default) =>
        Order(await _db.Set<WriteOffReason>()
            .Where(r => r.OrganizationId == organizationId)
            .ToListAsync(ct));

    public async Task<IReadOnlyList<WriteOffReason>> GetAllIncludingDeletedAsync(Guid organizationId,
        CancellationToken ct = default) =>
        Order(await _db.Set<WriteOffReason>()
            .IgnoreQueryFilters(["SoftDelete"])
            .Where(r => r.OrganizationId == organizationId)
            .ToListAsync(ct));

    public async Task SaveAsync(WriteOffReason reason, CancellationToken ct = default)
    {
        if (_db.Entry(reason).State == EntityState.Detached)
            _db.Set<WriteOffReason>().Add(reason);
        // Else: tracked entity or soft-delete update — EF flushes the change
        // when SaveChangesAsync runs.
        await _db.SaveChangesAsync(ct);
    }

    // System reasons first (in canonical order), then custom reasons alphabetical.
    private static IReadOnlyList<WriteOffReason> Order(List<WriteOffReason> all)
    {
        // Maps each system key to its position in SystemReasons; ToDictionary throws if two
        // entries share a key.
        var order = WriteOffReason.SystemReasons
            .Select((r, i) => (r.Key, i))
            .ToDictionary(x => x.Key, x => x.i);
        // Sorting runs in memory on the loaded list. Custom reasons (null SystemKey) get
        // int.MaxValue and sink to the end; a key missing from the map gets 99. With keys at
        // positions 0 and 1, those two lead, then custom reasons follow, ordered
        // case-insensitively by name.
        return all
            .OrderBy(r => r.SystemKey == null ? int.MaxValue : order.GetValueOrDefault(r.SystemKey, 99))
            .ThenBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }
}

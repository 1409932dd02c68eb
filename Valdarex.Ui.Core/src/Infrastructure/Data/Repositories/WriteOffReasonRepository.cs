/*
 * Loads and saves an organization's write-off reasons; both list methods fetch the rows and then
 * sort them in memory through Order.
 */
namespace Valdarex.Ui.Core.Infrastructure.Data.Repositories;

using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Entities;
using Microsoft.EntityFrameworkCore;

/// <summary>EF Core implementation of <see cref="IWriteOffReasonRepository"/>.</summary>
public class WriteOffReasonRepository : IWriteOffReasonRepository
{
    private readonly ValdarexDbContext _db;

    public WriteOffReasonRepository(ValdarexDbContext db)
    {
        _db = db;
    }

    public async Task<WriteOffReason?> GetByIdAsync(Guid id, CancellationToken ct = default)
    {
        return await _db.Set<WriteOffReason>()
            .FirstOrDefaultAsync(r => r.Id == id, ct);
    }

    public async Task<IReadOnlyList<WriteOffReason>> GetAllAsync(Guid organizationId, CancellationToken ct = default)
    {
        var all = await _db.Set<WriteOffReason>()
            .Where(r => r.OrganizationId == organizationId)
            .ToListAsync(ct);
        return Order(all);
    }

    public async Task<IReadOnlyList<WriteOffReason>> GetAllIncludingDeletedAsync(
        Guid organizationId, CancellationToken ct = default)
    {
        // Only the query filter named SoftDelete is lifted here, and any other filter on the set
        // still applies. GetAllAsync keeps all of the filters.
        var all = await _db.Set<WriteOffReason>()
            .IgnoreQueryFilters(["SoftDelete"])
            .Where(r => r.OrganizationId == organizationId)
            .ToListAsync(ct);
        return Order(all);
    }

    public async Task SaveAsync(WriteOffReason reason, CancellationToken ct = default)
    {
        if (_db.Entry(reason).State == EntityState.Detached)
            _db.Set<WriteOffReason>().Add(reason);
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Built-in reasons in their fixed order first, then custom reasons alphabetically.
    /// </summary>
    private static IReadOnlyList<WriteOffReason> Order(List<WriteOffReason> all)
    {
        // Maps each built-in key to its position in SystemReasons. ToDictionary throws if two
        // built-in reasons share a key.
        var order = WriteOffReason.SystemReasons
            .Select((r, i) => (r.Key, i))
            .ToDictionary(x => x.Key, x => x.i);

        // With built-in keys at positions 0, 1 and 2, those reasons sort as 0, 1 and 2. A system
        // key missing from the list sorts as 99, after them, and a custom reason with no key sorts
        // as int.MaxValue, last. Ties are ordered by name, ignoring case.
        return [.. all
            .OrderBy(r => r.SystemKey == null ? int.MaxValue : order.GetValueOrDefault(r.SystemKey, 99))
            .ThenBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase)];
    }
}

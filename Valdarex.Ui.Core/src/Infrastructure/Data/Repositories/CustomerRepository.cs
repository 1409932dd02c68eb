/*
 * Reads and writes Customer rows through the shared ValdarexDbContext, and every list query is
 * filtered to a single organization. Paging counts the matches before slicing them. Saves and
 * deletes each end in SaveChangesAsync on the same context, so every call commits its own changes.
 * Deletion sets a timestamp instead of removing the row.
 */
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Sync;
using Valdarex.Ui.Core.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Valdarex.Ui.Core.Infrastructure.Data.Repositories;

public class CustomerRepository : ICustomerRepository
{
    private readonly ValdarexDbContext _db;

    public CustomerRepository(ValdarexDbContext db) => _db = db;

    /// <summary>
    /// Matches on Id alone, with no organization check, and returns null when no row matches.
    /// </summary>
    public async Task<Customer?> GetByIdAsync(Guid id, CancellationToken ct = default)
        => await _db.Set<Customer>().FirstOrDefaultAsync(c => c.Id == id, ct);

    public async Task<IReadOnlyList<Customer>> GetAllAsync(
        Guid organizationId, bool includeInactive = false, CancellationToken ct = default)
    {
        var q = _db.Set<Customer>().Where(c => c.OrganizationId == organizationId);
        // Inactive customers are dropped unless the caller opts in, and the Name ordering gives an
        // alphabetical list.
        if (!includeInactive) q = q.Where(c => c.Active);
        return await q.OrderBy(c => c.Name).ToListAsync(ct);
    }

    public async Task<IReadOnlyList<Customer>> SearchAsync(
        Guid organizationId, string query, CancellationToken ct = default)
    {
        // Search always excludes inactive customers, while GetAllAsync and GetPageAsync leave that
        // to the caller.
        var q = _db.Set<Customer>().Where(c => c.OrganizationId == organizationId && c.Active);
        // Both sides are lowercased, so matching ignores case: query "SMI" becomes pattern "%smi%"
        // and matches the name "Smith" or a phone containing it. A blank query skips this filter
        // and returns the first 100 active customers by name.
        if (!string.IsNullOrWhiteSpace(query))
            q = q.Where(c => EF.Functions.Like(c.Name.ToLower(), $"%{query}%".ToLowerInvariant()) ||
                             (c.Phone != null && EF.Functions.Like(c.Phone.ToLower(), $"%{query}%".ToLowerInvariant())));
        return await q.OrderBy(c => c.Name).Take(100).ToListAsync(ct);
    }

    public async Task<IReadOnlyDictionary<Guid, string>> GetNamesAsync(Guid organizationId, IReadOnlyList<Guid> ids, CancellationToken ct = default)
    {
        // An empty id list returns an empty dictionary without a database round trip.
        if (ids.Count == 0) return new Dictionary<Guid, string>();
        return await _db.Set<Customer>()
            .AsNoTracking()
            .IgnoreQueryFilters(["SoftDelete"])
            .Where(c => c.OrganizationId == organizationId && ids.Contains(c.Id))
            .ToDictionaryAsync(c => c.Id, c => c.Name, ct);
    }

    public async Task<PagedResult<Customer>> GetPageAsync(
        Guid organizationId, int skip, int take,
        bool includeInactive = false,
        string? search = null,
        string? sortBy = null, bool sortDescending = false,
        CancellationToken ct = default)
    {
        var query = _db.Set<Customer>()
            .Where(c => c.OrganizationId == organizationId);

        if (!includeInactive) query = query.Where(c => c.Active);

        if (!string.IsNullOrWhiteSpace(search))
            query = query.Where(c =>
                EF.Functions.Like(c.Name.ToLower(), $"%{search}%".ToLowerInvariant()) ||
                (c.Phone != null && EF.Functions.Like(c.Phone.ToLower(), $"%{search}%".ToLowerInvariant())));

        // Only "name" and "createdAt" are recognised. Any other value, or null, sorts by name
        // ascending and ignores sortDescending.
        query = sortBy switch
        {
            "name" => sortDescending ? query.OrderByDescending(c => c.Name)
                                     : query.OrderBy(c => c.Name),
            "createdAt" => sortDescending ? query.OrderByDescending(c => c.CreatedAt)
                                          : query.OrderBy(c => c.CreatedAt),
            _ => query.OrderBy(c => c.Name),
        };

        // The count runs on the filtered query before paging, so with 45 matches, skip 40 and take
        // 20, the page holds 5 items while totalCount stays 45.
        var totalCount = await query.CountAsync(ct);
        var items = await query.Skip(skip).Take(take).ToListAsync(ct);
        return new PagedResult<Customer>(items, totalCount, skip, take);
    }

    public async Task SaveAsync(Customer customer, CancellationToken ct = default)
    {
        // A detached instance is added, so it is inserted on save. An instance the context already
        // tracks is saved with whatever changes the context recorded.
        if (_db.Entry(customer).State == EntityState.Detached)
            _db.Set<Customer>().Add(customer);

        await _db.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        var customer = await _db.Set<Customer>().FindAsync([id], ct);
        // An unknown id returns without saving anything.
        if (customer is null) return;
        // Stamping DeletedAt in UTC keeps the row instead of removing it.
        customer.DeletedAt = DateTime.UtcNow;
        await _db.SaveChangesAsync(ct);
    }
}

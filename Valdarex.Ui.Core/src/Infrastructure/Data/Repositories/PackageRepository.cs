/*
 * Loads, pages, saves and soft-deletes Package aggregates for one organization through the
 * injected ValdarexDbContext. Every read eagerly loads Items, Totals and Expenses, so callers get
 * a package with its child collections filled. GetPageAsync stacks optional filters onto one
 * query, then applies a sort, then counts and pages that same query.
 */
using Valdarex.Purchasing.Abstractions;
using Valdarex.Purchasing.Entities;
using Valdarex.Purchasing.Enums;
using Valdarex.Sync;
using Microsoft.EntityFrameworkCore;

namespace Valdarex.Ui.Core.Infrastructure.Data.Repositories;

public class PackageRepository : IPackageRepository
{
    private readonly ValdarexDbContext _db;

    public PackageRepository(ValdarexDbContext db) => _db = db;

    /// <summary>
    /// Returns null when no package has this id.
    /// </summary>
    public async Task<Package?> GetByIdAsync(Guid id, CancellationToken ct = default) =>
        await _db.Set<Package>()
            .Include(p => p.Items)
            .Include(p => p.Totals)
            .Include(p => p.Expenses)
            .FirstOrDefaultAsync(p => p.Id == id, ct);

    /// <summary>
    /// An optional status narrows the organization's packages, and the newest CreatedAt comes
    /// first.
    /// </summary>
    public async Task<IReadOnlyList<Package>> GetAllAsync(
        Guid organizationId,
        PackageStatus? status = null,
        CancellationToken ct = default)
    {
        var query = _db.Set<Package>()
            .Include(p => p.Items)
            .Include(p => p.Totals)
            .Include(p => p.Expenses)
            .Where(p => p.OrganizationId == organizationId);

        if (status.HasValue)
            query = query.Where(p => p.Status == status.Value);

        return await query.OrderByDescending(p => p.CreatedAt).ToListAsync(ct);
    }

    /// <summary>
    /// skip and take are passed straight to Skip/Take and echoed into the PagedResult. For example,
    /// skip 20 and take 10 return the 21st to 30th rows of the sorted, filtered set.
    /// </summary>
    public async Task<PagedResult<Package>> GetPageAsync(
        Guid organizationId,
        int skip, int take,
        PackageStatus? status = null,
        string? search = null,
        DateTime? fromDate = null,
        DateTime? toDate = null,
        string? sortBy = null,
        bool sortDescending = false,
        CancellationToken ct = default)
    {
        var query = _db.Set<Package>()
            .Include(p => p.Items)
            .Include(p => p.Totals)
            .Include(p => p.Expenses)
            .Where(p => p.OrganizationId == organizationId);

        if (status.HasValue)
            query = query.Where(p => p.Status == status.Value);

        // Both the stored name and the pattern are lowercased, so matching ignores case. The
        // pattern wraps the search text in % on each side, so "oak" matches any name containing
        // it.
        if (!string.IsNullOrWhiteSpace(search))
            query = query.Where(p => EF.Functions.Like(p.Name.ToLower(),
                $"%{search}%".ToLowerInvariant()));

        // DateOnly.FromDateTime drops the time of day, so both bounds are inclusive whole days. A
        // toDate at 18:00 still includes packages purchased on that date.
        if (fromDate.HasValue)
        {
            var from = DateOnly.FromDateTime(fromDate.Value);
            query = query.Where(p => p.PurchaseDate >= from);
        }

        if (toDate.HasValue)
        {
            var to = DateOnly.FromDateTime(toDate.Value);
            query = query.Where(p => p.PurchaseDate <= to);
        }

        // Null or any unrecognized sortBy falls to the default, which is PurchaseDate descending
        // and then CreatedAt descending, and it ignores sortDescending. The purchaseDate key also
        // breaks ties by CreatedAt in the same direction.
        IOrderedQueryable<Package> ordered = sortBy switch
        {
            "name"         => sortDescending ? query.OrderByDescending(p => p.Name)         : query.OrderBy(p => p.Name),
            "purchaseDate" => sortDescending ? query.OrderByDescending(p => p.PurchaseDate).ThenByDescending(p => p.CreatedAt) : query.OrderBy(p => p.PurchaseDate).ThenBy(p => p.CreatedAt),
            "createdAt"    => sortDescending ? query.OrderByDescending(p => p.CreatedAt)    : query.OrderBy(p => p.CreatedAt),
            "confirmedAt"  => sortDescending ? query.OrderByDescending(p => p.ConfirmedAt)  : query.OrderBy(p => p.ConfirmedAt),
            _              => query.OrderByDescending(p => p.PurchaseDate).ThenByDescending(p => p.CreatedAt),
        };

        // The total counts every matching row before Skip/Take, so it gives the full result size
        // and not the page size.
        var total = await ordered.CountAsync(ct);
        var items = await ordered.Skip(skip).Take(take).ToListAsync(ct);
        return new PagedResult<Package>(items, total, skip, take);
    }

    /// <summary>
    /// A detached package is added as new. A package already tracked by this context is only saved,
    /// with its changes picked up by change tracking.
    /// </summary>
    public async Task SaveAsync(Package package, CancellationToken ct = default)
    {
        if (_db.Entry(package).State == EntityState.Detached)
            _db.Set<Package>().Add(package);

        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// A missing id returns without error. A found package is kept in the table and marked by
    /// setting DeletedAt to the current UTC time.
    /// </summary>
    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        var package = await _db.Set<Package>().FindAsync([id], ct);
        if (package is null) return;
        package.DeletedAt = DateTime.UtcNow;
        await _db.SaveChangesAsync(ct);
    }
}

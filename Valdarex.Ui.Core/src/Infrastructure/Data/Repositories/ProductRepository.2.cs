/*
 * Reads and writes Product rows and their per-currency prices through the shared ValdarexDbContext
 * with EF Core, always scoping list queries to one organization. The list methods share one
 * pattern: they start from products with related entities loaded, add filters step by step, then
 * order, cap or page the result. Writes go through the same tracked context, so each
 * SaveChangesAsync commits whatever the earlier steps changed. Price updates first reconcile
 * tracked prices with the submitted list, then save, so one product or a whole batch commits in a
 * single call.
 */
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Sync;
using Microsoft.EntityFrameworkCore;

namespace Valdarex.Ui.Core.Infrastructure.Data.Repositories;

public class ProductRepository : IProductRepository
{
    private readonly ValdarexDbContext _db;
    public ProductRepository(ValdarexDbContext db) { _db = db; }

    /// <summary>
    /// Loads the product with Category, Brand and Prices but not UnitOfMeasure, unlike the list
    /// queries; returns null when no row matches.
    /// </summary>
    public async Task<Product?> GetByIdAsync(Guid id, CancellationToken ct = default) =>
        await _db.Set<Product>()
                 .Include(p => p.Category)
                 .Include(p => p.Brand)
                 .Include(p => p.Prices)
                 .FirstOrDefaultAsync(p => p.Id == id, ct);

    /// <summary>
    /// Loads no related entities, and matching is scoped to the organization, so the same barcode
    /// may exist in other organizations.
    /// </summary>
    public async Task<Product?> GetByBarcodeAsync(Guid organizationId, string barcode, CancellationToken ct = default) =>
        await _db.Set<Product>().FirstOrDefaultAsync(p => p.OrganizationId == organizationId && p.Barcode == barcode, ct);

    public async Task<IReadOnlyList<Product>> GetAllAsync(Guid organizationId, bool includeInactive = false, CancellationToken ct = default)
    {
        var q = _db.Set<Product>()
                   .Include(p => p.Category)
                   .Include(p => p.Brand)
                   .Include(p => p.UnitOfMeasure)
                   .Where(p => p.OrganizationId == organizationId);
        // Active filtering is applied last so it can be skipped; results are then sorted by name
        // only.
        if (!includeInactive) q = q.Where(p => p.Active);
        return await q.OrderBy(p => p.Name).ToListAsync(ct);
    }

    public async Task<IReadOnlyList<Product>> SearchAsync(Guid organizationId, string query,
        Guid? categoryId = null, bool sellableOnly = false, CancellationToken ct = default)
    {
        var q = _db.Set<Product>()
                   .Include(p => p.Category)
                   .Include(p => p.Brand)
                   .Include(p => p.UnitOfMeasure)
                   .Where(p => p.OrganizationId == organizationId && p.Active);

        // IsSupply products are excluded only when sellableOnly is set; otherwise supplies and
        // sellable items are mixed.
        if (sellableOnly) q = q.Where(p => !p.IsSupply);

        // Both the column and the pattern are lowercased so matching does not depend on letter
        // case; a product matches on either its name or a non-null barcode.
        if (!string.IsNullOrWhiteSpace(query))
            q = q.Where(p =>
                EF.Functions.Like(p.Name.ToLower(), $"%{query}%".ToLowerInvariant()) ||
                (p.Barcode != null && EF.Functions.Like(p.Barcode.ToLower(), $"%{query}%".ToLowerInvariant())));

        if (categoryId.HasValue)
            q = q.Where(p => p.CategoryId == categoryId);

        // Pinned products come first, then by DisplayOrder with nulls sent last via int.MaxValue,
        // then by name; at most 100 rows are returned.
        return await q
            .OrderBy(p => p.IsPinned ? 0 : 1)
            .ThenBy(p => p.DisplayOrder ?? int.MaxValue)
            .ThenBy(p => p.Name)
            .Take(100)
            .ToListAsync(ct);
    }

    public async Task<PagedResult<Product>> GetPageAsync(Guid organizationId, int skip, int take,
        bool includeInactive = false, string? search = null, Guid? categoryId = null,
        string? sortBy = null, bool sortDescending = false, bool? isSupply = null, CancellationToken ct = default)
    {
        var q = _db.Set<Product>()
                   .Include(p => p.Category)
                   .Include(p => p.Brand)
                   .Include(p => p.UnitOfMeasure)
                   .Where(p => p.OrganizationId == organizationId);

        if (isSupply.HasValue) q = q.Where(p => p.IsSupply == isSupply.Value);
        if (!includeInactive) q = q.Where(p => p.Active);

        if (!string.IsNullOrWhiteSpace(search))
            q = q.Where(p =>
                EF.Functions.Like(p.Name.ToLower(), $"%{search}%".ToLowerInvariant()) ||
                (p.Barcode != null && EF.Functions.Like(p.Barcode.ToLower(), $"%{search}%".ToLowerInvariant())));

        if (categoryId.HasValue) q = q.Where(p => p.CategoryId == categoryId);

        // Unknown or null sortBy values fall back to ascending name, and "display" ignores
        // sortDescending.
        q = sortBy switch
        {
            "name"      => sortDescending ? q.OrderByDescending(p => p.Name)     : q.OrderBy(p => p.Name),
            "createdAt" => sortDescending ? q.OrderByDescending(p => p.CreatedAt)     : q.OrderBy(p => p.CreatedAt),
            "minStock"  => sortDescending ? q.OrderByDescending(p => (double)p.MinStock) : q.OrderBy(p => (double)p.MinStock),
            "display"   => q.OrderBy(p => p.IsPinned ? 0 : 1).ThenBy(p => p.DisplayOrder ?? int.MaxValue).ThenBy(p => p.Name),
            _           => q.OrderBy(p => p.Name),
        };

        // The count runs on the fully filtered query before Skip/Take, so totalCount covers every
        // page, not just the one returned.
        var totalCount = await q.CountAsync(ct);
        var items = await q.Skip(skip).Take(take).ToListAsync(ct);

        return new PagedResult<Product>(items, totalCount, skip, take);
    }

    public async Task SaveAsync(Product product, CancellationToken ct = default)
    {
        // A Detached entity is added as new; an already tracked entity is only saved with its
        // pending changes.
        if (_db.Entry(product).State == EntityState.Detached)
            _db.Set<Product>().Add(product);
        await _db.SaveChangesAsync(ct);
    }

    public async Task<int> CountPinnedAsync(Guid organizationId, CancellationToken ct = default) =>
        await _db.Set<Product>().CountAsync(p => p.OrganizationId == organizationId && p.IsPinned, ct);

    // Asigna DisplayOrder secuencial (por nombre) a los productos que aún no lo tienen. Idempotente.
    public async Task<int> EnsureDisplayOrderAsync(Guid organizationId, CancellationToken ct = default)
    {
        // Orphans are sorted by name so they receive consecutive numbers in alphabetical order.
        var orphans = await _db.Set<Product>()
            .Where(p => p.OrganizationId == organizationId && p.DisplayOrder == null)
            .OrderBy(p => p.Name)
            .ToListAsync(ct);

        if (orphans.Count == 0) return 0;

        // Continues after the highest existing DisplayOrder, or from -1 so numbering starts at 0
        // when none exists. Example: max 4 and orphans "A","B" gives A=5, B=6.
        var next = await _db.Set<Product>()
            .Where(p => p.OrganizationId == organizationId && p.DisplayOrder != null)
            .MaxAsync(p => (int?)p.DisplayOrder, ct) ?? -1;

        foreach (var p in orphans) p.DisplayOrder = ++next;
        await _db.SaveChangesAsync(ct);
        return orphans.Count;
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        var product = await _db.Set<Product>().FindAsync([id], ct);
        // Sets DeletedAt instead of removing the row; an unknown id does nothing and saves
        // nothing.
        if (product is not null) { product.DeletedAt = DateTime.UtcNow; await _db.SaveChangesAsync(ct); }
    }

    public async Task<IReadOnlyList<ProductPrice>> GetPricesAsync(Guid productId, CancellationToken ct = default) =>
        await _db.Set<ProductPrice>().Where(pp => pp.ProductId == productId).ToListAsync(ct);

    public async Task SavePricesAsync(Guid productId, IReadOnlyList<ProductPrice> prices, CancellationToken ct = default)
    {
        await ApplyPricesAsync(productId, prices, ct);
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Every product is reconciled first and one SaveChangesAsync commits the whole batch.
    /// </summary>
    public async Task SavePricesBatchAsync(IReadOnlyDictionary<Guid, IReadOnlyList<ProductPrice>> pricesByProduct, CancellationToken ct = default)
    {
        foreach (var (productId, prices) in pricesByProduct)
            await ApplyPricesAsync(productId, prices, ct);
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Changes only tracked entities and does not save; callers must call SaveChangesAsync
    /// afterwards. A missing product is skipped silently.
    /// </summary>
    private async Task ApplyPricesAsync(Guid productId, IReadOnlyList<ProductPrice> prices, CancellationToken ct)
    {
        var product = await _db.Set<Product>().Include(p => p.Prices)
                               .FirstOrDefaultAsync(p => p.Id == productId, ct);
        if (product is null) return;

        // Prices of zero or less count as not submitted, so an existing price for that currency is
        // deleted rather than set to zero.
        var submitted = prices.Where(p => p.Price > 0).ToList();

        // Iterates over a copy because the loop may remove prices while the collection is in use.
        foreach (var existing in product.Prices.ToList())
        {
            var incoming = submitted.FirstOrDefault(p => p.CurrencyId == existing.CurrencyId);
            if (incoming is null)
                _db.Set<ProductPrice>().Remove(existing);
            else
            {
                existing.Price = incoming.Price;
                existing.EnteredCurrencyId = incoming.EnteredCurrencyId;
                existing.EnteredAmount = incoming.EnteredAmount;
                existing.UpdatedAt = DateTime.UtcNow;
            }
        }

        // The filter runs lazily after each Add, so when the submitted list repeats a new currency
        // only its first entry is inserted.
        foreach (var np in submitted.Where(p => product.Prices.All(e => e.CurrencyId != p.CurrencyId)))
            product.Prices.Add(new ProductPrice
            {
                ProductId = productId,
                CurrencyId = np.CurrencyId,
                Price = np.Price,
                EnteredCurrencyId = np.EnteredCurrencyId,
                EnteredAmount = np.EnteredAmount
            });
    }
}

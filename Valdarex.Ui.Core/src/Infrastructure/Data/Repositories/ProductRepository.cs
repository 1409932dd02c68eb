/*
 * Reads and writes catalog products through one shared EF Core context, so whatever one call
 * leaves tracked or pending is what the next call sees and saves. Reads include Category, Brand
 * and usually UnitOfMeasure. They filter by organization, and mostly by Active, and order by pin,
 * manual display order and name. SaveAsync first runs the pack check in ApplyPackRuleAsync, which
 * reloads child packs through FreshAsync and copies inherited values down to them, then saves
 * everything in one SaveChanges. Price writes go through ApplyPricesAsync, which updates, deletes
 * or inserts rows per currency; the single and batch entry points differ only in how many products
 * share one SaveChanges.
 */
using Valdarex.Catalog;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Sync;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;

namespace Valdarex.Ui.Core.Infrastructure.Data.Repositories;

/// <summary>
/// Every write method ends in SaveChangesAsync on the shared context, so it also persists any other
/// pending change that earlier calls left tracked.
/// </summary>
public class ProductRepository : IProductRepository
{
    /// <summary>
    /// All reads and writes share this one context, and with it the identity map and change
    /// tracker.
    /// </summary>
    private readonly ValdarexDbContext _db;

    public ProductRepository(ValdarexDbContext db) => _db = db;

    /// <summary>Substitutes a product. OrganizationId isn't resolvable → SaveAsync must always receive a fully tracked instance.</summary>
    public async Task<Product> GetByIdAsync(Guid id, CancellationToken ct = default) =>
        await _db.Set<Product>()
            .Include(p => p.Brand)
            .Include(p => p.Category)
            .Include(p => p.UnitOfMeasure)
            .Include(p => p.Prices)
            .FirstOrDefaultAsync(p => p.Id == id, ct);

    /// <summary>Batch-loads several products by id. Includes Category and Brand so product
    /// search results can render the "Categoría · Marca" sublabel without N+1 queries.</summary>
    /// <remarks>
    /// NO AsNoTracking: these instances are the ones priced and added to the sale — the same
    /// "fully tracked" contract ProductModal already uses. Tracked reads reuse the DbContext
    /// identity map, so p.Prices here is the same collection this product's instance carries.
    /// Loading Category/Brand per product on top of that is harmless: both are tracked to begin with.
    /// </remarks>
    public async Task<IReadOnlyList<Product>> GetByIdsAsync(IReadOnlyList<Guid> ids, CancellationToken ct = default)
    {
        // An empty id list returns at once, with no database query.
        if (ids.Count == 0) return [];
        return await _db.Set<Product>()
            .Include(p => p.Category).Include(p => p.Brand).Include(p => p.UnitOfMeasure)
            .Where(p => ids.Contains(p.Id)).ToListAsync(ct);
    }

    // ── Packs ──────────────────────────────────────────────────

    public async Task<IReadOnlyList<Product>> GetPacksOfAsync(Guid productId, bool includeInactive = true, CancellationToken ct = default)
    {
        var q = _db.Set<Product>()
            .Include(p => p.Category).Include(p => p.Brand).Include(p => p.UnitOfMeasure)
            .Where(p => p.PackOfProductId == productId);
        if (!includeInactive) q = q.Where(p => p.Active);
        var packs = await q.ToListAsync(ct);
        // Unchanged packs are refreshed from the store. Packs with pending edits keep them.
        var raw = await FreshAsync(packs, ct);
        var materialized = new List<Product>();
        // The filter runs again after the reload, because store values may have moved a pack to
        // another parent or deactivated it. Sorting happens in memory, so the culture-aware
        // case-insensitive name comparer can be used.
        materialized.AddRange(raw
            .Where(p => p.PackOfProductId == productId && (includeInactive || p.Active))
            .OrderBy(p => p.UnitsPerPack)
            .ThenBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase));
        return materialized;
    }

    /// <summary>
    /// FindAsync/tracked queries return a ChangeTracker instance AS-IS when it's already being
    /// tracked — PackService built a pack then called ProductRepository.SaveDisplayOrderAsync:
    /// changing DisplayOrder flipped it to Modified and the whole SaveChanges persisted the
    /// captured snapshot again ("save didn't work" when editing from the master panel after
    /// having edited the pack). Reads for saving therefore reload from store every tracked
    /// instance that carries no pending changes (Unchanged).
    /// </summary>
    private async Task<List<Product>> FreshAsync(List<Product> tracked, CancellationToken ct)
    {
        // Only Unchanged entries are reloaded. Modified or Added instances keep their pending
        // values, so a caller's unsaved edits are never overwritten here.
        foreach (var p in tracked)
            if (_db.Entry(p).State == EntityState.Unchanged) await _db.Entry(p).ReloadAsync(ct);
        return tracked;
    }

    /// <inheritdoc />
    public async Task<Product?> GetByBarcodeAsync(Guid organizationId, string barcode, CancellationToken ct = default) =>
        await _db.Set<Product>().Include(p => p.UnitOfMeasure)
            .FirstOrDefaultAsync(p => p.OrganizationId == organizationId && p.Barcode == barcode, ct);

    /// <summary>Lightweight catalog read — no Prices, used by Almacén.</summary>
    /// <remarks>
    /// Searches do NOT include Supply (only fiscal UoM, not a product): they use QueryService.Products.
    /// Category and Brand ARE included because every catalog surface renders "Category · Brand"
    /// as the secondary line — including them once here spares each panel an N+1 query.
    /// </remarks>
    public async Task<IReadOnlyList<Product>> GetAllAsync(Guid organizationId, bool includeInactive = false, CancellationToken ct = default)
    {
        var query = _db.Set<Product>()
            .Include(p => p.Category).Include(p => p.Brand).Include(p => p.UnitOfMeasure)
            .Where(p => p.OrganizationId == organizationId);
        // Without includeInactive, only active products are returned, sorted by name as stored.
        if (!includeInactive) query = query.Where(p => p.Active);
        return await query.OrderBy(p => p.Name).ToListAsync(ct);
    }

    /// <summary>
    /// Searches the catalog for POS/PurchaseOrder, bounded: without a limit, keystroke search on a
    /// large org brought and serialized all products at once (IPC choked). LIKE stays; only renders more.
    /// take parameter: default 100 (POS). PurchaseOrder uses 40 to keep the rest of
    /// concurrent queries under control when swapping tab and prewarming typeahead
    /// simultaneously (Activity: dozens of parallel queries → out of memory).
    /// </summary>
    public async Task<IReadOnlyList<Product>> SearchAsync(Guid organizationId, string query,
        Guid? categoryId = null, bool sellableOnly = false, CancellationToken ct = default, int take = 100)
    {
        var q = _db.Set<Product>()
            .Include(p => p.Category).Include(p => p.Brand)
            .Include(p => p.UnitOfMeasure)
            .Where(p => p.OrganizationId == organizationId && p.Active);

        // sellableOnly drops supplies (IsSupply). Without it, supplies appear alongside products.
        if (sellableOnly) q = q.Where(p => !p.IsSupply);

        // A null, empty or whitespace query skips the text filter, so only organization, active
        // and category limit the result.
        if (!string.IsNullOrWhiteSpace(query))
        {
            // Example: the query "Café" becomes "%café%", and it is compared against the lowered
            // Name or Barcode, so it matches anywhere in either.
            var pattern = $"%{query}%".ToLowerInvariant();
            q = q.Where(p =>
                EF.Functions.Like(p.Name.ToLower(), pattern) ||
                (p.Barcode != null && EF.Functions.Like(p.Barcode.ToLower(), pattern)));
        }

        // The category filter is an exact match on CategoryId and does not include subcategories.
        if (categoryId.HasValue)
            q = q.Where(p => p.CategoryId == categoryId);

        // Order: pinned products first, then the manual DisplayOrder, then the name.
        return await q.OrderBy(p => p.IsPinned ? 0 : 1)
                      .ThenBy(p => p.DisplayOrder ?? int.MaxValue)
                      .ThenBy(p => p.Name)
                      .Take(take)
                      .ToListAsync(ct);
    }

    /// <summary>
    /// Active products page; search includes Barcode as <see cref="SearchAsync"/> but without SKU.
    /// Case-insensitive search: LIKE of SQLite is case-sensitive for non-ASCII,
    /// so lowered column and pattern go against LIKE (index not used, fine with few thousands).
    /// sortBy: name | createdAt | minStock | display; unknown value → Name.
    /// </summary>
    public async Task<PagedResult<Product>> GetPageAsync(Guid organizationId, int skip, int take,
        bool includeInactive = false, string? search = null, Guid? categoryId = null,
        string? sortBy = null, bool sortDescending = false, bool? isSupply = null, CancellationToken ct = default)
    {
        // Unlike SearchAsync, inactive products can be included and supplies can be filtered
        // either way. isSupply null leaves supplies unfiltered.
        IQueryable<Product> q = _db.Set<Product>()
            .Include(p => p.Category).Include(p => p.Brand).Include(p => p.UnitOfMeasure)
            .Where(p => p.OrganizationId == organizationId);

        if (isSupply is { } s) q = q.Where(p => p.IsSupply == s);
        if (!includeInactive) q = q.Where(p => p.Active);

        if (!string.IsNullOrWhiteSpace(search))
        {
            var pattern = $"%{search}%".ToLowerInvariant();
            q = q.Where(p =>
                EF.Functions.Like(p.Name.ToLower(), pattern) ||
                (p.Barcode != null && EF.Functions.Like(p.Barcode.ToLower(), pattern)));
        }

        if (categoryId.HasValue) q = q.Where(p => p.CategoryId == categoryId);

        // sortDescending only affects name, createdAt and minStock. "display" always uses pinned,
        // DisplayOrder, name. A null or unknown sortBy gives Name ascending, even when descending
        // is requested.
        q = (sortBy, sortDescending) switch
        {
            ("name", false) => q.OrderBy(p => p.Name),
            ("name", true) => q.OrderByDescending(p => p.Name),
            ("createdAt", false) => q.OrderBy(p => p.CreatedAt),
            ("createdAt", true) => q.OrderByDescending(p => p.CreatedAt),
            ("minStock", false) => q.OrderBy(p => (double)p.MinStock),
            ("minStock", true) => q.OrderByDescending(p => (double)p.MinStock),
            ("display", _) => q.OrderBy(p => p.IsPinned ? 0 : 1)
                                .ThenBy(p => p.DisplayOrder ?? int.MaxValue)
                                .ThenBy(p => p.Name),
            _ => q.OrderBy(p => p.Name)
        };

        // The total is counted before paging, so it is the size of the whole filtered set.
        // Example: skip 40, take 20 with 95 matches returns rows 41–60 and total 95.
        var total = await q.CountAsync(ct);
        var items = await q.Skip(skip).Take(take).ToListAsync(ct);
        return new PagedResult<Product>(items, total, skip, take);
    }

    // ── Create / Update ────────────────────────────────────────

    public async Task SaveAsync(Product product, CancellationToken ct = default)
    {
        // The pack check runs before the product is attached. A rejected product is therefore
        // never added, and the exception reaches the caller.
        try { await ApplyPackRuleAsync(product, ct); }
        catch (ProductPackRuleException)
        {
            // A rejected edit is reverted from the store, so a later SaveChanges on this shared
            // context cannot persist the values the rule refused.
            if (_db.Entry(product).State == EntityState.Modified)
                await _db.Entry(product).ReloadAsync(ct);
            throw;
        }

        // A detached instance is treated as new and inserted. A tracked one is saved with its
        // pending changes, along with any pack children changed by ApplyPackRuleAsync.
        if (_db.Entry(product).State == EntityState.Detached)
            _db.Set<Product>().Add(product);

        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Pack invariant under the database's roof: <see cref="Valdarex.Catalog.ProductPackRule"/>
    /// decides; here the DB is consulted (does the child already exist?) and version:
    /// a child being edited isn't in the DB until SavedDel SaveChanges — a query would miss it.
    /// </summary>
    /// <summary>
    /// The visibility contract propagates down the whole chain: every
    /// component of a pack (already materialized, including under-pack) inherits the
    /// pack's IsSupply/Active/Organization, so they can't stay at their own value and
    /// the whole group disappears from sales at once.
    /// </summary>
    private async Task ApplyPackRuleAsync(Product product, CancellationToken ct)
    {
        // These are the direct children whose PackOfProductId points at this product. They are
        // reloaded when unchanged and filtered again, so soft-deleted or reassigned children don't
        // count.
        var packs = await _db.Set<Product>().Where(p => p.PackOfProductId == product.Id).ToListAsync(ct);
        packs = await FreshAsync(packs, ct);
        packs = [.. packs.Where(p => p.PackOfProductId == product.Id && !p.IsDeleted)];

        // The parent is looked up even when it is soft-deleted, because the SoftDelete filter is
        // ignored, so ProductPackRule.Check sees it rather than a null.
        var parent = product.PackOfProductId is { } parentId
            ? await _db.Set<Product>().IgnoreQueryFilters(["SoftDelete"]).Include(p => p.UnitOfMeasure)
                       .FirstOrDefaultAsync(p => p.Id == parentId, ct)
            : null;

        // Check receives the product, its parent (null when there is none) and whether it already
        // has children, and decides from these alone.
        var error = ProductPackRule.Check(product, parent, packs.Count > 0);
        if (error != ProductPackError.None) throw new ProductPackRuleException(error);

        // A product with no parent is a base unit, so its UnitsPerPack is reset to 1.
        if (parent is not null) ProductPackRule.Inherit(product, parent);
        else product.UnitsPerPack = 1;

        // Each child copies the inherited values from this product. These changes are tracked and
        // go out in the caller's SaveChanges.
        foreach (var pack in packs)
            ProductPackRule.Inherit(pack, product);
    }

    public async Task SaveDisplayOrderAsync(IReadOnlyCollection<Product> products, CancellationToken ct = default)
    {
        // An empty collection returns without saving anything.
        if (products.Count == 0) return;

        foreach (var p in products)
        {
            // A detached product is attached with only DisplayOrder marked modified, so the UPDATE
            // touches only that column. Tracked products are saved with whatever changes they
            // already carry.
            if (_db.Entry(p).State == EntityState.Detached)
            {
                _db.Set<Product>().Attach(p);
                _db.Entry(p).Property(x => x.DisplayOrder).IsModified = true;
            }
        }

        await _db.SaveChangesAsync(ct);
    }

	/// <summary>How many products are in the exhibit (IsPinned) in the org — the count that the
	/// current display cap measures against (<see cref="Valdarex.Catalog.ProductDisplayScheduler.DisplayCapacity"/>).</summary>
	public async Task<int> CountPinnedAsync(Guid organizationId, CancellationToken ct = default) =>
		await _db.Set<Product>().CountAsync(p => p.OrganizationId == organizationId && p.IsPinned, ct);

	/// <summary>
	/// Completes the manual order of the shown list: assigns a number at the end to products that
	/// don't have one (imports, from previous version), in name order after the last one already
	/// ordered. Returns how many it assigned.
	/// </summary>
	public async Task<int> EnsureDisplayOrderAsync(Guid organizationId, CancellationToken ct = default)
    {
        // Only products with a null DisplayOrder are numbered. They are taken in name order,
        // across all rows of the organization that this query returns.
        List<Product> unordered = await _db.Set<Product>()
            .Where(p => p.OrganizationId == organizationId && p.DisplayOrder == null)
            .OrderBy(p => p.Name).ToListAsync(ct);
        if (unordered.Count == 0) return 0;

        // With no numbered product, the maximum falls back to -1, so numbering starts at 0.
        // Example: a maximum of 7 and three unordered products gives 8, 9 and 10.
        var next = (await _db.Set<Product>()
            .Where(p => p.OrganizationId == organizationId && p.DisplayOrder != null)
            .MaxAsync(p => (int?)p.DisplayOrder, ct)) ?? -1;

        foreach (var p in unordered) p.DisplayOrder = ++next;
        await _db.SaveChangesAsync(ct);
        // The return value is the number of products that were given a number.
        return unordered.Count;
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        // FindAsync returns an instance already tracked by the context before it queries the
        // store. An unknown id does nothing.
        var product = await _db.Set<Product>().FindAsync([id], ct);
        if (product is not null)
        {
            // A product that is still the parent of a pack cannot be deleted. This uses the same
            // exception type as the save rule.
            if (await _db.Set<Product>().AnyAsync(p => p.PackOfProductId == id, ct))
                throw new ProductPackRuleException(ProductPackError.IsPack);
            // Deletion is soft: only DeletedAt is set, and the row stays in the table.
            product.DeletedAt = DateTime.UtcNow;
            await _db.SaveChangesAsync(ct);
        }
    }

    // ── Prices ─────────────────────────────────────────────────

    public async Task<IReadOnlyList<ProductPrice>> GetPricesAsync(Guid productId, CancellationToken ct = default) =>
        await _db.Set<ProductPrice>().Where(pp => pp.ProductId == productId).ToListAsync(ct);

    public async Task SavePricesAsync(Guid productId, IReadOnlyList<ProductPrice> prices,
        CancellationToken ct = default)
    {
        // Changes for one product are applied and saved together. If the product does not exist,
        // SaveChanges still runs, with nothing new to save for it.
        await ApplyPricesAsync(productId, prices, ct);
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>Saves the prices of several products in ONE savechanges (cost revalidation):</summary>
    /// <remarks>
    /// one per product = N SaveChanges which during a recomputation/purchase triggered N
    /// <c>PriceTableRepricer</c>: each with its own <c>ToListAsync</c> + per-line loads of <c>Savechanges</c>. With hundreds of
    /// impacted products that is an orm and io repricing storm that left
    /// the app without memory and crashing when a purchase was confirmed. Now it's
    /// a single batch (same list as before: products with prices).
    /// </remarks>
    public async Task SavePricesBatchAsync(
        IReadOnlyDictionary<Guid, IReadOnlyList<ProductPrice>> pricesByProduct, CancellationToken ct = default)
    {
        // Each product is loaded and changed in turn, but there is only one SaveChanges for the
        // whole dictionary. An empty dictionary saves only what was already pending.
        foreach (var (productId, prices) in pricesByProduct)
            await ApplyPricesAsync(productId, prices, ct);
        await _db.SaveChangesAsync(ct);
    }

    private async Task ApplyPricesAsync(Guid productId, IReadOnlyList<ProductPrice> prices, CancellationToken ct)
    {
        // Prices are loaded with the product, so the upsert can compare against the stored rows. A
        // missing product is skipped silently.
        var product = await _db.Set<Product>().Include(p => p.Prices).FirstOrDefaultAsync(p => p.Id == productId, ct);
        if (product is null) return;

        // A price of zero or below is dropped. If a currency already has a row and is sent with 0,
        // its row is deleted.
        var validated = prices.Where(p => p.Price > 0).ToList(); // zero price = exclude from the table

        // Upsert by currency:
        //   · currency still present → update Price, keep id (in use in SaleLine.ProductPriceId)
        //   · currency deselected     → delete row
        //   · new currency            → insert
        foreach (var existing in product.Prices.ToList())
        {
            // When the input has the same currency twice, the first one is used for the update.
            var match = validated.FirstOrDefault(w => w.CurrencyId == existing.CurrencyId);
            if (match is null)
                _db.Set<ProductPrice>().Remove(existing);
            else
            {
                // The row keeps its id and only its values change, so references to this price row
                // stay valid.
                existing.Price = match.Price;
                existing.EnteredCurrencyId = match.EnteredCurrencyId;
                existing.EnteredAmount     = match.EnteredAmount;
                existing.UpdatedAt = DateTime.UtcNow;
            }
        }
        // The Where runs lazily and checks product.Prices after each Add. A new currency listed
        // twice in the input is therefore inserted once, with its first value.
        foreach (var w in validated.Where(w => product.Prices.All(e => e.CurrencyId != w.CurrencyId)))
            product.Prices.Add(new ProductPrice
            {
                ProductId = productId, CurrencyId = w.CurrencyId, Price = w.Price,
                EnteredCurrencyId = w.EnteredCurrencyId, EnteredAmount = w.EnteredAmount
            });
    }
}

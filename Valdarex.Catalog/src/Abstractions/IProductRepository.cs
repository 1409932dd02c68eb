using Valdarex.Catalog.Entities;
using Valdarex.Sync;

namespace Valdarex.Catalog.Abstractions;

public interface IProductRepository
{
    Task<Product?> GetByIdAsync(Guid id, CancellationToken ct = default);

    /// <summary>Several products by id, with category, brand and unit; an empty list asks nothing.</summary>
    Task<IReadOnlyList<Product>> GetByIdsAsync(IReadOnlyList<Guid> ids, CancellationToken ct = default);

    /// <summary>The packs of a product: the products whose PackOfProductId is it.</summary>
    Task<IReadOnlyList<Product>> GetPacksOfAsync(Guid productId, bool includeInactive = true, CancellationToken ct = default);
    Task<Product?> GetByBarcodeAsync(Guid organizationId, string barcode, CancellationToken ct = default);
    Task<IReadOnlyList<Product>> GetAllAsync(Guid organizationId, bool includeInactive = false, CancellationToken ct = default);
    Task<IReadOnlyList<Product>> SearchAsync(Guid organizationId, string query, Guid? categoryId = null, bool sellableOnly = false, CancellationToken ct = default, int take = 100);
    Task<PagedResult<Product>> GetPageAsync(Guid organizationId, int skip, int take,
        bool includeInactive = false, string? search = null, Guid? categoryId = null,
        string? sortBy = null, bool sortDescending = false, bool? isSupply = null,
        CancellationToken ct = default);

    // Single-entity: SaveChanges commits atomically.
    Task SaveAsync(Product product, CancellationToken ct = default);
    Task DeleteAsync(Guid id, CancellationToken ct = default);

    /// <summary>Pinned products in the org — the pin menu's limit check.</summary>
    Task<int> CountPinnedAsync(Guid organizationId, CancellationToken ct = default);

    /// <summary>
    /// Assigns any missing DisplayOrder, preserving the products' relative order;
    /// writes nothing when every product already has one, so dragging always has an
    /// order to rewrite. Returns how many rows it wrote.
    /// </summary>
    Task<int> EnsureDisplayOrderAsync(Guid organizationId, CancellationToken ct = default);

    /// <summary>Writes the DisplayOrder of the given products in one commit (dragging in the grid).</summary>
    Task SaveDisplayOrderAsync(IReadOnlyCollection<Product> products, CancellationToken ct = default);

    Task<IReadOnlyList<ProductPrice>> GetPricesAsync(Guid productId, CancellationToken ct = default);
    // Replaces the product's whole price set in one commit (no explicit transaction needed).
    Task SavePricesAsync(Guid productId, IReadOnlyList<ProductPrice> prices, CancellationToken ct = default);

    /// <summary>
    /// Replaces the full price set of many products in one commit:
    /// one SaveChanges for all products keeps the import flow free of SQLite
    /// "database is locked" races. Empty outer dictionary is a no-op; a product with an
    /// empty list ends up without prices.
    /// </summary>
    Task SavePricesBatchAsync(
        IReadOnlyDictionary<Guid, IReadOnlyList<ProductPrice>> pricesByProduct,
        CancellationToken ct = default);
}

using Valdarex.Catalog.Entities;

namespace Valdarex.Catalog.Abstractions;

/// <summary>
/// Product photos, kept apart from the product rows.
/// </summary>
public interface IProductImageRepository
{
    Task<ProductImage?> GetAsync(Guid productId, CancellationToken ct = default);

    /// <summary>Which products have a photo — one column, for the grid badge.</summary>
    Task<IReadOnlyList<Guid>> GetProductIdsAsync(Guid organizationId, CancellationToken ct = default);

    /// <summary>Thumbnails of the given products, keyed by product id.</summary>
    Task<IReadOnlyDictionary<Guid, byte[]>> GetThumbnailsAsync(Guid organizationId,
        IReadOnlyList<Guid> productIds, CancellationToken ct = default);

    /// <summary>Replaces the product's photo.</summary>
    Task SaveAsync(ProductImage image, CancellationToken ct = default);
    Task DeleteAsync(Guid productId, CancellationToken ct = default);
}

/*
 * Stores one image row per product, keyed by ProductId, holding both full bytes and thumbnail
 * bytes. Saving is an upsert that looks the row up by ProductId, and each write calls
 * SaveChangesAsync at once. Only the id and thumbnail list lookups filter by organization.
 */
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Ui.Core.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Valdarex.Ui.Core.Infrastructure.Data.Repositories;

public class ProductImageRepository : IProductImageRepository
{
    private readonly ValdarexDbContext _db;

    public ProductImageRepository(ValdarexDbContext db) => _db = db;

    /// <summary>
    /// Returns null when the product has no image row.
    /// </summary>
    public async Task<ProductImage?> GetAsync(Guid productId, CancellationToken ct = default)
        => await _db.Set<ProductImage>()
            .FirstOrDefaultAsync(pi => pi.ProductId == productId, ct);

    /// <summary>
    /// Yields the ids of the organization's products that have an image row.
    /// </summary>
    public async Task<IReadOnlyList<Guid>> GetProductIdsAsync(Guid organizationId, CancellationToken ct = default)
        => await _db.Set<ProductImage>()
            .Where(pi => pi.OrganizationId == organizationId)
            .Select(pi => pi.ProductId)
            .ToListAsync(ct);

    public async Task<IReadOnlyDictionary<Guid, byte[]>> GetThumbnailsAsync(
        Guid organizationId, IReadOnlyList<Guid> productIds, CancellationToken ct = default)
    {
        // An empty id list returns an empty dictionary without running the query.
        if (productIds.Count == 0) return new Dictionary<Guid, byte[]>();
        return await _db.Set<ProductImage>()
            .Where(pi => pi.OrganizationId == organizationId && productIds.Contains(pi.ProductId))
            .Select(pi => new { pi.ProductId, pi.ThumbnailBytes })
            .ToDictionaryAsync(x => x.ProductId, x => x.ThumbnailBytes, ct);
    }

    public async Task SaveAsync(ProductImage image, CancellationToken ct = default)
    {
        var existing = await _db.Set<ProductImage>()
            .FirstOrDefaultAsync(pi => pi.ProductId == image.ProductId, ct);

        // When no row exists for this ProductId, the given entity is inserted as it is.
        if (existing is null)
        {
            _db.Set<ProductImage>().Add(image);
        }
        else
        {
            // Only the two byte arrays and UpdatedAt are copied onto the tracked row; the incoming
            // entity's other properties are not applied.
            existing.Bytes = image.Bytes;
            existing.ThumbnailBytes = image.ThumbnailBytes;
            existing.UpdatedAt = DateTime.UtcNow;
        }

        await _db.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(Guid productId, CancellationToken ct = default)
    {
        var image = await _db.Set<ProductImage>()
            .FirstOrDefaultAsync(pi => pi.ProductId == productId, ct);
        if (image is null) return;
        // Images are removed outright, unlike customers, and a missing image returns without
        // saving.
        _db.Set<ProductImage>().Remove(image);
        await _db.SaveChangesAsync(ct);
    }
}

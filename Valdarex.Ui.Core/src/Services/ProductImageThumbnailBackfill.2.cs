using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Microsoft.Extensions.Logging;

namespace Valdarex.Ui.Core.Services;

/// <summary>
/// Fills in the thumbnails the list renders, for the images that were stored
/// without one.
///
/// <para>
/// This walks the products with an image that has no usable thumbnail and
/// makes one — decoding the FULL image, which is why it is a background pass.
/// </para>
/// </summary>
public class ProductImageThumbnailBackfill : IProductImageThumbnailBackfill
{
    private readonly IProductImageRepository _images;
    private readonly IProductImageEncoder _encoder;
    private readonly ILogger<ProductImageThumbnailBackfill> _logger;

    /// <summary>Creates the backfill with the catalog, codec and log it works with.</summary>
    public ProductImageThumbnailBackfill(
        IProductImageRepository images,
        IProductImageEncoder encoder,
        ILogger<ProductImageThumbnailBackfill> logger)
    {
        _images  = images;
        _encoder = encoder;
        _logger  = logger;
    }

    /// <inheritdoc />
    public async Task RunAsync(Guid organizationId, CancellationToken ct = default)
    {
        // The candidate list is read on its own, so a failure there cannot
        // reach the loop over it.
        IReadOnlyList<Guid> ids;
        try
        {
            ids = await _images.GetProductIdsAsync(organizationId, ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Product image thumbnail backfill could not list products");
            return;
        }

        foreach (var productId in ids)
        {
            ct.ThrowIfCancellationRequested();

            try
            {
                await BackfillOneAsync(productId, ct);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex,
                    "Product image thumbnail backfill failed for {ProductId}", productId);
                // Keep going: one unreadable image must not stop the backfill
                // for every image that could be repaired.
            }
        }
    }

    private async Task BackfillOneAsync(Guid productId, CancellationToken ct)
    {
        var image = await _images.GetAsync(productId, ct);
        if (image is null) return;

        var decoded = _encoder.Decode(image.ThumbnailBytes, maxDimension: 0);
        if (decoded is not null && _encoder.PixelWidthOf(decoded) >= _encoder.ThumbnailSize)
            return; // already has a proper thumbnail

        var full = _encoder.Decode(image.Bytes, maxDimension: 0);
        if (full is null || _encoder.PixelWidthOf(full) <= _encoder.PixelWidthOf(decoded))
            return; // nothing better to derive from

        var prepared = _encoder.Prepare(full);
        image.ThumbnailBytes = prepared.Thumbnail;
        await _images.SaveAsync(image, ct);
    }
}

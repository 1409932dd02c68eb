/*
 * Walks every product of one organisation and rebuilds the stored thumbnail of its catalogue photo
 * from the full image when the stored one is missing, unreadable or too narrow. RunAsync lists the
 * product ids once and hands each to BackfillOneAsync in turn, so products go through the shared
 * repository and encoder strictly one after another. Running it again rewrites nothing an earlier
 * run already fixed.
 */
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Microsoft.Extensions.Logging;

namespace Valdarex.Ui.Core.Services;

/// <summary>Builds the downsized thumbnail for every catalogue photo
/// saved BEFORE <see cref="IProductImageEncoder.ThumbnailSize"/> existed.</summary>
/// <remarks>
/// <para>
/// <c>SyncSeedService.UpsertProductImage</c> only encodes a photo when its
/// bytes arrive, so a photo seeded earlier never gets its thumbnail materialised —
/// it keeps re-decoding the full image at cell size. This
/// converges: a photo whose thumbnail is already right is left untouched, and a
/// failure on one photo never stops the rest from being converted.
/// </para>
/// <para>
/// Kept out of <c>IProductImageRepository</c> on purpose — rebuilding from the
/// full image is a Ui.Core concern (the encoder lives here) and Data must stay
/// UI-agnostic.
/// </para>
/// </remarks>
public class ProductImageThumbnailBackfill : IProductImageThumbnailBackfill
{
    private IProductImageRepository _images;
    private IProductImageEncoder _encoder;
    private ILogger<ProductImageThumbnailBackfill> _logger;

    public ProductImageThumbnailBackfill(
        IProductImageRepository images,
        IProductImageEncoder encoder,
        ILogger<ProductImageThumbnailBackfill> logger)
    {
        _images = images;
        _encoder = encoder;
        _logger = logger;
    }

    public async Task RunAsync(Guid organizationId, CancellationToken ct = default)
    {
        IReadOnlyList<Guid> ids;
        try
        {
            // A failure here, including a cancellation raised by the repository, is logged and
            // ends the run quietly instead of throwing.
            ids = await _images.GetProductIdsAsync(organizationId, ct);
        }
        catch (Exception ex)
        {
            // A dead connection here must not take the shell down with it.
            _logger.LogWarning(ex, "Product image thumbnail backfill could not list products");
            return;
        }

        foreach (var productId in ids)
        {
            // This check sits outside the try, so a cancellation seen between products stops the
            // whole run by throwing. One raised inside a product's own calls is caught below and
            // logged like any failure, and then stops the run here on the next iteration.
            ct.ThrowIfCancellationRequested();
            try
            {
                await BackfillOneAsync(productId, ct);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Product image thumbnail backfill failed for {ProductId}", productId);
            }
        }
    }

    private async Task BackfillOneAsync(Guid productId, CancellationToken ct)
    {
        // Every photo is read on its own, one product at a time.
        ProductImage? image = await _images.GetAsync(productId, ct);
        if (image is null) return;

        // Already right → leave it alone (the backfill converges and is repeatable).
        object? current = _encoder.Decode(image.ThumbnailBytes);
        // Example: a stored thumbnail 120 px wide when ThumbnailSize is 240 falls through to the
        // rebuild, and so does one that Decode returns null for.
        if (current is not null && _encoder.PixelWidthOf(current) >= _encoder.ThumbnailSize) return;

        // No full image to recover from, or nothing larger than the thumbnail → leave it.
        object? full = _encoder.Decode(image.Bytes);
        // Continuing the example, a 1600 px full image is wider than the 120 px thumbnail, so it
        // goes on to be rebuilt.
        if (full is null || _encoder.PixelWidthOf(full) <= _encoder.PixelWidthOf(current)) return;

        PreparedImage prepared = _encoder.Prepare(full);
        // Only the thumbnail bytes are replaced; the full image stays as stored.
        image.ThumbnailBytes = prepared.Thumbnail;
        await _images.SaveAsync(image, ct);
    }
}

/*
 * Keeps decoded product thumbnails in memory for the process. MissingFrom lists the ids with no
 * entry. Prime decodes and stores the given bytes, and MarkAbsent records ids that have no
 * thumbnail. Find returns null both for an unknown id and for one marked absent, and Invalidate
 * drops an entry so MissingFrom reports it again.
 */
using System.Collections.Concurrent;
using Valdarex.Catalog.Entities;

namespace Valdarex.Ui.Core.Services;

/// <summary>
/// The per-process cache of product photo thumbnails.
///
/// <para>
/// Keyed by product id and nothing else: the thumbnail is decoded at the encoder's fixed
/// thumbnail size, so an entry never outlives its meaning until the photo is replaced and the
/// entry invalidated. There is no eviction — the cache is bounded by the number of products
/// ever browsed in one session.
/// </para>
/// </summary>
public class ProductImageCache : IProductImageCache
{
    private IProductImageEncoder encoder;
    /// <summary>
    /// Values are a decoded bitmap, or <c>null</c> for "this product has no usable thumbnail".
    /// Both are cached: without the null entries, every prefetch would re-ask the repository for
    /// products that have no photo.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, object?> _entries = new();

    public ProductImageCache(IProductImageEncoder encoder)
    {
        this.encoder = encoder;
    }

    /// <inheritdoc cref="IProductImageCache.Find"/>
    public object? Find(Guid productId) => _entries.GetValueOrDefault(productId);

    /// <inheritdoc cref="IProductImageCache.MissingFrom"/>
    public IReadOnlyList<Guid> MissingFrom(IReadOnlyList<Guid> productIds)
    {
        // An absent (null) entry counts as known, so ids marked absent are not reported again.
        return [.. productIds.Where(id => !_entries.ContainsKey(id))];
    }

    /// <inheritdoc cref="IProductImageCache.Prime"/>
    public void Prime(IReadOnlyDictionary<Guid, byte[]> thumbnails)
    {
        foreach ((Guid id, byte[] bytes) in thumbnails)
        {
            // Assignment overwrites, so priming replaces an earlier entry, including an absent
            // marker.
            _entries[id] = encoder.Decode(bytes, encoder.ThumbnailSize);
        }
    }

    /// <inheritdoc cref="IProductImageCache.MarkAbsent"/>
    public void MarkAbsent(IEnumerable<Guid> productIds)
    {
        foreach (Guid id in productIds)
        {
            // TryAdd never overwrites, so marking an id absent cannot erase a thumbnail already
            // primed.
            _entries.TryAdd(id, null);
        }
    }

    /// <inheritdoc cref="IProductImageCache.Invalidate"/>
    public void Invalidate(Guid productId)
    {
        // Removing an id that has no entry does nothing.
        _entries.TryRemove(productId, out _);
    }
}

/*
 * Holds decoded product thumbnails by product id in a concurrent dictionary, where a null value
 * records that a product has no image.
 */
using System.Collections.Concurrent;

namespace Valdarex.Ui.Core.Services;

/// <inheritdoc cref="IProductImageCache"/>
public class ProductImageCache : IProductImageCache
{
    private readonly IProductImageEncoder _encoder;
    private readonly ConcurrentDictionary<Guid, object?> _entries = new();

    public ProductImageCache(IProductImageEncoder encoder)
    {
        _encoder = encoder;
    }

    public object? Find(Guid productId)
        => _entries.GetValueOrDefault(productId);

    public IReadOnlyList<Guid> MissingFrom(IReadOnlyList<Guid> productIds)
    {
        return [.. productIds.Where(id => !_entries.ContainsKey(id))];
    }

    public void Prime(IReadOnlyDictionary<Guid, byte[]> thumbnails)
    {
        foreach (var (id, bytes) in thumbnails)
            _entries[id] = _encoder.Decode(bytes, _encoder.ThumbnailSize);
    }

    public void MarkAbsent(IEnumerable<Guid> productIds)
    {
        // TryAdd never overwrites, so marking a product absent keeps a thumbnail that is already
        // cached.
        foreach (var id in productIds)
            _entries.TryAdd(id, null);
    }

    /// <summary>
    /// Removing the key, rather than storing null, makes MissingFrom report the product again.
    /// </summary>
    public void Invalidate(Guid productId)
        => _entries.TryRemove(productId, out _);
}

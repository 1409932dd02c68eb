/*
 * A cache of product images by id. Prime fills it from thumbnail bytes, MarkAbsent records ids
 * that have no image, and MissingFrom lists the ids still to fetch.
 */
using System;
using System.Collections.Generic;

namespace Valdarex.Ui.Core.Services;

public interface IProductImageCache
{
    object Find(Guid productId);

    IReadOnlyList<Guid> MissingFrom(IReadOnlyList<Guid> productIds);

    void Prime(IReadOnlyDictionary<Guid, byte[]> thumbnails);

    void MarkAbsent(IEnumerable<Guid> productIds);

    void Invalidate(Guid productId);
}

/*
 * Arranges the product grid: toggling a product's pin, making sure an order exists, and moving one
 * tile onto another's place. ApplyMoveAsync takes the visible tiles in their current order and
 * returns a map from product id to a number.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Valdarex.Catalog;
using Valdarex.Catalog.Entities;

namespace Valdarex.Ui.Core.Services;

public interface IProductGridArranger
{
    Task<PinOutcome> TogglePinAsync(Product product, CancellationToken ct = default);

    Task<bool> EnsureOrderAsync(CancellationToken ct = default);

    Task<IReadOnlyDictionary<Guid, int>> ApplyMoveAsync(IReadOnlyList<Product> visibleInCurrentOrder, Guid movedId, Guid targetId, CancellationToken ct = default);
}

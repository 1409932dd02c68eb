namespace Valdarex.Inventory.Abstractions;

using System;

/// <summary>
/// Aggregated quantity of a product at a single location.
/// Returned by <see cref="ILotMovementRepository.SumQuantityByProductAndLocationAsync"/>.
/// </summary>
public readonly record struct ProductPlaceQuantity(Guid ProductId, Guid LocationId, decimal Quantity);

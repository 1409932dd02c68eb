/*
 * Answers stock questions by summing lot movement quantities through the movement repository,
 * either per lot or per product in an organization. It also compares product totals with each
 * product's minimum.
 */
using Valdarex.Catalog.Abstractions;
using Valdarex.Inventory.Abstractions;

namespace Valdarex.Inventory;

public class StockService : IStockService
{
    private readonly ILotMovementRepository _movements;
    private readonly IProductRepository _products;

    public StockService(ILotMovementRepository movements, IProductRepository products)
    {
        _movements = movements;
        _products = products;
    }

    public Task<decimal> GetLotStockAsync(Guid lotId, CancellationToken ct = default)
        => _movements.SumQuantityAsync(lotId, ct);

    public Task<decimal> GetProductStockAsync(Guid organizationId, Guid productId, CancellationToken ct = default)
        => _movements.SumQuantityByProductAsync(organizationId, productId, ct);

    public async Task<bool> IsBelowMinStockAsync(Guid organizationId, Guid productId, CancellationToken ct = default)
    {
        var product = await _products.GetByIdAsync(productId, ct);
        // An unknown product is reported as not low rather than as an error.
        if (product is null) return false;
        var stock = await GetProductStockAsync(organizationId, productId, ct);
        // The comparison is strict: with a minimum of 5, a stock of 5 is not low but 4 is.
        return stock < product.MinStock;
    }

    public async Task<IReadOnlyList<Guid>> GetLowStockProductIdsAsync(Guid organizationId, CancellationToken ct = default)
    {
        // Only active products are checked, each with its own stock query.
        var products = await _products.GetAllAsync(organizationId, includeInactive: false, ct);
        var lowStock = new List<Guid>();
        foreach (var product in products)
        {
            var stock = await GetProductStockAsync(organizationId, product.Id, ct);
            if (stock < product.MinStock)
                lowStock.Add(product.Id);
        }
        return lowStock;
    }
}

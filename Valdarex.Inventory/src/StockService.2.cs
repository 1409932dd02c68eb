/*
 * Answers stock questions by summing lot movement quantities through the movement repository,
 * either for one lot or for one product within an organization. The low-stock checks read each
 * product's MinStock from the product repository and compare it with that product's sum. Both the
 * stock figures and the thresholds are fetched on every call, and nothing is cached between calls.
 */
using Valdarex.Catalog.Abstractions;
using Valdarex.Inventory.Abstractions;

namespace Valdarex.Inventory;

public class StockService : IStockService
{
    IProductRepository productRepository;
    ILotMovementRepository movementRepository;

    public StockService(ILotMovementRepository movements, IProductRepository products)
    {
        movementRepository = movements;
        productRepository = products;
    }

    public Task<decimal> GetLotStockAsync(
        Guid lotId,
        CancellationToken ct = default)
    {
        return movementRepository.SumQuantityAsync(lotId, ct);
    }

    public Task<decimal> GetProductStockAsync(
        Guid organizationId,
        Guid productId,
        CancellationToken ct = default)
    {
        return movementRepository.SumQuantityByProductAsync(organizationId, productId, ct);
    }

    public async Task<bool> IsBelowMinStockAsync(
        Guid organizationId,
        Guid productId,
        CancellationToken ct = default)
    {
        Catalog.Entities.Product? product = await productRepository.GetByIdAsync(productId, ct);
        // A product the repository cannot find counts as not below minimum, rather than raising an
        // error.
        if (product is null) return false;

        decimal stock = await GetProductStockAsync(organizationId, productId, ct);
        // The comparison is strict: with MinStock 5, a stock of 5 is not low, while 4.5 is.
        return stock < product.MinStock;
    }

    public async Task<IReadOnlyList<Guid>> GetLowStockProductIdsAsync(
        Guid organizationId,
        CancellationToken ct = default)
    {
        IReadOnlyList<Catalog.Entities.Product> list = await productRepository.GetAllAsync(organizationId, false, ct);

        List<Guid> lowStock = new();

        // Each product runs its own sum query, one after another, so the calls grow with the
        // number of products returned.
        foreach (Catalog.Entities.Product product in list)
        {
            decimal stock = await GetProductStockAsync(organizationId, product.Id, ct);
            if (stock < product.MinStock) lowStock.Add(product.Id);
        }

        return lowStock;
    }
}

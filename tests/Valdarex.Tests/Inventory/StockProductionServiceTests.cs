/*
 * Checks that a production voucher enters each produced product as a new lot costed in the
 * organization's base currency, merging lines of one product into a single line and lot. It also
 * checks that a pack product is refused and that cancelling is refused once a produced lot has
 * moved. The nested Catalog serves the product, currency and production repositories and writes
 * new lots and movements into the same InventoryWorld ledger, so StockOf and the lot list see the
 * results.
 */
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Inventory;
using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Entities;
using Valdarex.Inventory.Enums;
using Valdarex.Sync;
using Xunit;

namespace Valdarex.Tests.Inventory;

public class StockProductionServiceTests
{
    /// <summary>
    /// A fixed production day is passed in, so results do not depend on the real clock.
    /// </summary>
    private static readonly DateOnly Today = new(2026, 12, 18);

    /// <summary>Catalog and production repositories over the same in-memory world.</summary>
    private sealed class Catalog(InventoryWorld w) : IProductRepository, ICurrencyRepository, IStockProductionRepository
    {
        public List<Product> Products { get; } = [];
        /// <summary>
        /// GetBaseAsync returns this one currency for any organization; the tests expect it as the
        /// new lot's cost currency.
        /// </summary>
        public Currency Base { get; } = new() { OrganizationId = w.Org, Code = "CUP", IsBase = true };
        public List<StockProduction> Productions { get; } = [];

        /// <summary>
        /// Unknown ids are simply dropped from the result.
        /// </summary>
        public Task<IReadOnlyList<Product>> GetByIdsAsync(IReadOnlyList<Guid> ids, CancellationToken ct = default)
            => Task.FromResult<IReadOnlyList<Product>>(Products.Where(p => ids.Contains(p.Id)).ToList());
        Task<Product?> IProductRepository.GetByIdAsync(Guid id, CancellationToken ct) => Task.FromResult(Products.FirstOrDefault(p => p.Id == id));
        public Task<Currency?> GetBaseAsync(Guid organizationId, CancellationToken ct = default) => Task.FromResult<Currency?>(Base);

        /// <summary>
        /// Stores the document, its new lots and their movements together, so a refused production
        /// leaves the world unchanged.
        /// </summary>
        public Task AddAsync(StockProduction production, IReadOnlyList<Lot> lots, IReadOnlyList<LotMovement> movements, CancellationToken ct = default)
        { Productions.Add(production); w.Db.Lots.AddRange(lots); w.Db.Movements.AddRange(movements); return Task.CompletedTask; }
        /// <summary>
        /// Only appends the reversing movements; the production stays in the list.
        /// </summary>
        public Task CancelAsync(StockProduction production, IReadOnlyList<LotMovement> movements, CancellationToken ct = default)
        { w.Db.Movements.AddRange(movements); return Task.CompletedTask; }
        /// <summary>
        /// First throws for an unknown id instead of returning null.
        /// </summary>
        Task<StockProduction> IStockProductionRepository.GetByIdAsync(Guid id, CancellationToken ct) => Task.FromResult(Productions.First(p => p.Id == id));

        public Task<Product?> GetByBarcodeAsync(Guid organizationId, string barcode, CancellationToken ct = default) => throw new NotSupportedException();
        Task<IReadOnlyList<Product>> IProductRepository.GetAllAsync(Guid organizationId, bool includeInactive, CancellationToken ct) => throw new NotSupportedException();
        public Task<IReadOnlyList<Product>> SearchAsync(Guid organizationId, string query, Guid? categoryId = null, bool sellableOnly = false, CancellationToken ct = default, int take = 100) => throw new NotSupportedException();
        public Task<IReadOnlyList<Product>> GetPacksOfAsync(Guid productId, bool includeInactive = true, CancellationToken ct = default) => throw new NotSupportedException();
        public Task SaveDisplayOrderAsync(IReadOnlyCollection<Product> products, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<PagedResult<Product>> GetPageAsync(Guid organizationId, int skip, int take, bool includeInactive = false, string? search = null, Guid? categoryId = null, string? sortBy = null, bool sortDescending = false, bool? isSupply = null, CancellationToken ct = default) => throw new NotSupportedException();
        public Task SaveAsync(Product product, CancellationToken ct = default) => throw new NotSupportedException();
        public Task DeleteAsync(Guid id, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<int> CountPinnedAsync(Guid organizationId, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<int> EnsureDisplayOrderAsync(Guid organizationId, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<IReadOnlyList<ProductPrice>> GetPricesAsync(Guid productId, CancellationToken ct = default) => throw new NotSupportedException();
        public Task SavePricesAsync(Guid productId, IReadOnlyList<ProductPrice> prices, CancellationToken ct = default) => throw new NotSupportedException();
        public Task SavePricesBatchAsync(IReadOnlyDictionary<Guid, IReadOnlyList<ProductPrice>> pricesByProduct, CancellationToken ct = default) => throw new NotSupportedException();
        Task<Currency?> ICurrencyRepository.GetByIdAsync(Guid id, CancellationToken ct) => throw new NotSupportedException();
        public Task<Currency?> GetByCodeAsync(Guid organizationId, string code, CancellationToken ct = default) => throw new NotSupportedException();
        Task<IReadOnlyList<Currency>> ICurrencyRepository.GetAllAsync(Guid organizationId, bool includeInactive, CancellationToken ct) => throw new NotSupportedException();
        public Task SaveAsync(Currency currency, CancellationToken ct = default) => throw new NotSupportedException();
        Task<IReadOnlyList<StockProduction>> IStockProductionRepository.GetRecentAsync(Guid organizationId, int take, CancellationToken ct) => throw new NotSupportedException();
    }

    private static (StockProductionService Service, Catalog Catalog) Over(InventoryWorld w)
    {
        var catalog = new Catalog(w);
        // The fake ledger and the catalog each fill more than one constructor parameter, all over
        // the same world.
        return (new StockProductionService(w.Db, catalog, catalog, w.Db, catalog), catalog);
    }

    [Fact]
    public async Task A_production_voucher_enters_each_product_as_a_new_lot_at_its_cost()
    {
        var w = new InventoryWorld();
        var (service, catalog) = Over(w);
        var bread = new Product { OrganizationId = w.Org, Name = "Pan" };
        catalog.Products.Add(bread);

        // The second bread line has no cost. With one lot of 10 and a total of 15 = 10 × 1.5, that
        // line ends up costed at the same 1.5.
        var doc = await service.ProduceAsync(w.Org, w.Store.Id,
            [new(bread.Id, 6m, 1.5m), new(bread.Id, 4m)], w.User, Today);

        var line = Assert.Single(doc.Lines);
        var lot = Assert.Single(w.Db.Lots);
        Assert.Equal((bread.Id, lot.Id, 10m), (line.ProductId, line.LotId, line.Quantity));
        Assert.Equal((1.5m, catalog.Base.Id), (lot.FinalUnitCost, lot.CostCurrencyId));
        Assert.Equal(15m, doc.TotalCost);
        Assert.Equal(10m, w.Db.StockOf(bread.Id, w.Store.Id));
        // The merged lot enters with a single movement.
        Assert.Equal(LotMovementType.Entry, Assert.Single(w.Db.Movements).Type);
    }

    [Fact]
    public async Task A_production_is_refused_for_a_pack_and_cancelled_only_while_its_lots_are_untouched()
    {
        var w = new InventoryWorld();
        var (service, catalog) = Over(w);
        var bread = new Product { OrganizationId = w.Org, Name = "Pan" };
        // A product with PackOfProductId set is a pack of bread; producing it must be refused.
        var pack = new Product { OrganizationId = w.Org, Name = "Pan x6", PackOfProductId = bread.Id, UnitsPerPack = 6m };
        catalog.Products.AddRange([bread, pack]);

        await Assert.ThrowsAsync<StockProductionException>(() =>
            service.ProduceAsync(w.Org, w.Store.Id, [new(pack.Id, 1m, 1m)], w.User, Today));

        var doc = await service.ProduceAsync(w.Org, w.Store.Id, [new(bread.Id, 5m, 1m)], w.User, Today);
        // A sale of 1 is written straight onto the ledger against the produced lot, so the lot is
        // no longer untouched.
        w.Db.Movements.Add(new LotMovement
        {
            LotId = doc.Lines[0].LotId, LocationId = w.Store.Id, Type = LotMovementType.Sale, Quantity = -1m,
        });

        await Assert.ThrowsAsync<StockProductionException>(() => service.CancelAsync(w.Org, doc.Id, w.User));
        // The returned document is the stored instance, so this shows that the refusal did not
        // flag it before throwing.
        Assert.False(doc.IsCancelled);
    }
}

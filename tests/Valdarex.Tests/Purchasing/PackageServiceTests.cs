/*
 * Runs PackageService over PurchasingFakes for packages and lot origins, and over an
 * InventoryWorld's Db for lots and movements. One test confirms a package with two lines and a
 * freight expense, then checks the lots, landed costs, origins and per-currency totals. The other
 * test checks that a revert is refused while a lot has an extra movement and is allowed once that
 * movement is gone.
 */
using Valdarex.Inventory.Enums;
using Valdarex.Purchasing;
using Valdarex.Purchasing.Abstractions;
using Valdarex.Purchasing.Entities;
using Valdarex.Purchasing.Enums;
using Valdarex.Sync;
using Valdarex.Tests.Inventory;
using Xunit;

namespace Valdarex.Tests.Purchasing;

/// <summary>
/// In-memory stand-in for the package and lot-origin repositories (the EF Core ones in Ui.Core do
/// not compile yet).
/// </summary>
internal sealed class PurchasingFakes : IPackageRepository, ILotOriginRepository
{
    /// <summary>
    /// Lists are public so tests can read packages and origins back; the members that answer search
    /// only these lists.
    /// </summary>
    public List<Package> Packages { get; } = [];
    public List<LotOrigin> Origins { get; } = [];

    public Task<Package?> GetByIdAsync(Guid id, CancellationToken ct = default) => Task.FromResult(Packages.FirstOrDefault(p => p.Id == id));
    /// <summary>
    /// Saving a package already in the list adds nothing, so repeated saves leave one row.
    /// </summary>
    public Task SaveAsync(Package package, CancellationToken ct = default) { if (!Packages.Contains(package)) Packages.Add(package); return Task.CompletedTask; }
    public Task<IReadOnlyList<Package>> GetAllAsync(Guid organizationId, PackageStatus? status = null, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<PagedResult<Package>> GetPageAsync(Guid organizationId, int skip, int take, PackageStatus? status = null, string? search = null,
        DateTime? fromDate = null, DateTime? toDate = null, string? sortBy = null, bool sortDescending = false, CancellationToken ct = default) => throw new NotSupportedException();
    public Task DeleteAsync(Guid id, CancellationToken ct = default) => throw new NotSupportedException();

    public Task<LotOrigin?> GetByLotIdAsync(Guid lotId, CancellationToken ct = default) => Task.FromResult(Origins.FirstOrDefault(o => o.LotId == lotId));
    public Task<IReadOnlyList<LotOrigin>> GetByPackageItemAsync(Guid packageItemId, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<LotOrigin>>(Origins.Where(o => o.PackageItemId == packageItemId).ToList());
    /// <summary>
    /// Appends on every call, so each origin added is a separate row.
    /// </summary>
    public Task AddAsync(LotOrigin origin, CancellationToken ct = default) { Origins.Add(origin); return Task.CompletedTask; }
}

public class PackageServiceTests
{
    [Fact]
    public async Task A_confirmed_package_turns_each_line_into_a_lot_at_its_landed_cost_in_the_destination()
    {
        var w = new InventoryWorld();
        var db = new PurchasingFakes();
        // The fifth and sixth dependencies are null, so these tests pass only while the service
        // paths they reach never use them.
        var service = new PackageService(db, w.Db, w.Db, db, null!, null!, w.Db);
        var (cup, usd) = (Guid.NewGuid(), Guid.NewGuid());
        var (rice, oil) = (Guid.NewGuid(), Guid.NewGuid());
        var package = await service.CreateAsync(new Package { OrganizationId = w.Org, Name = "Compra", LocationId = w.Warehouse.Id });

        // Rice: 10 at 30 CUP = 300 base. Oil: 2 boxes of 2 at 5 USD a box, at 10 = 100 base.
        await service.AddItemAsync(package.Id, new PackageItem { PackageId = package.Id, ProductId = rice, Quantity = 10m, PurchaseCost = 30m, PurchaseCurrencyId = cup, AppliedRate = 1m });
        await service.AddItemAsync(package.Id, new PackageItem { PackageId = package.Id, ProductId = oil, Quantity = 2m, UnitsPerFormat = 2m, PurchaseCost = 5m, PurchaseCurrencyId = usd, AppliedRate = 10m });
        // 100 base of freight: 3/4 to the rice (7.5 a unit), 1/4 to the oil (6.25 base a unit).
        await service.AddExpenseAsync(package.Id, new PackageExpense { PackageId = package.Id, Amount = 100m, CurrencyId = cup, AppliedRate = 1m });

        var confirmed = await service.ConfirmAsync(package.Id, w.User);

        Assert.Equal(PackageStatus.Confirmed, confirmed.Status);
        var riceLot = Assert.Single(w.Db.Lots, l => l.ProductId == rice);
        var oilLot = Assert.Single(w.Db.Lots, l => l.ProductId == oil);
        // 30 plus the 7.5 of freight gives 37.5, kept in the purchase currency at rate 1.
        Assert.Equal((37.5m, cup, 1m), (riceLot.FinalUnitCost, riceLot.CostCurrencyId, riceLot.AppliedRate));
        // Oil costs 5 / 2 = 2.5 a unit in its own currency, and its 6.25 base of freight at rate
        // 10 adds 0.625, giving 3.125. The cost stays in the purchase currency with its rate.
        Assert.Equal((3.125m, usd, 10m), (oilLot.FinalUnitCost, oilLot.CostCurrencyId, oilLot.AppliedRate));
        Assert.Equal(10m, w.Db.StockOf(rice, w.Warehouse.Id));
        // 2 boxes of 2 units enter as 4 units.
        Assert.Equal(4m, w.Db.StockOf(oil, w.Warehouse.Id));
        Assert.All(w.Db.Movements, m => Assert.Equal(LotMovementType.Entry, m.Type));
        // Each item gets exactly one origin record; the sorted id lists are compared.
        Assert.Equal(confirmed.Items.Select(i => i.Id).Order(), db.Origins.Select(o => o.PackageItemId).Order());
        // Totals are kept per purchase currency and in that currency: 10 × 30 = 300 and 2 × 5 =
        // 10, with the freight not included. OrderBy then Reverse puts the largest first so the
        // comparison has a fixed order.
        Assert.Equal([(cup, 300m), (usd, 10m)], confirmed.Totals.Select(t => (t.CurrencyId, t.Total)).OrderBy(t => t.Total).Reverse());

        // After confirmation, both a second confirm and a new item are refused, and no extra lot
        // appears.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.ConfirmAsync(package.Id, w.User));
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.AddItemAsync(package.Id, new PackageItem { ProductId = rice, Quantity = 1m }));
        Assert.Equal(2, w.Db.Lots.Count);
    }

    [Fact]
    public async Task A_confirmed_package_reverts_only_while_its_lots_are_untouched()
    {
        var w = new InventoryWorld();
        var db = new PurchasingFakes();
        var service = new PackageService(db, w.Db, w.Db, db, null!, null!, w.Db);
        var rice = Guid.NewGuid();
        var package = await service.CreateAsync(new Package { OrganizationId = w.Org, Name = "Compra", LocationId = w.Store.Id });
        await service.AddItemAsync(package.Id, new PackageItem { PackageId = package.Id, ProductId = rice, Quantity = 6m, PurchaseCost = 2m, PurchaseCurrencyId = Guid.NewGuid(), AppliedRate = 1m });
        await service.ConfirmAsync(package.Id, w.User);
        var lot = Assert.Single(w.Db.Lots);

        // A sale movement written straight into the list means the lot is no longer untouched, and
        // it brings stock to 5.
        w.Db.Movements.Add(new() { LotId = lot.Id, LocationId = w.Store.Id, Type = LotMovementType.Sale, Quantity = -1m });
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.RevertAsync(package.Id, w.User));
        // The refused revert leaves stock at 5.
        Assert.Equal(5m, w.Db.StockOf(rice, w.Store.Id));

        // Removing that last movement puts the lot back in its confirmed state.
        w.Db.Movements.RemoveAt(w.Db.Movements.Count - 1);
        var reversals = await service.RevertAsync(package.Id, w.User, "wrong supplier");

        // The revert returns one Correction movement of the full −6, which empties the store.
        Assert.Equal((LotMovementType.Correction, -6m), (Assert.Single(reversals).Type, reversals[0].Quantity));
        Assert.Equal(0m, w.Db.StockOf(rice, w.Store.Id));
        Assert.Equal(PackageStatus.Reverted, db.Packages.Single().Status);
    }
}

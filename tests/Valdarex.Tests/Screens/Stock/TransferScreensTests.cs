/*
 * Moves stock between two locations from the transfers screen. The business starts with one
 * location, the store, and a warehouse is added. Five units are bought into the store, and one
 * unit is moved. The movements ledger screen is then opened to check that it shows one row for
 * each end of the transfer.
 */
using Valdarex.Inventory;
using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Enums;
using Valdarex.Ui.Core.Views.Movements;
using Valdarex.Ui.Core.Views.Transfers;
using Xunit;

namespace Valdarex.Tests.Screens.Stock;

/// <summary>Transfers: stock bought into the store moves to the warehouse from the transfers screen; the ledger shows it.</summary>
public sealed class TransferScreensTests : IDisposable
{
    private readonly StockScreensHost _host = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public async Task A_unit_moved_from_the_store_leaves_it_and_reaches_the_warehouse()
    {
        var org = await _host.InstallAsync();
        var store = (await _host.Get<ILocationRepository>().GetAllAsync(org)).Single();
        var warehouse = await _host.Get<LocationService>().CreateAsync(org, "Almacén", LocationKind.Warehouse);
        var product = await _host.BuyAsync(org, "Aceite", 5m, store.Id);

        var screen = _host.Screen<TransfersViewModel>();
        await screen.InitializeAsync();
        // The screen may open with either location as the source, so one swap makes the direction
        // store to warehouse.
        if (screen.From?.Id != store.Id) await screen.SwapCommand.ExecuteAsync(null);
        Assert.Equal((store.Id, warehouse.Id), (screen.From!.Id, screen.To!.Id));

        // No quantity is set on the added line. The move takes one unit, so the store's 5 become 4
        // and the warehouse gets 1.
        screen.AddCommand.Execute(screen.Products.Single(t => t.Product.Id == product.Id));
        _host.Types("n");
        await screen.MoveNowCommand.ExecuteAsync(null);

        var movements = _host.Get<ILotMovementRepository>();
        Assert.Equal(4m, await movements.SumQuantityByProductInLocationAsync(org, product.Id, store.Id));
        Assert.Equal(1m, await movements.SumQuantityByProductInLocationAsync(org, product.Id, warehouse.Id));
        Assert.Empty(screen.Lines);

        // The movements ledger shows both ends of the transfer, each with its place.
        var ledger = _host.Screen<MovementsViewModel>();
        await ledger.InitializeAsync();
        // Only rows tied to a transfer are kept. Ordered by quantity, the store's -1 comes before
        // the warehouse's +1, which pairs each quantity with its place name.
        var moved = ledger.Rows.Where(r => r.TransferId is not null && r.ProductName == "Aceite").ToList();
        Assert.Equal([-1m, 1m], moved.Select(r => r.Quantity).Order());
        Assert.Equal([store.Name, warehouse.Name], moved.OrderBy(r => r.Quantity).Select(r => r.LocationName));
    }
}

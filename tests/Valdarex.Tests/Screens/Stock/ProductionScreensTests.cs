/*
 * Drives the production screen over the host's database. A product is first bought into the only
 * location, and a line for it is added. A cost typed as text is then confirmed, and the stock and
 * lot repositories are read back to see whether the batch entered.
 */
using Valdarex.Inventory.Abstractions;
using Valdarex.Ui.Core.Views.WriteOffs;
using Xunit;

namespace Valdarex.Tests.Screens.Stock;

/// <summary>Production vouchers: what is made enters the place's stock at the cost typed for it.</summary>
public sealed class ProductionScreensTests : IDisposable
{
    private readonly StockScreensHost _host = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public async Task A_cost_that_does_not_read_is_refused_and_the_batch_then_enters_at_the_typed_cost()
    {
        var org = await _host.InstallAsync();
        var store = (await _host.Get<ILocationRepository>().GetAllAsync(org)).Single();
        var bread = await _host.BuyAsync(org, "Pan", 2m, store.Id);
        var screen = _host.Screen<StockProductionViewModel>();
        await screen.InitializeAsync();
        await screen.AddCommand.ExecuteAsync(bread);
        var line = screen.Lines.Single();
        line.Quantity = 5m;

        line.CostText = "dos";
        // The confirm command stays enabled with an unreadable cost. The refusal shows only after
        // it runs, as an error status, and stock stays at the 2 bought.
        Assert.True(screen.ConfirmCommand.CanExecute(null));
        await screen.ConfirmCommand.ExecuteAsync(null);
        Assert.True(screen.StatusIsError);
        Assert.Equal(2m, await _host.Get<ILotMovementRepository>().SumQuantityByProductInLocationAsync(org, bread.Id, store.Id));

        line.CostText = "2.5";
        // Answers the confirm's console question with no. Stock then becomes 2 bought plus 5 made,
        // which is 7, in a lot costed at 2.5.
        _host.Types("n");
        await screen.ConfirmCommand.ExecuteAsync(null);

        Assert.Empty(screen.Lines);
        Assert.Equal(7m, await _host.Get<ILotMovementRepository>().SumQuantityByProductInLocationAsync(org, bread.Id, store.Id));
        Assert.Contains(await _host.Get<ILotRepository>().GetByProductAsync(org, bread.Id), l => l.FinalUnitCost == 2.5m);
    }
}

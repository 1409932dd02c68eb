/*
 * Adds a write-off reason from the screen and writes off one of five bought units with it. The
 * voucher is then printed after the product is deactivated, and the captured console output must
 * still contain the product's name.
 */
using Valdarex.Inventory.Abstractions;
using Valdarex.Ui.Core.Views.WriteOffs;
using Xunit;

namespace Valdarex.Tests.Screens.Stock;

/// <summary>Write-offs: a reason added from the screen, a unit written off with it, and its voucher printed.</summary>
public sealed class WriteOffScreensTests : IDisposable
{
    private readonly StockScreensHost _host = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public async Task A_unit_written_off_leaves_the_store_and_its_voucher_still_names_the_product_once_deactivated()
    {
        var org = await _host.InstallAsync();
        var store = (await _host.Get<ILocationRepository>().GetAllAsync(org)).Single();
        var product = await _host.BuyAsync(org, "Leche", 5m, store.Id);

        var screen = _host.Screen<StockWriteOffViewModel>();
        await screen.InitializeAsync();
        // Supplies the reason's label to the console prompt that the add-reason command reads. The
        // new reason becomes the selected one.
        _host.Types("Vencido");
        await screen.AddReasonCommand.ExecuteAsync(null);
        Assert.Contains(screen.ReasonRows, r => r.Label == "Vencido");
        Assert.NotNull(screen.Reason);

        await screen.AddCommand.ExecuteAsync(product);
        // Answers the confirm's console question with no. One unit leaves, so 5 becomes 4.
        _host.Types("n");
        await screen.ConfirmCommand.ExecuteAsync(null);

        Assert.Equal(4m, await _host.Get<ILotMovementRepository>().SumQuantityByProductInLocationAsync(org, product.Id, store.Id));
        Assert.Empty(screen.Lines);

        product.Active = false;
        await _host.Get<Valdarex.Catalog.Abstractions.IProductRepository>().SaveAsync(product);
        await screen.PrintVoucherCommand.ExecuteAsync(screen.Recent.Single());
        // The product is deactivated before printing, and its name followed by the separator must
        // still reach the printed voucher.
        Assert.Contains("Leche | ", _host.Shown.ToString());
    }
}

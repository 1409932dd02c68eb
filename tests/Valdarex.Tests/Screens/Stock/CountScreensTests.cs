/*
 * Runs the stock count screen against StockScreensHost. In the first test a product is bought into
 * the install's only store, added to a count, and the counted quantity is applied so it becomes
 * that store's stock. The second test builds the screen in its own container scope and feeds a
 * barcode through the camera. It checks that a product sold by the whole unit keeps its counted
 * figure at 1 when 2.5 is entered.
 */
using Microsoft.Extensions.DependencyInjection;
using Valdarex.Catalog.Abstractions;
using Valdarex.Inventory.Abstractions;
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Views.Counts;
using Xunit;

namespace Valdarex.Tests.Screens.Stock;

/// <summary>Stock count: the counted figure becomes the stock of the place.</summary>
public sealed class CountScreensTests : IDisposable
{
    private readonly StockScreensHost _host = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public async Task A_count_refuses_a_negative_figure_and_applying_it_sets_the_places_stock()
    {
        var org = await _host.InstallAsync();
        var store = (await _host.Get<ILocationRepository>().GetAllAsync(org)).Single();
        // Whatever stock the purchase leaves, applying the count must bring the store's summed lot
        // movements to exactly 3.
        var product = await _host.BuyAsync(org, "Jabón", 5m, store.Id);

        var screen = _host.Screen<StockCountViewModel>();
        await screen.InitializeAsync();
        // With a single location the count opens on that store without asking.
        Assert.Equal(store.Id, screen.Place!.Id);
        screen.AddCommand.Execute(product);
        var line = screen.Lines.Single();

        // A negative quantity is refused with the transfer screen's quantity message.
        screen.SetQuantityCommand.Execute(new QuantityChange(line, -1m));
        Assert.Equal(_host.Get<ILocalizationService>().Get("Str_Transfer_QuantityInvalid"), screen.StatusMessage);

        screen.SetQuantityCommand.Execute(new QuantityChange(line, 3m));
        await screen.ReviewCommand.ExecuteAsync(null);
        // The counted 3 differs from the bought stock, which gives one difference.
        Assert.Single(screen.Differences);
        // n is queued for the prompt raised while applying. The sum still ends at 3, so that
        // answer does not stop the apply.
        _host.Types("n");
        await screen.ApplyCommand.ExecuteAsync(null);

        Assert.Equal(3m, await _host.Get<ILotMovementRepository>().SumQuantityByProductInLocationAsync(org, product.Id, store.Id));
    }

    /// <summary>
    /// A count opened in a scope of its own, as the shell opens each screen, with the soap scanned
    /// by the camera: the count still refuses half a bar, sold by the whole unit.
    /// </summary>
    [Fact]
    public async Task A_product_scanned_into_a_count_keeps_its_whole_unit()
    {
        var org = await _host.InstallAsync();
        var store = (await _host.Get<ILocationRepository>().GetAllAsync(org)).Single();
        var product = await _host.BuyAsync(org, "Jabón", 5m, store.Id);
        product.Barcode = "7501234";
        await _host.Get<IProductRepository>().SaveAsync(product);

        using var own = _host.Services.CreateScope();
        // The screen is created in a scope of its own rather than through the host's Screen
        // helper.
        var screen = ActivatorUtilities.CreateInstance<StockCountViewModel>(own.ServiceProvider);
        await screen.InitializeAsync();
        // The camera is given the barcode before the scan command reads it.
        _host.Fills<HeldCode>(camera => camera.Show("7501234"));
        await screen.ScanCommand.ExecuteAsync(null);
        screen.SetQuantityCommand.Execute(new QuantityChange(screen.Lines.Single(), 2.5m));

        // The 2.5 was refused, so the line keeps the whole unit the scan counted.
        Assert.Equal(1m, screen.Lines.Single().Counted);
    }
}

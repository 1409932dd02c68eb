/*
 * Builds a draft purchase package for a product that tracks stock, then confirms it twice from the
 * purchases screen. After each confirm it reads the package status, the product's lots and the
 * screen's error message. The first confirm must leave one lot and a confirmed package. The second
 * must be refused without adding a lot.
 */
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Inventory.Abstractions;
using Valdarex.Purchasing.Abstractions;
using Valdarex.Purchasing.Entities;
using Valdarex.Purchasing.Enums;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Views.Purchases;
using Xunit;

namespace Valdarex.Tests.Screens.Stock;

/// <summary>Purchase packages: confirming puts the goods in stock, once.</summary>
public sealed class PurchaseScreensTests : IDisposable
{
    private readonly StockScreensHost _host = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public async Task Confirming_a_package_puts_its_lots_in_and_a_second_confirm_is_refused()
    {
        var org = await _host.InstallAsync();
        var session = _host.Get<ISessionService>();
        var currency = (await _host.Get<ICurrencyRepository>().GetAllAsync(org)).First(c => c.IsBase);
        var unit = new UnitOfMeasure { OrganizationId = org, Name = "Kilogramo", Abbreviation = "kg", AllowsDecimals = true };
        await _host.Get<IUnitOfMeasureRepository>().SaveAsync(unit);
        var product = new Product { OrganizationId = org, Name = "Arroz", UnitOfMeasureId = unit.Id, TracksStock = true };
        await _host.Get<IProductRepository>().SaveAsync(product);

        var packages = _host.Get<IPackageService>();
        var package = await packages.CreateAsync(new Package { OrganizationId = org, Name = "Compra lunes", PurchaseDate = DateOnly.FromDateTime(DateTime.Today) });
        await packages.AddItemAsync(package.Id, new PackageItem
        {
            PackageId = package.Id, ProductId = product.Id, Quantity = 10m, PurchaseCost = 2m,
            PurchaseCurrencyId = currency.Id, AppliedRate = 1m,
        });

        var screen = _host.Screen<PurchasesViewModel>();
        await screen.InitializeAsync();
        // The package is read back through the repository, and this same instance is handed to
        // both confirms.
        var draft = (await _host.Get<IPackageRepository>().GetByIdAsync(package.Id))!;

        // Queues the yes that answers the screen's confirmation prompt. Each call to Types
        // replaces the pending input, so the second confirm needs its own answer.
        _host.Types("y");
        await screen.ConfirmPackageCommand.ExecuteAsync(draft);

        Assert.Equal(PackageStatus.Confirmed, (await _host.Get<IPackageRepository>().GetByIdAsync(package.Id))!.Status);
        Assert.Single(await _host.Get<ILotRepository>().GetByProductAsync(org, product.Id));
        Assert.Equal(string.Empty, screen.ErrorMessage);

        _host.Types("y");
        await screen.ConfirmPackageCommand.ExecuteAsync(draft);

        // The refusal reaches the user only through ErrorMessage. The lot count staying at one
        // shows the goods were not stocked twice.
        Assert.NotEqual(string.Empty, screen.ErrorMessage);
        Assert.Single(await _host.Get<ILotRepository>().GetByProductAsync(org, product.Id));
    }
}

using Valdarex.Catalog.Abstractions;
using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Enums;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Views.Nomenclators;
using Xunit;

namespace Valdarex.Tests.Screens.Stock;

/// <summary>Nomenclators: brands (J63) and locations with the plan's limit (J73).</summary>
public sealed class NomenclatorScreensTests : IDisposable
{
    private readonly StockScreensHost _host = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public async Task A_brand_typed_into_the_name_dialog_is_saved_and_listed()
    {
        var org = await _host.InstallAsync();
        var brands = _host.Screen<BrandsViewModel>();
        await brands.InitializeAsync();

        _host.Types("Marca Sol");
        await brands.AddCommand.ExecuteAsync(null);

        Assert.Contains(await _host.Get<IBrandRepository>().GetAllAsync(org), b => b.Name == "Marca Sol");
        Assert.Contains(brands.Brands, b => b.Name == "Marca Sol");
    }

    [Fact]
    public async Task A_warehouse_needs_a_name_and_past_the_plan_a_new_location_is_refused()
    {
        var org = await _host.InstallAsync();
        var locations = _host.Screen<LocationsViewModel>();
        await locations.InitializeAsync();
        var loc = _host.Get<ILocalizationService>();

        // Without a licence the plan holds one store (the install's) and one warehouse.
        _host.Types("run Confirm", "set Name Almacén Norte", "run Confirm");
        await locations.AddCommand.ExecuteAsync(null);

        Assert.Contains(loc.Get("Str_Common_NameRequired"), _host.Shown.ToString());
        var all = await _host.Get<ILocationRepository>().GetAllAsync(org);
        Assert.Equal(2, all.Count);
        Assert.Contains(all, l => l is { Name: "Almacén Norte", Kind: LocationKind.Warehouse });
        Assert.Equal(loc.Get("Str_Locations_PlanLimit"), locations.PlanNote);

        _host.Types("set Name Tienda Sur", "run Confirm");
        await locations.AddCommand.ExecuteAsync(null);

        Assert.Equal(2, (await _host.Get<ILocationRepository>().GetAllAsync(org)).Count);
    }
}

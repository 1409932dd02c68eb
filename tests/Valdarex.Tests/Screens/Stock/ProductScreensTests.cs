/*
 * Drives the product dialog's confirm step with NewProductFlow's barcode check and creators wired
 * in, as the dialog service wires them. An empty name is refused, and a barcode another product
 * already holds is refused with no result. A fresh barcode then yields a result carrying the typed
 * name and barcode. A product Café with barcode 7501 is saved first so the duplicate case has
 * something to collide with.
 */
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Views.Products;
using Xunit;

namespace Valdarex.Tests.Screens.Stock;

/// <summary>
/// The product form as the shell's dialog service opens it for NewProductFlow: the flow's own
/// barcode check and creators behind the form.
/// </summary>
public sealed class ProductScreensTests : IDisposable
{
    private readonly StockScreensHost _host = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public async Task The_form_refuses_an_empty_name_and_a_barcode_another_product_has_then_takes_a_new_one()
    {
        var org = await _host.InstallAsync();
        var unit = new UnitOfMeasure { OrganizationId = org, Name = "Unidad", Abbreviation = "u" };
        await _host.Get<IUnitOfMeasureRepository>().SaveAsync(unit);
        await _host.Get<IProductRepository>().SaveAsync(
            new Product { OrganizationId = org, Name = "Café", Barcode = "7501", UnitOfMeasureId = unit.Id });

        var flow = _host.Get<NewProductFlow>();
        var form = _host.Screen<ProductDialogViewModel>();
        // excludeProductId is null because the form edits no stored product, so every stored
        // product, Café included, counts in the uniqueness check.
        form.Initialize(org, null, [], [], [unit],
            barcode => flow.IsBarcodeUniqueAsync(barcode, excludeProductId: null),
            flow.CreateBrandAsync, flow.CreateUnitOfMeasureAsync, flow.CreateCategoryAsync);
        // The unit is chosen up front so that only the name and the barcode decide each confirm.
        form.SelectedUnitOfMeasure = unit;
        var loc = _host.Get<ILocalizationService>();

        // The name is still empty, so the confirm stops on the name-required message.
        await form.ConfirmCommand.ExecuteAsync(null);
        Assert.Equal(loc.Get("Str_Products_NameRequired"), form.ErrorMessage);

        form.Name = "Café molido";
        form.Barcode = "7501";
        await form.ConfirmCommand.ExecuteAsync(null);
        Assert.Equal(loc.Get("Str_Products_BarcodeDuplicate"), form.ErrorMessage);
        // A refused confirm leaves Result null.
        Assert.Null(form.Result);

        form.Barcode = "7502";
        await form.ConfirmCommand.ExecuteAsync(null);
        // With the unused barcode 7502, Result carries the typed name and barcode.
        Assert.Equal(("Café molido", "7502"), (form.Result?.Name, form.Result?.Barcode));
    }
}

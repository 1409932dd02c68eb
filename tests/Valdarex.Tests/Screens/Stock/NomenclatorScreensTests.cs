/*
 * Exercises the nomenclator screens (brands, product categories, expense categories, purchase
 * expense concepts, suppliers, cash registers, e-mail domains and locations) through
 * StockScreensHost. Each screen is resolved from the host and initialized before use. Dialog input
 * comes from the lines queued with Types: a plain line answers a name prompt, y answers a
 * confirmation, and the location form takes scripted lines such as set Name and run Confirm.
 * Results are checked in the repositories, in the screen's own lists, or in the text the dialogs
 * wrote to Shown.
 */
using Valdarex.Auth.Abstractions;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.POS.Abstractions;
using Valdarex.Purchasing.Abstractions;
using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Enums;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Views.Nomenclators;
using Xunit;

namespace Valdarex.Tests.Screens.Stock;

/// <summary>Nomenclators: brands, categories, expense categories, purchase expense concepts,
/// suppliers, cash registers, e-mail domains and locations with the plan's limit.</summary>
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

        // The single line answers the name dialog that AddCommand opens.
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
        // The first run Confirm has no name and is refused with the name-required message. Then
        // set Name fills the form and the second run Confirm saves the warehouse.
        await locations.AddCommand.ExecuteAsync(null);

        Assert.Contains(loc.Get("Str_Common_NameRequired"), _host.Shown.ToString());
        var all = await _host.Get<ILocationRepository>().GetAllAsync(org);
        // Two locations: the install's store and the new warehouse.
        Assert.Equal(2, all.Count);
        Assert.Contains(all, l => l is { Name: "Almacén Norte", Kind: LocationKind.Warehouse });
        // With both planned locations taken, the screen shows the plan-limit note.
        Assert.Equal(loc.Get("Str_Locations_PlanLimit"), locations.PlanNote);

        _host.Types("set Name Tienda Sur", "run Confirm");
        await locations.AddCommand.ExecuteAsync(null);

        // The count is still 2, so Tienda Sur was refused past the plan.
        Assert.Equal(2, (await _host.Get<ILocationRepository>().GetAllAsync(org)).Count);
    }

    [Fact]
    public async Task A_category_typed_in_is_saved_and_one_a_product_uses_cannot_be_deleted()
    {
        var org = await _host.InstallAsync();
        var categories = _host.Screen<ProductCategoriesViewModel>();
        await categories.InitializeAsync();
        _host.Types("Granos");
        await categories.AddCommand.ExecuteAsync(null);
        var granos = (await _host.Get<ICategoryRepository>().GetAllAsync(org)).Single(c => c.Name == "Granos");
        // Arroz now uses Granos, which is what must block the deletion.
        await _host.Get<IProductRepository>().SaveAsync(new Product { OrganizationId = org, Name = "Arroz", CategoryId = granos.Id });

        // y confirms the deletion, so the refusal below comes from the product using the category
        // and not from a declined prompt.
        _host.Types("y");
        await categories.DeleteCommand.ExecuteAsync(categories.Categories.Single(c => c.Id == granos.Id));

        Assert.Contains(_host.Get<ILocalizationService>().Get("Str_Nomenclators_CannotDeleteProductsMessage"), _host.Shown.ToString());
        // The category is still stored after the refused delete.
        Assert.NotNull(await _host.Get<ICategoryRepository>().GetByIdAsync(granos.Id));
    }

    [Fact]
    public async Task Expense_categories_concepts_and_suppliers_typed_in_are_saved()
    {
        var org = await _host.InstallAsync();
        var expenses = _host.Screen<ExpenseCategoriesViewModel>();
        var concepts = _host.Screen<PurchaseExpenseConceptsViewModel>();
        var suppliers = _host.Screen<SuppliersViewModel>();
        await expenses.InitializeAsync();
        await concepts.InitializeAsync();
        await suppliers.InitializeAsync();

        _host.Types("Alquiler");
        await expenses.AddCommand.ExecuteAsync(null);
        _host.Types("Flete");
        await concepts.AddCommand.ExecuteAsync(null);
        // The supplier dialog reads two lines: the name and then the description.
        _host.Types("Molinos del Sur", "arroz y harina");
        await suppliers.AddCommand.ExecuteAsync(null);

        Assert.Contains(await _host.Get<IExpenseCategoryRepository>().GetAllAsync(org), c => c.Name == "Alquiler");
        Assert.Contains(await _host.Get<IPurchaseExpenseConceptRepository>().GetAllAsync(org), c => c.Name == "Flete");
        Assert.Contains(await _host.Get<ISupplierRepository>().GetAllAsync(org), s => s is { Name: "Molinos del Sur", Description: "arroz y harina" });
    }

    [Fact]
    public async Task A_deactivated_expense_category_stays_on_the_screen_and_is_activated_again()
    {
        var org = await _host.InstallAsync();
        var categories = _host.Screen<ExpenseCategoriesViewModel>();
        await categories.InitializeAsync();
        _host.Types("Alquiler");
        await categories.AddCommand.ExecuteAsync(null);
        // y confirms deactivating Alquiler.
        _host.Types("y");
        await categories.ToggleActiveCommand.ExecuteAsync(categories.ExpenseCategories.Single(c => c.Name == "Alquiler"));

        var reopened = _host.Screen<ExpenseCategoriesViewModel>();
        await reopened.InitializeAsync();
        // A reopened screen still lists the inactive category, marked inactive, rather than hiding
        // it.
        var alquiler = Assert.Single(reopened.ExpenseCategories, c => c.Name == "Alquiler");
        Assert.False(alquiler.Active);
        _host.Types("y");
        // y confirms activating it again.
        await reopened.ToggleActiveCommand.ExecuteAsync(alquiler);

        Assert.Contains(await _host.Get<IExpenseCategoryRepository>().GetAllAsync(org), c => c.Name == "Alquiler");
    }

    [Fact]
    public async Task A_second_register_is_placed_in_the_only_store()
    {
        var org = await _host.InstallAsync();
        var store = (await _host.Get<ILocationRepository>().GetAllAsync(org)).Single();
        var registers = _host.Screen<CashRegistersViewModel>();
        await registers.InitializeAsync();

        _host.Types("Caja 2");
        await registers.AddCommand.ExecuteAsync(null);

        // With only one store, the new register is placed there without asking.
        Assert.Equal(store.Id, (await _host.Get<ICashRegisterRepository>().GetAllAsync(org)).Single(r => r.Name == "Caja 2").LocationId);
    }

    [Fact]
    public async Task An_email_domain_is_asked_again_until_it_is_valid_and_is_saved_normalized()
    {
        var org = await _host.InstallAsync();
        var domains = _host.Screen<EmailDomainsViewModel>();
        await domains.InitializeAsync();

        // The first line is refused and the dialog asks again. The second, @Esquina.Test, is
        // stored as esquina.test, lowercased and without the at sign.
        _host.Types("no es un dominio", "@Esquina.Test");
        await domains.AddCommand.ExecuteAsync(null);

        Assert.Contains(_host.Get<ILocalizationService>().Get("Str_Nomenclators_EmailDomains_Invalid"), _host.Shown.ToString());
        Assert.True(await _host.Get<IEmailDomainRepository>().ExistsAsync(org, "esquina.test"));
    }
}

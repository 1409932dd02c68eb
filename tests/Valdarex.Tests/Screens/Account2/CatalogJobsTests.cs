/*
 * Tests the product catalog's jobs with the owner signed in through OwnerShell. It covers creating
 * a pack of another product, deactivating and deleting a product and finding both in the audit log
 * and its CSV export, refusing to delete a product that owns packs, stock adjustment with and
 * without lots, setting a price and a cost sheet, the low-stock filter and printing, and pinning.
 * Each test names its products with a random suffix and opens the catalog through the search
 * handoff with that text, so rows from other tests stay out of the list. Dialog answers and
 * console input are set up before the command that needs them runs.
 */
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Microsoft.Extensions.DependencyInjection;
using Valdarex.HeadlessShell;
using Valdarex.Inventory.Enums;
using Valdarex.Recipes.Abstractions;
using Valdarex.Recipes.Entities;
using Valdarex.Recipes.Enums;
using Valdarex.Tests.Screens.Account;
using Valdarex.Ui.Core.Shell;
using Valdarex.Ui.Core.Views.CostSheets;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Views.AuditLog;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Views.Inventory;
using Valdarex.Ui.Core.Views.Products;
using Valdarex.Ui.Core.Views.Search;
using Xunit;

namespace Valdarex.Tests.Screens.Account2;

/// <summary>The product catalog's jobs and the audit log that records them, the owner signed in.</summary>
[Collection(AccountCollection.Name)]
public class CatalogJobsTests
{
    [Fact]
    public async Task A_new_product_made_a_pack_of_another_is_stored_as_its_pack_and_listed_on_the_parents_form()
    {
        using var app = await OwnerShell.StartAsync();
        // The six hex digits make the name unique in the shared business and serve as the search
        // text.
        var name = "Agua " + Guid.NewGuid().ToString("N")[..6];
        var unit = new Product { OrganizationId = app.OrganizationId, Name = name, TracksStock = true };
        await app.Get<IProductRepository>().SaveAsync(unit);
        var (dialogs, forms) = ShellForms.Over(app.Services);
        // ActivatorUtilities fills the flow's other constructor arguments from the container and
        // uses the given dialog service, which hands the product dialog to the handler registered
        // through Fill.
        var flow = ActivatorUtilities.CreateInstance<NewProductFlow>(app.Get<IServiceProvider>(), dialogs);

        forms.Fill<ProductDialogViewModel>(async form =>
        {
            form.Name = "Paquete " + name;
            form.Packs!.SelectedParent = form.Packs.ParentCandidates.Single(p => p.Id == unit.Id);
            // Units per pack is entered as the text "6" and read back as 6m.
            form.Packs.UnitsPerPack = "6";
            await form.ConfirmCommand.ExecuteAsync(null);
        });
        var pack = await flow.CreateAsync();

        // Reread uses a new scope, so the values come from storage and not from the objects saved
        // in this scope.
        var stored = (await Reread(app, pack!.Id))!;
        Assert.Equal((unit.Id, 6m), (stored.PackOfProductId, stored.UnitsPerPack));
        var parentsForm = app.Get<ProductPacksSectionViewModel>();
        // The parent's pack section, initialized with the parent read back from storage, lists
        // exactly the new pack.
        await parentsForm.InitializeAsync(app.OrganizationId, await Reread(app, unit.Id));
        Assert.Equal(pack.Id, Assert.Single(parentsForm.Packs).Id);
    }

    [Fact]
    public async Task A_product_is_deactivated_on_confirmation_and_deleted_and_the_audit_log_lists_both()
    {
        using var app = await OwnerShell.StartAsync();
        var name = "Ron " + Guid.NewGuid().ToString("N")[..6];
        var product = new Product { OrganizationId = app.OrganizationId, Name = name };
        await app.Get<IProductRepository>().SaveAsync(product);
        var catalog = await OpenCatalogAsync(app, name);

        // "n" declines the first toggle, so the product stays active. "y" confirms the second
        // toggle, which deactivates it.
        app.Types("n");
        await catalog.ToggleActiveCommand.ExecuteAsync(Assert.Single(catalog.Products));
        app.Types("y");
        await catalog.ToggleActiveCommand.ExecuteAsync(Assert.Single(catalog.Products));
        Assert.False((await Reread(app, product.Id))!.Active);

        // After the delete, the row leaves the list and the reread returns null.
        await catalog.DeleteProductCommand.ExecuteAsync(Assert.Single(catalog.Products));
        Assert.Empty(catalog.Products);
        Assert.Null(await Reread(app, product.Id));

        var log = app.Get<AuditLogViewModel>();
        await log.InitializeAsync();
        log.SelectedSort = log.SortOptions.First(o => o.Value == "createdAt" && o.Descending);
        // Sorting by creation time, newest first, and polling until two entries for this product
        // appear covers the deactivation and the deletion.
        await WaitAsync(() => log.Rows.Count(r => r.EntityId == product.Id) == 2);
        var path = Path.Combine(Path.GetTempPath(), $"audit-{Guid.NewGuid():N}.csv");
        // The path is typed before the export so that the export reads it. The file is deleted in
        // finally, even when the check fails.
        app.Types(path);
        await log.ExportCsvCommand.ExecuteAsync(null);
        try
        {
            // The expected line is built from the localized template and the product name, using
            // the current culture.
            var deleted = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                app.Get<ILocalizationService>().Get("Str_Audit_ProductDeleted"), name);
            Assert.Contains(deleted, File.ReadAllText(path));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public async Task A_product_that_owns_packs_is_not_deleted()
    {
        using var app = await OwnerShell.StartAsync();
        var name = "Cerveza " + Guid.NewGuid().ToString("N")[..6];
        var unit = new Product { OrganizationId = app.OrganizationId, Name = name, TracksStock = true };
        await app.Get<IProductRepository>().SaveAsync(unit);
        await app.Get<IProductRepository>().SaveAsync(new Product
        {
            OrganizationId = app.OrganizationId, Name = "Caja " + name, PackOfProductId = unit.Id, UnitsPerPack = 24m,
        });
        // The last six characters are the random suffix alone, so the search lists both the unit
        // and its pack, and the row is picked by id.
        var catalog = await OpenCatalogAsync(app, name[^6..]);

        await catalog.DeleteProductCommand.ExecuteAsync(catalog.Products.Single(r => r.Product.Id == unit.Id));

        Assert.NotNull(await Reread(app, unit.Id));
        // The product is kept, and the console output shows the blocked-delete title.
        Assert.Contains(app.Get<ILocalizationService>().Get("Str_Product_PackDeleteBlockedTitle"), app.Shown.ToString());
    }

    [Fact]
    public async Task Adjusting_the_stock_of_a_product_without_lots_says_there_is_none_to_adjust()
    {
        using var app = await OwnerShell.StartAsync();
        var name = "Harina " + Guid.NewGuid().ToString("N")[..6];
        await app.Get<IProductRepository>().SaveAsync(new Product { OrganizationId = app.OrganizationId, Name = name, TracksStock = true });
        var catalog = await OpenCatalogAsync(app, name);

        // The product tracks stock but has no lots, so the adjust command shows the no-lots
        // message.
        await catalog.AdjustStockCommand.ExecuteAsync(Assert.Single(catalog.Products));

        Assert.Contains(app.Get<ILocalizationService>().Get("Str_Inventory_NoLots"), app.Shown.ToString());
    }

    [Fact]
    public async Task A_stock_correction_on_a_lot_changes_the_rows_stock_and_shows_in_the_products_history()
    {
        using var app = await OwnerShell.StartAsync();
        var name = "Aceite " + Guid.NewGuid().ToString("N")[..6];
        var product = await ShellJobsTests.StockAsync(app, name, minStock: 0m, quantity: 5m);
        var (dialogs, forms) = ShellForms.Over(app.Services);
        // The handler first confirms with the form untouched and expects the zero-adjustment
        // error, then enters -2 with a note. Worked: the lot holds 5, and 5 - 2 leaves 3 in the
        // row and in the correction.
        forms.Fill<StockAdjustDialogViewModel>(form =>
        {
            form.ConfirmCommand.Execute(null);
            Assert.Equal(app.Get<ILocalizationService>().Get("Str_Inventory_AdjustZero"), form.ErrorMessage);
            form.Quantity = -2m;
            form.Note = "roto";
            form.ConfirmCommand.Execute(null);
            return Task.CompletedTask;
        });
        app.Get<ISearchHandoff>().Leave(new SearchRequest(SearchTarget.Catalog, null, name));
        // Unlike OpenCatalogAsync, the catalog is built here with the filling dialog service. The
        // handoff still supplies the filter text.
        var catalog = ActivatorUtilities.CreateInstance<ProductsViewModel>(app.Get<IServiceProvider>(), dialogs);
        await catalog.InitializeAsync();

        await catalog.AdjustStockCommand.ExecuteAsync(Assert.Single(catalog.Products));
        Assert.Equal(3m, Assert.Single(catalog.Products).Stock);

        await catalog.ShowHistoryCommand.ExecuteAsync(Assert.Single(catalog.Products));
        var correction = Assert.Single(forms.History, m => m.Type == LotMovementType.Correction);
        Assert.Equal((-2m, 3m, "roto"), (correction.Quantity, correction.ResultingStock, correction.Note));
        // The history's user map gives the signed-in owner's name for the correction's user id.
        Assert.Equal(app.Session.UserName, forms.HistoryUsers[correction.UserId]);
    }

    [Fact]
    public async Task A_price_adjusted_from_the_catalog_is_the_products_stored_price()
    {
        using var app = await OwnerShell.StartAsync();
        var name = "Miel " + Guid.NewGuid().ToString("N")[..6];
        var product = new Product { OrganizationId = app.OrganizationId, Name = name };
        await app.Get<IProductRepository>().SaveAsync(product);
        var baseId = (await app.Get<ICurrencyRepository>().GetBaseAsync(app.OrganizationId))!.Id;
        var catalog = await OpenCatalogAsync(app, name);

        // The answer is registered before the command opens the dialog, and it sets the
        // base-currency sale price to 25. Afterwards the product holds exactly one price: 25 in
        // the base currency.
        app.OnDialog<AdjustPriceDialogViewModel>(d => d.Editor.Section.SalePrices.Single(r => r.CurrencyId == baseId).Amount = 25m, "run Confirm");
        await catalog.AdjustPriceCommand.ExecuteAsync(Assert.Single(catalog.Products));

        var price = Assert.Single(await app.Get<IProductRepository>().GetPricesAsync(product.Id));
        Assert.Equal((baseId, 25m), (price.CurrencyId, price.Price));
    }

    [Fact]
    public async Task A_cost_sheet_assigned_in_the_catalog_is_the_products_and_opens_in_the_cost_sheets()
    {
        using var app = await OwnerShell.StartAsync();
        var name = "Pan " + Guid.NewGuid().ToString("N")[..6];
        var product = new Product { OrganizationId = app.OrganizationId, Name = name };
        await app.Get<IProductRepository>().SaveAsync(product);
        var sheet = new CostSheet
        {
            OrganizationId = app.OrganizationId, Name = "Ficha " + name, Kind = CostSheetKind.Product, IsCurrent = true,
            BaseCurrencyId = (await app.Get<ICurrencyRepository>().GetBaseAsync(app.OrganizationId))!.Id,
        };
        await app.Get<ICostSheetRepository>().SaveAsync(sheet);
        var shell = app.Get<ShellViewModel>();
        shell.Initialize();
        var catalog = await OpenCatalogAsync(app, name);

        app.OnDialog<AssignCostSheetDialogViewModel>(d => { }, "run Confirm");
        // Two answers are queued for one run of the command. The first confirms with no sheet
        // chosen, which gives the select-required error in the console output. The second chooses
        // the sheet and confirms.
        app.OnDialog<AssignCostSheetDialogViewModel>(d => d.SelectedSheet = d.Sheets.Single(s => s.Id == sheet.Id), "run Confirm");
        await catalog.AssignCostSheetCommand.ExecuteAsync(Assert.Single(catalog.Products));

        Assert.Equal(sheet.Id, (await app.Get<ICostSheetRepository>().GetCurrentByProductAsync(product.Id))?.Id);
        Assert.Contains(app.Get<ILocalizationService>().Get("Str_CostSheets_ErrorSelectRequired"), app.Shown.ToString());
        // Opening the product's sheet switches the console screens to the cost sheets view.
        await catalog.OpenProductCostSheetCommand.ExecuteAsync(Assert.Single(catalog.Products));
        Assert.Equal(nameof(CostSheetsViewModel), app.Get<ConsoleScreens>().CurrentName);
    }

    [Fact]
    public async Task The_low_stock_filter_keeps_only_products_under_their_minimum_and_the_printed_listing_follows_it()
    {
        using var app = await OwnerShell.StartAsync();
        var tag = Guid.NewGuid().ToString("N")[..6];
        // Worked: 3 is under the minimum of 5, so the first product is low; 6 is not under 5, so
        // the second is not. The filter keeps one row.
        var low = await ShellJobsTests.StockAsync(app, "Arroz " + tag, minStock: 5m, quantity: 3m);
        await ShellJobsTests.StockAsync(app, "Frijol " + tag, minStock: 5m, quantity: 6m);
        var catalog = await OpenCatalogAsync(app, tag);
        Assert.Equal(2, catalog.Products.Count);

        catalog.OnlyLowStock = true;

        // The filter takes effect after the property changes, so the test polls for the one
        // remaining row.
        await WaitAsync(() => catalog.Products.Count == 1);
        Assert.Equal(low.Id, catalog.Products.Single().Product.Id);

        // The printed listing follows the filter: only the low product appears, along with the
        // filter's label.
        catalog.PrintCommand.Execute(null);
        var printed = app.Shown.ToString();
        Assert.Contains("Arroz " + tag, printed);
        Assert.DoesNotContain("Frijol " + tag, printed);
        Assert.Contains(app.Get<ILocalizationService>().Get("Str_Products_FilterLowStock"), printed);
    }

    [Fact]
    public async Task A_product_pinned_in_the_catalog_stays_pinned()
    {
        using var app = await OwnerShell.StartAsync();
        var name = "Leche " + Guid.NewGuid().ToString("N")[..6];
        var product = new Product { OrganizationId = app.OrganizationId, Name = name };
        await app.Get<IProductRepository>().SaveAsync(product);
        var catalog = await OpenCatalogAsync(app, name);

        // The first toggle pins the product with no error, and the second unpins it; both are
        // checked in storage.
        await catalog.TogglePinCommand.ExecuteAsync(Assert.Single(catalog.Products));

        Assert.Equal(string.Empty, catalog.ErrorMessage);
        Assert.True((await Reread(app, product.Id))!.IsPinned);
        await catalog.TogglePinCommand.ExecuteAsync(Assert.Single(catalog.Products));
        Assert.False((await Reread(app, product.Id))!.IsPinned);
    }

    /// <summary>The catalog's productos tab, as the title bar's search opens it for <paramref name="text"/>.</summary>
    internal static async Task<ProductsViewModel> OpenCatalogAsync(OwnerShell app, string text)
    {
        // The request is left before the catalog is resolved and initialized, and InitializeAsync
        // takes its text as the filter.
        app.Get<ISearchHandoff>().Leave(new SearchRequest(SearchTarget.Catalog, null, text));
        var catalog = app.Get<ProductCatalogViewModel>().ProductsViewModel;
        await catalog.InitializeAsync();
        return catalog;
    }

    private static async Task<Product?> Reread(OwnerShell app, Guid id)
    {
        // A fresh scope reads the product from storage, and a deleted product comes back null.
        using var scope = app.Services.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<IProductRepository>().GetByIdAsync(id);
    }

    private static async Task WaitAsync(Func<bool> done)
    {
        // Worked: up to 100 checks, 50 ms apart, give about five seconds. The final assertion then
        // fails the test if the condition never held.
        for (var i = 0; i < 100 && !done(); i++) await Task.Delay(50);
        Assert.True(done());
    }
}

using Microsoft.Extensions.DependencyInjection;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Inventory.Abstractions;
using Valdarex.Recipes.Abstractions;
using Valdarex.Recipes.Entities;
using Valdarex.Recipes.Enums;
using Valdarex.Tests.Screens.Stock;
using Valdarex.Ui.Core.Infrastructure.Data.Repositories;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Views.CostSheets;
using Xunit;

namespace Valdarex.Tests.Screens.CostSheets;

/// <summary>
/// The cost-sheet screens (jobs 60-62) as the page joins them: the list opens the guided wizard,
/// the wizard's basics open the editor, and the editor saves and publishes through the repository,
/// over a business made as the install wizard makes it.
/// </summary>
public sealed class CostSheetScreensTests : IDisposable
{
    private readonly StockScreensHost _host = new();

    public void Dispose() => _host.Dispose();

    /// <summary>The list as CoreServices builds it, with the services the stock host does not register.</summary>
    private CostSheetsViewModel List()
    {
        var sp = _host.Scope.ServiceProvider;
        T Make<T>(params object[] args) => ActivatorUtilities.CreateInstance<T>(sp, args);
        var sheets = sp.GetRequiredService<ICostSheetRepository>();
        return Make<CostSheetsViewModel>(new CostSheetLauncher(),
            new CostSheetSourceDataReader(Make<ExpenseRepository>(), Make<SaleRepository>(), sheets),
            Make<JobPositionRepository>(), Make<CostSheetExpenseRowRepository>(), Make<UserProfileService>(),
            Make<CostSheetTagRepository>(), new CostSheetListMemory());
    }

    /// <summary>New sheet from the list: the wizard's basics name it for the product and open its editor.</summary>
    private async Task<(CostSheetsViewModel List, CostSheetWizardViewModel Wizard, CostSheetEditorViewModel Editor)> NewSheetAsync(
        Product product, string name)
    {
        var list = List();
        await list.NewSheetCommand.ExecuteAsync(null);
        var wizard = list.Wizard!;
        var basics = wizard.Basics!;
        basics.SelectedProduct = basics.Products.Single(p => p.Id == product.Id);
        basics.Name = name;
        basics.MarginInput = "20";
        var opened = new TaskCompletionSource<CostSheetEditorViewModel>();
        wizard.EditorOpened += e => opened.TrySetResult(e);
        await wizard.NextCommand.ExecuteAsync(null);
        var editor = await opened.Task.WaitAsync(TimeSpan.FromSeconds(30));
        await editor.WhenIdleAsync();
        return (list, wizard, editor);
    }

    /// <summary>A business that bought two ingredients at 1.00 each and sells bread it makes from them.</summary>
    private async Task<(Product Bread, Product Flour, Product Sugar)> BakeryAsync()
    {
        var org = await _host.InstallAsync();
        var store = (await _host.Get<ILocationRepository>().GetAllAsync(org)).Single();
        var flour = await _host.BuyAsync(org, "Harina", 10m, store.Id);
        var sugar = await _host.BuyAsync(org, "Azúcar", 10m, store.Id);
        var bread = new Product { OrganizationId = org, Name = "Pan" };
        await _host.Get<IProductRepository>().SaveAsync(bread);
        return (bread, flour, sugar);
    }

    [Fact]
    public async Task A_sheet_made_in_the_editor_from_two_ingredients_and_labour_publishes_at_the_calculated_cost_and_prices_its_product()
    {
        var (bread, flour, sugar) = await BakeryAsync();
        var (_, _, editor) = await NewSheetAsync(bread, "Pan");

        editor.NewMaterial = editor.Materials.Single(m => m.Id == flour.Id);
        await editor.WhenIdleAsync();
        editor.NewMaterial = editor.Materials.Single(m => m.Id == sugar.Id);
        await editor.WhenIdleAsync();
        editor.RecipeRows.Single(r => r.ProductId == flour.Id).QuantityInput = "2";
        editor.RecipeRows.Single(r => r.ProductId == sugar.Id).QuantityInput = "0.5";
        // The labour line as the line drawer hands it to the sheet once confirmed.
        var labour = editor.NewLineRow(CostSheetSection.Labor);
        labour.Description = "Amasado";
        labour.HourlyWage = 12m;
        labour.MinutesInput = "30";
        editor.Lines.Add(labour);
        // A new sheet starts with blank power, water and internet lines; this bakery pays none.
        foreach (var utility in editor.ExpenseRows.ToList())
            utility.RemoveCommand.Execute(null);
        await editor.WhenIdleAsync();

        await editor.SaveCommand.ExecuteAsync(null);
        Assert.Equal(string.Empty, editor.ErrorMessage ?? string.Empty);
        _host.Types("y", "y", "y", "y");
        await editor.PublishCommand.ExecuteAsync(null);
        await editor.WhenSavedAsync();

        var published = await _host.Get<ICostSheetRepository>().GetCurrentByProductAsync(bread.Id);
        Assert.NotNull(published);
        Assert.Equal(CostSheetStatus.Published, published!.Status);
        Assert.Equal(1, published.VersionNumber);
        Assert.Equal(3, published.Lines.Count);
        var calculated = await _host.Get<ICostSheetCalculator>().CalculateAsync(published, CostMarginFormula.Default);
        Assert.Equal(calculated.TotalUnitCost, published.TotalCost);
        Assert.True(published.TotalCost > 2.5m);
        // The product takes the published price in the base currency.
        var price = Assert.Single(await _host.Get<IProductRepository>().GetPricesAsync(bread.Id));
        Assert.Equal(Math.Round(published.SuggestedPrice!.Value, 2), price.Price);
    }
}

/*
 * Exercises the cost-sheet list, guided wizard and editor together over a seeded business. Results
 * are checked through the repository, the calculator and the printed output. Each test instance
 * owns one host, which is disposed after the test. List builds the list view model with explicitly
 * supplied services, and NewSheetAsync goes from the list through the wizard's basics to an opened
 * editor. BakeryAsync and PublishedSheetAsync seed products, purchases and a stored published
 * sheet. Confirmation prompts are answered by lines queued with Types before the command that
 * asks, and Shown collects what the screens write, which the print checks search.
 */
using Microsoft.Extensions.DependencyInjection;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Inventory.Abstractions;
using Valdarex.Recipes;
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
/// The cost-sheet screens as the page joins them: the list opens the guided wizard,
/// the wizard's basics open the editor, and the editor saves and publishes through the repository,
/// over a business made as the install wizard makes it.
/// </summary>
public sealed class CostSheetScreensTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test gets its own host and
    /// Dispose releases it.
    /// </summary>
    private readonly StockScreensHost _host = new();

    public void Dispose() => _host.Dispose();

    /// <summary>The list as CoreServices builds it, with the services the stock host does not register.</summary>
    private CostSheetsViewModel List()
    {
        var sp = _host.Scope.ServiceProvider;
        // Make lets the scope's provider fill constructor parameters and takes the given arguments
        // for the rest.
        T Make<T>(params object[] args) => ActivatorUtilities.CreateInstance<T>(sp, args);
        var sheets = sp.GetRequiredService<ICostSheetRepository>();
        // Each call builds a fresh list with its own launcher and list memory.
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
        // The handler is attached before NextCommand runs so the editor-opened event cannot be
        // missed; TrySetResult ignores any later raise.
        wizard.EditorOpened += e => opened.TrySetResult(e);
        await wizard.NextCommand.ExecuteAsync(null);
        // WaitAsync turns an editor that never opens into a timeout after 30 seconds instead of a
        // test that hangs.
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
        // Quantities are typed into the rows' inputs directly, with no drawer in between.
        editor.RecipeRows.Single(r => r.ProductId == flour.Id).QuantityInput = "2";
        editor.RecipeRows.Single(r => r.ProductId == sugar.Id).QuantityInput = "0.5";
        // The labour line as the line drawer hands it to the sheet once confirmed.
        var labour = editor.NewLineRow(CostSheetSection.Labor);
        labour.Description = "Amasado";
        labour.HourlyWage = 12m;
        labour.MinutesInput = "30";
        editor.Lines.Add(labour);
        // The power, water and other-expenses lines a new sheet starts with are left untouched.
        await editor.WhenIdleAsync();

        await editor.SaveCommand.ExecuteAsync(null);
        Assert.Equal(string.Empty, editor.ErrorMessage ?? string.Empty);
        // Four answers are queued, one for each confirmation the publish path asks.
        _host.Types("y", "y", "y", "y");
        await editor.PublishCommand.ExecuteAsync(null);
        // WhenSavedAsync lets the editor's save finish before the stored sheet is read.
        await editor.WhenSavedAsync();

        var published = await _host.Get<ICostSheetRepository>().GetCurrentByProductAsync(bread.Id);
        Assert.NotNull(published);
        Assert.Equal(CostSheetStatus.Published, published!.Status);
        Assert.Equal(1, published.VersionNumber);
        // Six lines: the two ingredients, the labour line and the three utility lines a new sheet
        // starts with.
        Assert.Equal(6, published.Lines.Count);
        // Recalculating the stored sheet with the default formula must give the total it was
        // published with.
        var calculated = await _host.Get<ICostSheetCalculator>().CalculateAsync(published, CostMarginFormula.Default);
        Assert.Equal(calculated.TotalUnitCost, published.TotalCost);
        // At 1.00 each, the quantities 2 and 0.5 cost 2.5, so a larger total shows the labour line
        // was counted.
        Assert.True(published.TotalCost > 2.5m);
        // The product takes the published price in the base currency.
        var price = Assert.Single(await _host.Get<IProductRepository>().GetPricesAsync(bread.Id));
        // The product's single price is the suggested price rounded to two decimals.
        Assert.Equal(Math.Round(published.SuggestedPrice!.Value, 2), price.Price);
    }

    /// <summary>A published current sheet for the product, one line of flour, stored as publishing leaves it.</summary>
    private async Task<CostSheet> PublishedSheetAsync(Product product, Product flour, decimal? monthlyRent = null)
    {
        var org = _host.Get<ISessionService>().OrganizationId;
        var baseCurrency = (await _host.Get<ICurrencyRepository>().GetAllAsync(org)).First(c => c.IsBase);
        // The sheet is stored directly as current published version 1, without passing through the
        // editor.
        var sheet = new CostSheet
        {
            OrganizationId = org, Name = product.Name, ProductId = product.Id, BaseCurrencyId = baseCurrency.Id,
            Kind = CostSheetKind.Product, Status = CostSheetStatus.Published, IsCurrent = true, VersionNumber = 1,
            PublishedAt = DateTime.UtcNow, MarginPercent = 20m,
        };
        sheet.Lines.Add(new CostSheetLine
        {
            CostSheetId = sheet.Id, Type = CostSheetLineType.Ingredient, Source = CostSheetLineSource.Purchase,
            ProductId = flour.Id, Description = flour.Name, Quantity = 2m, UnitPrice = 1m, CurrencyId = baseCurrency.Id,
        });
        // Only a given rent adds a second line, sorted after the flour, with the rent as its total
        // and a yield of 1000.
        if (monthlyRent is { } rent)
            sheet.Lines.Add(new CostSheetLine
            {
                CostSheetId = sheet.Id, Type = CostSheetLineType.Rent, Description = "Alquiler", TotalCost = rent,
                Yield = 1000m, CurrencyId = baseCurrency.Id, SortOrder = 1,
            });
        await _host.Get<ICostSheetRepository>().SaveAsync(sheet);
        return sheet;
    }

    [Fact]
    public async Task The_list_duplicates_a_sheet_converts_the_fresh_copy_prints_archives_and_restores()
    {
        var (bread, flour, _) = await BakeryAsync();
        var original = await PublishedSheetAsync(bread, flour);
        var list = List();
        await list.InitializeAsync();
        var row = Assert.Single(list.Rows);

        await list.DuplicateSheetCommand.ExecuteAsync(row);
        // The copy opens in the editor as a draft of its own, with the original's lines.
        var copy = await _host.Get<ICostSheetRepository>().GetByIdAsync(list.Editor!.OpenSheetId!.Value);
        // The duplicate is a separate sheet id, opened in the list's editor as a draft.
        Assert.NotEqual(original.Id, copy!.Id);
        Assert.Equal(CostSheetStatus.Draft, copy.Status);
        // The copy's name is the original's name followed by the copy suffix, which comes through
        // here as its resource key.
        Assert.Equal("PanStr_CostSheets_CopySuffix", copy.Name);
        Assert.Equal(flour.Id, Assert.Single(copy.Lines).ProductId);
        list.Editor.CloseCommand.Execute(null);
        // Closing the editor and loading page 1 again shows both the original and the copy.
        await list.GoToPageCommand.ExecuteAsync(1);
        Assert.Null(list.Editor);
        Assert.Equal(2, list.Rows.Count);

        // Only a sheet that never went to print changes kind: the copy becomes a complement.
        _host.Types("y");
        // The queued y answers the conversion's confirmation for the fresh copy.
        await list.ConvertKindCommand.ExecuteAsync(list.Rows.Single(r => r.Sheet.Id == copy.Id));
        var converted = await _host.Get<ICostSheetRepository>().GetByIdAsync(copy.Id);
        Assert.Equal(CostSheetKind.Complement, converted!.Kind);
        // As a complement, the copy no longer points at a product.
        Assert.Null(converted.ProductId);
        // Converting the published original is refused with a message in the output, and the sheet
        // keeps its Product kind.
        await list.ConvertKindCommand.ExecuteAsync(list.Rows.Single(r => r.Sheet.Id == original.Id));
        Assert.Contains("Str_CostSheets_ConvertNeedsFresh", _host.Shown.ToString());
        Assert.Equal(CostSheetKind.Product, (await _host.Get<ICostSheetRepository>().GetByIdAsync(original.Id))!.Kind);

        // Printing gives the sheet's rows.
        await list.PrintSheetCommand.ExecuteAsync(list.Rows.Single(r => r.Sheet.Id == original.Id));
        var printed = _host.Shown.ToString();
        Assert.Contains("---- print: Str_CostSheet_DialogTitle ----", printed);
        // Only text after the last print header is searched, so a Harina written earlier cannot
        // satisfy the check.
        Assert.Contains("Harina", printed[printed.LastIndexOf("---- print:", StringComparison.Ordinal)..]);

        _host.Types("y");
        await list.ArchiveSheetCommand.ExecuteAsync(list.Rows.Single(r => r.Sheet.Id == original.Id));
        Assert.DoesNotContain(list.Rows, r => r.Sheet.Id == original.Id);
        // Once archived, the sheet is gone from the rows and GetByIdAsync returns null for it.
        Assert.Null(await _host.Get<ICostSheetRepository>().GetByIdAsync(original.Id));

        list.SelectedFilter = list.FilterOptions.Single(f => f.Value == CostSheetsViewModel.FilterArchived);
        // The archived filter takes effect when the page is loaded again.
        await list.GoToPageCommand.ExecuteAsync(1);
        var archived = Assert.Single(list.Rows);
        Assert.True(archived.IsArchived);
        await list.RestoreSheetCommand.ExecuteAsync(archived);
        // The restored sheet leaves the archived view, which is then empty.
        Assert.Empty(list.Rows);
        var restored = await _host.Get<ICostSheetRepository>().GetByIdAsync(original.Id);
        // Restoring clears DeletedAt and leaves the sheet current.
        Assert.True(restored is { IsCurrent: true, DeletedAt: null });
    }

    [Fact]
    public async Task The_wizard_walks_material_labour_expenses_and_review_and_finishes_into_the_saved_draft()
    {
        var (bread, flour, _) = await BakeryAsync();
        var (list, wizard, editor) = await NewSheetAsync(bread, "Pan");
        // The list's editor is the same instance the wizard opened.
        Assert.Same(editor, list.Editor);
        Assert.Equal(CostSheetWizardStep.Material, wizard.Step);
        Assert.Equal(CostSheetTab.Material, editor.CurrentTab);
        editor.NewMaterial = editor.Materials.Single(m => m.Id == flour.Id);
        await editor.WhenIdleAsync();

        // Each Next moves the editor's tab from Material to Salary, then to Expenses, and then to
        // the Sheet tab at the Review step.
        await wizard.NextCommand.ExecuteAsync(null);
        Assert.Equal(CostSheetTab.Salary, editor.CurrentTab);
        await wizard.NextCommand.ExecuteAsync(null);
        Assert.Equal(CostSheetTab.Expenses, editor.CurrentTab);
        await wizard.NextCommand.ExecuteAsync(null);
        Assert.Equal(CostSheetWizardStep.Review, wizard.Step);
        Assert.Equal(CostSheetTab.Sheet, editor.CurrentTab);
        // Review is the last step, so Next is no longer offered.
        Assert.False(wizard.CanGoNext);

        // The utility lines a new sheet starts with are left as they came, named by their official rows.
        Guid? finished = null;
        // Finished is subscribed before FinishCommand so the saved id is captured.
        wizard.Finished += id => finished = id;
        await wizard.FinishCommand.ExecuteAsync(null);
        Assert.Equal(string.Empty, editor.ErrorMessage ?? string.Empty);
        Assert.NotNull(finished);
        var saved = await _host.Get<ICostSheetRepository>().GetByIdAsync(finished!.Value);
        Assert.Equal(CostSheetStatus.Draft, saved!.Status);
        // The flour is the only stored line with a product.
        Assert.Equal(flour.Id, Assert.Single(saved.Lines, l => l.ProductId is not null).ProductId);
        // The utility lines, ordered by SortOrder, are energy, water and other, each described by
        // a key that ends in its official row.
        Assert.Equal(
            [(CostSheetLineType.Energy, "Str_CostSheet_RowChoice_" + OfficialRow.Electricity),
             (CostSheetLineType.Water, "Str_CostSheet_RowChoice_" + OfficialRow.Water),
             (CostSheetLineType.Other, "Str_CostSheet_RowChoice_" + OfficialRow.Other)],
            saved.Lines.Where(l => l.ProductId is null).OrderBy(l => l.SortOrder).Select(l => (l.Type, l.Description)));
        // The list drops the wizard and opens the saved sheet in a plain editor.
        for (var i = 0; i < 300 && list.Editor?.OpenSheetId != finished; i++) await Task.Delay(10);
        // The loop above polls up to 300 × 10 ms, about three seconds, because the list swaps the
        // wizard for a plain editor after Finish has returned.
        Assert.Null(list.Wizard);
        Assert.Equal(finished, list.Editor!.OpenSheetId);
    }

    [Fact]
    public async Task Publishing_is_refused_above_the_margin_reference_and_held_back_while_data_is_missing()
    {
        var (bread, flour, _) = await BakeryAsync();
        var (_, _, editor) = await NewSheetAsync(bread, "Pan");
        // Removing the utility rows leaves the flour as the sheet's only line.
        foreach (var utility in editor.ExpenseRows.ToList())
            utility.RemoveCommand.Execute(null);
        // An ingredient with no quantity yet: the checklist lists it as missing.
        editor.NewMaterial = editor.Materials.Single(m => m.Id == flour.Id);
        await editor.WhenIdleAsync();
        var sheets = _host.Get<ICostSheetRepository>();

        // A 45 percent margin is refused before anything is stored as current.
        editor.MarginPercentInput = "45";
        await editor.PublishCommand.ExecuteAsync(null);
        Assert.StartsWith("Str_CostSheet_PublishRefused", editor.ErrorMessage);
        Assert.Null(await sheets.GetCurrentByProductAsync(bread.Id));

        editor.MarginPercentInput = "20";
        // The n declines the confirmation, so nothing is published; the checklist names the
        // missing quantity and the sheet stays a draft.
        _host.Types("n");
        await editor.PublishCommand.ExecuteAsync(null);
        Assert.Contains(editor.ToComplete, m => m.Text == "Str_CostSheet_Missing_Quantity");
        Assert.Null(await sheets.GetCurrentByProductAsync(bread.Id));
        Assert.True(editor.IsDraft);
        // Waiting for the pending save keeps it from running after the test's host is disposed.
        await editor.WhenSavedAsync();
    }

    [Fact]
    public async Task A_sheet_is_offered_other_sheets_as_components_but_never_itself()
    {
        var (bread, flour, _) = await BakeryAsync();
        var breadSheet = await PublishedSheetAsync(bread, flour);
        var list = List();
        await list.InitializeAsync();
        await list.EditSheetCommand.ExecuteAsync(Assert.Single(list.Rows));
        // Edited from its own sheet, the bread is offered as a component built from that sheet.
        var own = list.Editor!.Materials.Single(m => m.Id == bread.Id);
        Assert.Equal(breadSheet.Id, own.ComponentSheetId);
        // Picking the bread there would make the sheet its own component, so the option is
        // disabled with the cycle reason.
        Assert.Equal("Str_CostSheet_ComponentCycle", own.DisabledReason);
        list.Editor.CloseCommand.Execute(null);
        // Closing reloads the list; the next screen waits for that load on the shared context.
        await list.GoToPageCommand.ExecuteAsync(1);

        var sandwich = new Product { OrganizationId = bread.OrganizationId, Name = "Bocadillo" };
        await _host.Get<IProductRepository>().SaveAsync(sandwich);
        var (_, _, editor) = await NewSheetAsync(sandwich, "Bocadillo");
        // From the sandwich's sheet, the bread's sheet is an enabled option.
        var breadOption = editor.Materials.Single(m => m.Id == bread.Id);
        Assert.Null(breadOption.DisabledReason);
        editor.NewMaterial = breadOption;
        await editor.WhenIdleAsync();
        // Picking it adds a component row that points at the bread's published sheet.
        var component = editor.RecipeRows.Single(r => r.IsComponent);
        Assert.Equal(breadSheet.Id, component.ComponentSheetId);
        await editor.WhenSavedAsync();
    }

    [Fact]
    public async Task A_new_sheet_without_expenses_of_its_own_is_offered_another_sheets_expenses_and_copies_them()
    {
        var (bread, flour, _) = await BakeryAsync();
        // The bread's published sheet carries a monthly rent line of 300 that the new sheet can
        // copy.
        await PublishedSheetAsync(bread, flour, monthlyRent: 300m);
        var cake = new Product { OrganizationId = bread.OrganizationId, Name = "Bizcocho" };
        await _host.Get<IProductRepository>().SaveAsync(cake);
        var (_, _, editor) = await NewSheetAsync(cake, "Bizcocho");
        // The utility lines a new sheet starts with are expenses of its own.
        Assert.False(editor.CanCopyExpenses);

        // With its utility lines removed, the cake's sheet has no expenses of its own, and copying
        // is offered.
        foreach (var utility in editor.ExpenseRows.ToList())
            utility.RemoveCommand.Execute(null);
        await editor.WhenIdleAsync();
        Assert.True(editor.CanCopyExpenses);
        await editor.CopyExpensesCommand.ExecuteAsync(null);
        await editor.WhenIdleAsync();

        // The copy brings over the rent line only, keeping its description and its total of 300.
        var copied = Assert.Single(editor.ExpenseRows);
        Assert.Equal("Alquiler", copied.Description);
        Assert.Equal(300m, copied.TotalCost);
        await editor.WhenSavedAsync();
    }

    [Fact]
    public async Task An_archived_sheet_opened_from_the_archive_is_restored_from_its_editor()
    {
        var (bread, flour, _) = await BakeryAsync();
        var original = await PublishedSheetAsync(bread, flour);
        var list = List();
        await list.InitializeAsync();
        // The y answers the archive confirmation.
        _host.Types("y");
        await list.ArchiveSheetCommand.ExecuteAsync(Assert.Single(list.Rows));
        list.SelectedFilter = list.FilterOptions.Single(f => f.Value == CostSheetsViewModel.FilterArchived);
        await list.GoToPageCommand.ExecuteAsync(1);

        await list.EditSheetCommand.ExecuteAsync(Assert.Single(list.Rows));
        var editor = list.Editor!;
        // An editor opened from the archived view knows the sheet is archived and enables Restore.
        Assert.True(editor.IsArchived);
        Assert.True(editor.RestoreCommand.CanExecute(null));
        await editor.RestoreCommand.ExecuteAsync(null);

        Assert.False(editor.IsArchived);
        Assert.Equal("Str_CostSheet_Restored", editor.StatusMessage);
        // After the restore, the sheet is found by id again.
        Assert.NotNull(await _host.Get<ICostSheetRepository>().GetByIdAsync(original.Id));
    }

    [Fact]
    public async Task The_editor_prints_the_sheet_it_shows_and_a_published_version_records_the_print()
    {
        var (bread, flour, _) = await BakeryAsync();
        var original = await PublishedSheetAsync(bread, flour);
        var list = List();
        await list.InitializeAsync();
        await list.EditSheetCommand.ExecuteAsync(Assert.Single(list.Rows));
        var editor = list.Editor!;
        Assert.Equal(original.Id, editor.OpenSheetId);

        // Two answers are queued for the confirmations that printing from the editor asks.
        _host.Types("y", "y");
        await editor.PrintCommand.ExecuteAsync(null);

        var printed = _host.Shown.ToString();
        Assert.Contains("---- print: Str_CostSheet_DialogTitle ----", printed);
        Assert.Contains("Harina", printed[printed.LastIndexOf("---- print:", StringComparison.Ordinal)..]);
        // Printing the published version stores the time it was printed.
        Assert.NotNull((await _host.Get<ICostSheetRepository>().GetByIdAsync(original.Id))!.LastPrintedAt);
    }

    [Fact]
    public async Task The_list_discards_a_published_sheets_pending_draft_and_keeps_the_version()
    {
        var (bread, flour, _) = await BakeryAsync();
        var original = await PublishedSheetAsync(bread, flour);
        var sheets = _host.Get<ICostSheetRepository>();
        // StartDraft makes a pending draft from the published version, which is saved beside it.
        await sheets.SaveAsync(CostSheetVersioning.StartDraft(original));
        var list = List();
        await list.InitializeAsync();
        var row = Assert.Single(list.Rows);
        // A published sheet with a pending draft offers to discard that draft.
        Assert.True(row.ShowDiscardDraft);

        _host.Types("y");
        await list.DiscardDraftCommand.ExecuteAsync(row);
        // After the discard, no draft remains for the sheet and its row stops offering the
        // discard.
        Assert.Null(await sheets.GetDraftAsync(null, original.Id));
        Assert.False(Assert.Single(list.Rows).ShowDiscardDraft);
        // The published version itself stays current.
        Assert.True((await sheets.GetByIdAsync(original.Id)) is { IsCurrent: true });
    }
}

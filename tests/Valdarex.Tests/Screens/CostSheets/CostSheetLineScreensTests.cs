/*
 * Drives the cost-sheet line editor that opens in a drawer by scripting the user as a TextReader.
 * Each queued step works the open line editor's view model and then hands the terminal the command
 * line it reads next. OpenNewSheetAsync wires one DrawerUser into both the terminal and the
 * screens, so a drawer command run on the sheet editor pulls the queued steps in order while it
 * runs. Steps must therefore be queued before the command that opens the drawer is awaited, and
 * each test checks the sheet's row only after that command returns.
 */
using Microsoft.Extensions.DependencyInjection;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.HeadlessShell;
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
/// The lines of a cost sheet: the sheet editor opens its line editor in the drawer, the
/// user fills the working copy as the drawer's bindings do, and only an accepted copy reaches the
/// sheet's line.
/// </summary>
public sealed class CostSheetLineScreensTests
{
    [Fact]
    public async Task A_material_line_is_added_and_edited_through_the_drawer_and_a_cancelled_edit_leaves_it()
    {
        using var host = new StockScreensHost();
        var org = await host.InstallAsync();
        var kg = new UnitOfMeasure { OrganizationId = org, Name = "Kilogramo", Abbreviation = "kg", AllowsDecimals = true };
        await host.Get<IUnitOfMeasureRepository>().SaveAsync(kg);
        var user = new DrawerUser();
        var editor = await OpenNewSheetAsync(host, user);
        var unit = editor.Units.Single(u => u.Id == kg.Id);

        // Accepting an empty line, then a quantity with no unit, is refused and the drawer stays.
        user.Does(_ => { }, "run Confirm");
        // The first Confirm, on an untouched working copy, was refused. This step sees that
        // refusal and fills description and quantity, but leaves the unit empty so that the next
        // Confirm is refused too.
        user.Does(d => { Assert.Equal("Str_CostSheet_ErrorDescriptionRequired", d.ErrorMessage); d.Working.Description = "Harina"; d.Working.QuantityInput = "0.5"; }, "run Confirm");
        user.Does(d => { Assert.Equal("Str_CostSheet_Missing_QuantityUnit", d.ErrorMessage); d.Working.SelectedUnit = unit; d.Working.UnitPriceInput = "2"; }, "run Confirm");
        // Opening the drawer makes the terminal read the three queued lines in turn; only the
        // third Confirm is accepted.
        await editor.AddManualInputCommand.ExecuteAsync(null);

        var row = Assert.Single(editor.RecipeRows);
        // The row's total is quantity times unit price: 0.5 × 2 = 1.
        Assert.Equal(("Harina", 0.5m, kg.Id, 2m, 1m), (row.Description, row.Quantity, row.UnitOfMeasureId, row.UnitPrice, row.TotalCost));

        // An edit that is cancelled leaves the line; an accepted one reaches it.
        user.Does(d => d.Working.QuantityInput = "3", "run Cancel");
        // The step queued just above types 3 and then cancels, so the drawer's working copy is
        // dropped.
        await editor.EditLineAsync(row);
        // After Cancel the row keeps its quantity 0.5 and its total 1.
        Assert.Equal((0.5m, 1m), (row.Quantity, row.TotalCost));

        user.Does(d => d.Working.QuantityInput = "3", "run Confirm");
        await editor.EditLineAsync(row);
        // An accepted edit updates the same row object in place rather than adding or replacing
        // one.
        Assert.Same(row, Assert.Single(editor.RecipeRows));
        // The new total is the new quantity times the unchanged price: 3 × 2 = 6.
        Assert.Equal((3m, 6m), (row.Quantity, row.TotalCost));
    }

    [Fact]
    public async Task A_price_typed_over_the_last_purchase_marks_the_line_adjusted_and_reset_brings_the_purchase_back()
    {
        using var host = new StockScreensHost();
        var org = await host.InstallAsync();
        var store = (await host.Get<ILocationRepository>().GetAllAsync(org)).Single();
        var product = await host.BuyAsync(org, "Azúcar", 10m, store.Id);
        var user = new DrawerUser();
        var editor = await OpenNewSheetAsync(host, user);

        // The material picked from the catalog is priced by its last purchase.
        editor.NewMaterial = editor.Materials.Single(m => m.Id == product.Id);
        await editor.WhenIdleAsync();
        var row = Assert.Single(editor.RecipeRows);
        // The last purchase price is read from the row's system values; IsType also fails the test
        // if that value is null.
        var purchase = Assert.IsType<decimal>(row.SystemValues?.UnitPrice);
        Assert.Equal((purchase, false), (row.UnitPrice!.Value, row.IsAdjusted));

        user.Does(d =>
        {
            d.Working.QuantityInput = "2";
            Assert.False(d.Working.IsAdjusted);
            // Formatting with the invariant culture writes a period as the decimal separator,
            // whatever the thread's culture.
            d.Working.UnitPriceInput = (purchase + 1m).ToString(System.Globalization.CultureInfo.InvariantCulture);
            Assert.True(d.Working.IsAdjusted);
            // Reset brings the price back to the system value and clears the adjusted flag before
            // Confirm, so the row ends at 2 × purchase and is not adjusted.
            d.Working.ResetCommand.Execute(null);
        }, "run Confirm");
        await editor.EditLineAsync(row);
        Assert.Equal((2m, purchase, 2m * purchase, false), (row.Quantity, row.UnitPrice, row.TotalCost, row.IsAdjusted));

        user.Does(d => d.Working.UnitPriceInput = (purchase + 1m).ToString(System.Globalization.CultureInfo.InvariantCulture), "run Confirm");
        await editor.EditLineAsync(row);
        // Confirmed without a reset, the typed price stays on the row and marks it adjusted.
        Assert.Equal((purchase + 1m, true), (row.UnitPrice, row.IsAdjusted));
    }

    [Fact]
    public async Task A_labour_line_is_costed_by_its_position_and_minutes_and_an_expense_line_takes_the_official_row_picked()
    {
        using var host = new StockScreensHost();
        var org = await host.InstallAsync();
        var baker = new JobPosition { OrganizationId = org, Name = "Panadero", MonthlySalary = 3800m, MonthlyHours = 190m };
        // The position is saved through a JobPositionRepository built from the scope's provider.
        await ActivatorUtilities.CreateInstance<JobPositionRepository>(host.Scope.ServiceProvider).SaveAsync(baker);
        var user = new DrawerUser();
        var editor = await OpenNewSheetAsync(host, user);

        // 30 minutes of one baker at 3800 / 190 = 20 an hour.
        user.Does(d =>
        {
            d.Working.Description = "Hornear";
            d.Working.SelectedPosition = d.Positions.Single(p => p.Id == baker.Id);
            d.Working.MinutesInput = "30";
        }, "run Confirm");
        // The labour line gets 30 / 60 = 0.5 hours at 20 an hour, a total of 0.5 × 20 = 10, with
        // the position as its source.
        await editor.AddLaborRowCommand.ExecuteAsync(null);
        var labour = Assert.Single(editor.LaborRows);
        Assert.Equal((0.5m, 20m, 10m, CostSheetLineSource.Position, (Guid?)baker.Id),
            (labour.TimeNormHours, labour.HourlyWage, labour.TotalCost, labour.Source, labour.SourceId));

        // The official row picked in the drawer retypes the sheet's line.
        user.Does(d =>
        {
            d.Working.Description = "Agua del local";
            d.Working.MonthlyAmountInput = "300";
            d.Working.SelectedRowChoice = d.ExpenseRowOptions.Single(o => o.Row == OfficialRow.Water);
        }, "run Confirm");
        await editor.AddManualExpenseCommand.ExecuteAsync(null);
        // The new sheet already holds other expense rows, so the added one is found by its
        // description.
        var expense = Assert.Single(editor.ExpenseRows, r => r.Description == "Agua del local");
        // The chosen water row sets the line's type, and the monthly amount of 300 becomes its
        // total.
        Assert.Equal((CostSheetLineType.Water, 300m), (expense.Type, expense.TotalCost));
    }

    /// <summary>A new sheet as the list opens it, with the stand-in shell's drawer worked by <paramref name="user"/>.</summary>
    private static async Task<CostSheetEditorViewModel> OpenNewSheetAsync(StockScreensHost host, DrawerUser user)
    {
        var sp = host.Scope.ServiceProvider;
        var terminal = new HeadlessTerminal(user, host.Shown);
        var screens = new ConsoleScreens(terminal);
        // Screens must be set before any line is read, because each step finds the open line
        // editor through it.
        user.Screens = screens;
        var dialogs = new ConsoleDialogService(terminal, screens, host.Services.GetRequiredService<IServiceScopeFactory>(), host.Get<ISessionService>());
        // CoreServices registers these as the editor's services.
        var costSheets = host.Get<ICostSheetRepository>();
        var sourceData = new CostSheetSourceDataReader(ActivatorUtilities.CreateInstance<ExpenseRepository>(sp),
            ActivatorUtilities.CreateInstance<SaleRepository>(sp), costSheets);
        // The editor is given the dialog service built over the scripted terminal, along with
        // repositories and a reader made from the scope's provider.
        var editor = ActivatorUtilities.CreateInstance<CostSheetEditorViewModel>(sp, dialogs, sourceData,
            ActivatorUtilities.CreateInstance<JobPositionRepository>(sp),
            ActivatorUtilities.CreateInstance<CostSheetExpenseRowRepository>(sp),
            ActivatorUtilities.CreateInstance<UserProfileService>(sp));
        await editor.InitializeForNewStandaloneAsync();
        return editor;
    }

    /// <summary>
    /// The user at the drawer: before each line typed at it, works the open line editor as its
    /// view's bindings do.
    /// </summary>
    private sealed class DrawerUser : TextReader
    {
        private readonly Queue<(Action<CostSheetLineEditorViewModel> Work, string Line)> _steps = new();

        public ConsoleScreens? Screens { get; set; }

        public void Does(Action<CostSheetLineEditorViewModel> work, string line) => _steps.Enqueue((work, line));

        public override string? ReadLine()
        {
            // With no step left, ReadLine returns null, the TextReader signal for end of input.
            if (!_steps.TryDequeue(out var step)) return null;
            // The cast throws if the current screen is not a line editor, so a step consumed at
            // the wrong moment fails the test.
            step.Work((CostSheetLineEditorViewModel)Screens!.CurrentViewModel!);
            return step.Line;
        }
    }
}

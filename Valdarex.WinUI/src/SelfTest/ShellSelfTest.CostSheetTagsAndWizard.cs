using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Valdarex.Catalog.Abstractions;
using Valdarex.Recipes.Abstractions;
using Valdarex.Recipes.Entities;
using Valdarex.Recipes.Enums;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Views.CostSheets;
using Valdarex.WinUI.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;

namespace Valdarex.WinUI.SelfTest;

/// <summary>
/// The silent, headless interface test. It builds the real views, lays them
/// out and reads what is on screen. Every check returns null when what it
/// reviews holds, or a message describing what went wrong.
/// </summary>
public static partial class ShellSelfTest
{
    /// <summary>
    /// The "Ficha de precios" tab shows the official table: one row button per
    /// row, each row bound to its own parameter, no loose inputs, and only the
    /// sale-price card opens something.
    /// </summary>
    private static async Task<string?> PriceTabIsTheTableAsync(IServiceProvider services)
    {
        RestoreSessionIfNeeded(services);
        services.GetRequiredService<ILocalizationService>();
        var scope = services.CreateScope();
        try
        {
            var vm = ActivatorUtilities.CreateInstance<CostSheetEditorViewModel>(scope.ServiceProvider);
            await vm.InitializeForNewStandaloneAsync();
            vm.MarginPercentInput = "30";
            vm.VacationPercentInput = "9.09";
            await vm.WhenIdleAsync();

            vm.CurrentTab = CostSheetTab.Sheet;
            var view = new CostSheetEditorView { DataContext = vm };
            var window = new Window { Content = view };
            try
            {
                if (!await LaidOutAsync(window, view, 800, 1000))
                    return "the editor never laid out";
                if (!await WaitUntilAsync(
                        () => FindDescendants<Controls.RowButton>(view.OfficialRowsList).Count > 0
                            && vm.OfficialRows.Count > 0
                            && (FindDescendants<Controls.RowButton>(view.OfficialRowsList).Count == vm.OfficialRows.Count
                                || view.BodyScroller.ScrollableHeight > 0)))
                    return "the Resultado table does not show one row-button per row of the sheet";

                // No loose input left: the drawer owns them now.
                var strays = FindDescendants<Controls.FormTextBox>(view.SheetPanel).Count(b => EffectivelyVisible(b, view.SheetPanel))
                    + FindDescendants<Controls.FormComboBox>(view.SheetPanel).Count(
                        b => EffectivelyVisible(b, view.SheetPanel));
                if (strays > 0)
                    return $"the \"Ficha de precios\" tab still has {strays} loose input(s) (they belong to the row drawers)";

                // Every row shows its OWN parameter: the profit row shows the
                // margin and row 2 the vacations.
                var profit = vm.OfficialRows.FirstOrDefault(r => r.ParamKey == "margin");
                if (profit is null || !profit.HasParam || !profit.ParamText.Contains("30", StringComparison.Ordinal))
                    return "the profit row does not show the margin as its parameter";
                var vacation = vm.OfficialRows.FirstOrDefault(r => r.Number == "2");
                if (vacation is null || !vacation.HasParam || !vacation.ParamText.Contains('9'))
                    return "row 2 does not show the vacations as its parameter";
                var structure = vm.OfficialRows.First(r => r.Number == "1");
                if (structure.HasParam)
                    return "row 1 has no parameter and must not be a button";

                // Being a button follows having a parameter.
                var rogOfficial = FindDescendants<Controls.RowButton>(view.OfficialRowsList);
                for (var i = 0; i < rogOfficial.Count; i++)
                    if (rogOfficial[i].IsHitTestVisible != vm.OfficialRows[i].HasParam)
                        return $"row {vm.OfficialRows[i].Number}: being a button does not follow having a parameter";

                // The general-data card opens its drawer.
                if (!ReferenceEquals(view.HeaderEditButton.Command, vm.OpenParamCommand)
                    || !Equals(view.HeaderEditButton.CommandParameter, "header"))
                    return "the general-data card does not open its drawer";

                // "Precio de venta" opens the adjustment drawer, both from the card
                // and from its action, and the other cards stay plain.
                if (!ReferenceEquals(view.SaleKpi.Command, vm.OpenParamCommand)
                    || !Equals(view.SaleKpi.CommandParameter, "adjusted")
                    || view.SaleKpi.Action.Visibility != Visibility.Visible
                    || !ReferenceEquals(view.SaleKpi.Action.Command, vm.OpenParamCommand)
                    || !Equals(view.SaleKpi.Action.CommandParameter, "adjusted"))
                    return "the sale-price card does not open the price adjustment";
                if (view.CostKpi.Command is not null || view.CalculatedKpi.Command is not null)
                    return "the cost and calculated-price cards must stay plain";
                return null;
            }
            finally
            {
                window.Close();
                vm.Dispose();
            }
        }
        finally
        {
            scope.Dispose();
        }
    }

    /// <summary>A tag made in the sheet shows in the list with its chip and the list's filter finds it.</summary>
    private static async Task AddCostSheetTagChecksAsync(Func<string, Func<Task<string?>>, Task> checkAsync, IServiceProvider services)
    {
        await checkAsync("costsheets.a-tag-made-in-the-sheet-shows-in-the-list-and-filters-it",
            () => TagMadeInTheSheetFiltersTheListAsync(services));
    }

    private static async Task<string?> TagMadeInTheSheetFiltersTheListAsync(IServiceProvider services)
    {
        RestoreSessionIfNeeded(services);
        using var scope = services.CreateScope();
        var sp = scope.ServiceProvider;
        var session = sp.GetRequiredService<ISessionService>();
        var orgId = session.OrganizationId;
        var baseCurrency = await sp.GetRequiredService<ICurrencyRepository>().GetBaseAsync(orgId);
        if (baseCurrency is null)
            return "the database has no base currency configured";
        var repo = sp.GetRequiredService<ICostSheetRepository>();

        var tagged = new CostSheet
        {
            OrganizationId = orgId,
            Name = $"Con etiqueta {Guid.NewGuid():N}",
            BaseCurrencyId = baseCurrency.Id,
            VersionNumber = 1,
            IsCurrent = true,
            Status = CostSheetStatus.Draft,
            PublishedAt = DateTime.UtcNow,
        };
        var other = new CostSheet
        {
            OrganizationId = orgId,
            Name = $"Sin etiqueta {Guid.NewGuid():N}",
            BaseCurrencyId = baseCurrency.Id,
            VersionNumber = 1,
            IsCurrent = true,
            Status = CostSheetStatus.Draft,
            PublishedAt = DateTime.UtcNow,
        };
        await repo.SaveAsync(tagged);
        await repo.SaveAsync(other);

        using var editor = ActivatorUtilities.CreateInstance<CostSheetEditorViewModel>(sp);
        await editor.InitializeForSheetAsync(tagged.Id);
        var tagName = $"Etiqueta {Guid.NewGuid():N}"[..20];
        editor.Tags.Query = tagName;
        if (!editor.Tags.CanCreate)
            return "the field did not offer to create the typed tag";
        await editor.Tags.CreateCommand.ExecuteAsync(null);
        if (editor.Tags.Selected.Count != 1)
            return "the new tag is not a chip of the sheet";

        var list = ActivatorUtilities.CreateInstance<CostSheetsViewModel>(sp);
        await list.InitializeAsync();
        var chip = list.TagOptions.FirstOrDefault(t => t.Name == tagName);
        if (chip is null)
            return "the list's filter bar does not offer the new tag";

        // Toggling the tag filters the list; the list is reloaded before it is read.
        list.ToggleTagCommand.Execute(chip);
        await list.ReloadAfterRemoteChangesAsync();
        if (!list.Rows.Any(r => r.Sheet.Id == tagged.Id && r.Tags.Any(t => t.Name == tagName)))
            return "the tagged sheet is not in the filtered list with its chip";
        if (list.Rows.Any(r => r.Sheet.Id == other.Id))
            return "the filter left a sheet without the tag in the list";

        // And the filter clears back.
        list.ToggleTagFilterCommand.Execute(chip.Id);
        await list.ReloadAfterRemoteChangesAsync();
        if (list.Rows.All(r => r.Sheet.Id != other.Id))
            return "pressing the row tag again did not clear the filter";
        return null;
    }

    /// <summary>The new-sheet guide walks its steps over the editor.</summary>
    private static async Task AddCostSheetWizardChecksAsync(Func<string, Func<Task<string?>>, Task> checkAsync, IServiceProvider services)
    {
        await checkAsync("costsheets.wizard-walks-the-steps-over-the-editor",
            () => WizardWalksTheStepsAsync(services));
    }

    /// <summary>
    /// The new-sheet guide end to end over the REAL page: "Nueva ficha" opens
    /// the guide on the basics form, a complete first step creates the draft
    /// and shows the editor under the guide with its footer, the Expenses and
    /// Review steps show their tabs, "Terminar" leaves the same sheet open in
    /// the plain editor, and the guided review of an existing sheet walks the
    /// same steps and closes back to the list. The draft it makes is removed.
    /// </summary>
    private static async Task<string?> WizardWalksTheStepsAsync(IServiceProvider services)
    {
        var (window, page, navigation, repoScope, sheetRepo, inserted, rejection) =
            await MountRealCostSheetsPageWithTempSheetAsync(services);

        Guid? draftId = null;
        try
        {
            if (rejection is not null)
                return rejection;

            var vm = page.ViewModel;

            // Seed an expense line BEFORE the guide opens, so the Expenses step
            // has something to offer.
            var seeded = await sheetRepo.GetByIdAsync(inserted.Id);
            if (seeded is not null)
            {
                seeded.Lines.Add(new CostSheetLine
                {
                    CostSheetId = seeded.Id,
                    Type = CostSheetLineType.Energy,
                    Description = "E52 self-test energy",
                    TotalCost = 100m,
                    CurrencyId = seeded.BaseCurrencyId,
                    Yield = 1m,
                    SortOrder = 9,
                });
                await sheetRepo.SaveAsync(seeded);
            }

            await vm.NewSheetCommand.ExecuteAsync(null);
            if (!await WaitUntilAsync(() => vm.Wizard is not null))
                return "\"Nueva ficha\" did not open the guide";
            var wizard = vm.Wizard!;

            // The basics form is the page's own, shown on the first step only.
            if (!await WaitUntilAsync(() =>
                    page.WizardBasicsHost.Visibility == Visibility.Visible
                    && page.WizardBasics.ActualWidth > 0))
                return "the first step does not show the form of the basics";
            if (page.WizardFooter.Visibility == Visibility.Visible)
                return "the footer shows before the draft exists";

            wizard.Basics.Name = $"E52 wizard self-test {Guid.NewGuid():N}";
            await wizard.NextCommand.ExecuteAsync(null);
            if (!await WaitUntilAsync(() => wizard.Editor is not null && wizard.IsMaterial))
                return "accepting the basics did not open the Material step";
            var editor = wizard.Editor!;
            draftId = editor.OpenSheetId;
            if (!await WaitUntilAsync(() =>
                    page.Editor.XamlRoot is not null
                    && page.Editor.Visibility == Visibility.Visible
                    && page.Editor.ActualWidth > 0))
                return "the editor never showed under the guide";
            if (page.WizardBasicsHost.Visibility == Visibility.Visible)
                return "the form of the basics stays on after the first step";
            if (page.Editor.TabsScroller.Visibility == Visibility.Visible)
                return "the guide shows the editor's tab strip";

            // The editor's own header buttons stay out while the guide owns the flow.
            if (page.Editor.HeaderButtonsHost.ActualHeight > 0
                && page.Editor.PublishButton.Visibility == Visibility.Visible
                && page.Editor.PublishButton.ActualHeight > 0
                && EffectivelyVisible(page.Editor.PublishButton, page.Editor))
                return "the guide shows the editor's own header buttons";
            if (page.WizardFooter.Visibility != Visibility.Visible)
                return "the footer is not shown from the second step on";

            // The Expenses step: copying the expenses is offered and copies
            // exactly when there are some.
            wizard.GoToStepCommand.Execute(wizard.Steps[3]);
            if (!editor.IsExpensesTab)
                return "the Expenses step did not show the expenses tab";
            await Task.Delay(500);
            if (editor.CanCopyExpenses)
            {
                await editor.CopyExpensesCommand.ExecuteAsync(null);
                await editor.WhenIdleAsync();
                if (editor.CanCopyExpenses || editor.ExpenseRows.Count == 0)
                    return "copying the expenses left the offer on or copied nothing";
            }
            else if (editor.ExpenseRows.Count == 0)
                return "no expense lines and no offer to copy them";

            // The Review step: the sheet tab, and Siguiente swapped for "Terminar".
            wizard.GoToStepCommand.Execute(wizard.Steps[4]);
            if (!editor.IsSheetTab)
                return "the Review step did not show the sheet tab";
            if (!await WaitUntilAsync(() =>
                    page.WizardFinish.Visibility == Visibility.Visible
                    && page.WizardNext.Visibility == Visibility.Collapsed))
                return "the review step does not swap Siguiente for Terminar";
            await wizard.FinishCommand.ExecuteAsync(null);
            if (!await WaitUntilAsync(() =>
                    vm.Wizard is null && vm.Editor is not null
                    && (vm.Editor.OpenSheetId is not null) == (draftId is not null)
                    && vm.Editor.OpenSheetId.GetValueOrDefault() == draftId.GetValueOrDefault()))
                return "Terminar did not leave the same sheet open in the plain editor";
            if (page.Editor.Visibility != Visibility.Visible)
                return "the plain editor is not visible after Terminar";

            // Back to the list.
            vm.Editor!.CloseCommand.Execute(null);
            if (!await WaitUntilAsync(() => !vm.IsEditingSheet))
                return "closing the editor did not go back to the list";

            // The same guide over an EXISTING sheet: same steps, and closing goes
            // back to the list.
            var existing = vm.Rows.FirstOrDefault(r => r.Sheet.Id == inserted.Id);
            if (existing is null)
                return "the temporary sheet is not in the list";
            await vm.ReviewSheetGuidedCommand.ExecuteAsync(existing);
            if (!await WaitUntilAsync(() => vm.Wizard is not null && vm.Wizard.Editor is not null
                    && ReferenceEquals(vm.Wizard.Editor, vm.Editor)))
                return "\"Revisar paso a paso\" did not wrap the sheet's editor in the guide";
            var review = vm.Wizard!;
            if (!review.IsMaterial || !review.Steps[0].IsReachable)
                return "the review guide does not start on Material with Datos reachable";
            review.GoToStepCommand.Execute(review.Steps[4]);
            if (!review.IsReview)
                return "the review guide did not reach the Review step";
            review.CloseCommand.Execute(null);
            if (!await WaitUntilAsync(() => vm.Wizard is null && !vm.IsEditingSheet))
                return "closing the review guide did not go back to the list";

            return null;
        }
        finally
        {
            // Every run removes the draft it made, as found in the database.
            if (draftId is { } id)
            {
                var draft = await sheetRepo.GetByIdAsync(id);
                if (draft is not null)
                    await CleanUpTempSheetAsync(sheetRepo, draft);
            }
            await CleanUpTempSheetAsync(sheetRepo, inserted);
            repoScope?.Dispose();
            navigation?.ClearFrame();
            window?.Close();
        }
    }

    /// <summary>Appends an unhandled exception to the progress file beside the executable.</summary>
    public static void RecordUnhandledException(Exception exception)
    {
        try
        {
            File.AppendAllText(Path.Combine(AppContext.BaseDirectory, ProgressFileName),
                Environment.NewLine + "unhandled " + exception?.ToString());
        }
        catch (IOException)
        {
        }
    }

    /// <summary>Whether the command line asks for the self-test.</summary>
    public static bool IsRequested(IEnumerable<string> commandLine)
    {
        return commandLine != null
            && commandLine.Any(a => string.Equals(a, Switch, StringComparison.OrdinalIgnoreCase));
    }
}

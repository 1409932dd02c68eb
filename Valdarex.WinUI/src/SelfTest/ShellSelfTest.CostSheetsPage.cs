/*
 * These self-test checks drive the cost-sheets page and editor against temporary sheets written to
 * the real database, and collect automation ids from a visual tree. The page-level checks get a
 * mounted page from a helper that returns a tuple: window, page, navigation service, repository
 * scope, repository, inserted sheet and an error message. Each check returns null on success or a
 * message naming the first failed expectation. Every check's finally block runs the same teardown
 * in the same order: soft-delete the temporary sheet through the repository first, then dispose
 * the scope that repository came from, clear the navigation frame and close the window. The draft
 * check builds its own sheet and editor. It is run, together with one more check, through a
 * callback supplied by the caller.
 */
using System.Diagnostics;
using System.Linq;
using Valdarex.WinUI.Views;
using Valdarex.WinUI.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Valdarex.Ui.Core.Mvvm;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Views;
using Valdarex.Ui.Core.Views.CostSheets;
using Microsoft.EntityFrameworkCore;
using Valdarex.Catalog.Abstractions;
using Valdarex.Finance.Abstractions;
using Valdarex.Inventory.Abstractions;
using Valdarex.POS.Abstractions;
using Valdarex.Purchasing.Abstractions;
using Valdarex.Recipes.Abstractions;
using Valdarex.Recipes.Enums;
using Valdarex.WinUI.Navigation;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Valdarex.Ui.Core.Mvvm;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Windows.Graphics;

namespace Valdarex.WinUI.SelfTest;

public static partial class ShellSelfTest
{
    /// <summary>
    /// Archives the temporary sheet through a second view model, then finds it under the archived
    /// filter, flagged and dated. It then restores the sheet and checks that it left that filter
    /// and is again returned by id.
    /// </summary>
    private static async Task<string?> CostSheetsArchiveAndRestoreAsync(IServiceProvider services)
    {
        // The first element, the page, is discarded. This check drives its own view model instead
        // of the page's.
        var (window, _, navigation, repoScope, sheetRepo, inserted, error) = await MountRealCostSheetsPageWithTempSheetAsync(services);
        try
        {
            if (error is not null)
            {
                return error;
            }

            var sp = repoScope!.ServiceProvider;
            // A fresh view model is built from the mount's scope, with AlwaysConfirm() as the
            // extra constructor argument. The page's list is left untouched while archiving runs
            // here.
            var vm = ActivatorUtilities.CreateInstance<CostSheetsViewModel>(sp, AlwaysConfirm());
            await vm.InitializeAsync();

            // Narrow the normal list to just this check's own row, so archiving it is unambiguous.
            vm.SearchText = inserted.Name;
            // The search text narrows the list to the temporary sheet's name. The wait then gives
            // the filtered query up to 2 to return that row.
            if (!await WaitUntilAsync(() => vm.Rows.Any(r => r.Sheet.Id == inserted.Id), 2))
            {
                return "the temp sheet is not in the normal list of a fresh view model";
            }

            // --- Archive it: it must leave Fichas de costo's own normal list ... ---
            var liveRow = vm.Rows.First(r => r.Sheet.Id == inserted.Id);
            // Archiving runs to completion before the row is looked for again. That is why the
            // list is checked right away without a wait.
            await vm.ArchiveSheetCommand.ExecuteAsync(liveRow);
            if (vm.Rows.Any(r => r.Sheet.Id == inserted.Id))
            {
                return "archiving did not take the row out of the list";
            }

            // --- ... and show up again under the new Archivadas filter, flagged and dated ---
            vm.SelectedFilter = vm.FilterOptions.First(o => o.Value == "archived");
            if (!await WaitUntilAsync(() => vm.Rows.Any(r => r.Sheet.Id == inserted.Id), 2))
            {
                return "the archived sheet is not under the Archivadas filter";
            }

            var archivedRow = vm.Rows.First(r => r.Sheet.Id == inserted.Id);
            // An archived row must be flagged as archived and must show a non-empty updated-column
            // text.
            if (!archivedRow.IsArchived || archivedRow.UpdatedColumnText.Length == 0)
            {
                return "the archived row is not flagged or has no archive date";
            }

            // --- Restore: back to the normal filters ---
            await vm.RestoreSheetCommand.ExecuteAsync(archivedRow);
            if (vm.Rows.Any(r => r.Sheet.Id == inserted.Id))
            {
                return "restoring did not take the row out of Archivadas";
            }

            var byId = await sheetRepo.GetByIdAsync(inserted.Id);
            if (byId is null)
            {
                return "the restored sheet is not back for the normal queries";
            }

            return null;
        }
        finally
        {
            // Leave the data clean, whatever happened above — restore first, in case the sheet
            // was left archived, then soft-delete it.
            if (inserted is not null)
            {
                // The sheet is restored whenever it was inserted, even if the check passed. A
                // sheet left archived by a failure is thus back in the normal state before the
                // soft delete below.
                await sheetRepo.RestoreAsync(inserted.Id);
            }
            await CleanUpTempSheetAsync(sheetRepo, inserted);
            repoScope?.Dispose();
            navigation?.ClearFrame();
            window?.Close();
        }
    }

    /// <summary>
    /// Soft-deletes a sheet by re-reading it from the repository and saving it with DeletedAt set
    /// to the current UTC time. A null sheet, or one the repository no longer returns by id, is
    /// left alone. The instance passed in is not modified; only the re-read copy is.
    /// </summary>
    private static async Task CleanUpTempSheetAsync(ICostSheetRepository sheetRepo, Valdarex.Recipes.Entities.CostSheet? sheet)
    {
        if (sheet is null)
        {
            return;
        }

        var found = await sheetRepo.GetByIdAsync(sheet.Id);
        if (found is not null)
        {
            found.DeletedAt = DateTime.UtcNow;
            await sheetRepo.SaveAsync(found);
        }
    }

    /// <summary>
    /// Mounts the real Fichas de costo page against a real, temporary ficha written to the real
    /// database and reports whether it rendered; the temporary ficha is soft-deleted afterwards.
    /// </summary>
    private static async Task<string?> CostSheetsPageShowsRealRowsAsync(IServiceProvider services)
    {
        var (window, _, navigation, repoScope, sheetRepo, inserted, error) = await MountRealCostSheetsPageWithTempSheetAsync(services);
        try
        {
            // The whole check is whether mounting succeeded. The mount helper's error, or null, is
            // the result, and cleanup still runs in finally.
            return error;
        }
        finally
        {
            await CleanUpTempSheetAsync(sheetRepo, inserted);
            repoScope?.Dispose();
            navigation?.ClearFrame();
            window?.Close();
        }
    }

    /// <summary>
    /// Checks that the per-row <see cref="RowActionButtons"/> on the mounted Fichas de costo page
    /// are wired to the page's own view model and to its edit command.
    /// </summary>
    private static async Task<string?> CostSheetsRowActionsReachTheMountedRowAsync(IServiceProvider services)
    {
        var (window, page, navigation, repoScope, sheetRepo, inserted, error) = await MountRealCostSheetsPageWithTempSheetAsync(services);
        try
        {
            if (error is not null)
            {
                return error;
            }

            // Skip the page's ArchivedActions panel — this check's own sheet is a normal, unarchived one.
            var rail = FindDescendants<RowActionButtons>(page!).FirstOrDefault(r => r.Name != "ArchivedActions");
            if (rail is null)
            {
                return "no descendant RowActionButtons was found once Fichas de costo had a row to render";
            }

            if (rail.Page is null)
            {
                return "RowActionButtons.Page is null on the mounted control — Table_RowElementPrepared never wired it, so every item in \"⋯\" (Imprimir/Duplicar/Desvincular) would be dead";
            }

            // Both properties are compared by reference. A Page or EditCommand that is set but
            // points at another view model instance still fails.
            if (!ReferenceEquals(rail.Page, page!.ViewModel))
            {
                return "RowActionButtons.Page is set, but it is not the same instance as the mounted CostSheetsViewModel";
            }

            if (rail.EditCommand is null)
            {
                return "RowActionButtons.EditCommand is null on the mounted control — the pencil button would have nothing to run, the same shape of gap Productos' own pencil button had before its fix";
            }

            if (!ReferenceEquals(rail.EditCommand, page.ViewModel!.EditSheetCommand))
            {
                return "RowActionButtons.EditCommand is set, but it is not the same instance as CostSheetsViewModel.EditSheetCommand";
            }

            return null;
        }
        finally
        {
            await CleanUpTempSheetAsync(sheetRepo, inserted);
            repoScope?.Dispose();
            navigation?.ClearFrame();
            window?.Close();
        }
    }

    /// <summary>
    /// Writes a real, temporary ficha with one line, mounts the real <see cref="CostSheetsPage"/> in an
    /// off-screen window, opens the ficha in its embedded editor and waits until the editor has loaded
    /// and laid out. Returns the line's description and an error message when any step fails.
    /// </summary>
    private static async Task<(Window? Window, CostSheetsPage? Page, WinUiNavigationService? Navigation, IServiceScope? RepoScope, ICostSheetRepository? SheetRepo, Valdarex.Recipes.Entities.CostSheet? Inserted, CostSheetEditorViewModel? Editor, string LineDescription, string? Error)> MountRealCostSheetsEditorWithTempSheetAndLineAsync(IServiceProvider services)
    {
        // The scope is created without a using statement because ownership passes to the caller
        // through the returned tuple. It is disposed here only when the base currency is missing
        // and nothing else has been created yet.
        RestoreSessionIfNeeded(services);
        var repoScope = services.CreateScope();
        var sp = repoScope.ServiceProvider;
        var session = sp.GetRequiredService<ISessionService>();
        var orgId = session.OrganizationId;
        // Without a base currency for the session's organization, nothing is written. All the
        // object slots come back null with an empty line description, so the caller's teardown has
        // nothing to undo.
        var currency = await sp.GetRequiredService<ICurrencyRepository>().GetBaseAsync(orgId);
        if (currency is null)
        {
            repoScope.Dispose();
            return (null, null, null, null, null, null, null, string.Empty, "the real database has no base currency configured — cannot record a real ficha de costo to measure this against");
        }

        var sheetRepo = sp.GetRequiredService<ICostSheetRepository>();
        // Guid-stamped name and description make both unique. The search below then matches only
        // this sheet, and its line can be found by exact text.
        var uniqueName = $"E38 self-test — Paso 6b {Guid.NewGuid():N}";
        var lineDescription = $"E38 self-test line {Guid.NewGuid():N}";

        // The sheet's total of 5 matches its single sundry line, which has a total of 5 and a
        // yield of 1. The line points back to the sheet through its id, which is read from the
        // entity before saving.
        var inserted = new Valdarex.Recipes.Entities.CostSheet
        {
            OrganizationId = orgId,
            Name = uniqueName,
            BaseCurrencyId = currency.Id,
            TotalCost = 5m
        };
        inserted.Lines.Add(new Valdarex.Recipes.Entities.CostSheetLine
        {
            CostSheetId = inserted.Id,
            Type = CostSheetLineType.Sundry,
            Description = lineDescription,
            TotalCost = 5m,
            CurrencyId = currency.Id,
            Yield = 1m,
            SortOrder = 0
        });
        await sheetRepo.SaveAsync(inserted);

        // The navigation service comes from the root provider, not the scope. It is pointed at
        // this window's own frame and cleared again by the caller's teardown.
        var navigation = services.GetRequiredService<WinUiNavigationService>();
        var host = new Frame();
        var window = new Window { Content = host };
        // The window is moved to -8000, -8000 before it is activated. It then lays out and renders
        // without appearing on screen.
        window.AppWindow.Move(new PointInt32(-8000, -8000));
        window.Activate();
        navigation.SetFrame(new FrameNavigationTarget(host));
        navigation.NavigateTo<CostSheetsViewModel>();
        // Navigation must put a CostSheetsPage in the frame. Every failure from here on still
        // returns the window, navigation, scope, repository and sheet, so the caller can tear them
        // all down.
        if (host.Content is not CostSheetsPage page)
        {
            return (window, null, navigation, repoScope, sheetRepo, inserted, null, lineDescription, "navigating to CostSheetsViewModel did not produce a CostSheetsPage");
        }

        // The page's own first load has settled only when its view model exists, its sort options
        // are filled and it is no longer loading. Searching before that could race with that load.
        if (!await WaitUntilAsync(() => page.ViewModel is not null && page.ViewModel.SortOptions.Count > 0 && !page.ViewModel.IsLoading, 2))
        {
            return (window, page, navigation, repoScope, sheetRepo, inserted, null, lineDescription, "CostSheetsViewModel's own initial InitializeAsync() never settled (SortOptions never populated, or IsLoading never went back to false)");
        }

        // Narrow the page's own real list to just this check's own row, so finding it is unambiguous.
        page.ViewModel.SearchText = uniqueName;
        if (!await WaitUntilAsync(() => page.ViewModel.Rows.Any(r => r.Sheet.Id == inserted.Id), 2))
        {
            return (window, page, navigation, repoScope, sheetRepo, inserted, null, lineDescription, "the ficha this check just wrote through ICostSheetRepository never showed up on the mounted Fichas de costo list — either CostSheetsPage never called InitializeAsync, or the SearchText filter never reached the real query");
        }

        // Single throws if the search matched more than one row. The unique name is what keeps
        // this to exactly one.
        var row = page.ViewModel.Rows.Single(r => r.Sheet.Id == inserted.Id);
        if (!page.ViewModel.EditSheetCommand.CanExecute(row))
        {
            return (window, page, navigation, repoScope, sheetRepo, inserted, null, lineDescription, "EditSheetCommand.CanExecute is false for a real ficha");
        }

        // The edit command runs to completion first. The wait then checks that the page switched
        // into editing mode.
        await page.ViewModel.EditSheetCommand.ExecuteAsync(row);
        if (!await WaitUntilAsync(() => page.ViewModel.IsEditingSheet, 2))
        {
            return (window, page, navigation, repoScope, sheetRepo, inserted, null, lineDescription, "CostSheetsViewModel.IsEditingSheet never turned true after EditSheetCommand ran");
        }

        var editor = page.ViewModel.Editor;
        if (editor is null)
        {
            return (window, page, navigation, repoScope, sheetRepo, inserted, null, lineDescription, "IsEditingSheet is true but CostSheetsViewModel.Editor is null");
        }

        // The editor may finish loading its sheet after the page reports editing, so the wait
        // covers that gap.
        if (!await WaitUntilAsync(() => !editor.IsLoading, 2))
        {
            return (window, page, navigation, repoScope, sheetRepo, inserted, editor, lineDescription, "the editor's own InitializeForSheetAsync never settled (IsLoading never went back to false)");
        }

        // A XamlRoot and at least one visual child show that the embedded editor view is in the
        // live tree with its template applied. Without this, the later text checks could pass or
        // fail against an empty control.
        if (!await WaitUntilAsync(() => page.Editor.XamlRoot is not null && VisualTreeHelper.GetChildrenCount(page.Editor) > 0, 2))
        {
            return (window, page, navigation, repoScope, sheetRepo, inserted, editor, lineDescription, "the embedded CostSheetEditorView never laid out — no template was ever applied, so this check would otherwise pass for the wrong reason");
        }

        return (window, page, navigation, repoScope, sheetRepo, inserted, editor, lineDescription, null);
    }

    /// <summary>
    /// Checks that the mounted cost sheet editor paints the real ficha's name, total and line.
    /// </summary>
    private static async Task<string?> CostSheetsEditorShowsRealSheetDataAsync(IServiceProvider services)
    {
        var (window, page, navigation, repoScope, sheetRepo, inserted, editor, lineDescription, error) = await MountRealCostSheetsEditorWithTempSheetAndLineAsync(services);
        try
        {
            if (error is not null)
            {
                return error;
            }

            // The rendered editor must be bound to the very editor view model the page holds.
            if (!ReferenceEquals(page!.Editor!.DataContext, editor))
            {
                return "the mounted CostSheetEditorView's own DataContext is not the same instance as CostSheetsViewModel.Editor — the x:Bind wiring in CostSheetsPage.xaml never reached the real, rendered control";
            }

            if (page.Editor.NameBlock.Text != inserted!.Name)
            {
                return $"the mounted editor's own NameBlock reads \"{page.Editor.NameBlock.Text}\", not the real " +
                       $"ficha's own Name (\"{inserted.Name}\") — the editor is not painting the real, mounted data";
            }

            // An em dash in TotalCostText means the total was never calculated from the inserted
            // line.
            if (editor!.TotalCostText == "—")
            {
                return "the editor's own TotalCostText never recalculated off the real line this check inserted (stayed at the \"no lines yet\" placeholder)";
            }

            // Switch to the expenses tab (the line is an expense), then wait for a visible TextBlock inside the editor showing
            // the real line's description.
            editor.CurrentTab = CostSheetTab.Expenses;
            if (!await WaitUntilAsync(() => FindDescendants<TextBlock>(page.Editor)
                .Any(t => t.Text == lineDescription && EffectivelyVisible(t, page.Editor)), 2))
            {
                return "no rendered TextBlock inside the mounted editor shows the real line's own Description — the lines table never painted the real data";
            }

            return null;
        }
        finally
        {
            await CleanUpTempSheetAsync(sheetRepo, inserted);
            repoScope?.Dispose();
            navigation?.ClearFrame();
            window?.Close();
        }
    }

    /// <summary>
    /// Save persists a draft against the real database and leaves the published version alone;
    /// Publish makes the draft the next version.
    /// </summary>
    private static async Task<string?> SaveKeepsADraftAndPublishMakesTheVersionAsync(IServiceProvider services)
    {
        RestoreSessionIfNeeded(services);

        using var scope = services.CreateScope();
        var sp = scope.ServiceProvider;
        var orgId = sp.GetRequiredService<ISessionService>().OrganizationId;

        // ------------------------------------------------------------------
        // Self-test: Save persists a draft against a real database, Publish versions it.
        //
        // It drives CostSheetEditorViewModel on a temporary sheet named with a unique stamp,
        // and afterwards sweeps every sheet carrying that stamp.
        // ------------------------------------------------------------------
        var currency = await sp.GetRequiredService<ICurrencyRepository>().GetBaseAsync(orgId);
        if (currency is null)
        {
            return "the database has no base currency configured";
        }
        var costSheets = sp.GetRequiredService<ICostSheetRepository>();
        var stamp = $"E51 self-test {Guid.NewGuid():N}";
        // The sheet starts as published version 1 and current, with margin 30 and monthly volume
        // 900. Save must leave this version as it is, and Publish must supersede it.
        var sheet = new Valdarex.Recipes.Entities.CostSheet
        {
            OrganizationId = orgId,
            Name = stamp,
            BaseCurrencyId = currency.Id,
            MarginPercent = 30m,
            MonthlyVolume = 900m,
            // The published version 1 that Save must leave alone and Publish must follow.
            VersionNumber = 1, IsCurrent = true, Status = CostSheetStatus.Published, PublishedAt = DateTime.UtcNow,
        };
        // The ingredient is 2 units at 5, and the labor line is 1 worker at 10 per hour for 0.1
        // hours. Each line has Normalize called on it before being added. The rent line has a
        // total of 900, a yield of 900 and a unit cost of 1.
        var keepIngredient = new Valdarex.Recipes.Entities.CostSheetLine
        {
            CostSheetId = sheet.Id,
            Type = CostSheetLineType.Ingredient,
            Description = "Insumo",
            CurrencyId = currency.Id,
            Quantity = 2m,
            UnitPrice = 5m,
            SortOrder = 0,
        };
        keepIngredient.Normalize();
        var keepElaboration = new Valdarex.Recipes.Entities.CostSheetLine
        {
            CostSheetId = sheet.Id,
            Type = CostSheetLineType.Labor,
            Description = "Elaboracion",
            CurrencyId = currency.Id,
            Workers = 1m,
            HourlyWage = 10m,
            TimeNormHours = 0.1m,
            SortOrder = 1,
        };
        keepElaboration.Normalize();
        sheet.Lines.Add(keepIngredient);
        sheet.Lines.Add(keepElaboration);
        sheet.Lines.Add(new Valdarex.Recipes.Entities.CostSheetLine
        {
            CostSheetId = sheet.Id,
            Type = CostSheetLineType.Rent,
            Description = "Arrendamiento",
            CurrencyId = currency.Id,
            TotalCost = 900m,
            Yield = 900m,
            UnitCostInLineCurrency = 1m,
            SortOrder = 2,
        });
        await costSheets.SaveAsync(sheet);

        // The window starts parked off-screen and is activated there so the editor lays out.
        var vm = ActivatorUtilities.CreateInstance<CostSheetEditorViewModel>(sp);
        var view = new CostSheetEditorView { DataContext = vm };
        var window = new Window { Content = view };

        try
        {
            await vm.InitializeForSheetAsync(sheet.Id);
            await vm.WhenIdleAsync();
            // The sheet is meant to be complete. Any reported gap fails the check with the texts
            // of the items still missing.
            if (vm.MissingCount != 0)
            {
                return "the complete test sheet still reports gaps: " +
                       string.Join(" | ", vm.Missing.Where(m => m.IsMissing).Select(m => m.Text));
            }

            window.AppWindow.Move(new PointInt32(-8000, -8000));
            window.Activate();
            if (!await WaitUntilAsync(() => view.ActualHeight > 0, seconds: 2))
            {
                return "the editor never laid out";
            }

            // The first recipe row's price changes from the stored 5 to 6. The saved draft then
            // differs from published version 1, which must still read 5 afterwards.
            vm.RecipeRows[0].UnitPriceInput = "6";
            await vm.WhenIdleAsync();
            await vm.SaveCommand.ExecuteAsync(null);
            await vm.WhenIdleAsync();

            // Save must produce a separate draft of the sheet, with draft status, not current and
            // version 0. The published row must keep version 1 and stay current.
            var draft = await costSheets.GetDraftAsync(null, sheet.Id);
            if (draft is null)
            {
                return "Save did not leave a draft of the sheet";
            }
            if (draft.Status != CostSheetStatus.Draft || draft.IsCurrent || draft.VersionNumber != 0)
            {
                return "the draft is not a draft (status, current or version number are wrong)";
            }
            var untouched = await costSheets.GetByIdAsync(sheet.Id);
            if (untouched is null || !untouched.IsCurrent || untouched.VersionNumber != 1)
            {
                return "Save touched the published version";
            }
            if (untouched.Lines.First(l => l.Type == CostSheetLineType.Ingredient).UnitPrice != 5m)
            {
                return "Save changed the published version's line instead of the draft's";
            }
            // Both the view model flag and the mounted draft strip must show that the draft
            // differs from the published version.
            if (!await WaitUntilAsync(() => vm.HasUnpublishedChanges, seconds: 2))
            {
                return "the draft differs from the published version and the page does not say so";
            }
            if (!await WaitUntilAsync(() => view.DraftStrip.Visibility == Visibility.Visible, seconds: 2))
            {
                return "the strip \"difiere de la versión\" is not visible on the mounted editor";
            }

            await vm.PublishCommand.ExecuteAsync(null);

            // The current-sheets query is narrowed by the stamp. SingleOrDefault returns null if
            // nothing matches and throws if more than one matches. The one sheet found must be
            // version 2, published, with PublishedAt set.
            var page = await costSheets.GetCurrentPageAsync(orgId, 0, 20, stamp);
            // Exactly one sheet per name, and it carries the published version.
            var versions = page.Items.SingleOrDefault();
            if (versions is null || versions.VersionNumber != 2 ||
                versions.Status != CostSheetStatus.Published || versions.PublishedAt is null)
            {
                return "Publish did not leave version 2 as the published sheet";
            }
            // After publishing, no draft may remain for the new version, and the original
            // version-1 row must no longer be current.
            if ((await costSheets.GetDraftAsync(null, versions.Id)) is not null ||
                (await costSheets.GetByIdAsync(sheet.Id))?.IsCurrent == true)
            {
                return "after Publish there is still a draft, or version 1 is still current";
            }
            return null;
        }
        finally
        {
            // Cleanup sweeps every current sheet matching the stamp, up to 50, plus any stray
            // draft and the original sheet. Each cleanup re-reads by id first, so a row reached
            // twice is simply handled again.
            window.Close();
            vm.Dispose();

            foreach (var row in (await costSheets.GetCurrentPageAsync(orgId, 0, 50, stamp)).Items)
            {
                await CleanUpTempSheetAsync(costSheets, row);
            }
            var stray = await costSheets.GetDraftAsync(null, sheet.Id);
            if (stray is not null)
            {
                await CleanUpTempSheetAsync(costSheets, stray);
            }
            await CleanUpTempSheetAsync(costSheets, sheet);
        }
    }

    /// <summary>
    /// Runs the cost sheet draft checks through <paramref name="checkAsync"/>.
    /// </summary>
    private static async Task AddCostSheetDraftChecksAsync(Func<string, Func<Task<string?>>, Task> checkAsync, IServiceProvider services)
    {
        // The two checks run one after the other. Each name and factory is handed to the callback,
        // which decides how to run and record the check.
        await checkAsync("costsheets.save-keeps-a-draft-and-publish-makes-the-version", () => SaveKeepsADraftAndPublishMakesTheVersionAsync(services));
        await checkAsync("costsheets.empty-labor-and-expenses-are-flagged", () => EmptyLaborAndExpensesAreFlaggedAsync(services));
    }


    /// <summary>
    /// Walks the visual tree depth-first and appends each non-empty AutomationId in tree order,
    /// keeping duplicates. The root node's own id is not read, only those of its descendants.
    /// Recursion continues through children that are not FrameworkElements, so their descendants
    /// are still visited.
    /// </summary>
    private static void CollectAutomationIds(DependencyObject node, List<string> ids)
    {
        var childCount = VisualTreeHelper.GetChildrenCount(node);
        for (var i = 0; i < childCount; i++)
        {
            var child = VisualTreeHelper.GetChild(node, i);

            if (child is FrameworkElement element)
            {
                var id = AutomationProperties.GetAutomationId(element);
                if (!string.IsNullOrEmpty(id))
                {
                    ids.Add(id);
                }
            }

            CollectAutomationIds(child, ids);
        }
    }
}

/*
 * Self-tests for cost sheets that use other sheets as components, plus helpers for the cost sheet
 * list checks, each returning null on success or the first failing step's message. The two
 * component tests write sheets straight through ICostSheetRepository inside a service scope. They
 * then drive a CostSheetEditorViewModel created from that same scope, so the repository and the
 * ViewModel work on one set of services, and they re-read the stored results. AlwaysConfirm
 * supplies a DispatchProxy dialog service that answers yes, for ViewModels that ask before acting.
 * AddCostSheetsChecksAsync runs the cost sheet checks one after another through a caller-supplied
 * runner. MountRealCostSheetsPageWithTempSheetAsync inserts a temporary sheet, hosts the real
 * CostSheetsPage in an off-screen window and hands everything it opened back to the caller.
 */
using System.Reflection;
using Valdarex.Auth.Abstractions;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Entities;
using Valdarex.Licensing;
using Valdarex.Purchasing.Abstractions;
using Valdarex.Purchasing.Entities;
using Valdarex.Ui.Core.Services;
using Valdarex.Audit;
using Valdarex.Finance.Abstractions;
using Valdarex.Recipes;
using Valdarex.Recipes.Abstractions;
using Valdarex.Recipes.Entities;
using Valdarex.Recipes.Enums;
using Valdarex.Sync;
using Valdarex.Ui.Core.Views;
using Valdarex.Ui.Core.Views.CostSheets;
using Valdarex.WinUI.Navigation;
using Valdarex.WinUI.Shell;
using Valdarex.WinUI.Views;
using global::Windows.Graphics;
using global::Windows.Graphics.Imaging;
using global::Windows.Storage;
using global::Windows.Storage.Pickers;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using WinRT.Interop;

namespace Valdarex.WinUI.SelfTest;

public static partial class ShellSelfTest
{
    /// <summary>
    /// Seeds a published two-line base sheet and derives a new sheet from it through the editor.
    /// Next it publishes a second base version and, on the reopened derived sheet, exercises the
    /// review notice, Update, Quitar and Restaurar in that order, since each step depends on the
    /// state left by the one before.
    /// </summary>
    private static async Task<string?> BaseSheetIsAnIngredientAsync(IServiceProvider services)
    {
        RestoreSessionIfNeeded(services);

        // Disposed when the method returns. Both ViewModels below are created from this scope's
        // provider, so they share its services with the repositories used here.
        using var repoScope = services.CreateScope();
        var sp = repoScope.ServiceProvider;
        var session = sp.GetRequiredService<ISessionService>();
        var orgId = session.OrganizationId;
        var currencyRepo = sp.GetRequiredService<ICurrencyRepository>();
        var baseCurrency = await currencyRepo.GetBaseAsync(orgId);
        if (baseCurrency is null)
        {
            return "the database has no base currency configured";
        }

        var sheetRepo = sp.GetRequiredService<ICostSheetRepository>();
        // The GUID in "N" format (32 hex digits, no hyphens) makes the name unique to this run, so
        // the picker lookup by name below cannot match a sheet left by an earlier run.
        var baseName = $"Base self-test {Guid.NewGuid():N}";
        // Stored as published, current and version 1, the state in which the new sheet's material
        // picker is expected to offer it as a component.
        var basic = new CostSheet
        {
            OrganizationId = orgId, Name = baseName, BaseCurrencyId = baseCurrency.Id,
            MarginPercent = 30m, MonthlyVolume = 900m,
            VersionNumber = 1, IsCurrent = true, Status = CostSheetStatus.Published, PublishedAt = DateTime.UtcNow,
        };
        // Both lines are normalized before being added and saved; the derived sheet is later
        // expected to show the material line as an inherited "Cafe" row and the labor line as
        // exactly one inherited salary row.
        var coffee = new CostSheetLine
        {
            CostSheetId = basic.Id, Type = CostSheetLineType.Material, Description = "Cafe",
            CurrencyId = baseCurrency.Id, Quantity = 2m, UnitPrice = 5m, SortOrder = 0,
        };
        coffee.Normalize();
        var wage = new CostSheetLine
        {
            CostSheetId = basic.Id, Type = CostSheetLineType.Labor, Description = "Dependiente",
            CurrencyId = baseCurrency.Id, Workers = 1m, HourlyWage = 60m,
            TimeNormHours = 0.05m, SortOrder = 1,
        };
        wage.Normalize();
        basic.Lines.Add(coffee);
        basic.Lines.Add(wage);
        await sheetRepo.SaveAsync(basic);

        var vm = ActivatorUtilities.CreateInstance<CostSheetEditorViewModel>(sp);
        await vm.InitializeForNewStandaloneAsync();
        vm.Name = $"Derivada self-test {Guid.NewGuid():N}";

        // IsSheetOnly narrows the picker options to those that stand for whole sheets; the match
        // is then by the unique name given above.
        var baseOption = vm.Materials.FirstOrDefault(m => m.IsSheetOnly && m.Name == baseName);
        if (baseOption is null)
        {
            return "the published sheet was not offered by the material picker";
        }
        // A greyed option would not be selectable, so the reason the picker gives is returned as
        // the failure.
        if (baseOption.IsDisabled)
        {
            return $"the base sheet was offered greyed: {baseOption.DisabledReason}";
        }

        vm.NewMaterial = baseOption;
        // Assigning NewMaterial adds the component without blocking; this polls every 10 ms up to
        // 300 times (about 3 s) for a component line, then waits for the ViewModel to go idle. If
        // none appears, the next check reports it.
        for (var i = 0; i < 300 && !vm.Lines.Any(l => l.IsComponent); i++)
        {
            await Task.Delay(10);
        }
        await vm.WhenIdleAsync();

        if (vm.RecipeRows.FirstOrDefault(r => r.IsComponent) is null)
        {
            return "adding the base sheet did not make a component row";
        }
        if (!vm.RecipeTableRows.Any(r => r.IsInherited && r.Description.Contains("Cafe", StringComparison.Ordinal)))
        {
            return "the inputs of the base are not grey rows under the component row of the Material table";
        }
        // The base has a single labor line, so exactly one inherited row must appear in the salary
        // table, neither zero nor a duplicate.
        if (vm.LaborTableRows.Count(r => r.IsInherited) != 1)
        {
            return $"the salary the base brings should be one row of the Salario table, found {vm.LaborTableRows.Count(r => r.IsInherited)}";
        }

        await vm.SaveCommand.ExecuteAsync(null);
        // Reads page 0 with int.MaxValue as the page size and the name as the filter, then keeps
        // only an exact name match.
        var page = await sheetRepo.GetCurrentPageAsync(orgId, 0, int.MaxValue, vm.Name);
        var saved = page.Items.FirstOrDefault(s => s.Name == vm.Name);
        if (saved is null)
        {
            return "the derived sheet was not saved";
        }

        // Builds version 2 from the base and publishes it. Both the old and the new record are
        // saved, so the reopened derived sheet still points at version 1 while a newer one exists.
        var next = CostSheetVersioning.StartDraft(basic);
        CostSheetVersioning.Publish(next, basic, DateTime.UtcNow, new Dictionary<Guid, decimal>(), null, null);
        await sheetRepo.SaveAsync(basic);
        await sheetRepo.SaveAsync(next);

        var reopened = ActivatorUtilities.CreateInstance<CostSheetEditorViewModel>(sp);
        await reopened.InitializeForSheetAsync(saved.Id);
        await reopened.WhenIdleAsync();

        // The review notice must carry an action; its ActionCommand is the Update button that is
        // executed next.
        var newer = reopened.Missing.FirstOrDefault(m => m.IsReview && m.HasAction);
        if (newer is null)
        {
            return "a newer version of the base did not raise the review notice with its Update button";
        }

        newer.ActionCommand!.Execute(newer);
        await reopened.WhenIdleAsync();
        // After Update, the component line must reference the newly published version's Id rather
        // than the one it was built on.
        if (reopened.RecipeRows.First(r => r.IsComponent).ComponentSheetId != next.Id)
        {
            return "Update did not point the line at the newest version";
        }

        var worker = reopened.LaborTableRows.FirstOrDefault(r => r.IsInherited);
        // The property pattern fails when the row or its Part is null, when either flag is false,
        // or when AdoptCommand is missing.
        if (worker?.Part is not { CanRemove: true, CanAdopt: true, AdoptCommand: not null })
        {
            return "the inherited worker does not offer Quitar and Modificar";
        }
        // Row "2" of the official result rows is captured before Quitar; both the removal and the
        // restore are judged against this exact text.
        var salaryBefore = reopened.OfficialRows.First(r => r.Number == "2").NewText;

        worker.Part.RemoveCommand!.Execute(null);
        await reopened.WhenIdleAsync();
        // A removed inherited worker stays listed but marked excluded, and the ViewModel must no
        // longer count any salary coming from the component.
        if (reopened.LaborTableRows.Single(r => r.IsInherited).Part is not { IsExcluded: true }
            || reopened.HasActiveComponentSalary)
        {
            return "Quitar did not remove the inherited worker";
        }
        if (reopened.OfficialRows.First(r => r.Number == "2").NewText == salaryBefore)
        {
            return "Quitar did not change row 2";
        }

        var removed = reopened.LaborTableRows.Single(r => r.IsInherited);
        if (removed.Part is not { CanRestore: true })
        {
            return "a removed inherited line does not offer Restaurar";
        }
        removed.Part.RestoreCommand!.Execute(null);
        await reopened.WhenIdleAsync();
        // Restaurar must bring row 2 back to exactly the text it had before Quitar, not just
        // change it again.
        return reopened.OfficialRows.First(r => r.Number == "2").NewText == salaryBefore
            ? null
            : "Restaurar did not bring row 2 back";
    }

    /// <summary>
    /// Saves an unpublished complement draft, uses it in a new sheet and publishes that sheet. It
    /// then checks that the complement was stored as published version 1 and that its own editor
    /// shows it as a complement with no Publish button.
    /// </summary>
    private static async Task<string?> ComplementIsFrozenByItsUserAsync(IServiceProvider services)
    {
        RestoreSessionIfNeeded(services);

        using var repoScope = services.CreateScope();
        var sp = repoScope.ServiceProvider;
        var session = sp.GetRequiredService<ISessionService>();
        var orgId = session.OrganizationId;
        var currencyRepo = sp.GetRequiredService<ICurrencyRepository>();
        var baseCurrency = await currencyRepo.GetBaseAsync(orgId);
        if (baseCurrency is null)
        {
            return "the database has no base currency configured";
        }

        var sheetRepo = sp.GetRequiredService<ICostSheetRepository>();
        // Left as a draft at version 0 and not current, so any move to published version 1 must
        // come from publishing the sheet that uses it.
        var complement = new CostSheet
        {
            OrganizationId = orgId,
            Name = $"Para llevar self-test {Guid.NewGuid():N}",
            BaseCurrencyId = baseCurrency.Id,
            Kind = CostSheetKind.Complement,
            Status = CostSheetStatus.Draft,
            VersionNumber = 0,
            IsCurrent = false,
        };
        // Each tuple gives a line's description, unit price and sort order; every line has
        // quantity 1.
        foreach (var (desc, price, ord) in new[] { ("Vaso", 10m, 0), ("Removedor", 2m, 1) })
        {
            var line = new CostSheetLine
            {
                CostSheetId = complement.Id, Type = CostSheetLineType.Material,
                Description = desc, CurrencyId = baseCurrency.Id,
                Quantity = 1m, UnitPrice = price, SortOrder = ord,
            };
            line.Normalize();
            complement.Lines.Add(line);
        }
        await sheetRepo.SaveAsync(complement);

        // ActivatorUtilities uses the supplied AlwaysConfirm instance for the ViewModel's
        // IDialogService parameter instead of resolving one from the provider, so confirmation
        // prompts are answered yes.
        var vm = ActivatorUtilities.CreateInstance<CostSheetEditorViewModel>(sp, AlwaysConfirm());
        await vm.InitializeForNewStandaloneAsync();
        vm.Name = $"Cafe para llevar self-test {Guid.NewGuid():N}";

        // Matched by Id rather than by name, which also ties the option to this exact draft.
        var option = vm.Materials.FirstOrDefault(m => m.IsSheetOnly && m.ComponentSheetId == complement.Id);
        if (option is null)
        {
            return "an unpublished complement was not offered by the material picker";
        }
        if (option.IsDisabled)
        {
            return $"the complement was offered greyed: {option.DisabledReason}";
        }
        vm.NewMaterial = option;

        for (var i = 0; i < 300 && !vm.Lines.Any(l => l.IsComponent); i++)
        {
            await Task.Delay(10);
        }
        await vm.WhenIdleAsync();
        if (!vm.Lines.Any(l => l.IsComponent))
        {
            return "adding the complement did not make a component row";
        }

        // Only the derived sheet is published here; the complement's change of state is read back
        // from the repository next.
        await vm.PublishCommand.ExecuteAsync(null);
        await vm.WhenIdleAsync();

        var frozen = await sheetRepo.GetByIdAsync(complement.Id);
        if (frozen is null || frozen.Status != CostSheetStatus.Published || frozen.VersionNumber != 1)
        {
            return "publishing the derived sheet did not freeze the complement as version 1";
        }

        var reopened = ActivatorUtilities.CreateInstance<CostSheetEditorViewModel>(sp);
        await reopened.InitializeForSheetAsync(complement.Id);
        await reopened.WhenIdleAsync();
        if (!reopened.IsComplement || reopened.CanShowPublish)
        {
            return "the complement editor should be a complement with no Publish button";
        }
        // Passes when the header text contains the character "1" anywhere.
        return reopened.VersionHeaderText.Contains("1", StringComparison.Ordinal)
            ? null
            : $"the status chip should say in use (v1), said '{reopened.VersionHeaderText}'";
    }
    /// <summary>A dialog service that confirms everything — for self-test paths whose ViewModel asks before sharing a complement.</summary>
    private static IDialogService AlwaysConfirm()
        => DispatchProxy.Create<IDialogService, AlwaysYesProxy>();

    /// <summary>
    /// Answers every question the dialog service is asked with yes: a confirmation (<c>Task&lt;bool&gt;</c> or
    /// <c>bool</c>) is true; a dialog that would return something else closes with nothing; one that returns
    /// nothing completes at once.
    /// </summary>
    private class AlwaysYesProxy : DispatchProxy
    {
        /// <summary>
        /// Chooses the answer from the method's return type alone, ignoring arguments. bool gives
        /// true and Task&lt;bool&gt; a completed true; Task completes at once. Any other
        /// Task&lt;T&gt; completes with default(T): for example Task&lt;int&gt; yields 0 and
        /// Task&lt;string&gt; yields null. Any other value type gets its default instance, while
        /// void and reference types get null.
        /// </summary>
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
        {
            var returns = targetMethod?.ReturnType ?? typeof(void);
            if (returns == typeof(bool)) return true;
            if (returns == typeof(Task<bool>)) return Task.FromResult(true);
            if (returns == typeof(Task)) return Task.CompletedTask;
            if (returns.IsGenericType && returns.GetGenericTypeDefinition() == typeof(Task<>))
            {
                var result = returns.GenericTypeArguments[0];
                var value = result.IsValueType ? Activator.CreateInstance(result) : null;
                // T is only known at run time, so Task.FromResult<T> is built with
                // MakeGenericMethod and invoked by reflection.
                return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(result).Invoke(null, [value]);
            }
            return returns.IsValueType && returns != typeof(void) ? Activator.CreateInstance(returns) : null;
        }
    }

    /// <summary>
    /// Each check is awaited before the next starts, so they run one at a time in the listed order,
    /// followed by the grouped check sets.
    /// </summary>
    private static async Task AddCostSheetsChecksAsync(
        Func<string, Func<Task<string?>>, Task> checkAsync,
        IServiceProvider services)
    {
        await checkAsync("costsheets.page-shows-real-rows", () => CostSheetsPageShowsRealRowsAsync(services));
        await checkAsync("costsheets.row-actions-reach-the-mounted-row", () => CostSheetsRowActionsReachTheMountedRowAsync(services));
        await checkAsync("costsheets.archive-filter-restore", () => CostSheetsArchiveAndRestoreAsync(services));
        await checkAsync("costsheets.editor-shows-real-sheet-data", () => CostSheetsEditorShowsRealSheetDataAsync(services));
        await AddOfficialCostSheetChecksAsync(checkAsync, services);
        await AddCostSheetDraftChecksAsync(checkAsync, services);
        await AddCostSheetComponentChecksAsync(checkAsync, services);
        await AddCostSheetTagChecksAsync(checkAsync, services);
        await AddCostSheetTabsChecksAsync(checkAsync, services);
    }

    /// <summary>
    /// On success Failure is null and every field is set. On a later failure the fields produced so
    /// far are still returned, so the caller can close the window and dispose the scope. The first
    /// exit returns null and null! placeholders.
    /// </summary>
    private static async Task<(Window? Window, CostSheetsPage? Page, WinUiNavigationService Navigation, IServiceScope RepoScope, ICostSheetRepository SheetRepo, CostSheet Inserted, string? Failure)>
        MountRealCostSheetsPageWithTempSheetAsync(IServiceProvider services)
    {
        RestoreSessionIfNeeded(services);

        var repoScope = services.CreateScope();
        var repoProvider = repoScope.ServiceProvider;
        var session = repoProvider.GetRequiredService<ISessionService>();
        var orgId = session.OrganizationId;
        var currencyRepo = repoProvider.GetRequiredService<ICurrencyRepository>();
        var baseCurrency = await currencyRepo.GetBaseAsync(orgId);
        if (baseCurrency is null)
        {
            // The only exit that disposes the scope itself, because it returns no window or
            // repository to the caller.
            repoScope.Dispose();
            return (null, null, null!, null!, null!, null!, "the real database has no base currency configured — cannot record a real ficha de costo to measure this against");
        }

        var sheetRepo = repoProvider.GetRequiredService<ICostSheetRepository>();
        var uniqueName = $"E38 self-test — Paso 6a {Guid.NewGuid():N}";
        var inserted = new CostSheet
        {
            OrganizationId = orgId,
            Name = uniqueName,
            BaseCurrencyId = baseCurrency.Id,
            TotalCost = 5m,
        };
        await sheetRepo.SaveAsync(inserted);

        var navigation = services.GetRequiredService<WinUiNavigationService>();
        var frame = new Frame();
        var window = new Window { Content = frame };
        // The window is moved to (-8000, -8000) before activation, so it lays out and renders
        // without appearing on the visible desktop.
        window.AppWindow.Move(new global::Windows.Graphics.PointInt32(-8000, -8000));
        window.Activate();
        // The frame must be registered before NavigateTo, so that the page is created inside this
        // window's frame.
        navigation.SetFrame(new FrameNavigationTarget(frame));
        navigation.NavigateTo<CostSheetsViewModel>();

        if (frame.Content is not CostSheetsPage page)
        {
            return (window, null, navigation, repoScope, sheetRepo, inserted, "navigating to CostSheetsViewModel did not produce a CostSheetsPage");
        }

        // Waits until the ViewModel exists, has sort options and has stopped loading, which marks
        // its own initialization as finished.
        var settled = await WaitUntilAsync(
            () => page.ViewModel is { SortOptions.Count: > 0, IsLoading: false }, 2);
        if (!settled)
        {
            return (window, page, navigation, repoScope, sheetRepo, inserted, "CostSheetsViewModel's own initial InitializeAsync() never settled (SortOptions never populated, or IsLoading never went back to false)");
        }

        // Filtering by the unique name is what the next wait relies on to see the inserted sheet
        // reach the mounted list.
        page.ViewModel!.SearchText = uniqueName;
        var arrived = await WaitUntilAsync(
            () => page.ViewModel?.Rows.Any(r => r.Sheet.Id == inserted.Id) == true, 2);
        if (!arrived)
        {
            return (window, page, navigation, repoScope, sheetRepo, inserted, "the ficha this check just wrote through ICostSheetRepository never showed up on the mounted Fichas de costo list — either CostSheetsPage never called InitializeAsync, or the SearchText filter never reached the real query");
        }

        // A XamlRoot and at least one visual child show that the page template was applied and the
        // page is in a live tree.
        var laidOut = await WaitUntilAsync(
            () => page.XamlRoot is not null && VisualTreeHelper.GetChildrenCount(page) > 0, 2);
        return laidOut
            ? (window, page, navigation, repoScope, sheetRepo, inserted, null)
            : (window, page, navigation, repoScope, sheetRepo, inserted, "the page never laid out — no template was ever applied, so this check would otherwise pass for the wrong reason");
    }
}

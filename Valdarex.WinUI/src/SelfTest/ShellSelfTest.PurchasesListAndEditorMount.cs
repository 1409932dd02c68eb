/*
 * Runs self-test checks on the Purchases page against the real database, with each check returning
 * null on success or a failure message. Each check writes temporary packages through a repository
 * taken from its own DI scope. It then points WinUiNavigationService at a fresh Frame inside an
 * off-screen Window, navigates to PurchasesViewModel, and polls the mounted page with
 * WaitUntilAsync before inspecting its visual tree. The row-action and date-filter checks undo
 * everything in a finally block. MountRealPurchasesEditorAsync instead hands its window, scopes
 * and temporary rows to the caller in a PurchasesEditorFixture, which
 * CleanUpPurchasesEditorFixtureAsync later releases.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Valdarex.Ui.Core.Mvvm;
using Valdarex.Ui.Core.Shell;
using Valdarex.Ui.Core.Views.Purchases;
using Valdarex.Catalog.Abstractions;
using Valdarex.Purchasing.Abstractions;
using Valdarex.Purchasing.Enums;
using Valdarex.WinUI.Controls;
using Valdarex.WinUI.Navigation;
using Valdarex.WinUI.Views;
using Window = Microsoft.UI.Xaml.Window;

namespace Valdarex.WinUI.SelfTest;

public static partial class ShellSelfTest
{
    /// <summary>
    /// Writes one Draft and one Confirmed package, mounts the Purchases page inside an
    /// off-screen window and checks that each row's visible <c>RowActionButtons</c> is wired
    /// to the mounted <c>PurchasesViewModel</c> and its commands. Both packages are cleaned up
    /// afterwards, whether or not the checks passed.
    /// </summary>
    private static async Task<string?> PurchasesRowActionsReachTheMountedRowAsync(IServiceProvider services)
    {
        // Runs before anything reads ISessionService.OrganizationId, which stamps both temporary
        // packages.
        RestoreSessionIfNeeded(services);

        // This scope lives until the finally block, because the cleanup there deletes the packages
        // through the same packageRepo resolved from it.
        var repoScope = services.CreateScope();
        var repoProvider = repoScope.ServiceProvider;
        var orgId = repoProvider.GetRequiredService<Valdarex.Ui.Core.Services.ISessionService>().OrganizationId;
        var packageRepo = repoProvider.GetRequiredService<IPackageRepository>();

        // Status is left at its default here, so this package is the Draft one; the Guid in each
        // name keeps rows from different runs apart.
        var draftPackage = new Valdarex.Purchasing.Entities.Package
        {
            OrganizationId = orgId,
            Name = $"E38 self-test — Paso 7a {Guid.NewGuid():N} (Draft)",
        };
        var confirmedPackage = new Valdarex.Purchasing.Entities.Package
        {
            OrganizationId = orgId,
            Name = $"E38 self-test — Paso 7a {Guid.NewGuid():N} (Confirmed)",
            Status = PackageStatus.Confirmed,
            ConfirmedAt = DateTime.UtcNow,
        };
        // Both rows are saved before navigation so the page's own initial load can already include
        // them.
        await packageRepo.SaveAsync(draftPackage);
        await packageRepo.SaveAsync(confirmedPackage);

        // The frame and window are created before the try so the finally block can always clear
        // and close them.
        var navigation = services.GetRequiredService<WinUiNavigationService>();
        var frame = new Frame();
        var window = new Window { Content = frame };
        try
        {
            // The window is moved far off-screen but still activated, so the page lays out and
            // realizes rows without showing on the display.
            window.AppWindow.Move(new Windows.Graphics.PointInt32(-8000, -8000));
            window.Activate();
            // SetFrame must precede NavigateTo, otherwise navigation has no frame to put the page
            // in; ClearFrame in the finally block undoes it.
            navigation.SetFrame(new FrameNavigationTarget(frame));
            navigation.NavigateTo<PurchasesViewModel>();

            // NavigateTo is expected to fill frame.Content synchronously, so this is checked
            // without waiting.
            if (frame.Content is not PurchasesPage page)
            {
                return "navigating to PurchasesViewModel did not produce a PurchasesPage";
            }

            // The load triggered by navigation is waited out first, so the next wait measures list
            // contents rather than a load still in flight.
            if (!await WaitUntilAsync(() => !page.ViewModel.IsLoading)) return "PurchasesViewModel's own initial InitializeAsync() never settled";
            if (!await WaitUntilAsync(() => page.ViewModel.Packages.Any(p => p.Id == draftPackage.Id) &&
                                            page.ViewModel.Packages.Any(p => p.Id == confirmedPackage.Id)))
                return "the Draft and Confirmed packages this check just wrote never both showed up on the mounted Compras list — either PurchasesPage never called InitializeAsync, or the real database already has 50+ newer packages pushing them off the unfiltered first page";

            // Waiting for at least one RowActionButtons inside page.Table proves row templates
            // were applied before any counting starts.
            if (!await WaitUntilAsync(() => FindDescendants<RowActionButtons>(page.Table).Any()))
                return "the page never laid out — no template was ever applied";

            // Each row holds two RowActionButtons, one per status variant, so each written package
            // must match exactly two, picked out by the Package in their DataContext.
            var allActionButtons = FindDescendants<RowActionButtons>(page);
            var draftActionButtons = allActionButtons.Where(b => b.DataContext is Valdarex.Purchasing.Entities.Package p && p.Id == draftPackage.Id).ToList();
            var confirmedActionButtons = allActionButtons.Where(b => b.DataContext is Valdarex.Purchasing.Entities.Package p && p.Id == confirmedPackage.Id).ToList();
            if (draftActionButtons.Count != 2)
                return $"expected exactly 2 RowActionButtons (Draft/Confirmed variants) bound to the Draft " +
                    $"package this check wrote, found {draftActionButtons.Count}";
            if (confirmedActionButtons.Count != 2)
                return $"expected exactly 2 RowActionButtons (Draft/Confirmed variants) bound to the Confirmed " +
                    $"package this check wrote, found {confirmedActionButtons.Count}";

            // With exactly two buttons per package, both lookups succeed only when one is Visible
            // and the other Collapsed.
            var draftVisible = draftActionButtons.SingleOrDefault(b => b.Visibility == Visibility.Visible);
            var draftCollapsed = draftActionButtons.SingleOrDefault(b => b.Visibility == Visibility.Collapsed);
            if (draftVisible is null || draftCollapsed is null)
                return "the Draft row does not show exactly one visible and one collapsed RowActionButtons " +
                    "variant — the two variants must be swapped by Status, never both shown or both hidden";

            var confirmedVisible = confirmedActionButtons.SingleOrDefault(b => b.Visibility == Visibility.Visible);
            var confirmedCollapsed = confirmedActionButtons.SingleOrDefault(b => b.Visibility == Visibility.Collapsed);
            if (confirmedVisible is null || confirmedCollapsed is null)
                return "the Confirmed row does not show exactly one visible and one collapsed RowActionButtons " +
                    "variant — the two variants must be swapped by Status, never both shown or both hidden";

            // Page, EditCommand and DeleteCommand are compared by reference, so a copy or a fresh
            // command on the button fails the check even when it behaves the same.
            if (draftVisible.Page is null)
                return "the Draft row's visible RowActionButtons.Page is null on the mounted control — Table_RowElementPrepared never wired it";
            if (!ReferenceEquals(draftVisible.Page, page.ViewModel))
                return "the Draft row's visible RowActionButtons.Page is set, but it is not the same instance as the mounted PurchasesViewModel";
            if (!ReferenceEquals(draftVisible.EditCommand, page.ViewModel.EditPackageCommand))
                return "the Draft row's visible RowActionButtons.EditCommand is not the same instance as PurchasesViewModel.EditPackageCommand";
            if (draftVisible.DeleteCommand is null)
                return "the Draft row's visible RowActionButtons.DeleteCommand is null on the mounted control";
            if (!ReferenceEquals(draftVisible.DeleteCommand, page.ViewModel.DeletePackageCommand))
                return "the Draft row's visible RowActionButtons.DeleteCommand is not the same instance as PurchasesViewModel.DeletePackageCommand";

            if (confirmedVisible.Page is null)
                return "the Confirmed row's visible RowActionButtons.Page is null on the mounted control — Table_RowElementPrepared never wired it";
            if (!ReferenceEquals(confirmedVisible.Page, page.ViewModel))
                return "the Confirmed row's visible RowActionButtons.Page is set, but it is not the same instance as the mounted PurchasesViewModel";
            if (!ReferenceEquals(confirmedVisible.ViewCommand, page.ViewModel.ViewPackageDetailCommand))
                return "the Confirmed row's visible RowActionButtons.ViewCommand is not the same instance as PurchasesViewModel.ViewPackageDetailCommand";
            // For the Confirmed row the rule is the reverse of the Draft row: ViewCommand must be
            // the view model's detail command and EditCommand must stay null.
            if (confirmedVisible.EditCommand is not null)
                return "the Confirmed row's visible RowActionButtons received an EditCommand — a confirmed package must never show a pencil";

            // Reaching here means every check passed; the finally block still removes both
            // packages.
            return null;
        }
        finally
        {
            // The packages are deleted before repoScope is disposed because packageRepo belongs to
            // that scope; navigation is cleared before the window closes.
            await CleanUpTempPackageAsync(packageRepo, draftPackage);
            await CleanUpTempPackageAsync(packageRepo, confirmedPackage);
            repoScope.Dispose();
            navigation.ClearFrame();
            window.Close();
        }
    }

    private static async Task<string?> PurchasesDateFilterAsync(IServiceProvider services)
    {
        // The helper can report a failure after mounting only part of the page, so the finally
        // block below treats each returned member as possibly null.
        var (window, page, navigation, repoScope, packageRepo, inserted, failure) =
            await MountRealPurchasesPageWithTempDraftPackageAsync(services);
        try
        {
            // Returning inside the try still runs the finally block, so a failed mount is cleaned
            // up too.
            if (failure is not null) return failure;

            // The ! asserts page is set once the helper reports no failure.
            var vm = page!.ViewModel;
            var filterBar = FindDescendants<DateRangeFilterBar>(page).FirstOrDefault();
            if (filterBar is null) return "no DateRangeFilterBar on the Compras page";

            var pickers = FindDescendants<CalendarDatePicker>(filterBar);
            if (pickers.Count != 2) return $"expected 2 date pickers, found {pickers.Count}";

            // The From date is three days ago and the To date is two days later, so today minus 3
            // through today minus 1; Unspecified kind is handed to ToPickerDate.
            var local = DateTime.SpecifyKind(DateTime.Today.AddDays(-3), DateTimeKind.Unspecified);
            var day = ToPickerDate(local);
            // Two rounds make sure the filter still reacts after it has been cleared once, not
            // just on the first pick.
            for (int round = 0; round < 2; round++)
            {
                // Each wait compares only the Date part and also requires IsLoading to be false,
                // so the reload started by the new filter must finish before the next step.
                pickers[0].Date = day;
                if (!await WaitUntilAsync(() =>
                        vm.FromDate?.Date == day.DateTime.Date && !vm.IsLoading))
                    return $"round {round}: From picked, the ViewModel holds {vm.FromDate}";

                pickers[1].Date = ToPickerDate(local.AddDays(2));
                if (!await WaitUntilAsync(() =>
                        vm.ToDate?.Date == day.DateTime.AddDays(2).Date && !vm.IsLoading))
                    return $"round {round}: To picked, the ViewModel holds {vm.ToDate}";

                // Clearing both pickers must bring both view-model dates back to null.
                pickers[0].Date = null;
                pickers[1].Date = null;
                if (!await WaitUntilAsync(() =>
                        vm.FromDate is null && vm.ToDate is null && !vm.IsLoading))
                    return $"round {round}: cleared, the ViewModel holds {vm.FromDate} / {vm.ToDate}";
            }
            return null;
        }
        finally
        {
            await CleanUpTempPackageAsync(packageRepo, inserted);
            repoScope?.Dispose();
            navigation?.ClearFrame();
            window?.Close();
        }
    }

    /// <summary>
    /// Writes a real Draft package with one item and one expense (plus one foreign-currency
    /// item when <paramref name="withForeignLine"/> is <see langword="true"/>), mounts the
    /// Purchases page inside an off-screen window and opens the package's embedded items
    /// editor through <c>PurchasesViewModel.EditPackageCommand</c>.
    /// </summary>
    /// <remarks>
    /// The scopes and window stay alive in the returned fixture; the caller releases them
    /// through <see cref="CleanUpPurchasesEditorFixtureAsync"/>.
    /// </remarks>
    private static async Task<(PurchasesEditorFixture? Fixture, string? Failure)> MountRealPurchasesEditorAsync(
        IServiceProvider services, bool withForeignLine = false)
    {
        RestoreSessionIfNeeded(services);

        var repoScope = services.CreateScope();
        var sp = repoScope.ServiceProvider;
        var orgId = sp.GetRequiredService<Valdarex.Ui.Core.Services.ISessionService>().OrganizationId;
        var currencyRepo = sp.GetRequiredService<ICurrencyRepository>();
        // Without a base currency the item and expense below cannot be recorded; the scope is
        // disposed here because no fixture will own it.
        var baseCurrency = await currencyRepo.GetBaseAsync(orgId);
        if (baseCurrency is null)
        {
            repoScope.Dispose();
            return (null, "the real database has no base currency configured — cannot record a real package to measure this against");
        }

        // Prefer a product that has a UnitOfMeasure.
        var productRepo = sp.GetRequiredService<IProductRepository>();
        var products = await productRepo.GetAllAsync(orgId);
        // Falls back to the first product of any kind when none has a UnitOfMeasure; an empty list
        // ends the check.
        var product = products.FirstOrDefault(p => p.UnitOfMeasure is not null) ?? products.FirstOrDefault();
        if (product is null)
        {
            repoScope.Dispose();
            return (null, "the real database has no active product — a package item needs one");
        }

        var conceptRepo = sp.GetRequiredService<IPurchaseExpenseConceptRepository>();
        // A fresh expense concept is saved first because the package's expense refers to it by
        // ConceptId; the fixture's cleanup deletes it again.
        var concept = new Valdarex.Purchasing.Entities.PurchaseExpenseConcept
        {
            OrganizationId = orgId,
            Name = $"E38 self-test concept {Guid.NewGuid():N}",
        };
        await conceptRepo.SaveAsync(concept);

        var packageRepo = sp.GetRequiredService<IPackageRepository>();

        // One base-currency item (quantity 3 at cost 10, rate 1) and one base-currency expense of
        // 5 at rate 1 give the editor one row in each table.
        var package = new Valdarex.Purchasing.Entities.Package
        {
            OrganizationId = orgId,
            Name = $"E38 self-test — Paso 7b {Guid.NewGuid():N}",
        };
        package.Items.Add(new Valdarex.Purchasing.Entities.PackageItem
        {
            PackageId = package.Id,
            ProductId = product.Id,
            Quantity = 3m,
            PurchaseCost = 10m,
            PurchaseCurrencyId = baseCurrency.Id,
            AppliedRate = 1m,
        });
        package.Expenses.Add(new Valdarex.Purchasing.Entities.PackageExpense
        {
            PackageId = package.Id,
            ConceptId = concept.Id,
            Amount = 5m,
            CurrencyId = baseCurrency.Id,
            AppliedRate = 1m,
        });

        if (withForeignLine)
        {
            // The first non-base currency is reused when one exists; otherwise an inactive one
            // with code E40 and order 99 is saved.
            var foreignCurrency = (await currencyRepo.GetAllAsync(orgId, true))
                                        .FirstOrDefault(c => !c.IsBase);
            if (foreignCurrency is null)
            {
                foreignCurrency = new Valdarex.Catalog.Entities.Currency
                {
                    OrganizationId = orgId,
                    Code = "E40",
                    Name = "E40 self-test",
                    Symbol = "E40",
                    Active = false,
                    Order = 99,
                };
                await currencyRepo.SaveAsync(foreignCurrency);
            }
            package.Items.Add(new Valdarex.Purchasing.Entities.PackageItem
            {
                PackageId = package.Id,
                ProductId = product.Id,
                Quantity = 2m,
                PurchaseCost = 5m,
                PurchaseCurrencyId = foreignCurrency.Id,
                AppliedRate = 500m,
            });
            // These static codes are set only when withForeignLine is true; otherwise they keep
            // whatever they held before.
            ForeignCurrencyCodeForSubtotalCheck = foreignCurrency.Code;
            BaseCurrencyCodeForSubtotalCheck = baseCurrency.Code;
        }
        await packageRepo.SaveAsync(package);

        // A separate scope supplies the ShellViewModel, and registering it with IDrawerHost gives
        // drawers opened from the editor a shell to stack on.
        var shellScope = services.CreateScope();
        var shell = shellScope.ServiceProvider.GetRequiredService<ShellViewModel>();
        services.GetRequiredService<Valdarex.Ui.Core.Services.IDrawerHost>().SetShell(shell);

        var navigation = services.GetRequiredService<WinUiNavigationService>();
        var frame = new Frame();
        var window = new Window { Content = frame };

        // MakeFixture returns null when no page was produced, and otherwise bundles everything the
        // caller must release, including the editor once it exists.
        PurchasesEditorFixture? MakeFixture(PurchasesPage? p, PackageItemsEditorViewModel? ed) => p is null
                ? null
                : new PurchasesEditorFixture(window, p, navigation, repoScope, shellScope, shell, packageRepo, conceptRepo, package, concept, product, ed);

        // Unlike the row-action check there is no try/finally here; every return hands a fixture
        // to the caller, who cleans up with CleanUpPurchasesEditorFixtureAsync.
        window.AppWindow.Move(new Windows.Graphics.PointInt32(-8000, -8000));
        window.Activate();
        navigation.SetFrame(new FrameNavigationTarget(frame));
        navigation.NavigateTo<PurchasesViewModel>();

        if (frame.Content is not PurchasesPage page)
        {
            return (MakeFixture(null, null), "navigating to PurchasesViewModel did not produce a PurchasesPage");
        }

        if (!await WaitUntilAsync(() => !page.ViewModel.IsLoading))
        {
            return (MakeFixture(page, null), "PurchasesViewModel's own initial InitializeAsync() never settled");
        }
        if (!await WaitUntilAsync(() => page.ViewModel.Packages.Any(p => p.Id == package.Id)))
        {
            return (MakeFixture(page, null), "the package this check just wrote never showed up on the mounted Compras list");
        }
        // The instance held in Packages is passed to the command rather than the local package
        // object, so CanExecute and Execute see the row the list shows.
        var written = page.ViewModel.Packages.Single(p => p.Id == package.Id);
        if (!page.ViewModel.EditPackageCommand.CanExecute(written))
        {
            return (MakeFixture(page, null), "EditPackageCommand.CanExecute is false for a real Draft package");
        }
        await page.ViewModel.EditPackageCommand.ExecuteAsync(written);

        // ExecuteAsync is awaited, but IsEditingItems is still polled in case the view model
        // switches to item editing after the command's task completes.
        if (!await WaitUntilAsync(() => page.ViewModel.IsEditingItems))
        {
            return (MakeFixture(page, null), "PurchasesViewModel.IsEditingItems never turned true after EditPackageCommand ran");
        }

        var editor = page.ViewModel.ItemsEditor;
        // The editor view counts only when its DataContext is the current ItemsEditor and it has a
        // nonzero laid-out size.
        if (!await WaitUntilAsync(() => FindDescendants<PackageItemsEditorView>(page)
                                            .Any(v => ReferenceEquals(v.DataContext, page.ViewModel.ItemsEditor) &&
                                                      v.ActualWidth > 0 && v.ActualHeight > 0)))
            return (MakeFixture(page, editor), "the embedded PackageItemsEditorView never laid out — no template was ever applied, so this check would otherwise pass for the wrong reason");
        // Both the items table and the expenses table must realize a row, matching the one item
        // and one expense written above.
        if (!await WaitUntilAsync(() =>
                FindDescendants<RowActionButtons>(page.Editor.ItemsTable).Any() &&
                FindDescendants<RowActionButtons>(page.Editor.ExpensesTable).Any()))
            return (MakeFixture(page, editor), "the editor's item/expense tables never realized a row for the real item and expense");

        return (MakeFixture(page, editor), null);
    }

    /// <summary>
    /// Closes any open drawers, deletes the fixture's temporary package and expense concept,
    /// then disposes its scopes and closes its window.
    /// </summary>
    private static async Task CleanUpPurchasesEditorFixtureAsync(PurchasesEditorFixture? f)
    {
        if (f is null)
        {
            return;
        }

        // Drawers are closed one at a time, and each close must lower the stack count before the
        // next, so cleanup does not run under an open drawer.
        if (f.Shell.DrawerStack.Count > 0)
        {
            while (f.Shell.DrawerStack.Count > 0)
            {
                var before = f.Shell.DrawerStack.Count;
                f.Shell.CloseDrawerCommand.Execute(null);
                if (!await WaitUntilAsync(() => f.Shell.DrawerStack.Count < before))
                    break; // safety: never spin forever
            }
        }

        // The package, whose expense refers to the concept, is deleted before the concept.
        await f.PackageRepo.DeleteAsync(f.Package.Id);
        await f.ConceptRepo.DeleteAsync(f.Concept.Id);
        // The scopes are disposed only after both deletes, since PackageRepo and ConceptRepo were
        // resolved from RepoScope.
        f.ShellScope.Dispose();
        f.RepoScope.Dispose();
        f.Navigation.ClearFrame();
        f.Window.Close();
    }
}

/*
 * Three walkthrough checks drive the real Productos page against the real database. Each mounts
 * ProductsPage, picks a product row by querying repositories, runs one of the page view model's
 * async commands, waits for the drawer that command pushes onto the shell's DrawerStack, then acts
 * on the drawer and compares the database afterwards. Every check returns null on success or a
 * message describing the first failed expectation. Drawers, navigation frame and window are torn
 * down in a finally block. The stock-adjust and cost-sheet checks also undo what they wrote, so
 * repeated runs leave the catalog's stock and sheet links as they found them.
 */
using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Entities;
using Valdarex.Inventory.Enums;

using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;

using Valdarex.Recipes.Abstractions;
using Valdarex.Recipes.Entities;

using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Shell;
using Valdarex.Ui.Core.Views.Inventory;

using Valdarex.WinUI.Navigation;
using Valdarex.WinUI.Views;

using CommunityToolkit.Mvvm.Input;

using Valdarex.Ui.Core.Views.Products;

using Microsoft.Extensions.DependencyInjection;

using Microsoft.UI.Xaml;

namespace Valdarex.WinUI.SelfTest;

public static partial class ShellSelfTest
{
    /// Walkthrough: Productos' Ajustar command runs against the real
    /// database. Not every product on the first page has a lot, and CanAdjustStock
    /// depends on the signed-in user's permissions, so the guard scans that page
    /// for a row whose product really has a lot (ILotRepository.GetByProductAsync),
    /// then executes AdjustStockCommand itself and waits for the drawer the command
    /// opens; a user lacking the permission is reported rather than hidden.
    /// Confirming a quantity of 3 with a note must write a +3 Correction and move
    /// the lot's stock (SUM(movements.quantity)) by exactly 3; the test movement is
    /// then undone with the opposite Correction.
    private static async Task<string?> AdjustStockWritesACorrectionAsync(IServiceProvider services)
    {
        RestoreSessionIfNeeded(services);

        // Declared with using at method level, so the shell scope is disposed only after the
        // finally block has closed drawers and the window.
        using var shellScope = services.CreateScope();
        // Mounting happens before the try, yet the finally still runs for a failed mount, so
        // window, shell and navigation must be usable even when failure is set.
        var (window, page, shell, navigation, failure) = await MountRealProductsPageAsync(services, shellScope);

        // These four live outside the try so the finally can see how far the check got; touchedLot
        // stays null until a real adjustment is about to be confirmed.
        Task? command = null;
        Guid? touchedLot = null;
        decimal delta = 0;
        decimal before = 0;

        try
        {
            if (failure is not null)
            {
                return failure;
            }

            var session = services.GetRequiredService<ISessionService>();
            // This scope belongs to the try block and is disposed when the try block exits, before
            // the finally runs; that is why the cleanup opens its own scope.
            using var scope = services.CreateScope();
            var lotRepo = scope.ServiceProvider.GetRequiredService<ILotRepository>();
            var movementRepo = scope.ServiceProvider.GetRequiredService<ILotMovementRepository>();

            ProductRow? row = null;
            // One lot query per row, in page order, stopping at the first product with at least
            // one lot; an empty page falls through to the row-is-null failure.
            foreach (var candidate in page.ViewModel.Products)
            {
                var lots = await lotRepo.GetByProductAsync(session.OrganizationId, candidate.Product.Id);
                if (lots.Count > 0)
                {
                    row = candidate;
                    break;
                }
            }
            if (row is null)
            {
                return "no product on the first page of Productos has a lot to adjust in the real database";
            }
            // CanExecute is checked first so a permission gap is reported by name instead of
            // surfacing as a missing drawer.
            if (!page.ViewModel.AdjustStockCommand.CanExecute(row))
            {
                return "AdjustStockCommand cannot execute for this row (CanAdjustStock is false for the signed-in user?)";
            }

            command = page.ViewModel.AdjustStockCommand.ExecuteAsync(row);

            // The condition also accepts a finished command, so a command that returns without
            // opening a drawer ends the wait early instead of using the whole wait budget.
            if (!await WaitUntilAsync(() => shell.DrawerStack.Any(d => d.ViewModel is StockAdjustDialogViewModel)
                                            || command.IsCompleted, 2))
            {
                return "AdjustStockCommand neither opened a drawer nor completed within the wait budget";
            }
            if (command.IsFaulted)
            {
                // GetBaseException unwraps the task's AggregateException so the message names the
                // exception the command actually threw.
                return $"AdjustStockCommand threw {command.Exception!.GetBaseException().GetType().Name}: {command.Exception.GetBaseException().Message}";
            }

            var drawer = shell.DrawerStack.FirstOrDefault(d => d.ViewModel is StockAdjustDialogViewModel);
            if (drawer?.ViewModel is not StockAdjustDialogViewModel vm)
            {
                return "the command finished without leaving a StockAdjustDialogViewModel on the DrawerStack";
            }
            if (drawer.View is not StockAdjustDialogView)
            {
                return "the stock-adjust drawer's view is not a StockAdjustDialogView";
            }
            if (vm.SelectedLot is null)
            {
                return "the adjust drawer opened with no lot selected";
            }

            // Stock and movement count are snapshotted after the drawer picked its lot and before
            // anything is written, so the later comparisons measure only this adjustment.
            var lotId = vm.SelectedLot.LotId;
            before = await movementRepo.SumQuantityAsync(lotId);
            var movementsBefore = (await movementRepo.GetByLotAsync(lotId)).Count;

            vm.Quantity = 3m;
            vm.Note = "E38 self-test adjust";
            if (!vm.ConfirmCommand.CanExecute(null))
            {
                return "the drawer's Confirm cannot execute with a quantity of 3";
            }

            // touchedLot and delta are set before Execute, so the cleanup still considers
            // reversing the movement if a later check fails or throws.
            touchedLot = lotId;
            delta = 3m;
            vm.ConfirmCommand.Execute(null);

            // The command task is expected to stay pending while the drawer is open and finish
            // only after Confirm.
            if (!await WaitUntilAsync(() => command.IsCompleted, 2))
            {
                return "confirming the adjustment did not let AdjustStockCommand finish";
            }
            if (command.IsFaulted)
            {
                return $"AdjustStockCommand threw after confirming: {command.Exception!.GetBaseException().Message}";
            }

            var after = await movementRepo.SumQuantityAsync(lotId);
            // Example: with before = 10, stock must read exactly 13 afterwards; 12 or 16 both
            // fail.
            if (after != before + delta)
            {
                return $"the lot's stock went from {before} to {after}; a +{delta} adjustment must move it by exactly {delta}";
            }

            var movements = await movementRepo.GetByLotAsync(lotId);
            // Exactly one new movement is required, which catches an adjustment split across
            // several rows even when the sum is right.
            if (movements.Count != movementsBefore + 1)
            {
                return $"the lot has {movements.Count} movement(s) after the adjustment, expected {movementsBefore + 1}";
            }
            // The newest movement by CreatedAt is taken as the one just written.
            var latest = movements.OrderByDescending(m => m.CreatedAt).First();
            return latest.Type != LotMovementType.Correction || latest.Quantity != delta
                ? $"the new movement is {latest.Type} of {latest.Quantity}, expected a Correction of {delta}"
                : null;
        }
        finally
        {
            // The test adjustment is undone with the opposite Correction so the
            // seeded catalog does not drift from its original stock.
            await CloseDrawersAsync(shell, command);
            if (touchedLot is { } lotId)
            {
                using var scope = services.CreateScope();
                var movementRepo = scope.ServiceProvider.GetRequiredService<ILotMovementRepository>();
                var stockAfter = await movementRepo.SumQuantityAsync(lotId);
                // The reversing Correction is written only when stock still equals before + delta.
                // Example: before 10, stockAfter 13 adds −3 with ResultingStock 10. If the +3
                // never landed, nothing is written, so stock is not pushed below its starting
                // value.
                if (stockAfter == before + delta)
                {
                    await movementRepo.AddAsync(new LotMovement
                    {
                        LotId = lotId,
                        Type = LotMovementType.Correction,
                        Quantity = -delta,
                        ResultingStock = stockAfter - delta,
                        UserId = services.GetRequiredService<ISessionService>().UserId,
                        Note = "E38 self-test cleanup",
                    });
                }
            }
            // The frame is cleared and the window closed only after any open drawers have been
            // closed.
            navigation.ClearFrame();
            window.Close();
        }
    }

    /// Shared by the history check below: shows ProductsPage for real, finds the
    /// first product on the page that has movements, opens its history drawer
    /// through ShowHistoryCommand and hands the caller the window, the shell, the
    /// drawer, the product's real movement count and a failure message, if any.
    private static async Task<(Window window, ShellViewModel shell, WinUiNavigationService navigation, Task? command,
                               LotMovementHistoryDialogViewModel? vm, DrawerEntry? drawer, int realCount, string? failure)>
        OpenHistoryDrawerAsync(IServiceProvider services, IServiceScope shellScope)
    {
        // On a failed mount the window, shell and navigation are still returned so the caller's
        // finally can close them.
        var (window, page, shell, navigation, failure) = await MountRealProductsPageAsync(services, shellScope);
        if (failure is not null)
        {
            return (window, shell, navigation, null, null, null, 0, failure);
        }

        var session = services.GetRequiredService<ISessionService>();
        using var scope = services.CreateScope();
        var movementRepo = scope.ServiceProvider.GetRequiredService<ILotMovementRepository>();

        // Each candidate's movements are fetched in turn and realCount is overwritten on every
        // pass; it keeps the first nonzero count, and the no-row return hands back 0 explicitly.
        ProductRow? row = null;
        var realCount = 0;
        foreach (var candidate in page.ViewModel.Products)
        {
            var movements = await movementRepo.GetByProductAsync(session.OrganizationId, candidate.Product.Id);
            realCount = movements.Count;
            if (realCount > 0)
            {
                row = candidate;
                break;
            }
        }
        if (row is null)
        {
            return (window, shell, navigation, null, null, null, 0, "no product on the first page of Productos has any movement to show");
        }

        // The task is returned to the caller, which must hand it to CloseDrawersAsync, because the
        // history command may still be pending while its drawer is open.
        var command = page.ViewModel.ShowHistoryCommand.ExecuteAsync(row);

        if (!await WaitUntilAsync(() => shell.DrawerStack.Any(d => d.ViewModel is LotMovementHistoryDialogViewModel)
                                        || command.IsCompleted, 2))
        {
            return (window, shell, navigation, command, null, null, realCount, "ShowHistoryCommand neither opened a drawer nor completed within the wait budget");
        }
        if (command.IsFaulted)
        {
            return (window, shell, navigation, command, null, null, realCount, $"ShowHistoryCommand threw {command.Exception!.GetBaseException().GetType().Name}: {command.Exception.GetBaseException().Message}");
        }

        var drawer = shell.DrawerStack.FirstOrDefault(d => d.ViewModel is LotMovementHistoryDialogViewModel);
        // The drawer and view model are returned only when the drawer is found; otherwise both are
        // null and failure carries the message.
        return drawer?.ViewModel is LotMovementHistoryDialogViewModel vm
            ? (window, shell, navigation, command, vm, drawer, realCount, null)
            : (window, shell, navigation, command, null, null, realCount, "the command finished without leaving a LotMovementHistoryDialogViewModel on the DrawerStack");
    }

    /// Walkthrough: "Ver movimientos" opens a drawer that lists the
    /// product's real movements from the same database ProductsPage uses.
    private static async Task<string?> HistoryOpensWithTheRealMovementsAsync(IServiceProvider services)
    {
        RestoreSessionIfNeeded(services);

        using var shellScope = services.CreateScope();
        var (window, shell, navigation, command, vm, drawer, realCount, failure) = await OpenHistoryDrawerAsync(services, shellScope);

        try
        {
            if (failure is not null)
            {
                return failure;
            }
            // The null-forgiving operators hold because OpenHistoryDrawerAsync leaves failure null
            // only when it also returns a drawer and a view model.
            if (drawer!.View is not LotMovementHistoryDialogView)
            {
                return "the history drawer's view is not a LotMovementHistoryDialogView";
            }
            if (vm!.Movements.Count == 0)
            {
                return "the history drawer opened with no movements";
            }
            // The drawer must list the same number of movements as the product-wide query, not
            // just a nonzero number.
            return vm.Movements.Count != realCount
                ? $"the drawer lists {vm.Movements.Count} movement(s) but the product has {realCount}"
                : null;
        }
        finally
        {
            // The same teardown order as the other checks: drawers are closed first, then the
            // frame is cleared and the window closed.
            await CloseDrawersAsync(shell, command);
            navigation.ClearFrame();
            window.Close();
        }
    }

    /// Walkthrough: "Asignar estructura de costos" runs against the
    /// real database. The guard takes the first row on the first page of Productos
    /// whose HasSheet is false and reports a failure when there is none. It saves a
    /// fresh cost sheet of its own, executes AssignCostSheetCommand for that row,
    /// picks its sheet in the drawer the command opens and confirms; the product's
    /// current sheet must then be the one that was picked.
    private static async Task<string?> AssignCostSheetLinksTheSheetAsync(IServiceProvider services)
    {
        RestoreSessionIfNeeded(services);

        using var shellScope = services.CreateScope();
        var (window, page, shell, navigation, failure) = await MountRealProductsPageAsync(services, shellScope);

        // The repository scope lives for the whole method so the finally block can reuse sheetRepo
        // to unlink and delete the sheet.
        using var repoScope = services.CreateScope();
        var sheetRepo = repoScope.ServiceProvider.GetRequiredService<ICostSheetRepository>();

        CostSheet? inserted = null;
        Task? command = null;

        try
        {
            if (failure is not null)
            {
                return failure;
            }

            var session = services.GetRequiredService<ISessionService>();
            // A base currency is required because the new sheet records its BaseCurrencyId.
            var baseCurrency = await repoScope.ServiceProvider.GetRequiredService<ICurrencyRepository>().GetBaseAsync(session.OrganizationId);
            if (baseCurrency is null)
            {
                return "the real database has no base currency to record a cost sheet against";
            }

            // Only rows without a sheet qualify, so confirming the picker links a product that had
            // no current sheet.
            var target = page.ViewModel.Products.FirstOrDefault(r => !r.HasSheet);
            if (target is null)
            {
                return "every product on the first page of Productos already has a cost sheet";
            }

            // The Guid in N format (32 hex digits, no hyphens) makes the name unique across runs,
            // so leftover sheets from earlier runs are not confused with this one.
            inserted = new CostSheet
            {
                OrganizationId = session.OrganizationId,
                Name = $"E38 self-test - Paso 2 {Guid.NewGuid():N}",
                BaseCurrencyId = baseCurrency.Id,
                TotalCost = 5m,
            };
            // The sheet is saved before the command runs so the drawer's list can include it when
            // it loads.
            await sheetRepo.SaveAsync(inserted);

            command = page.ViewModel.AssignCostSheetCommand.ExecuteAsync(target);

            if (!await WaitUntilAsync(() => shell.DrawerStack.Any(d => d.ViewModel is AssignCostSheetDialogViewModel)
                                            || command.IsCompleted, 2))
            {
                return "AssignCostSheetCommand neither opened a drawer nor completed within the wait budget";
            }
            if (command.IsFaulted)
            {
                return $"AssignCostSheetCommand threw {command.Exception!.GetBaseException().GetType().Name}: {command.Exception.GetBaseException().Message}";
            }

            var drawer = shell.DrawerStack.FirstOrDefault(d => d.ViewModel is AssignCostSheetDialogViewModel);
            if (drawer?.ViewModel is not AssignCostSheetDialogViewModel picker)
            {
                return "the command finished without leaving an AssignCostSheetDialogViewModel on the DrawerStack";
            }
            if (drawer.View is not AssignCostSheetDialogView)
            {
                return "the assign drawer's view is not an AssignCostSheetDialogView";
            }

            // The sheet is matched by Id, not name, and must be among those the picker offers.
            var picked = picker.Sheets.FirstOrDefault(s => s.Id == inserted.Id);
            if (picked is null)
            {
                return "the unassigned sheet this guard created is not offered by the drawer";
            }

            // SelectedSheet is set before Confirm so Confirm acts on the sheet this check created.
            picker.SelectedSheet = picked;
            picker.ConfirmCommand.Execute(null);

            if (!await WaitUntilAsync(() => command.IsCompleted, 2))
            {
                return "confirming the picker did not let AssignCostSheetCommand finish";
            }
            if (command.IsFaulted)
            {
                return $"AssignCostSheetCommand threw after confirming: {command.Exception!.GetBaseException().Message}";
            }

            var current = await sheetRepo.GetCurrentByProductAsync(target.Product.Id);
            // Passes only when the product's current sheet is the one that was picked; no current
            // sheet also fails.
            return current?.Id != inserted.Id
                ? $"after confirming, the product's current sheet is {(current is null ? "none" : current.Name)}, not the one that was picked"
                : null;
        }
        finally
        {
            // The sheet this guard created is unlinked and soft-deleted; no
            // product row is written either way.
            await CloseDrawersAsync(shell, command);
            // The sheet is re-read from the repository and that stored copy is updated; when the
            // save never produced a stored row, nothing is cleaned up.
            if (inserted is not null && await sheetRepo.GetByIdAsync(inserted.Id) is { } stored)
            {
                stored.ProductId = null;
                // DeletedAt marks the sheet as soft-deleted rather than removing its row.
                stored.DeletedAt = DateTime.UtcNow;
                await sheetRepo.SaveAsync(stored);
            }
            navigation.ClearFrame();
            window.Close();
        }
    }

    /// <summary>
    /// Each check is awaited before the next starts, so the two named checks run in this order
    /// through the supplied checkAsync.
    /// </summary>
    private static async Task AddProductsWalkthroughChecksAsync(Func<string, Func<Task<string?>>, Task> checkAsync, IServiceProvider services)
    {
        await checkAsync("products.edit-command-opens-a-drawer", () => ProductsEditCommandOpensADrawerAsync(services));
        await checkAsync("products.overflow-flyout-has-no-platform-chrome", ProductsOverflowFlyoutHasNoPlatformChromeAsync);
    }
}

using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Entities;
using Valdarex.Inventory.Enums;
using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Shell;
using Valdarex.Ui.Core.Views.Expenses;
using Valdarex.Ui.Core.Views.POS;
using Valdarex.WinUI.Controls;
using Valdarex.WinUI.Navigation;
using Valdarex.WinUI.Shell;
using Valdarex.WinUI.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Valdarex.WinUI.SelfTest;

/// <summary>
/// Checks that run INSIDE the live, shown app through the application's real services — verifies
/// the presentation with the same defect classes the operator has (window size, window position,
/// DIPs, idle moments), decided in code instead of by eye.
/// </summary>
public static partial class ShellSelfTest
{
    /// <summary>
    /// The visible half of the teaching, driven through the application's real services:
    /// REAL POS, a product in the cart, COBRAR to the checkout, then the drawer dragged to
    /// its minimum with "Pagar" on screen — and its footer must be entirely inside the
    /// window. <b>Measured, never assumed:</b> the summary and footer bounds are compared
    /// coordinate by coordinate.
    /// </summary>
    private static async Task<string?> ResizedCheckoutAsync(IServiceProvider services) =>
        await WithPermissionsAsync(services, AdminKeys, async () =>
        {
            // The scope stays open for the whole check: the shell's commands are resolved
            // through it, so it must not be discarded while those commands are still reachable.
            using var shellScope = services.CreateScope();
            var (window, shell, navigation, skip) = await OpenShellWindowAsync(services, shellScope);
            var cart = services.GetRequiredService<ICartService>();
            try
            {
                if (skip is not null) return skip;
                cart.Clear();

                // the drag below is [-3000] from 900, so widening the window to its BOUNDED
                // maximum always produces a measurable difference in the drawer's height
                if (!await ResizeContentToAsync(window, 1500))
                    return "the window never widened to ~1500 DIP of content";

                shell.NavigateToPosCommand.Execute(null);
                var page = await WaitForDescendantAsync<PosPage>(window.Content);
                if (page is null) return "the shell did not show the POS";
                if (!await WaitUntilAsync(() => page.ViewModel is { Products.Count: > 0 }))
                    return "the POS never loaded a product";
                var vm = page.ViewModel!;
                var row = vm.Products.FirstOrDefault(p => p.CanSell);
                if (row is null) return "no sellable product";
                var card = await WaitForSellableCardAsync(page, row.Product.Name);
                if (card?.AddToCartCommand is null) return "no usable product card";
                card.AddToCartCommand.Execute(card.CommandParameter);

                if (!vm.CheckoutCommand.CanExecute(null))
                    return "CheckoutCommand cannot execute (no open shift in this database?)";
                _ = vm.CheckoutCommand.ExecuteAsync(null);
                if (!await WaitUntilAsync(() => shell.DrawerStack.Count > 0 && shell.DrawerStack[^1].View is CheckoutDialogView))
                    return "the checkout drawer never opened";

                var stack = shell.DrawerStack;
                var view = (CheckoutDialogView)stack[^1].View;
                var host = window.DrawerPanel;

                // The full drag: from track 900 far past the top, down to the drawer's minimum.
                host.Grip.Begin(900);
                host.Grip.Drag(-3000);
                host.Grip.End();
                await WaitLongAsync(() => view.ActualHeight > 0);
                // One settled turn more: the measurement below reads ActualHeight and bounds,
                // which are committed slightly after the reveal completes.
                await Task.Delay(400);

                if (view.FindName("Footer") is not FrameworkElement footer || view.FindName("Summary") is not FrameworkElement summary)
                    return "the checkout has no Summary / Footer";

                // compared in ONE space — the drawer content's own one — by transforming, not
                // by assuming that both regions hang off the same ancestor
                var issues = new List<string>();
                var s = BoundsIn(summary, view);
                var f = BoundsIn(footer, view);

                if (summary.Visibility != Visibility.Visible || s.Top < -0.5 || s.Height < 1)
                    issues.Add($"the summary is not at the top (top {s.Top:0.#}, height {s.Height:0.#})");

                if (footer.Visibility != Visibility.Visible || f.Bottom > view.ActualHeight + 1 || f.Height < 1)
                    issues.Add($"the footer is not visible at the bottom (ends {f.Bottom:0.#} of {view.ActualHeight:0.#})");

                if (f.Top < s.Bottom - 0.5)
                    issues.Add("the footer overlaps the summary");

                host.Grip.Reset();
                return issues.Count == 0 ? null : string.Join(" | ", issues);
            }
            finally
            {
                CloseShellWindow(window, shell, navigation);
                cart.Clear(); // the real database must not be left holding a ticket the operator never made
            }
        });

    // --- Gastos: la página real contra una fila real ---------------------------------------------

    private static async Task AddExpensesChecksAsync(
        Func<string, Func<Task<string?>>, Task> checkAsync, IServiceProvider services)
    {
        await checkAsync("expenses.page-shows-real-rows", () => ExpensesPageShowsRealRowsAsync(services));
        await checkAsync("expenses.delete-command-reaches-the-mounted-row", () => ExpensesDeleteCommandReachesTheMountedRowAsync(services));
        await checkAsync("expenses.add-command-opens-a-drawer", () => ExpensesAddCommandOpensADrawerAsync(services));
    }

    /// <summary>
    /// Deja un Gasto <i>real</i> escrito a través de <see cref="IExpenseRepository"/>, monta la
    /// <b>página real</b> en una ventana real, y deja que su propia carga corra de verdad — no un
    /// ViewModel inyectado a mano. Quien llama debe borrar la fila, liberar el scope y cerrar la
    /// ventana.
    /// </summary>
    /// <returns>
    /// <see langword="null"/> como razón en el camino feliz. Sin categorías o sin moneda base
    /// devuelve la <b>razón</b> y ningún recurso; si la página no se monta, devuelve la razón junto
    /// con los recursos ya creados, para que quien llama los libere.
    /// </returns>
    private static async Task<(Window? Window, ExpensesPage? Page, WinUiNavigationService? Navigation,
        IServiceScope? RepoScope, IExpenseRepository? ExpenseRepo, Expense? Inserted, string? Skip)>
        MountRealExpensesPageWithTempRowAsync(IServiceProvider services)
    {
        RestoreSessionIfNeeded(services);

        // La escritura va por un scope aparte, que sigue abierto mientras la página muestra la fila.
        var repoScope = services.CreateScope();
        var sp = repoScope.ServiceProvider;
        var session = sp.GetRequiredService<ISessionService>();
        var orgId = session.OrganizationId;

        var categories = await sp.GetRequiredService<IExpenseCategoryRepository>().GetAllAsync(orgId);
        if (categories.Count == 0)
        {
            repoScope.Dispose();
            return (null, null, null, null, null, null,
                    "no ExpenseCategory exists in the real database — cannot record a real gasto to measure this against");
        }

        var baseCurrency = await sp.GetRequiredService<ICurrencyRepository>().GetBaseAsync(orgId);
        if (baseCurrency is null)
        {
            repoScope.Dispose();
            return (null, null, null, null, null, null,
                    "no base Currency is configured in the real database — cannot record a real gasto to measure this against");
        }

        var expenseRepo = sp.GetRequiredService<IExpenseRepository>();

        var inserted = new Expense
        {
            OrganizationId = orgId,
            CategoryId = categories[0].Id,
            Description = "E38 self-test — Paso 3 (safe to delete)",
            Amount = 1m,
            CurrencyId = baseCurrency.Id,
            AppliedRate = 1m,
            Date = DateOnly.FromDateTime(DateTime.Today),
        };
        await expenseRepo.SaveAsync(inserted);

        // Ventana propia, fuera de la pantalla, con su propio frame.
        var navigation = services.GetRequiredService<WinUiNavigationService>();
        var frame = new Frame();
        var window = new Window { Content = frame };
        window.AppWindow.Move(new Windows.Graphics.PointInt32(-8000, -8000));
        window.Activate();

        navigation.SetFrame(new FrameNavigationTarget(frame));
        navigation.NavigateTo<ExpensesViewModel>();

        if (frame.Content is not ExpensesPage page)
            return (window, null, navigation, repoScope, expenseRepo, inserted,
                    "navigating to ExpensesViewModel did not produce an ExpensesPage");

        if (!await WaitUntilAsync(() =>
                page.ViewModel?.Expenses.Any(e => e.Source.Id == inserted.Id) == true))
            return (window, page, navigation, repoScope, expenseRepo, inserted,
                    "the gasto this check just wrote through IExpenseRepository never showed up on the mounted Gastos page — either ExpensesPage never called InitializeAsync, or the query itself (scoped to DateTime.Today) missed a row dated today");

        if (!await WaitUntilAsync(() => page.XamlRoot is not null && VisualTreeHelper.GetChildrenCount(page) > 0))
            return (window, page, navigation, repoScope, expenseRepo, inserted,
                    "the page never laid out — no template was ever applied, so this check would otherwise pass for the wrong reason");

        return (window, page, navigation, repoScope, expenseRepo, inserted, null);
    }

    private static async Task<string?> ExpensesPageShowsRealRowsAsync(IServiceProvider services)
    {
        var (window, page, navigation, repoScope, expenseRepo, inserted, skip) =
            await MountRealExpensesPageWithTempRowAsync(services);

        try
        {
            return skip;
        }
        finally
        {
            if (inserted is not null)
                await expenseRepo!.DeleteAsync(inserted.Id);

            repoScope?.Dispose();
            navigation?.ClearFrame();
            window?.Close();
        }
    }

    /// <summary>
    /// El wiring del botón de <i>borrar</i>: lo único que cierra esto es medir qué quedó
    /// <i>montado</i> — que el <c>RowActionButtons</c> de la fila tenga como <c>DeleteCommand</c>
    /// la misma instancia que <c>ExpensesViewModel.DeleteExpenseCommand</c> —, no qué se le pide a
    /// la UI que haga.
    /// </summary>
    private static async Task<string?> ExpensesDeleteCommandReachesTheMountedRowAsync(IServiceProvider services)
    {
        var (window, page, navigation, repoScope, expenseRepo, inserted, skip) =
            await MountRealExpensesPageWithTempRowAsync(services);

        try
        {
            if (skip is not null)
                return skip;

            var actions = FindDescendant<RowActionButtons>(page!);
            if (actions is null)
                return "no descendant RowActionButtons was found once Gastos had a row to render";
            if (actions.DeleteCommand is null)
                return "RowActionButtons.DeleteCommand is null on the mounted control — Table_RowElementPrepared never wired it, the same shape of gap Productos' pencil button and Auditoría's Detalle button both had before their own fix";
            if (!ReferenceEquals(actions.DeleteCommand, page!.ViewModel.DeleteExpenseCommand))
                return "RowActionButtons.DeleteCommand is set, but it is not the same instance as ExpensesViewModel.DeleteExpenseCommand";

            return null;
        }
        finally
        {
            if (inserted is not null)
                await expenseRepo!.DeleteAsync(inserted.Id);

            repoScope?.Dispose();
            navigation?.ClearFrame();
            window?.Close();
        }
    }

    /// <summary>
    /// El camino de <i>crear</i>: sobre la página real, <c>AddExpenseCommand</c> debe abrir un cajón
    /// del shell cuyo ViewModel sea un <see cref="ExpenseDialogViewModel"/>.
    ///
    /// <para><b>Nunca GUARDA nada.</b> El cajón abierto se cierra sin confirmar.</para>
    /// </summary>
    private static async Task<string?> ExpensesAddCommandOpensADrawerAsync(IServiceProvider services)
    {
        RestoreSessionIfNeeded(services);

        using var shellScope = services.CreateScope();
        var shellViewModel = shellScope.ServiceProvider.GetRequiredService<ShellViewModel>();
        services.GetRequiredService<IDrawerHost>().SetShell(shellViewModel);

        var navigation = services.GetRequiredService<WinUiNavigationService>();
        var frame = new Frame();
        var window = new Window { Content = frame };
        try
        {
            window.AppWindow.Move(new Windows.Graphics.PointInt32(-8000, -8000));
            window.Activate();

            navigation.SetFrame(new FrameNavigationTarget(frame));
            navigation.NavigateTo<ExpensesViewModel>();

            if (frame.Content is not ExpensesPage page)
                return "navigating to ExpensesViewModel did not produce an ExpensesPage";

            if (!await WaitUntilAsync(() => page.ViewModel is { IsLoading: false, BaseCode.Length: > 0 }))
                return "ExpensesViewModel never finished loading for this check to act on";

            var vm = page.ViewModel!;

            if (!vm.AddExpenseCommand.CanExecute(null))
                return "AddExpenseCommand.CanExecute is false — is there no open shift in the real database?";

            // Never confirms the dialog — see the method summary.
            var task = vm.AddExpenseCommand.ExecuteAsync(null);

            // The command stays suspended while the dialog is open, so the wait ends on either
            // an opened drawer or a finished command.
            if (!await WaitUntilAsync(() => shellViewModel.DrawerStack.Count > 0 || task.IsCompleted))
                return "AddExpenseCommand neither opened a drawer nor completed within the wait budget";

            if (task.IsFaulted)
            {
                var ex = task.Exception!.GetBaseException();
                return $"AddExpenseCommand threw {ex.GetType().Name}: {ex.Message}";
            }

            if (shellViewModel.DrawerStack.Count == 0)
                return "AddExpenseCommand ran without throwing, but ShellViewModel.DrawerStack stayed empty";

            var entries = shellViewModel.DrawerStack;
            if (entries[^1].ViewModel is not ExpenseDialogViewModel)
                return "the top drawer's ViewModel is not an ExpenseDialogViewModel";

            return null;
        }
        finally
        {
            // Closes the drawer this check opened, without saving.
            var entries = shellViewModel.DrawerStack;
            if (entries.Count > 0)
                shellViewModel.CloseDrawerCommand.Execute(null);

            navigation.ClearFrame();
            window.Close();
        }
    }

    // --- Costo de venta y lotes (FIFO) -----------------------------------------------------

    private static async Task AddFifoStockChecksAsync(
        Func<string, Func<Task<string?>>, Task> checkAsync, IServiceProvider services)
    {
        await checkAsync("stock.a-sale-drains-the-oldest-lot-first-and-a-cancellation-restores-both",
            () => SaleDrainsOldestLotFirstAsync(services));
    }

    /// <summary>
    /// Lote A = 10 (creado primero), Lote B = 5 (después). Una venta de 12 mueve A a 0 y B a 3; la
    /// cancelación los restablece exactamente.
    /// </summary>
    private static async Task<string?> SaleDrainsOldestLotFirstAsync(IServiceProvider services)
    {
        var skip = DatabaseIsAnIsolatedCopy(services);
        if (skip is not null)
            return skip;

        RestoreSessionIfNeeded(services);
        var session = services.GetRequiredService<ISessionService>();

        using var scope = services.CreateScope();
        var sp = scope.ServiceProvider;

        var baseCurrency = await sp.GetRequiredService<ICurrencyRepository>()
            .GetBaseAsync(session.OrganizationId);
        if (baseCurrency is null)
            return "the copy has no base currency";

        var earlier = await EnsureSandboxShiftAsync(services);
        if (earlier is not null)
            return earlier;

        var shift = await sp.GetRequiredService<ICurrentRegister>().GetOpenShiftAsync(session.OrganizationId);
        if (shift is null)
            return "the copy has no open shift to record a sale in";

        var product = new Product
        {
            OrganizationId = session.OrganizationId,
            Name = $"E41 self-test {Guid.NewGuid():N}",
        };
        await sp.GetRequiredService<IProductRepository>().SaveAsync(product);

        var lots = sp.GetRequiredService<ILotRepository>();
        var movements = sp.GetRequiredService<ILotMovementRepository>();

        // The old lot dates two days back, the new one a single day back.
        var now = DateTime.UtcNow;
        var oldLot = new Lot
        {
            OrganizationId = session.OrganizationId,
            ProductId = product.Id,
            Code = $"E41-OLD-{Guid.NewGuid():N}",
            CostCurrencyId = baseCurrency.Id,
            AppliedRate = 1m,
            CreatedAt = now.AddDays(-2),
        };
        var newLot = new Lot
        {
            OrganizationId = session.OrganizationId,
            ProductId = product.Id,
            Code = $"E41-NEW-{Guid.NewGuid():N}",
            CostCurrencyId = baseCurrency.Id,
            AppliedRate = 1m,
            CreatedAt = now.AddDays(-1),
        };

        // Saved newest first, so the drain order cannot come from insertion order.
        await lots.SaveAsync(newLot);
        await lots.SaveAsync(oldLot);
        await movements.AddAsync(new LotMovement
        {
            LotId = newLot.Id, Type = LotMovementType.Entry,
            Quantity = 5, ResultingStock = 5, UserId = session.UserId,
        });
        await movements.AddAsync(new LotMovement
        {
            LotId = oldLot.Id, Type = LotMovementType.Entry,
            Quantity = 10, ResultingStock = 10, UserId = session.UserId,
        });

        var sale = new Sale
        {
            OrganizationId = session.OrganizationId,
            RegisteredInShiftId = shift.Id,
            CreatedByUserId = session.UserId,
            CurrencyId = baseCurrency.Id,
            AppliedExchangeRate = 1m,
            IdempotencyKey = Guid.NewGuid().ToString(),
            Total = 0m,
            Items =
            [
                new SaleItem { ProductId = product.Id, Quantity = 12, UnitPrice = 0m, Subtotal = 0m },
            ],
        };

        var sales = sp.GetRequiredService<ISaleService>();
        await sales.CreateAsync(sale);

        var oldAfter = await movements.SumQuantityAsync(oldLot.Id);
        var newAfter = await movements.SumQuantityAsync(newLot.Id);
        if (oldAfter != 0m || newAfter != 3m)
            return $"after selling 12 of (old 10, new 5) the lots read old={oldAfter}, new={newAfter}; expected 0 and 3";

        await sales.CancelAsync(sale.Id, session.UserId, "E41 self-test");

        var oldRestored = await movements.SumQuantityAsync(oldLot.Id);
        var newRestored = await movements.SumQuantityAsync(newLot.Id);
        if (oldRestored != 10m || newRestored != 5m)
            return $"after cancelling the lots read old={oldRestored}, new={newRestored}; expected 10 and 5";

        return null;
    }

    // --- galería de controles ------------------------------------------------------------------

    private static async Task AddGalleryChecksAsync(
        Func<string, Func<Task<string?>>, Task> checkAsync, IServiceProvider services)
    {
        await checkAsync("gallery.builds-every-control-with-its-template-applied",
            () => GalleryBuildsEveryControlAsync(services));
    }
}

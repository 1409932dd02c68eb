/*
 * Mounts the real orders board in a hidden window against a temporary customer and sale, then runs
 * three checks on it: that the sale's row shows up, that the detail command opens a matching
 * drawer, and that the payment command opens a matching payment drawer. Each check returns null on
 * a pass or a failure message. The mount helper returns the window, frame, page, shell, navigation
 * service, repository scope and temporary records on every path, including failures. Each check
 * then cleans up in a fixed order: remove the temporary records, dispose the repository scope,
 * close the drawers, clear the frame and close the window.
 */
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Shell;
using Valdarex.Ui.Core.Views.Orders;
using Valdarex.WinUI.Navigation;
using Valdarex.WinUI.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;
using Window = Microsoft.UI.Xaml.Window;

namespace Valdarex.WinUI.SelfTest;

/// <summary>
/// Self-checks for the Pedidos board: each one mounts the real <c>OrdersPage</c> off-screen against a
/// uniquely-tagged temporary sale, exercises one part of the board, and removes the temporary data again.
/// </summary>
public static partial class ShellSelfTest
{
    /// <summary>
    /// Restores the session, makes sure a shift is open, writes a temporary customer and a 25-unit sale
    /// through the real <see cref="ISaleService"/>, navigates a hidden window to <see cref="OrdersViewModel"/>,
    /// filters the board by the sale's unique note and waits until the sale's row is shown and the page has
    /// laid out. Every handle is returned, also on failure, so the caller can clean up.
    /// </summary>
    private static async Task<(Window Window, Frame Frame, OrdersPage Page, ShellViewModel Shell, WinUiNavigationService Navigation, IServiceScope RepoScope, ICustomerRepository CustomerRepo, (ISaleRepository SaleRepo, Customer Customer, Sale Job, string Failure) Job)>
        MountRealOrdersPageWithTempJobAsync(IServiceProvider services, IServiceScope shellScope)
    {
        RestoreSessionIfNeeded(services);
        var shiftFailure = await EnsureSandboxShiftAsync(services);
        if (shiftFailure is not null)
        {
            // The shift failure happens before any data exists, so the job tuple is all nulls and
            // the cleanup does nothing. A fresh scope is still created so the caller's
            // unconditional Dispose has something to dispose.
            return (null, null, null, shellScope.ServiceProvider.GetRequiredService<ShellViewModel>(),
                services.GetRequiredService<WinUiNavigationService>(), services.CreateScope(), null,
                (null, null, null, shiftFailure));
        }

        var shell = shellScope.ServiceProvider.GetRequiredService<ShellViewModel>();
        // The checks read this shell's DrawerStack after running board commands, so the drawer
        // host is pointed at this shell before anything is mounted.
        services.GetRequiredService<IDrawerHost>().SetShell(shell);

        // This scope is separate from shellScope and is handed back to the caller. The cleanup
        // uses repositories resolved from it, so the caller must dispose it only after
        // CleanUpTempJobAsync.
        var repoScope = services.CreateScope();
        var sp = repoScope.ServiceProvider;
        var session = sp.GetRequiredService<ISessionService>();
        var orgId = session.OrganizationId;
        var customerRepo = sp.GetRequiredService<ICustomerRepository>();
        var saleRepo = sp.GetRequiredService<ISaleRepository>();

        var customer = new Customer
        {
            OrganizationId = orgId,
            Name = $"E38 self-test — Paso 5 {Guid.NewGuid():N}",
        };
        // From here on the customer is included in every result, so any later failure still lets
        // the cleanup delete it.
        await customerRepo.SaveAsync(customer);

        var navigation = services.GetRequiredService<WinUiNavigationService>();
        var frame = new Frame();
        var window = new Window { Content = frame };
        // The window is moved far off-screen but still activated, so the page gets a real XamlRoot
        // and lays out without being visible.
        window.AppWindow.Move(new PointInt32(-8000, -8000));
        window.Activate();

        var baseCurrency = await sp.GetRequiredService<ICurrencyRepository>().GetBaseAsync(orgId);
        if (baseCurrency is null)
        {
            // No sale has been written yet, so the job slot is null and the cleanup removes only
            // the customer.
            return (window, frame, null, shell, navigation, repoScope, customerRepo,
                (saleRepo, customer, null, "the real database has no base currency configured — cannot create a job to measure against"));
        }

        // The "N" format gives 32 hex digits without hyphens. This note is used as the sale's
        // Notes, the item's Description and later the board's SearchText, so the filtered board
        // narrows to this one sale.
        var uniqueNote = $"E38 self-test — Paso 5 {Guid.NewGuid():N}";
        // AppliedExchangeRate is 1 because the sale uses the base currency. Total matches the
        // single item: 1 × 25 = 25.
        var job = new Sale
        {
            OrganizationId = orgId,
            CreatedByUserId = session.UserId,
            CustomerId = customer.Id,
            CurrencyId = baseCurrency.Id,
            AppliedExchangeRate = 1m,
            Total = 25m,
            Fulfilment = default(SaleFulfilment),
            Notes = uniqueNote,
        };
        job.Items.Add(new SaleItem
        {
            SaleId = job.Id,
            Description = uniqueNote,
            Quantity = 1m,
            UnitPrice = 25m,
            Subtotal = 25m,
        });
        // From this point the sale is included in every result, so the cleanup soft-deletes it
        // whatever fails afterwards.
        await sp.GetRequiredService<ISaleService>().CreateAsync(job);

        navigation.SetFrame(new FrameNavigationTarget(frame));
        navigation.NavigateTo<OrdersViewModel>();
        // Frame content is checked right after NavigateTo, with no wait in between.
        if (frame.Content is not OrdersPage page)
        {
            return (window, frame, null, shell, navigation, repoScope, customerRepo,
                (saleRepo, customer, job, "navigating to OrdersViewModel did not produce an OrdersPage"));
        }

        // Waits for the view model's initial load to settle: sort options are filled and IsLoading
        // is back to false. SearchText is set only after this.
        if (!await WaitUntilAsync(() => page.ViewModel is not null
                && page.ViewModel.SortOptions.Count > 0
                && !page.ViewModel.IsLoading, 2))
        {
            return (window, frame, page, shell, navigation, repoScope, customerRepo,
                (saleRepo, customer, job, "OrdersViewModel's own initial InitializeAsync() never settled (SortOptions never populated, or IsLoading never went back to false)"));
        }

        page.ViewModel.SearchText = uniqueNote;
        // Passes once a row with the new sale's Id appears in the filtered Rows.
        if (!await WaitUntilAsync(() => page.ViewModel is not null
                && page.ViewModel.Rows.Any(r => r.Id == job.Id), 2))
        {
            return (window, frame, page, shell, navigation, repoScope, customerRepo,
                (saleRepo, customer, job, "the job this check just wrote through ISaleService never showed up on the mounted Pedidos board — either OrdersPage never called InitializeAsync, or the SearchText filter never reached the real query"));
        }

        // A non-null XamlRoot and at least one visual child show that the page's template was
        // applied. Without this, the row check above could pass on a page that never rendered.
        if (!await WaitUntilAsync(() => page.XamlRoot is not null
                && VisualTreeHelper.GetChildrenCount(page) > 0, 2))
        {
            return (window, frame, page, shell, navigation, repoScope, customerRepo,
                (saleRepo, customer, job, "the page never laid out — no template was ever applied, so this check would otherwise pass for the wrong reason"));
        }

        // A null failure string in the job tuple is what marks a successful mount.
        return (window, frame, page, shell, navigation, repoScope, customerRepo,
            (saleRepo, customer, job, null));
    }

    /// <summary>
    /// Soft-deletes the temporary sale (if it was written) and deletes the temporary customer.
    /// </summary>
    private static async Task CleanUpTempJobAsync(ISaleRepository saleRepo, ICustomerRepository customerRepo, Sale job, Customer customer)
    {
        // The job is null when the mount stopped before the sale was created; then only the
        // customer is handled.
        if (job is not null)
        {
            // Re-reads the stored sale and saves it with DeletedAt set. If nothing is stored under
            // that Id, nothing is written.
            var stored = await saleRepo.GetByIdAsync(job.Id);
            if (stored is not null)
            {
                stored.DeletedAt = DateTime.UtcNow;
                await saleRepo.SaveAsync(stored);
            }
        }

        // The sale is handled first because it refers to this customer through CustomerId. The
        // customer is removed with DeleteAsync rather than by setting DeletedAt.
        if (customer is not null)
        {
            await customerRepo.DeleteAsync(customer.Id);
        }
    }

    /// <summary>
    /// Mounts the real Pedidos board against a temporary sale and passes when the sale's row shows up on
    /// the filtered board and the page lays out.
    /// </summary>
    private static async Task<string> OrdersPageShowsRealRowsAsync(IServiceProvider services)
    {
        // The shell scope outlives the finally block, so the shell is still usable while its
        // drawers are closed.
        using var shellScope = services.CreateScope();

        var (window, _, _, shell, navigation, repoScope, customerRepo, job) =
            await MountRealOrdersPageWithTempJobAsync(services, shellScope);
        var (saleRepo, customer, saleJob, failure) = job;

        try
        {
            // All the checking happens inside the mount, so its failure message, or null on a
            // pass, is the result. The finally block still runs the cleanup.
            return failure;
        }
        finally
        {
            await CleanUpTempJobAsync(saleRepo, customerRepo, saleJob, customer);
            repoScope?.Dispose();
            // This check opens no drawers itself, so CloseAllDrawersAsync is called only if
            // something else left drawers open.
            if (shell.DrawerStack.Count > 0)
            {
                await CloseAllDrawersAsync(shell);
            }

            navigation?.ClearFrame();
            window?.Close();
        }
    }

    /// <summary>
    /// Runs the board's <c>ShowDetailCommand</c> on the temporary sale's row and checks that the top drawer
    /// is an <see cref="OrderDetailViewModel"/> whose <c>CustomerName</c> and <c>Total</c> equal the row's.
    /// </summary>
    private static async Task<string> OrdersDetailCommandOpensADrawerAsync(IServiceProvider services)
    {
        using var shellScope = services.CreateScope();

        var (window, _, page, shell, navigation, repoScope, customerRepo, job) =
            await MountRealOrdersPageWithTempJobAsync(services, shellScope);
        var (saleRepo, customer, saleJob, failure) = job;

        try
        {
            if (failure is not null)
            {
                return failure;
            }

            var vm = page.ViewModel;
            // First cannot come up empty here, because a null failure means the mount saw this Id
            // in Rows.
            var row = vm.Rows.First(r => r.Id == saleJob.Id);
            // The command is started but not awaited, so the wait below can finish as soon as a
            // drawer appears, even if the command is still running.
            var task = vm.ShowDetailCommand.ExecuteAsync(row);

            // Stops waiting when a drawer opens or the command ends, whichever comes first. The
            // checks that follow work out which one happened.
            if (!await WaitUntilAsync(() => shell.DrawerStack.Count > 0 || task.IsCompleted, 2))
            {
                return "ShowDetailCommand neither opened a drawer nor completed within the wait budget";
            }

            if (task.IsFaulted)
            {
                // GetBaseException unwraps the task's AggregateException, so the message names the
                // exception the command itself threw.
                var inner = task.Exception!.GetBaseException();
                return $"ShowDetailCommand threw {inner.GetType().Name}: {inner.Message}";
            }

            if (shell.DrawerStack.Count == 0)
            {
                return "ShowDetailCommand ran without throwing, but ShellViewModel.DrawerStack stayed empty";
            }

            // The last entry in DrawerStack is the top drawer, the one the command just opened.
            var entry = shell.DrawerStack[^1];
            if (entry.ViewModel is not OrderDetailViewModel detail)
            {
                return "the top drawer's ViewModel is not an OrderDetailViewModel";
            }

            // The expected values come from the board row, so the drawer must agree with what the
            // board displayed.
            if (detail.CustomerName != row.CustomerName)
            {
                return $"the detail drawer's CustomerName is \"{detail.CustomerName}\", not the job's own \"{row.CustomerName}\"";
            }

            if (detail.Total != row.Total)
            {
                return $"the detail drawer's Total is {detail.Total}, not the job's own {row.Total}";
            }

            return null;
        }
        finally
        {
            await CleanUpTempJobAsync(saleRepo, customerRepo, saleJob, customer);
            repoScope?.Dispose();
            await CloseAllDrawersAsync(shell);
            navigation?.ClearFrame();
            window?.Close();
        }
    }

    /// <summary>
    /// Runs the board's <c>TakePaymentCommand</c> on the temporary sale's row, provided a shift is open, and
    /// checks that the top drawer is an <see cref="OrderPaymentDialogViewModel"/> for the same order number,
    /// balance and currency, that it opens with exactly one cash line in the sale's currency holding the
    /// balance, and that cutting that line below the balance still leaves the composer balanced (a deposit).
    /// </summary>
    private static async Task<string> OrdersPaymentCommandOpensADrawerAsync(IServiceProvider services)
    {
        using var shellScope = services.CreateScope();

        var (window, _, page, shell, navigation, repoScope, customerRepo, job) =
            await MountRealOrdersPageWithTempJobAsync(services, shellScope);
        var (saleRepo, customer, saleJob, failure) = job;

        try
        {
            if (failure is not null)
            {
                return failure;
            }

            // This repeats the shift check from the mount. If no shift is open when the check
            // runs, the command would show a dialog instead of a drawer, so the check stops with
            // that explanation.
            var session = repoScope.ServiceProvider.GetRequiredService<ISessionService>();
            var openShift = await repoScope.ServiceProvider.GetRequiredService<ICurrentRegister>()
                .GetOpenShiftAsync(session.OrganizationId);
            if (openShift is null)
            {
                return "the real database has no open shift right now — TakePaymentCommand would show a blocking \"no shift\" ContentDialog instead of opening the payment drawer this check measures";
            }

            var vm = page.ViewModel;
            var row = vm.Rows.First(r => r.Id == saleJob.Id);
            // As with the detail check, the command is started without awaiting it, so a drawer
            // can be detected while the command is still running.
            var task = vm.TakePaymentCommand.ExecuteAsync(row);

            if (!await WaitUntilAsync(() => shell.DrawerStack.Count > 0 || task.IsCompleted, 2))
            {
                return "TakePaymentCommand neither opened a drawer nor completed within the wait budget";
            }

            if (task.IsFaulted)
            {
                var inner = task.Exception!.GetBaseException();
                return $"TakePaymentCommand threw {inner.GetType().Name}: {inner.Message}";
            }

            if (shell.DrawerStack.Count == 0)
            {
                return "TakePaymentCommand ran without throwing, but ShellViewModel.DrawerStack stayed empty";
            }

            var entry = shell.DrawerStack[^1];
            if (entry.ViewModel is not OrderPaymentDialogViewModel payment)
            {
                return "the top drawer's ViewModel is not an OrderPaymentDialogViewModel";
            }

            if (payment.OrderNumber != row.Number)
            {
                return $"the payment drawer's OrderNumber is \"{payment.OrderNumber}\", not the job's own \"{row.Number}\"";
            }

            if (payment.Balance != row.Balance)
            {
                return $"the payment drawer's Balance is {payment.Balance}, not the job's own {row.Balance}";
            }

            if (payment.OrderCurrencyCode != row.CurrencyCode)
            {
                return $"the payment drawer's OrderCurrencyCode is \"{payment.OrderCurrencyCode}\", not the job's own \"{row.CurrencyCode}\"";
            }

            // The payment should open with exactly one line: cash, in the sale's currency, holding
            // the full balance. For this sale that is 25.
            var lines = payment.Composer.Lines;
            if (lines.Count != 1)
            {
                return $"the job's payment opens with {lines.Count} line(s), expected exactly one";
            }

            var line = lines[0];
            if (line.CurrencyId != saleJob.CurrencyId || !line.IsCash)
            {
                return $"the job's payment line is {line.CurrencyCode}/{line.Method}, not cash in the job's own currency";
            }

            if (line.Amount != row.Balance)
            {
                return $"the job's payment line holds {line.Amount}, not the balance {row.Balance}";
            }

            // Math.Min keeps the new amount at or below the balance. With the balance of 25 the
            // line becomes 1; a balance of 0.5 would stay 0.5. IsBalanced must remain true so that
            // a partial payment (a deposit) is accepted.
            line.Amount = Math.Min(1m, row.Balance);
            if (!payment.Composer.IsBalanced)
            {
                return $"after cutting the cash row to {line.Amount} (below the balance of {row.Balance}), "
                    + "the composer's own IsBalanced is false — a job's payment must be allowed to fall short of the balance on purpose (a deposit), unlike a checkout";
            }

            return null;
        }
        finally
        {
            await CleanUpTempJobAsync(saleRepo, customerRepo, saleJob, customer);
            repoScope?.Dispose();
            // Unlike the first check, drawers are always closed here, because these checks open
            // one themselves.
            await CloseAllDrawersAsync(shell);
            navigation?.ClearFrame();
            window?.Close();
        }
    }
}

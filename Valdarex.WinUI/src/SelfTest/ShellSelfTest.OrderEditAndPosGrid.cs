/*
 * Runs self-test checks for the POS page, the order edit mode and the administrator's permissions,
 * each returning null on success or a message naming the failed step. The checks mount real pages
 * in their own off-screen windows through the navigation service and a frame, drive them through
 * their view-model commands, and poll until controls are realized. Finally blocks clear the frame,
 * close the window and, where the cart is touched, clear the shared cart service so that later
 * checks start with an empty cart. Two helpers wrap WaitUntilAsync to find realized ItemsRepeater
 * cards, and another cancels sales the current user created since a given time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;
using Valdarex.POS.Abstractions;
using Valdarex.POS.Enums;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Shell;
using Valdarex.Ui.Core.Views.Nomenclators;
using Valdarex.Ui.Core.Views.Orders;
using Valdarex.WinUI.Navigation;
using Valdarex.WinUI.Views;

namespace Valdarex.WinUI.SelfTest;

public static partial class ShellSelfTest
{
    /// <summary>
    /// End-to-end check of the order edit mode: mounts the REAL Orders page with a temporary
    /// pending job, runs the grid's own <see cref="OrdersViewModel.EditOrderCommand"/> on that
    /// row, and asserts the whole POS workspace reacts — the frame lands on a PosPage, the cart
    /// holds the job's own line, <c>IsEditingOrder</c> flips, the page's editing banner renders,
    /// the edit-mode footer shows exactly its two buttons without clipping while Cobrar /
    /// Guardar como pedido stay hidden, and the banner names the job's own number and customer.
    /// Cleanup always removes the temporary job, closes every open drawer, clears the frame,
    /// closes the window and empties the cart.
    /// </summary>
    /// <returns>
    /// null when every assertion holds; otherwise a message naming which step failed against
    /// the current database.
    /// </returns>
    private static async Task<string?> OrdersEditCommandLoadsTheCartAndShowsTheEditingBannerAsync(
        IServiceProvider services)
    {
        // The shell scope lives for the whole check; the helper also returns a non-null fatalGap
        // message when setup could not complete.
        using var shellScope = services.CreateScope();
        var (window, frame, page, shell, navigation, repoScope, customerRepo, (saleRepo, customer, job, fatalGap)) =
            await MountRealOrdersPageWithTempJobAsync(services, shellScope);

        // Resolved before the try block so that finally can always clear the cart.
        ICartService cartService = services.GetRequiredService<ICartService>();
        try
        {
            // Returned inside the try block, so whatever part of the setup did succeed is still
            // cleaned up in finally.
            if (fatalGap != null)
                return fatalGap;

            var vm = page.ViewModel;
            // First throws when no row has the job's id; that exception propagates out after
            // finally has run.
            var row = vm.Rows.First(r => r.Id == job.Id);
            if (!vm.EditOrderCommand.CanExecute(row))
                return "EditOrderCommand.CanExecute is false for an open (Pending) job";

            await vm.EditOrderCommand.ExecuteAsync(row);
            // The frame is inspected right after the command completes, so navigation must have
            // finished within the command itself.
            if (frame.Content is not PosPage posPage)
                return "EditOrderCommand did not navigate the shared frame to a PosPage";

            if (!await WaitUntilAsync(() => posPage.ViewModel is not null && posPage.ViewModel.IsEditingOrder, 2))
                return "PosViewModel.IsEditingOrder never turned true after EditOrderCommand navigated here";

            // The cart line is matched on the description of the job's first item.
            if (posPage.ViewModel.Cart.FirstOrDefault(c => c.Description == job.Items.First().Description) is null)
                return "the job's own line never showed up in the shared cart — ICartService.LoadOrder either was not called, or was called with the wrong lines";

            if (!await WaitUntilAsync(() => posPage.EditingBanner.Visibility == Visibility.Visible, 2))
                return "PosViewModel.IsEditingOrder is true, but the mounted PosPage's own editing banner (PosPage.EditingBanner) stayed Collapsed — the x:Bind wiring this step adds to PosPage.xaml never reached the real, rendered control";

            // Let the footer lay out before measuring its buttons.
            await Task.Delay(150);
            // Forces a synchronous layout pass, so the ActualWidth values read below are current.
            posPage.UpdateLayout();

            // Buttons with an ActualWidth of 0 are treated as not shown; exactly two shown buttons
            // and a visible footer are required.
            int visibleButtons = FindAllDescendants<Button>(posPage.EditOrderFooter).Count(b => b.ActualWidth > 0);
            if (posPage.EditOrderFooter.Visibility != Visibility.Visible || visibleButtons != 2)
                return $"while editing an order the cart's Descartar/Guardar cambios row shows {visibleButtons} button(s) (visibility {posPage.EditOrderFooter.Visibility}), expected 2";

            if (posPage.CheckoutButton.Visibility != Visibility.Collapsed || posPage.SaveAsOrderButton.Visibility != Visibility.Collapsed)
                return "while editing an order the cart still offers Cobrar / Guardar como pedido";

            var footerButtons = FindAllDescendants<Button>(posPage.EditOrderFooter).Where(b => b.ActualWidth > 0).ToList();
            // The widths of the shown buttons must fit inside the footer with 1 unit of slack;
            // buttons of 180 and 130 in a 300-wide footer fail.
            if (footerButtons.Sum(b => b.ActualWidth) > posPage.EditOrderFooter.ActualWidth + 1)
                return "the edit-mode cart footer's buttons are wider than the footer itself, so one is cut off";

            foreach (var button in footerButtons)
            {
                // Each button's first TextBlock is taken as its label; a missing label, trimmed
                // text or a label wider than its button all fail.
                var label = FindAllDescendants<TextBlock>(button).FirstOrDefault();
                if (label is null || label.IsTextTrimmed || label.ActualWidth > button.ActualWidth + 1)
                    return "a button of the edit-mode cart footer clips its text (\"" + label?.Text + "\")";
            }

            string banner = posPage.ViewModel.EditingBanner;
            if (!banner.Contains(row.Number, StringComparison.Ordinal))
                return $"EditingBanner (\"{banner}\") does not name the job's own number \"{row.Number}\"";
            if (!banner.Contains(row.CustomerName, StringComparison.Ordinal))
                return $"EditingBanner (\"{banner}\") does not name the job's own customer \"{row.CustomerName}\"";

            return null;
        }
        finally
        {
            // Removes the temporary job and customer while repoScope is still alive, and closes
            // drawers only when any are open. The null-conditional calls cover setup that returned
            // null parts.
            await CleanUpTempJobAsync(saleRepo, customerRepo, job, customer);
            repoScope?.Dispose();
            if (shell.DrawerStack.Count > 0)
                await CloseAllDrawersAsync(shell);
            navigation?.ClearFrame();
            window?.Close();
            cartService.Clear();
        }
    }

    /// <summary>
    /// Registers the administrator check, then hands the same delegate to AddNavCashierChecksAsync
    /// for the further checks.
    /// </summary>
    private static async Task AddPermissionsChecksAsync(Func<string, Func<Task<string?>>, Task> checkAsync, IServiceProvider services)
    {
        await checkAsync("permissions.administrator-opens-rates-editable-and-sees-every-entry",
            () => AdministratorSeesEverythingAsync(services));
        await AddNavCashierChecksAsync(checkAsync, services);
    }

    /// <summary>
    /// With the administrator's full grant list, the shell must offer every sidebar entry and
    /// the exchange-rates drawer must open editable rather than read-only.
    /// </summary>
    private static Task<string?> AdministratorSeesEverythingAsync(IServiceProvider services)
    {
        // The body runs with the AdminKeys grants applied; it opens the shell window, checks six
        // sidebar flags, then opens the rates drawer.
        return WithPermissionsAsync<string?>(services, AdminKeys, async () =>
        {
            using var shellScope = services.CreateScope();
            var (window, shell, navigation, openError) = await OpenShellWindowAsync(services, shellScope);
            try
            {
                if (openError != null)
                    return openError;

                // Collecting every missing entry lets one message list all of them, such as
                // "Compras, Licencia".
                var missing = new List<string>();
                if (!shell.CanCatalog) missing.Add("Catalogo");
                if (!shell.CanPurchasing) missing.Add("Compras");
                if (!shell.CanCustomers) missing.Add("Clientes");
                if (!shell.CanExpenses) missing.Add("Gastos");
                if (!shell.CanLicense) missing.Add("Licencia");
                if (!shell.CanNomenclators) missing.Add("Nomencladores");
                if (missing.Count > 0)
                    return "the Administrator is missing sidebar entries: " + string.Join(", ", missing);

                // The command's task is discarded rather than awaited; the poll below waits for
                // the drawer to reach the stack instead.
                _ = shell.OpenExchangeRatesDrawerCommand.ExecuteAsync(null);
                if (!await WaitUntilAsync(() => shell.DrawerStack.Any(d => d.ViewModel is ExchangeRatesDrawerViewModel), 2))
                    return "the rates drawer never reached the stack";

                var rates = (ExchangeRatesDrawerViewModel)shell.DrawerStack.First(d => d.ViewModel is ExchangeRatesDrawerViewModel).ViewModel;
                if (rates.IsReadOnly)
                    return "the Administrator opens the rates drawer read-only (finance.manage is not being honoured)";

                return null;
            }
            finally
            {
                // Closes at most four drawers, stopping as soon as the stack is empty, before the
                // shell window is closed.
                for (int i = 0; i < 4 && shell.DrawerStack.Count > 0; i++)
                    shell.CloseDrawerCommand.Execute(null);
                CloseShellWindow(window, shell, navigation);
            }
        });
    }

    private static async Task AddPosChecksAsync(Func<string, Func<Task<string?>>, Task> checkAsync, IServiceProvider services)
    {
        await checkAsync("pos.grid-paints-real-product-cards", () => PosGridPaintsRealProductCardsAsync(services));
        await checkAsync("pos.add-to-cart-updates-cart-totals", () => PosAddToCartUpdatesCartTotalsAsync(services));
    }

    /// <summary>
    /// Navigates to the POS view model in a frame of its own and waits for products to load and for
    /// the page tree to exist. The first realized ProductCard must then carry a product name and a
    /// wired AddToCartCommand.
    /// </summary>
    private static async Task<string?> PosGridPaintsRealProductCardsAsync(IServiceProvider services)
    {
        RestoreSessionIfNeeded(services);
        using var shellScope = services.CreateScope();
        var drawerHost = services.GetRequiredService<IDrawerHost>();
        // The drawer host is pointed at this check's shell view model before any page is created.
        drawerHost.SetShell(shellScope.ServiceProvider.GetRequiredService<ShellViewModel>());
        var navigation = services.GetRequiredService<WinUiNavigationService>();
        var frame = new Microsoft.UI.Xaml.Controls.Frame();
        // A dedicated off-screen window and frame for this check only; the frame is cleared
        // and the window closed on exit.
        var window = new Microsoft.UI.Xaml.Window { Content = frame };
        try
        {
            window.AppWindow.Move(new PointInt32(-8000, -8000));
            window.Activate();

            // Routes navigation into this frame; ClearFrame in finally detaches it again.
            navigation.SetFrame(new FrameNavigationTarget(frame));
            navigation.NavigateTo<Valdarex.Ui.Core.Views.POS.PosViewModel>();
            if (frame.Content is not PosPage page)
                return "navigating to PosViewModel did not produce a PosPage";

            // With no products loaded the check fails rather than passing with nothing to inspect.
            if (!await WaitUntilAsync(() => page.ViewModel is not null && page.ViewModel.Products.Count > 0, 2))
                return "PosViewModel never loaded a product for this check to act on";

            if (!await WaitUntilAsync(() => page.XamlRoot is not null && VisualTreeHelper.GetChildrenCount(page) > 0, 2))
                return "the page never laid out — no template was ever applied, so this check would otherwise pass for the wrong reason";

            // ItemsRepeater realizes its cards asynchronously, so poll for the first one.
            var card = await WaitForDescendantAsync<Valdarex.WinUI.Controls.ProductCard>(page);
            if (card is null)
                return $"PosViewModel loaded {page.ViewModel.Products.Count} product(s) but the grid never realized a single ProductCard — ItemsRepeater painted nothing";

            if (string.IsNullOrWhiteSpace(card.ProductName))
                return "a ProductCard was realized, but its ProductName is empty — the row template's own x:Bind did not reach the real Product data";

            if (card.AddToCartCommand is null)
                return "a ProductCard was realized with real data, but AddToCartCommand is null — PosPage.ProductsRepeater_ElementPrepared did not wire it";

            return null;
        }
        finally
        {
            navigation.ClearFrame();
            window.Close();
        }
    }

    /// <summary>
    /// Adds a sellable product through its own card's command and requires the cart count and the
    /// formatted total to change, and HasItems to become true when it was false.
    /// </summary>
    private static async Task<string?> PosAddToCartUpdatesCartTotalsAsync(IServiceProvider services)
    {
        RestoreSessionIfNeeded(services);
        using var shellScope = services.CreateScope();
        var drawerHost = services.GetRequiredService<IDrawerHost>();
        drawerHost.SetShell(shellScope.ServiceProvider.GetRequiredService<ShellViewModel>());
        var cartService = services.GetRequiredService<ICartService>();
        // Emptying the cart first makes the before-values start from an empty cart; finally
        // empties it again.
        cartService.Clear();
        var navigation = services.GetRequiredService<WinUiNavigationService>();
        var frame = new Microsoft.UI.Xaml.Controls.Frame();
        // Same dedicated off-screen window as PosGridPaintsRealProductCardsAsync.
        var window = new Microsoft.UI.Xaml.Window { Content = frame };
        try
        {
            window.AppWindow.Move(new PointInt32(-8000, -8000));
            window.Activate();

            navigation.SetFrame(new FrameNavigationTarget(frame));
            navigation.NavigateTo<Valdarex.Ui.Core.Views.POS.PosViewModel>();
            if (frame.Content is not PosPage page)
                return "navigating to PosViewModel did not produce a PosPage";

            if (!await WaitUntilAsync(() => page.ViewModel is not null && page.ViewModel.Products.Count > 0, 2))
                return "PosViewModel never loaded a product for this check to act on";

            var vm = page.ViewModel;
            // Only a product with CanSell set is used, and its card is then located by product
            // name.
            var sellableRow = vm.Products.FirstOrDefault(p => p.CanSell);
            if (sellableRow is null)
                return $"none of the {vm.Products.Count} loaded product(s) are sellable right now — cannot measure a real add-to-cart against this database";

            var card = await WaitForSellableCardAsync(page, sellableRow.Product.Name);
            if (card is null)
                return "ItemsRepeater never realized a ProductCard for the sellable product \"" + sellableRow.Product.Name + "\"";

            if (card.AddToCartCommand is null)
                return "a ProductCard was realized, but its AddToCartCommand is null — PosPage.ProductsRepeater_ElementPrepared did not wire it";

            // Snapshots are taken before the command runs; HasItems is only checked when it was
            // false beforehand.
            var countBefore = vm.CartCount;
            var totalBefore = vm.CartTotalFormatted;
            var hadItemsBefore = vm.HasItems;
            if (!card.AddToCartCommand.CanExecute(card.CommandParameter))
                return "the card's own AddToCartCommand.CanExecute refused its own CommandParameter";

            // Run synchronously; the assertions read the view model right afterwards, without
            // waiting.
            card.AddToCartCommand.Execute(card.CommandParameter);

            if (vm.CartCount == countBefore)
                return $"CartCount did not change after the card's AddToCartCommand ran (stayed {countBefore})";
            if (vm.CartTotalFormatted == totalBefore)
                return $"CartTotalFormatted did not change after the card's AddToCartCommand ran (stayed \"{totalBefore}\")";
            if (!hadItemsBefore && !vm.HasItems)
                return "HasItems is still false after the card's AddToCartCommand ran";

            return null;
        }
        finally
        {
            navigation.ClearFrame();
            window.Close();
            cartService.Clear();
        }
    }

    /// <summary>
    /// Polls for a realized ProductCard showing the given product name (ItemsRepeater
    /// realization is async — see WaitForDescendantAsync), returning null when none appears
    /// in time.
    /// </summary>
    private static async Task<Valdarex.WinUI.Controls.ProductCard?> WaitForSellableCardAsync(DependencyObject root, string productName)
    {
        // Each poll overwrites found; the poll's own result is ignored, so after a timeout found
        // holds the last search result, which is null when nothing matched.
        Valdarex.WinUI.Controls.ProductCard? found = null;
        await WaitUntilAsync(() =>
        {
            found = FindAllDescendants<Valdarex.WinUI.Controls.ProductCard>(root).FirstOrDefault(c => c.ProductName == productName);
            return found is not null;
        }, 2);
        return found;
    }

    /// <summary>
    /// Polls for AT LEAST one realized descendant of type T rather than checking once —
    /// ItemsRepeater realizes asynchronously.
    /// </summary>
    private static async Task<T?> WaitForDescendantAsync<T>(DependencyObject root) where T : DependencyObject
    {
        // Same pattern for the first descendant of type T, returning null when none is found
        // before the timeout argument of 2.
        T? found = null;
        await WaitUntilAsync(() =>
        {
            found = FindDescendant<T>(root);
            return found is not null;
        }, 2);
        return found;
    }

    /// <summary>
    /// Registers four POS dialog checks, each run in turn through checkAsync.
    /// </summary>
    private static async Task AddPosDialogsChecksAsync(Func<string, Func<Task<string?>>, Task> checkAsync, IServiceProvider services)
    {
        await checkAsync("pos.checkout-ends-with-a-receipt-not-the-unavailable-notice", () => RunCheckoutReceiptAsync(services));
        await checkAsync("pos.cart-line-dialogs-open-and-write-back-to-the-cart", () => CartLineDialogsWriteBackAsync(services));
        await checkAsync("pos.optional-lines-hidden-when-switched-off", () => OptionalLinesHiddenWhenOffAsync(services));
        await checkAsync("pos.sale-detail-offers-confirm-only-on-the-pending-line", () => VerifyCatalogPricingDrawersAsync(services));
    }

    /// <summary>
    /// Cancels every sale in the session's organization that the session user created from since up
    /// to one minute past the current UTC time and that is not already cancelled.
    /// </summary>
    private static async Task CancelSelfTestSalesSinceAsync(IServiceProvider services, DateTime since)
    {
        var session = services.GetRequiredService<ISessionService>();
        using var scope = services.CreateScope();
        var repo = scope.ServiceProvider.GetRequiredService<ISaleRepository>();
        var service = scope.ServiceProvider.GetRequiredService<ISaleService>();
        var latest = await repo.GetByDateRangeAsync(session.OrganizationId, since, DateTime.UtcNow.AddMinutes(1));
        // The filter keeps sales created by other users and sales already cancelled out of the
        // cleanup.
        foreach (var sale in latest.Where(s => s.CreatedByUserId == session.UserId && s.Fulfilment != SaleFulfilment.Cancelled))
        {
            // Each cancellation is attempted on its own; an exception is caught and the loop moves
            // on to the next sale.
            try { await service.CancelAsync(sale.Id, session.UserId, "E38 self-test cleanup"); }
            catch { }
        }
    }
}

/*
 * Self-test checks for the cashier's view of the sales page, the point-of-sale "save as order"
 * command, and how the sales and settings pages fit and scroll at laptop window sizes. Each check
 * returns null when it passes or a sentence describing what it found, and the Add…ChecksAsync
 * methods run their checks one after another through the supplied checkAsync callback, each under
 * a fixed key. The cashier checks write two fixture sales on the user's own open shift, mount the
 * reports page in a shell window, compare the ViewModel's list with the painted rows, then close
 * the window and soft-delete the sales in finally blocks. The layout checks resize the window's
 * client area, wait for the shell to re-measure, save screenshots and compare element positions
 * with the scroller or tab strip that holds them.
 */
using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Shell;
using Valdarex.Ui.Core.Views.POS;
using Valdarex.WinUI.Controls;
using Valdarex.WinUI.Navigation;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.SelfTest;

public static partial class ShellSelfTest
{
    // Two sales on the given shift: a "pending" one with a cash payment, then a "delivered" one
    // written a second later. Both are read back from the repository when they can be.
    private static async Task<(Sale Delivered, Sale Pending)> WriteCashierSalesAsync(
        IServiceProvider services, Guid shiftId, Guid currencyId)
    {
        // The session comes from the root provider, while the sale service and repository come
        // from a scope that lives only until this method returns.
        var session = services.GetRequiredService<ISessionService>();
        using var scope = services.CreateScope();
        var saleService = scope.ServiceProvider.GetRequiredService<ISaleService>();

        // Each fixture sale takes the session's organization and the given currency with an
        // applied exchange rate of 1, so its total is stated directly in that currency.
        Sale NewSale(decimal total)
        {
            return new Sale
            {
                OrganizationId = session.OrganizationId, CurrencyId = currencyId, AppliedExchangeRate = 1m,
                Total = total,
            };
        }

        // The item and the cash payment are given pending.Id before CreateAsync runs, so they rely
        // on the Id the new Sale already holds. The payment's ShiftId is this sale's only link to
        // the shift, and its amount of 13 equals the total.
        var pending = NewSale(13m);
        pending.Items.Add(new SaleItem
        {
            SaleId = pending.Id, Description = "cashier pending", Quantity = 1m, UnitPrice = 13m,
            Subtotal = 13m,
        });
        pending.Payments.Add(new SalePayment
        {
            OrganizationId = session.OrganizationId, SaleId = pending.Id, ShiftId = shiftId,
            Method = Valdarex.POS.Enums.PaymentMethod.Cash, Amount = 13m, CurrencyId = currencyId,
            AppliedRate = 1m,
        });
        // The pending sale is created first, so it is the older of the two; the checks still
        // expect it in the first row, ahead of the newer delivered sale.
        await saleService.CreateAsync(pending);

        await Task.Delay(1100); // distinct, seconds-resolution creation times for the time column
        var delivered = NewSale(25m);
        delivered.Items.Add(new SaleItem
        {
            SaleId = delivered.Id, Description = "cashier delivered", Quantity = 1m, UnitPrice = 25m,
            Subtotal = 25m,
        });
        // The delivered sale is created with one 25 item and no payment at all.
        await saleService.CreateAsync(delivered);

        // Both sales are read back through the repository so callers see what was stored; a null
        // read falls back to the object that was passed to CreateAsync.
        var repo = scope.ServiceProvider.GetRequiredService<ISaleRepository>();
        var readBackDelivered = await repo.GetByIdAsync(delivered.Id);
        var readBackPending = await repo.GetByIdAsync(pending.Id);
        return (readBackDelivered ?? delivered, readBackPending ?? pending);
    }

    // Remove the fixture rows this check wrote, so a run never leaves a sale behind.
    private static async Task SoftDeleteSalesAsync(IServiceProvider services, params Guid[] ids)
    {
        // A fresh scope is used, so cleanup does not depend on any scope of the caller still being
        // alive when the finally blocks run.
        using var scope = services.CreateScope();
        var repo = scope.ServiceProvider.GetRequiredService<ISaleRepository>();
        foreach (var id in ids)
        {
            // A sale that can no longer be found is skipped. An existing one is only stamped with
            // the current UTC time in DeletedAt and saved, so the row stays in the store but is
            // marked as deleted.
            var sale = await repo.GetByIdAsync(id);
            if (sale is not null) { sale.DeletedAt = DateTime.UtcNow; await repo.SaveAsync(sale); }
        }
    }

    // Runs on the cashier's own open shift, with the two sales written for it.
    private static async Task<string?> SalesCashierViewAsync(IServiceProvider services) =>
        await WithOwnOpenShiftAsync(services,
            async (shiftId, currencyId) =>
            {
                // The sales are written before the page is mounted, and the outer finally
                // soft-deletes them even when mounting or any of the checks below fails.
                var (delivered, pending) = await WriteCashierSalesAsync(services, shiftId, currencyId);
                try
                {
                    using var shellScope = services.CreateScope();
                    // MountReportsAsync reports its own problem through failure; the inner finally
                    // closes the window, shell and navigation whichever way this block leaves.
                    var (window, shell, navigation, page, failure) =
                        await MountReportsAsync(services, shellScope);
                    try
                    {
                        if (failure is not null) return failure;
                        var vm = page.ViewModel;
                        // WaitUntilAsync polls until the condition holds or it gives up. The test
                        // is "at least two", so other sales already on this shift do not make the
                        // wait fail.
                        if (!await WaitUntilAsync(() => vm.Sales.Count >= 2))
                        {
                            return "the cashier's list never held both sales";
                        }
                        // A cashier's page must not offer the history of past cash shifts.
                        if (vm.ShowShiftHistory)
                        {
                            return "a cashier was shown past cash shifts";
                        }
                        // The order is checked on the ViewModel first; the painted rows are
                        // checked next, because rows may appear later than the items they show.
                        if (vm.Sales[0].Id != pending.Id)
                        {
                            return "the pending sale is not the first row (the newer delivered one is)";
                        }
                        // ReportsRowOf finds a row by the sale number that SalePresentation.Number
                        // produces, so the wait ends only once both rows are actually in the
                        // visual tree.
                        if (!await WaitUntilAsync(() =>
                                ReportsRowOf(page, SalePresentation.Number(pending)) is not null &&
                                ReportsRowOf(page, SalePresentation.Number(delivered)) is not null))
                        {
                            return "both rows never got painted";
                        }

                        // The wait just above confirmed that both rows exist, which is what the
                        // null-forgiving operators rely on.
                        var pendingRow = ReportsRowOf(page, SalePresentation.Number(pending))!;
                        var deliveredRow = ReportsRowOf(page, SalePresentation.Number(delivered))!;

                        // The chip text is compared with the localized resource string rather than
                        // a literal, so the check passes in whatever UI language is active.
                        var pill = FindDescendant<StatusPill>(pendingRow);
                        if (pill?.Text != Localized("Str_Reports_SalePendingPayment"))
                        {
                            return $"the pending sale's chip says \"{pill?.Text}\"";
                        }
                        var deliveredPill = FindDescendant<StatusPill>(deliveredRow);
                        if (deliveredPill?.Text != Localized("Str_Reports_SaleActive"))
                        {
                            return $"the delivered sale's chip says \"{deliveredPill?.Text}\"";
                        }

                        // The pending row's button must exist, be visible, and be bound to the
                        // very ConfirmPaymentCommand instance on the ViewModel; ReferenceEquals
                        // rejects any other command object.
                        var confirm = ConfirmPaymentButtonOf(pendingRow);
                        if (confirm is null || confirm.Visibility != Visibility.Visible)
                        {
                            return "the pending sale's row has no visible \"Confirmar pago\"";
                        }
                        if (!ReferenceEquals(confirm.Command, vm.ConfirmPaymentCommand))
                        {
                            return "\"Confirmar pago\" is not wired to ConfirmPaymentCommand";
                        }
                        // On the delivered row a missing button and a hidden one both pass; only a
                        // visible button fails.
                        var deliveredConfirm = ConfirmPaymentButtonOf(deliveredRow);
                        if (deliveredConfirm is not null &&
                            deliveredConfirm.Visibility == Visibility.Visible)
                        {
                            return "a sale with nothing to confirm shows \"Confirmar pago\"";
                        }
                        return null;
                    }
                    finally { CloseShellWindow(window, shell, navigation); }
                }
                finally { await SoftDeleteSalesAsync(services, delivered.Id, pending.Id); }
            });

    // The sale whose payment is still owed is the first row, with the pending chip and the only
    // visible "Confirmar pago".
    private static async Task<string?> SalesCashierPendingFirstAsync(IServiceProvider services) =>
        await WithOwnOpenShiftAsync(services,
            async (shiftId, currencyId) =>
            {
                // Here the window is closed and the sales are deleted in the same finally, with
                // the window closed first.
                var (delivered, pending) = await WriteCashierSalesAsync(services, shiftId, currencyId);
                using var shellScope = services.CreateScope();
                var (window, shell, navigation, page, failure) =
                    await MountReportsAsync(services, shellScope);
                try
                {
                    if (failure is not null) return failure;
                    var vm = page.ViewModel;
                    if (!await WaitUntilAsync(() => vm.Sales.Count >= 2))
                    {
                        return "the cashier's list never held both sales";
                    }
                    // The pending sale must lead even though it was written about a second before
                    // the delivered one.
                    if (vm.Sales[0].Id != pending.Id)
                    {
                        return "the pending sale is not the first row (the newer delivered one is)";
                    }
                    if (!await WaitUntilAsync(() =>
                            ReportsRowOf(page, SalePresentation.Number(pending)) is not null &&
                            ReportsRowOf(page, SalePresentation.Number(delivered)) is not null))
                    {
                        return "both rows never got painted";
                    }

                    var pendingRow = ReportsRowOf(page, SalePresentation.Number(pending))!;
                    var deliveredRow = ReportsRowOf(page, SalePresentation.Number(delivered))!;

                    var pill = FindDescendant<StatusPill>(pendingRow);
                    if (pill?.Text != Localized("Str_Reports_SalePendingPayment"))
                    {
                        return $"the pending sale's chip says \"{pill?.Text}\"";
                    }
                    var deliveredPill = FindDescendant<StatusPill>(deliveredRow);
                    if (deliveredPill?.Text != Localized("Str_Reports_SaleActive"))
                    {
                        return $"the delivered sale's chip says \"{deliveredPill?.Text}\"";
                    }

                    // As in the first cashier check, the pending row must have a visible button
                    // bound to the ViewModel's own ConfirmPaymentCommand, and the delivered row
                    // must not show one.
                    var confirm = ConfirmPaymentButtonOf(pendingRow);
                    if (confirm is null || confirm.Visibility != Visibility.Visible)
                    {
                        return "the pending sale's row has no visible \"Confirmar pago\"";
                    }
                    if (!ReferenceEquals(confirm.Command, vm.ConfirmPaymentCommand))
                    {
                        return "\"Confirmar pago\" is not wired to ConfirmPaymentCommand";
                    }
                    var deliveredConfirm = ConfirmPaymentButtonOf(deliveredRow);
                    if (deliveredConfirm is not null &&
                        deliveredConfirm.Visibility == Visibility.Visible)
                    {
                        return "a sale with nothing to confirm shows \"Confirmar pago\"";
                    }
                    return null;
                }
                finally
                {
                    CloseShellWindow(window, shell, navigation);
                    await SoftDeleteSalesAsync(services, delivered.Id, pending.Id);
                }
            });

    // A cashier with no open shift sees the page's own empty state, not a list with no rows behind it.
    // Every open shift is closed for the check and restored afterwards.
    private static async Task<string?> SalesCashierNoShiftAsync(IServiceProvider services)
    {
        // DatabaseIsAnIsolatedCopy returns a message when the database is not an isolated copy;
        // the check stops there without touching anything, because the next steps close every open
        // shift.
        var isolation = DatabaseIsAnIsolatedCopy(services);
        if (isolation is not null) return isolation;

        // The session is put back in place before any shift is closed.
        RestoreSessionIfNeeded(services);
        // The shifts open before the check are recorded here and reopened by RestoreShiftsAsync in
        // the outer finally, even when mounting or a check fails.
        var before = await CloseEveryOpenShiftAsync(services);
        try
        {
            using var shellScope = services.CreateScope();
            var (window, shell, navigation, page, failure) =
                await MountReportsAsync(services, shellScope);
            try
            {
                if (failure is not null) return failure;
                var vm = page.ViewModel;
                // The ViewModel's ShowNoShift flag is checked first, and only then what the page
                // actually shows.
                if (!await WaitUntilAsync(() => vm.ShowNoShift))
                {
                    return "with no open shift the ViewModel does not report the empty state";
                }
                // Elements are looked up by their XAML names. A missing NoShiftState fails the
                // check, while a missing SalesTable passes, since a table that is not there cannot
                // be showing.
                var emptyState = page.FindName("NoShiftState") as UIElement;
                if (emptyState is null || emptyState.Visibility != Visibility.Visible)
                {
                    return "the \"No tienes un turno abierto\" state is not visible";
                }
                if (page.FindName("SalesTable") is UIElement table &&
                    table.Visibility == Visibility.Visible)
                {
                    return "the sales table shows without a shift";
                }
                // The negated type pattern returns early whenever the element is absent or not a
                // Button, so openShift is definitely a Button in the Visible test and on the lines
                // below.
                if (page.FindName("OpenShiftButton") is not Button openShift ||
                    openShift.Visibility != Visibility.Visible)
                {
                    return "no visible \"Abrir turno\" button though the cashier holds shifts.open";
                }
                // The button must carry the ViewModel's own OpenShiftCommand instance, not just
                // some command.
                if (!ReferenceEquals(openShift.Command, vm.OpenShiftCommand))
                {
                    return "\"Abrir turno\" is not wired to OpenShiftCommand";
                }
                return null;
            }
            finally { CloseShellWindow(window, shell, navigation); }
        }
        finally { await RestoreShiftsAsync(services, before); }
    }

    /// <summary>
    /// Registers the two save-as-order checks under their keys; the second starts only after the
    /// first has finished.
    /// </summary>
    private static async Task AddSaveAsOrderChecksAsync(
        Func<string, Func<Task<string?>>, Task> checkAsync,
        IServiceProvider services)
    {
        await checkAsync("pos.saveasorder-command-opens-a-drawer",
            () => SaveAsOrderCommandOpensADrawerAsync(services));
        await checkAsync("pos.saveasorder-add-customer-opens-a-customer-drawer",
            () => SaveAsOrderAddCustomerOpensACustomerDrawerAsync(services));
    }

    // Puts a sellable product in the cart through its card and runs "save as order": the command must
    // open the save-as-order drawer rather than throw.
    private static async Task<string?> SaveAsOrderCommandOpensADrawerAsync(IServiceProvider services)
    {
        // The session is restored first so that the page and command run as the signed-in user.
        RestoreSessionIfNeeded(services);

        using var shellScope = services.CreateScope();
        var shellViewModel = shellScope.ServiceProvider.GetRequiredService<ShellViewModel>();
        // The drawer host is pointed at this scope's ShellViewModel, so any drawer the command
        // opens lands in the DrawerStack that this check reads.
        services.GetRequiredService<IDrawerHost>().SetShell(shellViewModel);

        var cartService = services.GetRequiredService<ICartService>();
        // The shared cart is emptied here and again in finally, so an earlier run cannot make
        // HasItems true by itself.
        cartService.Clear();
        var navigation = services.GetRequiredService<WinUiNavigationService>();
        var frame = new Frame();
        var window = new Window { Content = frame };
        try
        {
            // The window is moved far outside the visible desktop before Activate, so the page
            // gets real layout without showing on screen.
            window.AppWindow.Move(new Windows.Graphics.PointInt32(-8000, -8000));
            window.Activate();
            navigation.SetFrame(new FrameNavigationTarget(frame));
            navigation.NavigateTo<PosViewModel>();
            // Frame.Content is read right after NavigateTo, with no wait in between.
            if (frame.Content is not Views.PosPage page)
            {
                return "navigating to PosViewModel did not produce a PosPage";
            }
            if (!await WaitUntilAsync(() => page.ViewModel is not null && page.ViewModel.Products.Count > 0))
            {
                return "PosViewModel never loaded a product for this check to act on";
            }
            var vm = page.ViewModel!;
            // The first product whose CanSell is true is used. When none qualifies, the check
            // reports how many products were loaded instead of guessing at one.
            var sellable = vm.Products.FirstOrDefault(p => p.CanSell);
            if (sellable is null)
            {
                return $"none of the {vm.Products.Count} loaded product(s) are sellable right now — " +
                    "cannot measure a real \"save as order\" against this database";
            }

            // WaitForSellableCardAsync looks for the ProductCard the ItemsRepeater has realized
            // for that product name, and returns null when none turns up.
            var card = await WaitForSellableCardAsync(page, sellable.Product.Name);
            if (card?.AddToCartCommand is null)
            {
                return "ItemsRepeater never realized a usable ProductCard for the sellable product, " +
                    "or its AddToCartCommand is null";
            }
            // The card's own command runs with the card's own parameter, the same pair a tap on
            // the card would use.
            card.AddToCartCommand.Execute(card.CommandParameter);
            if (!vm.HasItems)
            {
                return "adding the product to the cart did not leave HasItems true";
            }
            if (!vm.SaveAsOrderCommand.CanExecute(null))
            {
                return "SaveAsOrderCommand.CanExecute is false with items in the cart — is the Orders " +
                    "module not licensed, or does this user lack \"sales.create\"?";
            }

            // The command is started without being awaited, so the wait below can see a drawer
            // that opens while the command is still running.
            var command = vm.SaveAsOrderCommand.ExecuteAsync(null);
            // The wait ends on whichever comes first, a drawer or the command completing. Faults
            // are checked before the drawer, so an exception is reported rather than the empty
            // stack it leaves behind.
            if (!await WaitUntilAsync(() => shellViewModel.DrawerStack.Count > 0 || command.IsCompleted))
            {
                return "SaveAsOrderCommand neither opened a drawer nor completed within the wait budget";
            }
            if (command.IsFaulted)
            {
                var thrown = command.Exception!.GetBaseException();
                return $"SaveAsOrderCommand threw {thrown.GetType().Name}: {thrown.Message}";
            }
            if (shellViewModel.DrawerStack.Count == 0)
            {
                return "SaveAsOrderCommand ran without throwing, but ShellViewModel.DrawerStack stayed empty";
            }
            // [^1] is the last entry of DrawerStack, which is the drawer on top.
            if (shellViewModel.DrawerStack[^1].ViewModel is not SaveAsOrderDialogViewModel drawer)
            {
                return "the top drawer's ViewModel is not a SaveAsOrderDialogViewModel";
            }
            // The dialog may offer to take payment now only when the point-of-sale page itself has
            // an active shift.
            if (drawer.CanTakePaymentNow != vm.HasActiveShift)
            {
                return $"the save-as-order dialog's CanTakePaymentNow is {drawer.CanTakePaymentNow} " +
                    $"but PosViewModel.HasActiveShift is {vm.HasActiveShift}";
            }
            return null;
        }
        finally
        {
            // The drawer is closed only if one was opened; then the frame is detached, the window
            // closed and the cart emptied, in that order.
            if (shellViewModel.DrawerStack.Count > 0)
            {
                shellViewModel.CloseDrawerCommand.Execute(null);
            }
            navigation.ClearFrame();
            window.Close();
            cartService.Clear();
        }
    }

    /// <summary>
    /// The sales-page check runs under ManagerKeys permissions and the settings-tab check under the
    /// settings permissions, each granted through its wrapper around the check.
    /// </summary>
    private static async Task AddScrollFitChecksAsync(
        Func<string, Func<Task<string?>>, Task> checkAsync,
        IServiceProvider services)
    {
        await checkAsync("laptop.sales-page-reaches-its-bottom-at-1280x720-and-1366x768",
            () => WithPermissionsAsync(services, ManagerKeys, () => SalesPageScrollsOnLaptopsAsync(services)));

        await checkAsync("laptop.settings-tabs-show-more-and-reach-the-last-one",
            () => WithSettingsPermissionsAsync(services, () => SettingsTabsReachTheLastAsync(services)));
    }

    // The window's client size in physical pixels: the requested size times the anchor's
    // rasterization scale.
    private static void ResizeClient(Window window, FrameworkElement anchor, double width, double height)
    {
        // ResizeClient takes physical pixels, so the size in device-independent units is
        // multiplied by the rasterization scale and then truncated; for example, 1366×768 at scale
        // 1.25 becomes 1707×960.
        var scale = anchor.XamlRoot.RasterizationScale;
        window.AppWindow.ResizeClient(
            new Windows.Graphics.SizeInt32((int)(width * scale), (int)(height * scale)));
    }

    // At both laptop sizes the page fills the window, and scrolling to the end brings the shift table's
    // bottom into view.
    private static async Task<string?> SalesPageScrollsOnLaptopsAsync(IServiceProvider services)
    {
        using var shellScope = services.CreateScope();
        var (window, shell, navigation, page, failure) = await MountReportsAsync(services, shellScope);
        try
        {
            if (failure is not null) return failure;
            // Each size is checked on its own; the first size that fails ends the check with that
            // size named in the message.
            foreach (var (width, height) in new[] { (1280.0, 720.0), (1366.0, 768.0) })
            {
                ResizeClient(window, page, width, height);
                await Task.Delay(400); // the shell re-measures asynchronously after a move
                // UpdateLayout forces a layout pass after the pause, so the ActualHeight values
                // read below belong to the new size.
                page.UpdateLayout();

                var scroller = page.PageScroller;
                // A scroller height of zero means the page was never laid out at this size.
                if (scroller.ActualHeight <= 0)
                {
                    return $"{width}x{height}: the page scroller has no height";
                }
                // The grid must be at least as tall as the scroller, within half a unit of
                // rounding: a 699.6 grid in a 700 scroller passes, while 699.4 fails.
                if (page.PageGrid.ActualHeight + 0.5 < scroller.ActualHeight)
                {
                    return $"{width}x{height}: the page grid ({page.PageGrid.ActualHeight:0}) is " +
                        $"shorter than the window ({scroller.ActualHeight:0})";
                }
                // The top of the page is captured before the scroll, and the bottom after it.
                await SaveShotAsync((FrameworkElement)window.Content, $"sales-{width}x{height}-top");

                // The last thing on the page — reached by scrolling.
                scroller.ChangeView(null, scroller.ScrollableHeight, null, disableAnimation: true);
                // The view change is made without animation; the pause gives it time to land
                // before the screenshot and the measurement.
                await Task.Delay(300);
                await SaveShotAsync((FrameworkElement)window.Content, $"sales-{width}x{height}-bottom");

                // The bottom edge of the shift table is mapped into the scroller's coordinates.
                // With a 768 scroller, a result of 775 fails and reports the table ending 7px
                // below the window, while 770 is still inside the 2px tolerance.
                var shiftsBottom = page.ShiftsTable
                    .TransformToVisual(scroller)
                    .TransformPoint(new Windows.Foundation.Point(0, page.ShiftsTable.ActualHeight)).Y;
                if (shiftsBottom > scroller.ActualHeight + 2)
                {
                    return $"{width}x{height}: after scrolling to the end the shift table still ends " +
                        $"{shiftsBottom - scroller.ActualHeight:0}px below the window";
                }
            }
            return null;
        }
        finally { CloseShellWindow(window, shell, navigation); }
    }

    /// <summary>
    /// Shrinks the settings page until its tab strip overflows, pages to the end with the strip's
    /// own right arrow, checks the edge indicators and the last tab, then checks at both laptop
    /// sizes that the last tab can be brought fully into view.
    /// </summary>
    private static async Task<string?> SettingsTabsReachTheLastAsync(IServiceProvider services)
    {
        var (window, page, navigation, failure) = await MountRealSettingsPageAsync(services);
        try
        {
            if (failure is not null) return failure;
            // The strip's Overflows, HasMoreAfter and edge flags are the values the assertions
            // below read.
            var strip = page.TabsStrip;

            // Start narrow enough that the later tabs cannot fit — otherwise there is nothing to
            // overflow and nothing to scroll.
            ResizeClient(window, page, 700, 720);
            await Task.Delay(400);
            await SaveShotAsync((FrameworkElement)window.Content, "settings-700-start");
            if (!strip.Overflows)
            {
                return "at 700px wide the Ajustes tabs fit, so the overflow case is not exercised";
            }
            // At the start only the right edge may show, which signals more tabs to the right and
            // none to the left.
            if (!strip.RightEdgeShown || strip.LeftEdgeShown)
            {
                return "overflowing at the start: expected a right edge only";
            }

            // The last tab is UpdatesTab when it exists and is visible; otherwise BackupTab is
            // used.
            var last = FindNamedElement(page, "UpdatesTab") is { } updates && updates.Visibility == Visibility.Visible
                ? updates
                : FindNamedElement(page, "BackupTab");
            if (last is null)
            {
                return "the page has no last tab";
            }

            // Use the arrow itself — the thing a user presses — rather than reading the viewport.
            for (var guard = 0; strip.HasMoreAfter && guard < 20; guard++)
            {
                ((IInvokeProvider)new ButtonAutomationPeer(strip.RightChevron)
                    .GetPattern(PatternInterface.Invoke)).Invoke();
                // Each press is invoked through the button's automation Invoke pattern, and the
                // pause lets the strip scroll before HasMoreAfter is read again. The loop stops
                // after at most 20 presses.
                await Task.Delay(200);
            }
            await SaveShotAsync((FrameworkElement)window.Content, "settings-700-end");
            // HasMoreAfter can still be true here only when all 20 presses were used without
            // reaching the end.
            if (strip.HasMoreAfter)
            {
                return "scrolling right never reached the end of the tabs";
            }
            if (!strip.LeftEdgeShown || strip.RightEdgeShown)
            {
                return "at the end: expected a left edge only";
            }
            // The last tab's right edge, mapped into the strip's coordinates, may pass the strip's
            // width by at most 2 units.
            if (last.TransformToVisual(strip)
                    .TransformPoint(new Windows.Foundation.Point(last.ActualWidth, 0)).X
                > strip.ActualWidth + 2)
            {
                return "at the end of the strip the last tab is still cut off";
            }

            // Both laptop sizes, reading where the last tab sits rather than trusting the arrow.
            foreach (var (width, height) in new[] { (1280.0, 720.0), (1366.0, 768.0) })
            {
                ResizeClient(window, page, width, height);
                await Task.Delay(400); // the shell re-measures asynchronously after a move
                // A very large scroll offset is requested; the check then measures where the last
                // tab's right edge actually sits instead of relying on the scroll amount.
                strip.ScrollBy(100000);
                await Task.Delay(250);
                await SaveShotAsync((FrameworkElement)window.Content, $"settings-{width}x{height}");

                var lastRight = last.TransformToVisual(strip)
                    .TransformPoint(new Windows.Foundation.Point(last.ActualWidth, 0)).X;
                if (lastRight > strip.ActualWidth + 2)
                {
                    return $"{width}x{height}: the last Ajustes tab cannot be reached";
                }
            }
            return null;
        }
        finally { CloseSettingsPage(window, navigation); }
    }

    /// <summary>
    /// Registers the settings and updates checks in order. Only the tab-switch and updates checks
    /// are wrapped in WithSettingsPermissionsAsync here.
    /// </summary>
    private static async Task AddSettingsChecksAsync(
        Func<string, Func<Task<string?>>, Task> checkAsync,
        IServiceProvider services)
    {
        await checkAsync("settings.sidebar-entry-opens-the-page-and-auditoria-has-none",
            () => SettingsSidebarEntryAsync(services));
        await checkAsync("settings.tab-switch-shows-only-its-section",
            () => WithSettingsPermissionsAsync(services, () => SettingsTabSwitchAsync(services)));
        await checkAsync("settings.general-decimal-separator-combo-is-bound-and-touches-no-device-json",
            () => SettingsDecimalSeparatorComboAsync(services));
        await checkAsync("settings.devices-shows-the-device-id-and-copy-reaches-the-clipboard",
            () => SettingsDevicesAsync(services));
        await checkAsync("settings.sync-card-offers-connect-when-local-and-code-when-connected",
            () => SettingsServerCardAsync(services));
        await checkAsync("settings.backup-lists-the-isolated-copies-and-create-adds-one",
            () => SettingsBackupAsync(services));
        await checkAsync("settings.save-applies-language-separator-and-theme-live",
            () => SettingsSaveAppliesLiveAsync(services));
        await checkAsync("updates.tab-mounts-and-a-development-build-cannot-update",
            () => WithSettingsPermissionsAsync(services, () => SettingsUpdatesTabAsync(services)));
    }
}

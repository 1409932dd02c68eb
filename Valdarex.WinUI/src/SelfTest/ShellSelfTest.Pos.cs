/*
 * Runs UI self-tests of the point-of-sale checkout and of the orders page's payment view. Each
 * check mounts a real view inside a service scope, feeds a payment composer synthetic currencies
 * and transfer lines, waits for layout, and then measures the visual tree. A check returns null
 * when it passes, or a sentence naming what went wrong. Its finally block closes drawers, frames
 * and windows so that the next check starts from a clean shell. The registration methods await the
 * checks one at a time, in a fixed order, through the caller's checkAsync delegate.
 */
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Shell;
using Valdarex.Ui.Core.Views.POS;
using Valdarex.WinUI.Controls;
using Valdarex.WinUI.Navigation;
using Valdarex.WinUI.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;
using UiControls = Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.SelfTest;

public static partial class ShellSelfTest
{
    /// <summary>
    /// Checks that the pay button and the take-out menu button sit on one row and together fill
    /// their parent panel. Any problem found before the layout is measured is returned alone, and
    /// layout problems are collected and returned together.
    /// </summary>
    private static async Task<string?> CartButtonsFillThePanelAsync(IServiceProvider services)
    {
        using var shellScope = services.CreateScope();
        // The cart comes from the root provider, not from shellScope, and the finally block clears
        // it so that later checks do not inherit its items.
        var cart = services.GetRequiredService<ICartService>();
        // Of the opened drawer's tuple, only the window, page, shell, navigation and problem are
        // used here.
        var (window, page, _, _, shell, navigation, _, problem) = await OpenCheckoutDrawerAsync(services, shellScope);
        try
        {
            // The problem is checked inside the try block so that the finally block still runs its
            // cleanup when opening the drawer failed.
            if (problem is not null)
                return problem;
            if (page is null)
                return "no PosPage";

            // The drawer's entrance runs over a few frames; test the settled panel.
            if (shell.DrawerStack.Count > 0)
                shell.CloseDrawerCommand.Execute(null);
            await Task.Delay(300);
            page.UpdateLayout();

            // Save-as-order is an entry of the take-out menu, whose button shares the pay button's row.
            var pay = page.CheckoutButton;
            // FindName yields null when the name is missing or the element is not a
            // FrameworkElement, and that case is reported as the button not being on screen.
            var menu = page.FindName("TakeOutButton") as FrameworkElement;
            if (!IsShown(pay))
                return "the cart's pay button is not on screen";
            if (menu is null || !IsShown(menu))
                return "the cart's take-out menu button is not on screen";
            if (page.SaveAsOrderButton.Visibility != Visibility.Visible)
                return "the take-out menu offers no save-as-order (is the orders module licensed here?)";

            // Both buttons are measured against the pay button's direct visual parent. LocalX and
            // LocalY map an element's top-left corner into that panel's coordinates.
            var panel = (FrameworkElement)VisualTreeHelper.GetParent(pay);
            double LocalX(FrameworkElement element) =>
                element.TransformToVisual(panel).TransformPoint(new Windows.Foundation.Point(0, 0)).X;
            double LocalY(FrameworkElement element) =>
                element.TransformToVisual(panel).TransformPoint(new Windows.Foundation.Point(0, 0)).Y;

            var problems = new List<string>();
            // Up to 16 DIP of slack is accepted. For example, a 400 DIP panel with a 280 DIP pay
            // button and a 110 DIP menu button leaves 10, which passes, while 20 left over or -5
            // from overlap fails.
            double leftover = panel.ActualWidth - pay.ActualWidth - menu.ActualWidth;
            if (leftover < 0 || leftover > 16)
                problems.Add($"the pay button ({Fmt(pay.ActualWidth)} DIP) and the menu button ({Fmt(menu.ActualWidth)} DIP) leave {Fmt(leftover)} DIP of a {Fmt(panel.ActualWidth)} DIP panel unused or overlapping");
            // The menu must start at the pay button's right edge, with 1 DIP allowed for rounding.
            if (LocalX(menu) < LocalX(pay) + pay.ActualWidth - 1)
                problems.Add("the take-out menu button overlaps the pay button");
            // Being on the same row means the two top edges are within 1 DIP of each other.
            if (Math.Abs(LocalY(menu) - LocalY(pay)) > 1)
                problems.Add("the take-out menu button is not on the pay button's row");

            // With no problems the check passes, and otherwise every problem is reported on one
            // line joined by "; ".
            return problems.Count == 0 ? null : string.Join("; ", problems);
        }
        finally
        {
            // Cleanup runs in this order: close any open drawer, clear the navigation frame, close
            // the window, then empty the cart.
            if (shell.DrawerStack.Count > 0)
                shell.CloseDrawerCommand.Execute(null);
            navigation.ClearFrame();
            window.Close();
            cart.Clear();
        }
    }

    /// <summary>
    /// Each check is passed to checkAsync as a name plus a factory, so the check runs only when
    /// checkAsync invokes it, and each one finishes before the next is registered.
    /// </summary>
    private static async Task AddCheckoutAllQrChecksAsync(Func<string, Func<Task<string?>>, Task> checkAsync, IServiceProvider services)
    {
        await checkAsync("pos.checkout-two-transfers-both-show-their-qr-card-and-no-compact-row",
            () => CheckoutTwoTransfersBothShowQrAsync(services));
        await checkAsync("pos.checkout-each-transfers-qr-uses-its-own-account-and-amount",
            () => CheckoutEachQrHasItsOwnAccountAsync(services));
        await checkAsync("pos.checkout-three-transfers-all-show-qr-and-the-body-scrolls-with-fixed-footer",
            () => CheckoutThreeTransfersScrollAsync(services));
        await checkAsync("pos.checkout-confirming-one-transfer-leaves-the-other-pending",
            () => CheckoutConfirmEachTransferAsync(services));

        await AddCheckoutSecondQrChecksAsync(checkAsync, services);
        await AddCheckoutSameAccountChecksAsync(checkAsync, services);
        await checkAsync("orders.payment-two-transfers-both-show-their-qr-card", () => OrderPaymentTwoTransfersAsync(services));
    }

    /// <summary>
    /// Builds on SyntheticCurrencies and gives every account a number that ends in its index, so
    /// each transfer's QR card can be told apart by its account. For example, index 2 yields "1111
    /// 2222 3332".
    /// </summary>
    private static Synthetic SyntheticDistinctAccounts()
    {
        var synthetic = SyntheticCurrencies(240m, true, true);
        var accounts = synthetic.Accounts.Select((account, index) =>
        {
            account.AccountNumber = $"1111 2222 333{index}";
            return account;
        }).ToList();
        // The with expression returns a new Synthetic in which only Accounts is replaced by the
        // renumbered list.
        return synthetic with
        {
            Accounts = accounts,
        };
    }

    // A transfer line's QR card is the only QR there is: no compact "show code" row.
    private static string? ExpectQrCardOf(PaymentMethodLine control, PaymentLine line, string name)
    {
        // The checks run in order: the card is shown, no compact row is present, the part is a
        // PaymentQrCard, and its account text matches. The first one that fails is reported.
        if (!IsShown(control.QrPart))
            return $"the {name} transfer line shows no QR card";
        // Any text under the line control that contains either label, compared ordinally and
        // case-sensitively, counts as the compact row.
        if (FindTexts(control).Any(text => text.Contains("Ver código", StringComparison.Ordinal)
                                        || text.Contains("Show code", StringComparison.Ordinal)))
        {
            return $"the {name} transfer line still shows the compact \"show code\" row";
        }

        if (control.QrPart is not PaymentQrCard card)
            return $"the {name} line's QR part is not a PaymentQrCard";
        // The card's displayed AccountLine must equal the line's own QrAccountLine string, which
        // catches a card that shows another line's account.
        if (card.AccountLine != line.QrAccountLine)
            return $"the {name} QR card says \"{card.AccountLine}\" but its line is \"{line.QrAccountLine}\"";
        return null;
    }

    private static async Task<string?> CheckoutTwoTransfersBothShowQrAsync(IServiceProvider services)
    {
        using var shellScope = services.CreateScope();
        // Mounts the checkout at 1400 by 900. A null mount returns its problem before the try
        // block, so there is nothing to close.
        var (mounted, problem) = await MountCheckoutAsync(services, shellScope, 1400, 900);
        if (mounted is null)
            return problem;
        try
        {
            var composer = mounted.Composer;
            var synthetic = SyntheticDistinctAccounts();
            // The total is 6208, and underpayment is disallowed here, unlike in the orders
            // variant.
            composer.Initialize(
                6208m,
                new[] { synthetic.Cup, synthetic.Usd, synthetic.Eur },
                synthetic.Rates,
                synthetic.Accounts,
                allowUnderpayment: false);

            var first = composer.AddLine(PaymentLineMethod.Transfer);
            first.Amount = 2000m;
            var second = composer.AddLine(PaymentLineMethod.Transfer);
            second.Amount = 1000m;
            await SettleLayoutAsync(mounted);

            // The first realized control is the cash line, and the transfers follow in the order
            // they were added, so indexes 1 and 2 match first and second.
            var lines = RealizedLines(mounted.Body);
            if (lines.Count != 3)
                return $"expected 3 line controls (cash + 2 transfers), found {lines.Count}";

            // The second line is checked only when the first passes, so only the first failure is
            // returned.
            return ExpectQrCardOf(lines[1], first, "first") ?? ExpectQrCardOf(lines[2], second, "second");
        }
        finally
        {
            await mounted.CloseAsync();
        }
    }

    // Three transfer lines: every card stays in the body, and the body scrolls
    // instead of pushing the drawer's footer.
    private static async Task<string?> CheckoutThreeTransfersScrollAsync(IServiceProvider services)
    {
        using var shellScope = services.CreateScope();
        // This mount is 700 wide by 900 tall, narrower than the other checkout checks.
        var (mounted, problem) = await MountCheckoutAsync(services, shellScope, 700, 900);
        if (mounted is null)
            return problem;
        try
        {
            // Y positions are taken relative to the mounted view, so the summary, footer and body
            // can be compared in one coordinate space.
            double YOf(UIElement element) =>
                element.TransformToVisual(mounted.View).TransformPoint(new Windows.Foundation.Point(0, 0)).Y;

            var composer = mounted.Composer;
            var synthetic = SyntheticDistinctAccounts();
            composer.Initialize(6208m, new[] { synthetic.Cup, synthetic.Usd, synthetic.Eur }, synthetic.Rates, synthetic.Accounts, allowUnderpayment: false);
            // Three transfers of 1000, 1000 and 10 total 2010, still below the 6208 total.
            composer.AddLine(PaymentLineMethod.Transfer).Amount = 1000m;
            composer.AddLine(PaymentLineMethod.Transfer).Amount = 1000m;
            composer.AddLine(PaymentLineMethod.Transfer).Amount = 10m;
            await SettleLayoutAsync(mounted);

            var lines = RealizedLines(mounted.Body);
            if (lines.Count != 4)
                return $"expected 4 line controls (cash + 3 transfers), found {lines.Count}";

            // Every transfer line keeps its card in the body, scrolled or not.
            if (ExpectQrCardOf(lines[1], composer.Lines[1], "first") is { } first)
                return first;
            // Pairs each realized control with composer.Lines at the same index, relying on the
            // controls keeping the composer's line order.
            if (ExpectQrCardOf(lines[2], composer.Lines[2], "second") is { } second)
                return second;
            if (ExpectQrCardOf(lines[3], composer.Lines[3], "third") is { } third)
                return third;

            if (mounted.View.FindName("Body") is not UiControls.ScrollViewer body)
                return "the checkout has no body ScrollViewer";
            if (mounted.View.FindName("Footer") is not FrameworkElement footer)
                return "the checkout has no footer";
            var summary = mounted.Summary;

            // The cards overflow the drawer: the body must scroll, not clip.
            if (body.ScrollableHeight <= 0)
                return $"three QR cards do not overflow the body (ScrollableHeight {body.ScrollableHeight})";

            // The drawer settles its measure after construction; read positions
            // once they stop moving.
            await WaitStableAsync(() => YOf(summary) + YOf(footer));
            // These are the baseline positions that are compared again after scrolling.
            var summaryBefore = YOf(summary);
            var footerBefore = YOf(footer);
            // The footer must end within the view's height, with 1 DIP allowed for rounding.
            if (footerBefore + footer.ActualHeight > mounted.View.ActualHeight + 1)
                return $"the footer ends at {footerBefore + footer.ActualHeight} but the view is {mounted.View.ActualHeight} tall";

            // Scrolls straight to the bottom with animation disabled, so the offset applies
            // without waiting for animation frames.
            body.ChangeView(null, body.ScrollableHeight, null, disableAnimation: true);
            await SettleLayoutAsync(mounted);

            if (body.VerticalOffset <= 0)
                return "the body did not scroll";
            // A shift of more than 0.5 DIP means the summary or footer lives inside the scrolled
            // content instead of outside it.
            if (Math.Abs(YOf(summary) - summaryBefore) > 0.5 ||
                Math.Abs(YOf(footer) - footerBefore) > 0.5)
            {
                return "the summary or the footer moved when the body scrolled";
            }

            // Scrolled to the end, the last card must end within the body's viewport.
            FrameworkElement lastCard = lines[3].QrPart;
            var bodyTop = YOf(body);
            // The card's bottom edge is found by mapping the point (0, ActualHeight) of the card
            // into the view.
            var cardBottom = lastCard.TransformToVisual(mounted.View).TransformPoint(new Windows.Foundation.Point(0, lastCard.ActualHeight)).Y;
            // For example, with bodyTop at 120 and ViewportHeight at 600, the card must end by 721
            // at the latest.
            if (cardBottom > bodyTop + body.ViewportHeight + 1)
                return $"the last QR card ends at {cardBottom} below the body's viewport end {bodyTop + body.ViewportHeight}: it is clipped";
            return null;
        }
        finally
        {
            await mounted.CloseAsync();
        }
    }

    // The confirm button of a transfer line belongs to that line: confirming
    // one must leave the other pending, and "Cobrar" it.
    private static async Task<string?> CheckoutConfirmEachTransferAsync(IServiceProvider services)
    {
        using var shellScope = services.CreateScope();
        var (mounted, problem) = await MountCheckoutAsync(services, shellScope, 1400, 900);
        if (mounted is null)
            return problem;
        try
        {
            var composer = mounted.Composer;
            var synthetic = SyntheticDistinctAccounts();
            composer.Initialize(6208m, new[] { synthetic.Cup, synthetic.Usd, synthetic.Eur }, synthetic.Rates, synthetic.Accounts, allowUnderpayment: false);
            var first = composer.AddLine(PaymentLineMethod.Transfer);
            first.Amount = 2000m;
            var second = composer.AddLine(PaymentLineMethod.Transfer);
            second.Amount = 1000m;
            await SettleLayoutAsync(mounted);

            // The footer reads the confirmation too: accepting while two
            // transfers wait must stay disabled.
            var vm = mounted.ViewModel;
            // The footer's command is read only once the composer reports the lines as balanced,
            // otherwise its state would not say anything about the confirmations.
            if (!composer.IsBalanced)
                return "the cash + two transfers are not balanced, so the footer cannot be measured";
            // Cobrar charges with the transfers still waiting: each keeps its own confirmation.
            if (!vm.ConfirmCommand.CanExecute(null))
                return "\"Cobrar\" is disabled while two transfers wait";

            var lines = RealizedLines(mounted.Body);
            // The button is matched by reference equality of its DataContext with the line's view
            // model, so a button belonging to the other transfer cannot match.
            var firstButton = FindAllDescendants<Button>(lines[1]).FirstOrDefault(button => ReferenceEquals(button.DataContext, first));
            if (firstButton is null || !IsShown(firstButton))
                return "the first transfer has no visible confirm button";

            // The line's command is executed directly rather than clicking the button that was
            // found.
            first.ConfirmCommand.Execute(null);
            await SettleLayoutAsync(mounted);
            if (first.IsPending || !second.IsPending)
                return "confirming the first transfer did not leave exactly the second one pending";

            var secondButton = FindAllDescendants<Button>(lines[2]).FirstOrDefault(button => ReferenceEquals(button.DataContext, second));
            if (secondButton is null || !IsShown(secondButton))
                return "the second transfer lost its confirm button after the first was confirmed";

            // Cobrar reads each transfer's own confirmation.
            vm.ConfirmCommand.Execute(null);
            var result = vm.Result;
            if (result.Count == 0)
                return "\"Cobrar\" produced no result";
            // The result's transfers are expected in line order, so index 0 is the confirmed first
            // transfer and index 1 is the still-pending second one.
            var transfers = result.Where(line => line.Method == Valdarex.POS.Enums.PaymentMethod.Transfer).ToList();
            if (transfers.Count != 2 || !transfers[0].Confirmed || transfers[1].Confirmed)
                return $"Cobrar left the transfers' confirmation as [{string.Join(", ", transfers.Select(line => line.Confirmed))}], expected [True, False]";
            return null;
        }
        finally
        {
            await mounted.CloseAsync();
        }
    }

    /// <summary>
    /// Runs the same two-transfer QR check through the orders page. It takes payment on a temporary
    /// job and hosts the resulting drawer in a real DrawerHost window.
    /// </summary>
    private static async Task<string?> OrderPaymentTwoTransfersAsync(IServiceProvider services)
    {
        using var shellScope = services.CreateScope();
        var (window, _, ordersPage, shell, navigation, repoScope, customerRepo, temp) =
            await MountRealOrdersPageWithTempJobAsync(services, shellScope);
        // The nested tuple carries the sale repository, the temporary customer and job, and any
        // problem from setting them up.
        var (saleRepo, customer, job, problem) = temp;
        // Declared outside the try block so that the finally block can close the host window if it
        // was created.
        Window? host = null;
        try
        {
            if (problem is not null)
                return problem;

            var viewModel = ordersPage.ViewModel;
            var row = viewModel.Rows.First(r => r.Id == job.Id);

            // The command task is not awaited. The check waits only until a drawer opens or the
            // command finishes, whichever comes first.
            var commandTask = viewModel.TakePaymentCommand.ExecuteAsync(row);
            if (!await WaitUntilAsync(() => shell.DrawerStack.Count > 0 || commandTask.IsCompleted, 2))
                return "TakePaymentCommand neither opened a drawer nor completed";
            if (shell.DrawerStack.Count == 0)
                return "TakePaymentCommand left the drawer stack empty (is a shift open?)";
            // The last entry of DrawerStack is the topmost drawer.
            var top = shell.DrawerStack[^1].View;
            if (top is not OrderPaymentDialogView dialog)
                return "the top drawer is not an OrderPaymentDialogView";

            // A new window hosts a DrawerHost bound to the shell's stack, so the dialog gets laid
            // out inside a real host.
            host = new Window
            {
                Content = new DrawerHost { Stack = shell.DrawerStack, IsOpen = true },
            };
            // The host is moved to -8000,-8000 and sized 900 wide by 1400 tall before it is
            // activated.
            host.AppWindow.Move(new PointInt32(-8000, -8000));
            host.AppWindow.Resize(new SizeInt32(900, 1400));
            host.Activate();

            // The dialog counts as laid out once it has a XamlRoot and a positive ActualHeight.
            if (!await WaitUntilAsync(() => dialog.XamlRoot is not null && dialog.ActualHeight > 0, 2))
                return "the payment view never got a layout inside a real DrawerHost";

            if (dialog.FindName("PaymentBody") is not PaymentComposer body)
                return "the payment view has no PaymentBody";
            var composer = (PaymentComposerViewModel)body.DataContext;

            // Re-seed the composer with distinct accounts and add two transfers.
            var synthetic = SyntheticDistinctAccounts();
            // The composer is re-seeded with distinct accounts and, unlike the checkout checks,
            // allows underpayment.
            composer.Initialize(
                6208m,
                new[] { synthetic.Cup, synthetic.Usd, synthetic.Eur },
                synthetic.Rates,
                synthetic.Accounts,
                allowUnderpayment: true);
            var first = composer.AddLine(PaymentLineMethod.Transfer);
            first.Amount = 2000m;
            var second = composer.AddLine(PaymentLineMethod.Transfer);
            second.Amount = 1000m;

            // Fixed delays around UpdateLayout give the bindings time to realize the new line
            // controls.
            await Task.Delay(250);
            dialog.UpdateLayout();
            await Task.Delay(100);

            var lines = RealizedLines(body);
            if (lines.Count != 3)
                return $"expected 3 line controls in the job's payment (cash + 2 transfers), found {lines.Count}";
            return ExpectQrCardOf(lines[1], first, "first") ?? ExpectQrCardOf(lines[2], second, "second");
        }
        finally
        {
            // Cleanup releases the host window first, then the temporary job and customer, the
            // repository scope, the drawers, the frame and the main window. The null-conditional
            // calls cover values that may be null when mounting failed.
            host?.Close();
            await CleanUpTempJobAsync(saleRepo, customerRepo, job, customer);
            repoScope?.Dispose();
            if (shell.DrawerStack.Count > 0)
                await CloseAllDrawersAsync(shell);
            navigation?.ClearFrame();
            window?.Close();
        }
    }

    /// <summary>
    /// Registers the checkout layout checks in a fixed order. The fit check runs twice, once at
    /// full width and once with a reduced drawer width.
    /// </summary>
    private static async Task AddCheckoutLayoutChecksAsync(Func<string, Func<Task<string?>>, Task> checkAsync, IServiceProvider services)
    {
        await checkAsync("pos.checkout-customer-is-one-visible-step-with-one-label",
            () => CheckoutCustomerOneStepAsync(services));
        await checkAsync("pos.checkout-method-selector-and-its-text-are-not-cut-with-three-currencies",
            () => CheckoutLineFitsAsync(services, narrowDrawer: false));
        await checkAsync("pos.checkout-method-selector-and-its-text-are-not-cut-at-a-reduced-drawer-width",
            () => CheckoutLineFitsAsync(services, narrowDrawer: true));
        await checkAsync("pos.checkout-transfer-line-has-no-currency-combo-and-no-method-combo",
            () => CheckoutTransferLineHasNoCombosAsync(services));
        await checkAsync("pos.checkout-segmented-selector-changes-only-its-own-line",
            () => RunPaymentMethodSwitchAsync(services));
        await checkAsync("pos.checkout-line-header-does-not-repeat-the-method",
            () => CheckoutHeaderDoesNotRepeatTheMethodAsync(services));
        await AddCheckoutAdjustmentChecksAsync(checkAsync, services);
        await checkAsync("pos.checkout-single-currency-cash-has-no-selector-and-a-code-suffix",
            () => CheckoutSingleCurrencySuffixAsync(services));
        await checkAsync("pos.checkout-cap-error-is-the-next-sibling-of-its-amount",
            () => CheckoutCapErrorNextToAmountAsync(services));
    }

    /// <summary>
    /// Formats with the invariant culture and at most one decimal, so 12.34 becomes "12.3" and 8.0
    /// becomes "8".
    /// </summary>
    private static string Fmt(double value) => value.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Copies the text and font settings into a detached TextBlock and measures it with unbounded
    /// size. DesiredSize.Width is then the width the text wants, whatever space the original was
    /// given.
    /// </summary>
    private static double NaturalWidth(UiControls.TextBlock text)
    {
        var probe = new UiControls.TextBlock
        {
            Text = text.Text,
            FontSize = text.FontSize,
            FontWeight = text.FontWeight,
            FontFamily = text.FontFamily,
            FontStyle = text.FontStyle,
        };
        probe.Measure(new global::Windows.Foundation.Size(
            double.PositiveInfinity,
            double.PositiveInfinity));
        return probe.DesiredSize.Width;
    }
}

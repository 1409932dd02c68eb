/*
 * Two shell self-checks drive the checkout through its real controls and return null on success,
 * or a sentence naming the first expectation that failed. The cash-sale check opens the checkout
 * drawer, covers the total with a base-currency cash line if it is not balanced, confirms, and
 * then inspects the drawer stack, the receipt and the till state in that order. Its finally block
 * closes any drawer, clears the frame, closes the window, empties the cart and cancels the sales
 * recorded since just before it began. The method-switch check mounts the checkout alone,
 * initializes the composer with synthetic currencies and accounts, and presses the second line's
 * segments to move it to Transfer and back to Cash.
 */
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Views.POS;
using Valdarex.WinUI.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml.Controls.Primitives;

namespace Valdarex.WinUI.SelfTest;

public static partial class ShellSelfTest
{
    // A real cash sale through the checkout drawer: Confirm must close the
    // drawer, show the receipt, and leave the till idle and error-free.
    public static async Task<string?> RunCheckoutReceiptAsync(IServiceProvider services)
    {
        // Taken one second early so that a sale stamped in the same second the check starts is
        // still cancelled by the cleanup in the finally block.
        var since = DateTime.UtcNow.AddSeconds(-1);
        var loc = services.GetRequiredService<ILocalizationService>();
        using var scope = services.CreateScope();
        var cart = services.GetRequiredService<ICartService>();
        var (window, _, vm, checkout, shell, nav, task, error) =
            await OpenCheckoutDrawerAsync(services, scope);
        try
        {
            // The error is checked inside the try, so the finally block's cleanup runs even when
            // opening the drawer failed.
            if (error is not null)
                return error;

            var composer = checkout.Composer;
            if (!composer.IsBalanced)
            {
                // A rate of exactly 1 picks a line in the base currency, so setting its amount to
                // the checkout total covers the sale without any conversion.
                var cash = composer.Lines.FirstOrDefault(l => l.IsCash && l.AppliedRate == 1m);
                if (cash is null)
                    return "the checkout composer has no base-currency cash line to type into";
                cash.Amount = checkout.Total;
            }

            if (!checkout.ConfirmCommand.CanExecute(null))
                return "the checkout's Confirm command cannot execute with the total covered in cash";
            checkout.ConfirmCommand.Execute(null);

            if (!await WaitUntilAsync(
                    () => shell.DrawerStack.Any(d => d.ViewModel is ReceiptDialogViewModel), 2))
                return "after Cobrar no receipt was shown within the wait budget";

            if (shell.DrawerStack.Any(d => d.ViewModel is CheckoutDialogViewModel))
                return "the checkout drawer is still open after the sale";

            var stack = shell.DrawerStack;
            // The receipt must be the top drawer, not just present. On failure the check first
            // waits for the checkout task, so the reported status reflects how the sale ended.
            if (stack.Count == 0 || stack[stack.Count - 1].ViewModel is not ReceiptDialogViewModel receipt)
            {
                await WaitUntilAsync(() => task.IsCompleted, 2);
                return $"no receipt reached the DrawerStack after a real sale; StatusIsError={vm.StatusIsError}, " +
                       $"StatusMessage=\"{vm.StatusMessage}\"";
            }

            if (shell.DrawerStack[shell.DrawerStack.Count - 1].View is not ReceiptDialogView)
                return "the receipt drawer's view is not a ReceiptDialogView";
            if (string.IsNullOrWhiteSpace(receipt.SaleNumber))
                return "the receipt shows no sale number";
            // Either the cart total or the checkout total is accepted as a match.
            if (receipt.Total != vm.CartTotal && receipt.Total != checkout.Total)
                return $"the receipt's Total is {receipt.Total} but the sale was {checkout.Total}";
            if (receipt.Items.Count == 0 || receipt.Payments.Count == 0)
                return $"the receipt carries {receipt.Items.Count} line(s) and {receipt.Payments.Count} payment(s)";
            if (receipt.Payments.Any(p => p.IsPending))
                return "the customer's copy offers a Confirmar button on a cash payment";

            // The receipt can appear before the checkout task completes, so the check waits for
            // the task before testing that the till is idle.
            if (!await WaitUntilAsync(() => task.IsCompleted, 2))
                return "the checkout did not finish while the receipt is still on screen";
            if (vm.CheckoutCommand.IsRunning || !vm.CanReloadAfterRemoteChanges)
                return "the till is still busy while the receipt is on screen";

            // The receipt is closed before the status is read, so an error raised while closing it
            // is also caught.
            shell.CloseDrawerCommand.Execute(null);
            if (vm.StatusIsError)
                return "StatusIsError is true after the receipt: \"" + vm.StatusMessage + "\"";
            if (vm.StatusMessage.Contains(loc.Get("Str_POS_ReceiptUnavailable"), StringComparison.Ordinal))
                return "the status still carries the receipt-unavailable notice: \"" + vm.StatusMessage + "\"";
            return null;
        }
        finally
        {
            // A drawer is closed only if one is still open; after a passing run the receipt has
            // already been closed.
            if (shell.DrawerStack.Count > 0)
                shell.CloseDrawerCommand.Execute(null);
            nav.ClearFrame();
            window.Close();
            cart.Clear();
            await CancelSelfTestSalesSinceAsync(services, since);
        }
    }

    // Switching the second payment line's method through its segmented
    // selector must change only that line, keep its base value, and mark
    // the chosen method as checked.
    public static async Task<string?> RunPaymentMethodSwitchAsync(IServiceProvider services)
    {
        using var scope = services.CreateScope();
        var (mounted, error) = await MountCheckoutAsync(services, scope, 1000, 900);
        if (mounted is null)
            return error;

        try
        {
            var loc = services.GetRequiredService<ILocalizationService>();
            var composer = mounted.Composer;
            var synthetic = SyntheticCurrencies(240m, false, true);
            // The total is 6208, in the three synthetic currencies with their rates and accounts.
            composer.Initialize(
                6208m,
                [synthetic.Cup, synthetic.Usd, synthetic.Eur],
                synthetic.Rates, synthetic.Accounts, false, null);
            // The second line is added with the first option that is not a transfer, so pressing
            // Transfer on it is a real method change.
            composer.AddPaymentCommand.Execute(composer.AddPaymentOptions.First(o => !o.IsTransfer));
            var first = composer.Lines[0];
            var second = composer.Lines[1];
            // Gives the second line a nonzero amount, so its base value after the switch is a
            // meaningful comparison.
            second.Amount = 1000m;
            await SettleLayoutAsync(mounted);

            var lines = RealizedLines(mounted.Body);
            var segments = SegmentsOf(lines[1]);
            var transfer = segments.FirstOrDefault(
                b => Equals(b.Tag, PaymentLineMethod.Transfer));
            if (transfer is null)
                return $"the second line's method selector has no \"{MethodLabel(loc, PaymentLineMethod.Transfer)}\" button " +
                       $"(found {segments.Count} segmented button(s), selector is a {lines[1].MethodSelector.GetType().Name})";

            // The first line's method and base amount are captured together as a tuple, so one
            // comparison later catches a change in either.
            var firstBefore = (first.Method, first.BaseAmount);
            var secondBase = second.BaseAmount;
            if (!PressSegment(transfer))
                return "the Transfer button has no automation peer to be pressed through";
            await SettleLayoutAsync(mounted);

            if (!second.IsTransfer)
                return "pressing Transfer in the second line's selector did not change that line's Method";
            if (second.BaseAmount != secondBase)
                return $"the second line's value in base went from {secondBase} to {second.BaseAmount} on the method change";
            if ((first.Method, first.BaseAmount) != firstBefore)
                return "the first line changed when the second line's method did";

            // The segments are looked up again after the press. The check at the end still reads
            // the Transfer button found before the press, to confirm it was unchecked.
            ToggleButton? cash = SegmentsOf(lines[1]).FirstOrDefault(
                b => Equals(b.Tag, PaymentLineMethod.Cash));
            if (cash is null || !PressSegment(cash))
                return "no Cash button to go back with";
            await SettleLayoutAsync(mounted);

            if (!second.IsCash)
                return "pressing Cash did not put the second line back to cash";
            if (transfer.IsChecked == true || cash.IsChecked != true)
                return "the selector does not mark the chosen method (Cash) as checked";
            return null;
        }
        finally
        {
            // The mounted checkout is closed on every path after mounting succeeds, including the
            // early failure returns.
            await mounted.CloseAsync();
        }
    }
}

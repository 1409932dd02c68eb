using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Valdarex.WinUI.Controls;
using Valdarex.Catalog.Entities;
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Localization;
using Valdarex.POS.Entities;
using Valdarex.Ui.Core.Services;
using System.Globalization;

namespace Valdarex.WinUI.SelfTest;

public static partial class ShellSelfTest
{
    private static async Task<string?> CheckoutPaidBreakdownAsync(IServiceProvider services)
    {
        using var shellScope = services.CreateScope();
        var (mounted, mountError) = await MountCheckoutAsync(services, shellScope, 900, 900);
        if (mounted is null)
        {
            return mountError;
        }

        try
        {
            var vm = mounted.Composer;
            var currencies = SyntheticCurrencies(240m);
            vm.Initialize(
                total: 6208m,
                currencies: new[] { currencies.Cup, currencies.Usd, currencies.Eur },
                ratesToBase: currencies.Rates,
                paymentAccounts: currencies.Accounts);
            await SettleLayoutAsync(mounted);

            var findLeft = mounted.Summary.FindName("PaidBreakdownText");
            if (findLeft is not TextBlock breakdown)
            {
                return "the summary has no PaidBreakdownText";
            }

            // One line: the breakdown adds nothing over the "Pagado" value, so it stays away.
            if (breakdown.Visibility != Visibility.Collapsed || IsShown(breakdown))
            {
                return $"with a single line the summary still shows a breakdown (\"{breakdown.Text}\")";
            }

            // Two lines in two currencies: now the breakdown is the information. It must
            // show and list both payments, each in its own currency.
            vm.AddPaymentCommand.Execute(vm.AddPaymentOptions.First(o => !o.IsTransfer));
            vm.Lines[1].SelectedCurrency = vm.Lines[1].CurrencyOptions.First(o => o.CurrencyId == currencies.Usd.Id);
            vm.Lines[1].Amount = 10m;
            await SettleLayoutAsync(mounted);

            if (breakdown.Visibility != Visibility.Visible || !IsShown(breakdown))
            {
                return "with two lines the summary shows no breakdown";
            }

            if (!breakdown.Text.Contains("USD", StringComparison.Ordinal)
                || !breakdown.Text.Contains("CUP", StringComparison.Ordinal))
            {
                return $"the breakdown reads \"{breakdown.Text}\": it should list both lines";
            }

            return null;
        }
        finally
        {
            await mounted.CloseAsync();
        }
    }

    /// <summary>
    /// The amount row of a line — currency selector and amount box — has to be the
    /// SAME height in every line, with the boxes on the same axis, whatever controls
    /// the line brings below it.
    /// </summary>
    private static async Task<string?> CheckoutLineBoxesSameHeightAsync(IServiceProvider services)
    {
        using var shellScope = services.CreateScope();
        var (mounted, mountError) = await MountCheckoutAsync(services, shellScope, 900, 900);
        if (mounted is null)
        {
            return mountError;
        }

        try
        {
            var vm = mounted.Composer;
            var currencies = SyntheticCurrencies(240m);
            vm.Initialize(
                total: 6208m,
                currencies: new[] { currencies.Cup, currencies.Usd, currencies.Eur },
                ratesToBase: currencies.Rates,
                paymentAccounts: currencies.Accounts);

            // The opening line plus a transfer line: the transfer row has no currency
            // selector, so only its amount box is measured.
            vm.AddLine(PaymentLineMethod.Transfer);
            await SettleLayoutAsync(mounted);

            var lineHeights = new List<string>();
            foreach (var (control, index) in RealizedLines(mounted.Body).Select((c, i) => (c, i)))
            {
                var line = control.DataContext as PaymentLine;
                IReadOnlyList<(string Name, FrameworkElement Box)> row = line is { IsTransfer: true }
                    ? new[] { ("amount", (FrameworkElement)control.AmountField) }
                    : new[] { ("currency", (FrameworkElement)control.CurrencySelector), ("amount", (FrameworkElement)control.AmountField) };
                if (row.Any(b => !IsShown(b.Box)))
                {
                    return $"line {index + 1}: one of the boxes of the amount row is not on screen";
                }

                var heights = row.Select(b => b.Box.ActualHeight).ToList();

                // Same height is not enough: the boxes also have to share their top.
                var tops = row.Select(b => AlignmentTop(b.Box, control)).ToList();
                if (heights.Max() - heights.Min() > 0.5)
                {
                    return $"line {index + 1}: the boxes of the amount row are {string.Join("/", heights.Select(h => h.ToString("0.0", CultureInfo.InvariantCulture)))} tall";
                }

                if (tops.Max() - tops.Min() > 1.0)
                {
                    return $"line {index + 1}: the boxes of the amount row are not aligned (tops {string.Join("/", tops.Select(t => t.ToString("0.0", CultureInfo.InvariantCulture)))})";
                }

                lineHeights.Add(string.Join("/", heights));
            }

            return lineHeights.Count == 0 ? "no line was realized, so nothing was measured" : null;
        }
        finally
        {
            await mounted.CloseAsync();
        }
    }

    /// <summary>
    /// Every label of a labelled field has to sit over the FIELD it names. The
    /// checkout itself is mounted and every labelled field of it is scanned; the
    /// scan has to reach the amount box of a line, or it measured nothing.
    /// </summary>
    private static async Task<string?> CheckoutFieldsCentreTheirTextAsync(IServiceProvider services)
    {
        using var shellScope = services.CreateScope();
        var (mounted, mountError) = await MountCheckoutAsync(services, shellScope, 1000, 900);
        if (mounted is null)
        {
            return mountError;
        }

        try
        {
            var vm = mounted.Composer;
            var currencies = SyntheticCurrencies(240m);
            vm.Initialize(
                total: 6208m,
                currencies: new[] { currencies.Cup, currencies.Usd, currencies.Eur },
                ratesToBase: currencies.Rates,
                paymentAccounts: currencies.Accounts);

            // A transfer line carries the segmented method header next to the cash line.
            vm.AddLine(PaymentLineMethod.Transfer);
            await SettleLayoutAsync(mounted);

            var report = new CenteringReport();
            ScanForUnlabelledFields(mounted.View, "CheckoutDialogView (mounted)", report);

            if (!report.Readings.Any(r => r.Field.Contains("AmountBox", StringComparison.Ordinal)))
            {
                return "the scan never reached the amount field of a checkout line, so it measured nothing that matters here";
            }

            var misaligned = report.Misaligned.ToList();
            return misaligned.Count == 0 ? null : string.Join(" | ", misaligned);
        }
        finally
        {
            await mounted.CloseAsync();
        }
    }

    /// <summary>
    /// The summary and the footer stay FIXED: no scroll offset of the body moves
    /// them. The body is a real ScrollViewer inside the drawer, so the test has to
    /// produce honest overflow and prove it really scrolled.
    /// </summary>
    private static async Task<string?> CheckoutSummaryAndFooterStayFixedAsync(IServiceProvider services)
    {
        using var shellScope = services.CreateScope();
        var (mounted, mountError) = await MountCheckoutAsync(services, shellScope, 640, 900);
        if (mounted is null)
        {
            return mountError;
        }

        double VerticalOriginInView(FrameworkElement element) => element.TransformToVisual(mounted.View)
            .TransformPoint(new Windows.Foundation.Point(0, 0)).Y;

        try
        {
            var vm = mounted.Composer;
            var currencies = SyntheticCurrencies(240m);
            vm.Initialize(
                total: 6208m,
                currencies: new[] { currencies.Cup, currencies.Usd, currencies.Eur },
                ratesToBase: currencies.Rates,
                paymentAccounts: currencies.Accounts);

            // Enough lines for the body to overflow the drawer.
            vm.AddLine(PaymentLineMethod.Transfer);
            vm.AddLine(PaymentLineMethod.Cash);
            vm.AddLine(PaymentLineMethod.Cash);
            await SettleLayoutAsync(mounted);

            if (mounted.View.FindName("Body") is not ScrollViewer body)
            {
                return "the checkout has no body ScrollViewer";
            }

            if (mounted.View.FindName("Footer") is not FrameworkElement footer)
            {
                return "the checkout has no footer";
            }

            var summary = mounted.Summary;
            if (FindAncestor<ScrollViewer>(summary) == body)
            {
                return "the summary is inside the scrolling body";
            }

            if (FindAncestor<ScrollViewer>(footer) == body)
            {
                return "the footer is inside the scrolling body";
            }

            if (body.ScrollableHeight <= 0)
            {
                return $"the body does not overflow (ScrollableHeight {body.ScrollableHeight}) — nothing to scroll, so the guard cannot measure";
            }

            await WaitStableAsync(() => footer.TransformToVisual(mounted.View)
                .TransformPoint(new Windows.Foundation.Point(0, 0)).Y);
            var summaryBefore = VerticalOriginInView(summary);
            var footerBefore = VerticalOriginInView(footer);

            // The footer has to fit entirely inside the view at rest: a view whose
            // bottom it leaves would be a footer the user cannot see at all.
            var viewHeight = mounted.View.ActualHeight;
            if (footerBefore + footer.ActualHeight > viewHeight + 1)
            {
                return $"the footer ends at {footerBefore + footer.ActualHeight} but the view is only {viewHeight} tall: it is pushed out of the drawer";
            }

            body.ChangeView(null, body.ScrollableHeight, null, disableAnimation: true);
            await SettleLayoutAsync(mounted);

            if (body.VerticalOffset <= 0)
            {
                return "the body did not scroll, so the guard did not measure anything";
            }

            var summaryAfter = VerticalOriginInView(summary);
            var footerAfter = VerticalOriginInView(footer);

            if (Math.Abs(summaryAfter - summaryBefore) > 0.5)
            {
                return $"the summary moved from {summaryBefore} to {summaryAfter} when the body scrolled";
            }

            if (Math.Abs(footerAfter - footerBefore) > 0.5)
            {
                return $"the footer moved from {footerBefore} to {footerAfter} when the body scrolled";
            }

            return null;
        }
        finally
        {
            await mounted.CloseAsync();
        }
    }

    /// <summary>
    /// The checks of several transfer lines on one configured payment account,
    /// and of a refused transfer when no account is configured.
    /// </summary>
    private static async Task AddCheckoutSameAccountChecksAsync(Func<string, Func<Task<string?>>, Task> checkAsync, IServiceProvider services)
    {
        await checkAsync("pos.checkout-one-account-second-transfer-through-the-ui-has-account-and-qr", () => CheckoutOneAccountSecondTransferAsync(services));
        await checkAsync("pos.checkout-one-account-two-transfers-are-two-pending-payments-with-their-own-qr", () => CheckoutOneAccountTwoTransfersAsync(services));
        await checkAsync("pos.checkout-one-account-offers-transfer-on-the-second-and-third-line", () => CheckoutOneAccountOffersTransferEverywhereAsync(services));
        await checkAsync("pos.checkout-without-accounts-a-refused-transfer-leaves-the-segment-on-cash", () => CheckoutNoAccountRefusedTransferAsync(services));
        await checkAsync("pos.checkout-one-account-the-cap-holds-per-line-and-together", () => CheckoutOneAccountCapAsync(services));
    }

    /// <summary>
    /// The distinct-accounts fixture cut down to its first account.
    /// </summary>
    private static Synthetic SyntheticOneAccount()
    {
        var synthetic = SyntheticDistinctAccounts();
        return synthetic with { Accounts = synthetic.Accounts.Take(1).ToArray() };
    }

    /// <summary>
    /// The method whose segment is checked on the line, or null unless exactly one is.
    /// </summary>
    private static PaymentLineMethod? MarkedMethod(PaymentMethodLine control)
    {
        var marked = SegmentsOf(control)
            .Where(b => b.IsChecked == true)
            .Select(b => (object)b.Tag)
            .OfType<PaymentLineMethod>()
            .ToList();
        if (marked.Count != 1)
        {
            return null;
        }

        return marked[0];
    }

    /// <summary>
    /// Every realized line has to mark the segment of its own method and show the
    /// account selector exactly when it is a transfer.
    /// </summary>
    private static string? ExpectSegmentMatchesMethod(MountedCheckout mounted, string when)
    {
        var controls = RealizedLines(mounted.Body);
        for (var index = 0; index < mounted.Composer.Lines.Count && index < controls.Count; index++)
        {
            var line = mounted.Composer.Lines[index];
            var marked = MarkedMethod(controls[index]);
            if (marked != line.Method)
            {
                return $"{when}: line {index + 1} is {line.Method} but its segment marks {(marked is null ? "nothing" : marked.ToString())} (cash fields shown while the segment says transfer)";
            }

            if (IsShown(controls[index].AccountSelector) != line.IsTransfer)
            {
                return $"{when}: line {index + 1} is {line.Method} but the account selector is {(IsShown(controls[index].AccountSelector) ? "shown" : "hidden")}";
            }
        }

        return null;
    }

    /// <summary>
    /// One configured account, two transfer lines. The "Transferencia" segments are
    /// pressed on the laid-out dialog and the amounts typed where the user would type
    /// them: the second line must take the account of the first, every segment must
    /// match its line, every transfer must be drawn, and 5708 and 500 must land.
    /// </summary>
    private static async Task<string?> CheckoutOneAccountSecondTransferAsync(IServiceProvider services)
    {
        using var shellScope = services.CreateScope();
        var (mounted, mountError) = await MountCheckoutAsync(services, shellScope, 1400, 900);
        if (mounted is null)
        {
            return mountError;
        }

        try
        {
            var vm = mounted.Composer;
            var localization = services.GetRequiredService<ILocalizationService>();
            var currencies = SyntheticOneAccount();
            vm.Initialize(
                total: 6208m,
                currencies: new[] { currencies.Cup, currencies.Usd, currencies.Eur },
                ratesToBase: currencies.Rates,
                paymentAccounts: currencies.Accounts);
            await SettleLayoutAsync(mounted);

            var first = RealizedLines(mounted.Body)[0];
            if (!PressMethod(localization, first, PaymentLineMethod.Transfer))
            {
                return "no Transfer segment on line 1";
            }

            await SettleLayoutAsync(mounted);
            if (!PressAddPayment(mounted))
            {
                return "\"+ Agregar pago\" cannot be invoked";
            }

            await SettleLayoutAsync(mounted);
            if (vm.Lines.Count != 2)
            {
                return $"\"+ Agregar pago\" left {vm.Lines.Count} line(s)";
            }

            var second = RealizedLines(mounted.Body)[1];
            if (!PressMethod(localization, second, PaymentLineMethod.Transfer))
            {
                return "no Transfer segment on line 2";
            }

            await SettleLayoutAsync(mounted);
            var line = vm.Lines[1];
            if (!line.IsTransfer)
            {
                return "the second line has no account / is cash while its segment says transfer: it did not become a transfer with the only account";
            }

            if (line.Account is null)
            {
                return "the second line has no account";
            }

            if (line.Account.Id != vm.Lines[0].Account?.Id)
            {
                return "the second line did not take the one account the first uses";
            }

            if (!TypeAmount(RealizedLines(mounted.Body)[1], "500"))
            {
                return "cannot type 500 on line 2";
            }

            await SettleLayoutAsync(mounted);
            if (!TypeAmount(RealizedLines(mounted.Body)[0], "5708"))
            {
                return "cannot type 5708 on line 1";
            }

            await SettleLayoutAsync(mounted);
            var segmentProblem = ExpectSegmentMatchesMethod(mounted, "second transfer on one account");
            if (segmentProblem is not null)
            {
                return segmentProblem;
            }

            var drawn = ExpectAllTransfersDrawn(mounted, "second transfer on one account");
            if (drawn is not null)
            {
                return drawn;
            }

            if (vm.Lines[1].Amount != 500m || vm.Lines[0].Amount != 5708m)
            {
                return $"amounts are {vm.Lines[0].Amount} / {vm.Lines[1].Amount}";
            }

            return null;
        }
        finally
        {
            await mounted.CloseAsync();
        }
    }

    /// <summary>
    /// One account and two transfer lines: each line draws its OWN QR under its OWN
    /// caption, even though both come from the same account. The two must be two
    /// pending payments of the one account: distinct images, distinct captions, and
    /// confirming one must leave exactly the other pending, counted by the
    /// composer's "Por confirmar" count.
    /// </summary>
    private static async Task<string?> CheckoutOneAccountTwoTransfersAsync(IServiceProvider services)
    {
        using var shellScope = services.CreateScope();
        var (mounted, mountError) = await MountCheckoutAsync(services, shellScope, 1400, 900);
        if (mounted is null)
        {
            return mountError;
        }

        try
        {
            var vm = mounted.Composer;
            var currencies = SyntheticOneAccount();
            vm.Initialize(
                total: 6208m,
                currencies: new[] { currencies.Cup, currencies.Usd, currencies.Eur },
                ratesToBase: currencies.Rates,
                paymentAccounts: currencies.Accounts);

            var first = vm.AddLine(PaymentLineMethod.Transfer);
            var second = vm.AddLine(PaymentLineMethod.Transfer);
            if (first is null || second is null)
            {
                return "with one account the composer refused to add a second transfer line";
            }

            first.Amount = 4000m;
            second.Amount = 2208m;
            await SettleLayoutAsync(mounted);

            // One account: both lines point at the same identity.
            if (first.Account?.Id != second.Account?.Id)
            {
                return "the two transfer lines do not share the one account";
            }

            var controls = RealizedLines(mounted.Body);
            if (controls.Count != 3)
            {
                return $"expected 3 line controls (cash + 2 transfers), found {controls.Count}";
            }

            var qrProblem = ExpectQrCardOf(controls[1], first, name: "first")
                ?? ExpectQrCardOf(controls[2], second, name: "second");
            if (qrProblem is not null)
            {
                return qrProblem;
            }

            if (first.Qr is null || second.Qr is null || first.Qr == second.Qr)
            {
                return "the two QRs of the same account are missing or the very same image";
            }

            // Same account, two amounts: the caption beneath each QR has to differ.
            if (((PaymentQrCard)controls[1].QrPart).AccountLine == ((PaymentQrCard)controls[2].QrPart).AccountLine)
            {
                return "the same account with two different amounts drew the same QR caption";
            }

            if (!first.IsPending || !second.IsPending)
            {
                return "a transfer to the shared account is not pending";
            }

            if (vm.PendingTransferCount != 2)
            {
                return $"\"Por confirmar\" counts {vm.PendingTransferCount}, expected 2";
            }

            first.ConfirmCommand.Execute(null);
            await SettleLayoutAsync(mounted);

            if (first.IsPending || !second.IsPending)
            {
                return "confirming one transfer did not leave exactly the other pending";
            }

            // "Por confirmar" is the composer's own count of the unconfirmed transfer
            // payments, and it has to follow the confirmation.
            if (vm.PendingTransferCount != 1)
            {
                return $"\"Por confirmar\" counts {vm.PendingTransferCount} after confirming one, expected 1";
            }

            var built = vm.BuildLines()
                .Where(entry => entry.PaymentAccountId is not null).ToList();
            if (built.Count != 2)
            {
                return $"BuildLines gave {built.Count} account payment(s), expected 2";
            }

            if (built[0].PaymentAccountId != built[1].PaymentAccountId)
            {
                return "the two payment lines do not carry the same AccountId";
            }

            if (!built[0].Confirmed || built[1].Confirmed)
            {
                return "the two payment lines did not keep their own confirmation";
            }

            if (built[0].Amount == built[1].Amount)
            {
                return "the two payment lines carry the same amount";
            }

            return null;
        }
        finally
        {
            await mounted.CloseAsync();
        }
    }
}

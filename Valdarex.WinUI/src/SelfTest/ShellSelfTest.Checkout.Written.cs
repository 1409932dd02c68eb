// Helpers and checks of the self-test that its pieces call and no piece held, written from their callers.
using System.Globalization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Localization;
using Valdarex.WinUI.Controls;

namespace Valdarex.WinUI.SelfTest;

public static partial class ShellSelfTest
{
    // ------------------------------------------------------------ the method segments of a line

    /// <summary>The segments of a payment line's method selector, in display order.</summary>
    private static List<ToggleButton> SegmentsOf(PaymentMethodLine line) =>
        line.MethodSelector is SegmentedSelector selector ? selector.Segments.ToList() : [];

    /// <summary>The text a segment shows.</summary>
    private static string TextOfSegment(ToggleButton segment) =>
        segment.Content as string ?? string.Join(" ", FindTexts(segment));

    /// <summary>The label of a payment method, as its segment and the receipt name it.</summary>
    private static string MethodLabel(ILocalizationService loc, PaymentLineMethod method) =>
        loc.Get(PaymentLine.LabelKey(method));

    /// <summary>
    /// Presses a segment the way a click does, through its automation peer's toggle: an unchecked
    /// segment is checked, the checked one is toggled again. False when it has no peer or is disabled.
    /// </summary>
    private static bool PressSegment(ToggleButton segment)
    {
        if (!segment.IsEnabled
            || (FrameworkElementAutomationPeer.FromElement(segment)
                ?? FrameworkElementAutomationPeer.CreatePeerForElement(segment)) is not ToggleButtonAutomationPeer peer)
        {
            return false;
        }
        peer.Toggle();
        return true;
    }

    // ------------------------------------------------------------------- layout and rows

    /// <summary>
    /// The top of a box's input surface (the text box or combo inside it, else the box itself)
    /// in <paramref name="relativeTo"/>'s coordinates: the edge two boxes of a row align on.
    /// </summary>
    private static double AlignmentTop(FrameworkElement box, UIElement relativeTo)
    {
        FrameworkElement surface = box is FormTextBox text
            ? text.InnerTextBox
            : (FrameworkElement?)FindDescendant<ComboBox>(box) ?? FindDescendant<AutoSuggestBox>(box) ?? box;
        return BoundsIn(surface, relativeTo).Y;
    }

    /// <summary>Whether <paramref name="element"/> lies in <paramref name="container"/>'s subtree.</summary>
    private static bool IsWithin(DependencyObject element, DependencyObject container)
    {
        for (DependencyObject? current = element; current is not null; current = VisualTreeHelper.GetParent(current))
        {
            if (ReferenceEquals(current, container))
                return true;
        }
        return false;
    }

    /// <summary>The "Confirmar pago" button of a reports row, which the page names by its automation id.</summary>
    private static Button? ConfirmPaymentButtonOf(FrameworkElement row) =>
        FindAllDescendants<Button>(row)
            .FirstOrDefault(b => AutomationProperties.GetAutomationId(b) == "Reports.ConfirmPayment");

    // ------------------------------------------------------------------------ combo rows

    /// <summary>A row of a combo: the value it stands for and the text it shows. Equal by value.</summary>
    private sealed record ComboOption(Guid Id, string Label);

    private static readonly string[] ComboLabels = ["Alpha", "Beta", "Gamma", "Delta"];

    /// <summary>One freshly made row per id, labelled Alpha, Beta, Gamma... in order.</summary>
    private static List<ComboOption> ComboOptions(IReadOnlyList<Guid> ids) =>
        ids.Select((id, i) => new ComboOption(id, i < ComboLabels.Length ? ComboLabels[i] : $"Option {i + 1}")).ToList();

    // ----------------------------------------------------------------- the checkout checks

    /// <summary>The checkout checks of the redesigned payment step that no other list registers.</summary>
    private static async Task AddCheckoutRedesignChecksAsync(
        Func<string, Func<Task<string?>>, Task> checkAsync, IServiceProvider services)
    {
        await checkAsync("pos.checkout-opens-with-one-line", () => CheckoutOpensWithOneLineAsync(services));
        await checkAsync("pos.checkout-changing-the-currency-reprices-the-line", () => CheckoutChangingTheCurrencyAsync(services));
        await checkAsync("pos.checkout-changing-the-method-swaps-currency-and-account", () => CheckoutChangingTheMethodAsync(services));
        await checkAsync("pos.checkout-two-transfers-are-two-pending-payments", () => CheckoutTwoTransfersAsync(services));
        await checkAsync("pos.checkout-transfer-accounts-follow-the-currencies-that-allow-transfers", () => CheckoutTransferFollowsCurrencySwitchAsync(services));
        await checkAsync("pos.checkout-single-currency-without-accounts", () => CheckoutSingleCurrencyNoAccountsAsync(services));
        await checkAsync("pos.checkout-paid-breakdown-shows-only-with-two-lines", () => CheckoutPaidBreakdownAsync(services));
        await checkAsync("pos.checkout-line-boxes-are-the-same-height-and-aligned", () => CheckoutLineBoxesSameHeightAsync(services));
        await checkAsync("pos.checkout-fields-centre-their-text", () => CheckoutFieldsCentreTheirTextAsync(services));
        await checkAsync("pos.checkout-summary-and-footer-stay-fixed", () => CheckoutSummaryAndFooterStayFixedAsync(services));
        await AddCheckoutLayoutChecksAsync(checkAsync, services);
        await AddCheckoutAllQrChecksAsync(checkAsync, services);
    }

    /// <summary>
    /// Two transfers on distinct accounts: each line took its own account, and each QR card shows
    /// its own line's QR and the account number and amount of that line, not the other's.
    /// </summary>
    private static async Task<string?> CheckoutEachQrHasItsOwnAccountAsync(IServiceProvider services)
    {
        using var shellScope = services.CreateScope();
        var (mounted, problem) = await MountCheckoutAsync(services, shellScope, 1400, 900);
        if (mounted is null)
            return problem;
        try
        {
            var composer = mounted.Composer;
            var synthetic = SyntheticDistinctAccounts();
            composer.Initialize(6208m, [synthetic.Cup, synthetic.Usd, synthetic.Eur], synthetic.Rates, synthetic.Accounts, false);
            var first = composer.AddLine(PaymentLineMethod.Transfer);
            var second = composer.AddLine(PaymentLineMethod.Transfer);
            if (first?.Account is null || second?.Account is null)
                return "a transfer line took no account";
            first.Amount = 2000m;
            second.Amount = 1000m;
            await SettleLayoutAsync(mounted);

            if (first.Account.Id == second.Account.Id)
                return $"both transfers use the account {first.Account.Alias} although {synthetic.Accounts.Count} accounts exist";
            var lines = RealizedLines(mounted.Body);
            if (lines.Count != 3)
                return $"expected 3 line controls (cash + 2 transfers), found {lines.Count}";
            foreach (var (control, line, other, name) in new[] { (lines[1], first, second, "first"), (lines[2], second, first, "second") })
            {
                if (ExpectQrCardOf(control, line, name) is { } card)
                    return card;
                var qr = (PaymentQrCard)control.QrPart;
                if (line.Qr is null || !ReferenceEquals(qr.QrSource, line.Qr))
                    return $"the {name} QR card does not draw its own line's QR";
                string amount = line.Amount.ToString("N2", CultureInfo.CurrentCulture);
                if (!qr.AccountLine.Contains(line.Account!.AccountNumber, StringComparison.Ordinal)
                    || !qr.AccountLine.Contains(amount, StringComparison.Ordinal))
                    return $"the {name} QR card says \"{qr.AccountLine}\", not its account {line.Account.AccountNumber} and amount {amount}";
                if (qr.AccountLine.Contains(other.Account!.AccountNumber, StringComparison.Ordinal))
                    return $"the {name} QR card names the other transfer's account ({other.Account.AccountNumber})";
            }
            return ReferenceEquals(first.Qr, second.Qr) ? "the two transfers share one QR" : null;
        }
        finally
        {
            await mounted.CloseAsync();
        }
    }

    /// <summary>
    /// The customer is one step of the checkout: one picker on screen, listing the checkout's
    /// customers, under one label.
    /// </summary>
    private static async Task<string?> CheckoutCustomerOneStepAsync(IServiceProvider services)
    {
        using var shellScope = services.CreateScope();
        var (mounted, problem) = await MountCheckoutAsync(services, shellScope, 900, 900);
        if (mounted is null)
            return problem;
        try
        {
            if (!mounted.ViewModel.ShowCustomer)
                return "the point of sale's checkout does not offer the customer";
            var pickers = FindAllDescendants<ComboBox>(mounted.View)
                .Where(c => IsShown(c) && !IsWithin(c, mounted.Body))
                .ToList();
            if (pickers.Count != 1)
                return $"{pickers.Count} customer picker(s) on screen, expected one";
            if (!ReferenceEquals(pickers[0].ItemsSource, mounted.ViewModel.Customers))
                return "the customer picker does not list the checkout's customers";
            string label = services.GetRequiredService<ILocalizationService>().Get("Str_Checkout_Customer");
            int labels = FindAllDescendants<TextBlock>(mounted.View).Count(t => t.Text == label && IsShown(t));
            return labels == 1 ? null : $"the customer step carries {labels} \"{label}\" label(s), expected one";
        }
        finally
        {
            await mounted.CloseAsync();
        }
    }

    /// <summary>
    /// With three currencies (and at the reduced drawer width with <paramref name="narrowDrawer"/>)
    /// every line's method selector stays inside its card and no segment cuts its text.
    /// </summary>
    private static async Task<string?> CheckoutLineFitsAsync(IServiceProvider services, bool narrowDrawer)
    {
        using var shellScope = services.CreateScope();
        var (mounted, problem) = await MountCheckoutAsync(services, shellScope, 900, 900);
        if (mounted is null)
            return problem;
        try
        {
            var composer = mounted.Composer;
            var synthetic = SyntheticCurrencies(240m);
            composer.Initialize(6208m, [synthetic.Cup, synthetic.Usd, synthetic.Eur], synthetic.Rates, synthetic.Accounts);
            composer.AddLine(PaymentLineMethod.Transfer);
            if (narrowDrawer)
                mounted.View.Width = ReducedDrawerWidth;
            await SettleLayoutAsync(mounted);

            var lines = RealizedLines(mounted.Body);
            if (lines.Count == 0)
                return "no line was realized, so nothing was measured";
            for (var i = 0; i < lines.Count; i++)
            {
                var card = lines[i].Card;
                var selector = lines[i].MethodSelector;
                if (!IsShown(selector))
                    return $"line {i + 1} shows no method selector";
                var bounds = BoundsIn(selector, card);
                if (bounds.X < -0.5 || bounds.X + bounds.Width > card.ActualWidth + 0.5)
                    return $"line {i + 1}: the method selector spans {Fmt(bounds.X)}..{Fmt(bounds.X + bounds.Width)} DIP of a {Fmt(card.ActualWidth)} DIP card";
                foreach (var segment in SegmentsOf(lines[i]))
                {
                    var text = FindAllDescendants<TextBlock>(segment).FirstOrDefault(IsShown);
                    if (text is not null && NaturalWidth(text) > text.ActualWidth + 0.5)
                        return $"line {i + 1}: the segment \"{text.Text}\" needs {Fmt(NaturalWidth(text))} DIP and gets {Fmt(text.ActualWidth)}: its text is cut";
                }
            }
            return null;
        }
        finally
        {
            await mounted.CloseAsync();
        }
    }

    /// <summary>
    /// A transfer line has no currency combo (its account fixes the currency) and chooses its
    /// method on the segmented selector, not in a combo: the only combo it may show is its account's.
    /// </summary>
    private static async Task<string?> CheckoutTransferLineHasNoCombosAsync(IServiceProvider services)
    {
        using var shellScope = services.CreateScope();
        var (mounted, problem) = await MountCheckoutAsync(services, shellScope, 900, 900);
        if (mounted is null)
            return problem;
        try
        {
            var composer = mounted.Composer;
            var synthetic = SyntheticCurrencies(240m);
            composer.Initialize(6208m, [synthetic.Cup, synthetic.Usd, synthetic.Eur], synthetic.Rates, synthetic.Accounts);
            if (composer.AddLine(PaymentLineMethod.Transfer) is null)
                return "no transfer line could be added";
            await SettleLayoutAsync(mounted);

            var control = RealizedLines(mounted.Body)[1];
            if (IsShown(control.CurrencySelector))
                return "the transfer line shows a currency combo";
            if (control.MethodSelector is not SegmentedSelector)
                return $"the transfer line chooses its method in a {control.MethodSelector.GetType().Name}, not the segmented selector";
            var combos = FindAllDescendants<FrameworkElement>(control)
                .Where(e => e is ComboBox or FormComboBox && IsShown(e) && !IsWithin(e, control.AccountSelector))
                .ToList();
            return combos.Count == 0 ? null : $"the transfer line shows {combos.Count} combo(s) besides its account's";
        }
        finally
        {
            await mounted.CloseAsync();
        }
    }

    /// <summary>
    /// The method is named once, on its segment: no text of a line outside its method selector
    /// repeats the method's label.
    /// </summary>
    private static async Task<string?> CheckoutHeaderDoesNotRepeatTheMethodAsync(IServiceProvider services)
    {
        using var shellScope = services.CreateScope();
        var (mounted, problem) = await MountCheckoutAsync(services, shellScope, 1100, 900);
        if (mounted is null)
            return problem;
        try
        {
            var composer = mounted.Composer;
            var loc = services.GetRequiredService<ILocalizationService>();
            var synthetic = SyntheticCurrencies(240m);
            composer.Initialize(6208m, [synthetic.Cup, synthetic.Usd, synthetic.Eur], synthetic.Rates, synthetic.Accounts);
            composer.AddLine(PaymentLineMethod.Transfer);
            await SettleLayoutAsync(mounted);

            var lines = RealizedLines(mounted.Body);
            for (var i = 0; i < lines.Count; i++)
            {
                var label = MethodLabel(loc, composer.Lines[i].Method);
                var repeat = FindAllDescendants<TextBlock>(lines[i]).FirstOrDefault(t =>
                    IsShown(t) && !IsWithin(t, lines[i].MethodSelector)
                    && string.Equals(t.Text.Trim(), label, StringComparison.CurrentCultureIgnoreCase));
                if (repeat is not null)
                    return $"line {i + 1} repeats its method \"{label}\" outside the segmented selector";
            }
            return lines.Count == 0 ? "no line was realized, so nothing was read" : null;
        }
        finally
        {
            await mounted.CloseAsync();
        }
    }

    /// <summary>
    /// With one currency the cash line has no currency selector, and its amount row still names
    /// the currency: the code follows the amount.
    /// </summary>
    private static async Task<string?> CheckoutSingleCurrencySuffixAsync(IServiceProvider services)
    {
        using var shellScope = services.CreateScope();
        var (mounted, problem) = await MountCheckoutAsync(services, shellScope, 900, 900);
        if (mounted is null)
            return problem;
        try
        {
            var composer = mounted.Composer;
            var synthetic = SyntheticCurrencies(240m);
            composer.Initialize(6208m, [synthetic.Cup], new Dictionary<Guid, decimal> { [synthetic.Cup.Id] = 1m }, synthetic.Accounts);
            await SettleLayoutAsync(mounted);

            var control = RealizedLines(mounted.Body)[0];
            if (IsShown(control.CurrencySelector))
                return "a single-currency cash line still shows a currency selector";
            if (VisualTreeHelper.GetParent(control.AmountField) is not FrameworkElement row)
                return "the amount field has no row";
            var amountLeft = BoundsIn(control.AmountField, row).X;
            var code = composer.Lines[0].CurrencyCode;
            var suffix = FindAllDescendants<TextBlock>(row).FirstOrDefault(t =>
                t.Text.Trim() == code && IsShown(t) && BoundsIn(t, row).X > amountLeft);
            return suffix is null ? $"the single-currency amount row shows no \"{code}\" after the amount" : null;
        }
        finally
        {
            await mounted.CloseAsync();
        }
    }

    /// <summary>
    /// A transfer over what is owed gets the cap error, and the error sits right under its amount:
    /// the next element shown after the amount's row in the line.
    /// </summary>
    private static async Task<string?> CheckoutCapErrorNextToAmountAsync(IServiceProvider services)
    {
        using var shellScope = services.CreateScope();
        var (mounted, problem) = await MountCheckoutAsync(services, shellScope, 1100, 900);
        if (mounted is null)
            return problem;
        try
        {
            var composer = mounted.Composer;
            var synthetic = SyntheticOneAccount();
            composer.Initialize(6208m, [synthetic.Cup, synthetic.Usd, synthetic.Eur], synthetic.Rates, synthetic.Accounts, false);
            var transfer = composer.AddLine(PaymentLineMethod.Transfer);
            if (transfer is null)
                return "no transfer line could be added";
            await SettleLayoutAsync(mounted);
            if (!TypeAmount(RealizedLines(mounted.Body)[1], "7000"))
                return "cannot type 7000 on the transfer";
            await SettleLayoutAsync(mounted);
            if (transfer.Error.Length == 0)
                return "a transfer over the total carries no cap error";

            DependencyObject row = RealizedLines(mounted.Body)[1].AmountField;
            while (VisualTreeHelper.GetParent(row) is { } parent and not StackPanel)
                row = parent;
            if (VisualTreeHelper.GetParent(row) is not StackPanel stack)
                return "the amount field sits in no stack of rows";
            var next = stack.Children.SkipWhile(c => !ReferenceEquals(c, row)).Skip(1)
                .FirstOrDefault(c => c.Visibility == Visibility.Visible);
            List<string> shown = next is TextBlock text ? [text.Text] : next is null ? [] : FindTexts(next).ToList();
            return shown.Contains(transfer.Error)
                ? null
                : $"the element after the amount is {next?.GetType().Name ?? "nothing"} (\"{string.Join(" ", shown)}\"), not the cap error \"{transfer.Error}\"";
        }
        finally
        {
            await mounted.CloseAsync();
        }
    }
}

/*
 * Runs self-test checks on the checkout payment composer. Each check mounts the real checkout
 * drawer view in an off-screen window through MountCheckoutAsync and initializes the composer with
 * in-memory currencies and accounts from SyntheticCurrencies. It then lets layout settle and
 * inspects both the view model and the realized line controls. A check returns null when it passes
 * and the failure text otherwise, and it closes its mount in a finally block so the windows are
 * torn down even after an early return. RealizedLines maps line controls back to the view model's
 * line order, and IsShown decides visibility from laid-out size plus every ancestor's Visibility.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Valdarex.Catalog.Entities;
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;
using Valdarex.Ui.Core;
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Shell;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Views.POS;
using Valdarex.WinUI;
using Valdarex.WinUI.Controls;
using Valdarex.WinUI.Navigation;
using Valdarex.WinUI.Services;
using Valdarex.WinUI.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace Valdarex.WinUI.SelfTest;

public static partial class ShellSelfTest
{
    /// <summary>
    /// Opens the checkout drawer for real and mounts its <see cref="CheckoutDialogView"/>
    /// inside a <see cref="DrawerHost"/> in an off-screen window of the given size.
    /// Returns a null mount (after closing everything it opened) and the failure text
    /// when any step fails.
    /// </summary>
    private static async Task<(MountedCheckout? Mounted, string? Failure)> MountCheckoutAsync(
        IServiceProvider services,
        IServiceScope shellScope,
        int heightPx,
        int widthPx = 900)
    {
        // The cart service is resolved here only to be handed to the mount. The open call's tuple
        // discards three positions this helper does not use.
        ICartService cart = services.GetRequiredService<ICartService>();
        (Window? pageWindow, _, _, CheckoutDialogViewModel? checkoutVm, ShellViewModel shellVm, WinUiNavigationService navigation, _, string? openFailure) =
            await OpenCheckoutDrawerAsync(services, shellScope);

        // Both conditions are tested because the open step can report no failure and still yield
        // no view model. The fallback text covers that case, where openFailure is null.
        if (openFailure is not null || checkoutVm is null)
        {
            // Abandon runs on every failure path, so a drawer opened by OpenCheckoutDrawerAsync
            // does not outlive a failed mount.
            Abandon();
            return (null, openFailure ?? "the checkout drawer did not open");
        }

        // The checkout entry is taken as the last item of the drawer stack, the topmost drawer. An
        // empty stack would throw here.
        DrawerEntry checkoutEntry = shellVm.DrawerStack[^1];
        if (checkoutEntry.View is not CheckoutDialogView view)
        {
            Abandon();
            return (null, "the checkout drawer's view is not a CheckoutDialogView");
        }

        // A new DrawerHost bound to the shell's own DrawerStack renders the existing entries. The
        // checkout view is therefore measured inside real host layout rather than on its own.
        DrawerHost host = new() { Stack = shellVm.DrawerStack, IsOpen = true };
        Window window = new() { Content = host };
        // Far off-screen: only its layout matters.
        window.AppWindow.Move(new Windows.Graphics.PointInt32(-8000, -8000));
        // The width defaults to 900 and the height comes from each check. The two-transfer check
        // asks for 1100 so that three line controls fit.
        window.AppWindow.Resize(new Windows.Graphics.SizeInt32(widthPx, heightPx));
        // Activation lets the window run layout. Until the view has been laid out, ActualHeight
        // stays zero and the wait below fails.
        window.Activate();

        // Waits, with the limit of 2 passed to WaitUntilAsync, for the view to report a nonzero
        // height.
        if (!await WaitUntilAsync(() => view.ActualHeight > 0, 2))
        {
            // From here the off-screen window exists, so every failure path closes it as well as
            // calling Abandon.
            window.Close();
            Abandon();
            return (null, "the checkout view never got a layout inside a real DrawerHost");
        }

        // Both parts are looked up by element name. Only the composer is kept, while Summary is
        // just required to exist with the right type.
        if (view.FindName("PaymentBody") is not PaymentComposer body ||
            view.FindName("Summary") is not PaymentSummary)
        {
            window.Close();
            Abandon();
            return (null, "the checkout view has no PaymentBody / Summary element");
        }

        // From here the caller owns the mount and must call CloseAsync on it, as every check below
        // does in its finally block.
        MountedCheckout mounted = new(pageWindow!, window, shellVm, navigation, cart, view, checkoutVm, body);
        return (mounted, null);

        // Local function that captures pageWindow and checkoutVm. The null-conditional calls let
        // it run even when the open step produced neither.
        void Abandon()
        {
            pageWindow?.Close();
            // Cancels the checkout through its own view model command.
            checkoutVm?.CancelCommand.Execute(null);
        }
    }

    /// <summary>
    /// Synthetic currencies without a database: CUP as the base, USD at the given rate and
    /// EUR at 300, with two CUP accounts and one USD account. Whether CUP and USD allow
    /// transfers comes from the flags.
    /// </summary>
    private static Synthetic SyntheticCurrencies(decimal usdRate, bool usdTransfers = false, bool cupTransfers = true)
    {
        // CUP is the base with a rate of 1. Order lists the currencies as CUP, USD, EUR, and EUR
        // sets no transfer flag.
        Currency cup = new() { Id = Guid.NewGuid(), Code = "CUP", Symbol = "$", IsBase = true, Order = 0, AllowsTransfer = cupTransfers };
        Currency usd = new() { Id = Guid.NewGuid(), Code = "USD", Symbol = "US$", IsBase = false, Order = 1, AllowsTransfer = usdTransfers };
        Currency eur = new() { Id = Guid.NewGuid(), Code = "EUR", Symbol = "€", IsBase = false, Order = 2 };
        // The rates are to the base currency. A base amount divided by a rate gives the amount in
        // that currency: 6208 / 239 = 25.9749…, which the currency check expects rounded up to
        // 25.98.
        var rates = new Dictionary<Guid, decimal>
        {
            [cup.Id] = 1m,
            [usd.Id] = usdRate,
            [eur.Id] = 300m,
        };
        // Two CUP accounts and one USD account let the transfer filter be told apart. Transfers
        // allowed only in CUP give 2 account options, and with USD allowed as well there are 3.
        PaymentAccount[] accounts =
        [
            SyntheticAccount(cup.Id, "BANDEC", isDefault: true),
            SyntheticAccount(cup.Id, "METROPOLITANO", isDefault: false),
            SyntheticAccount(usd.Id, "MLC", isDefault: false),
        ];
        return new Synthetic(cup, usd, eur, rates, accounts);
    }

    /// <summary>
    /// All synthetic accounts share the same number and phone. Only the id, alias, currency and
    /// default flag differ.
    /// </summary>
    private static PaymentAccount SyntheticAccount(Guid currencyId, string alias, bool isDefault) => new()
    {
        Id = Guid.NewGuid(),
        Alias = alias,
        Kind = PaymentAccountKind.Transfer,
        CurrencyId = currencyId,
        AccountNumber = "9204 5678 1234",
        NotifyPhone = "5399 1234",
        IsDefault = isDefault,
        Active = true,
    };

    /// <summary>
    /// Gives the drawer's layout time to settle: a short delay, a forced layout pass and
    /// another short delay.
    /// </summary>
    private static async Task SettleLayoutAsync(MountedCheckout mounted)
    {
        // The first delay lets queued bindings and template loading run, so the forced layout pass
        // below sees the updated tree.
        await Task.Delay(120);
        // Forces measure and arrange on the checkout view so that ActualWidth and ActualHeight are
        // current before IsShown reads them.
        mounted.View.UpdateLayout();
        await Task.Delay(60);
    }

    /// <summary>
    /// The realized <see cref="PaymentMethodLine"/> controls under the composer's lines
    /// host, ordered by their line's index in the view model.
    /// </summary>
    private static List<PaymentMethodLine> RealizedLines(PaymentComposer body)
    {
        // The cast throws if the composer's DataContext is not a PaymentComposerViewModel, which
        // would make the calling check fail with an exception rather than failure text.
        PaymentComposerViewModel composer = (PaymentComposerViewModel)body.DataContext;
        // The filter keeps only controls whose DataContext is a line still in the composer,
        // dropping any realized for removed lines. Sorting by line index makes index 0 the first
        // line, index 1 the second, and so on.
        return FindAllDescendants<PaymentMethodLine>(body.LinesHost)
            .Where(c => c.DataContext is PaymentLine line && composer.Lines.Contains(line))
            .OrderBy(c => composer.Lines.IndexOf((PaymentLine)c.DataContext!))
            .ToList();
    }

    /// <summary>
    /// Whether the element is really shown: it has been laid out, and neither it nor any
    /// ancestor is collapsed.
    /// </summary>
    private static bool IsShown(FrameworkElement element)
    {
        // A zero width or height means the element was never laid out, or was laid out while
        // hidden.
        if (element.ActualHeight <= 0 || element.ActualWidth <= 0)
        {
            return false;
        }
        // Walks up the visual tree to its root. A collapsed ancestor hides the element even when
        // its own Visibility is Visible and it still holds an earlier size.
        for (DependencyObject? current = element; current is not null; current = VisualTreeHelper.GetParent(current))
        {
            if (current is UIElement ui && ui.Visibility == Visibility.Collapsed)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Waits until <paramref name="read"/> changes by less than 0.1 between two 100 ms
    /// ticks, giving up after 40 ticks.
    /// </summary>
    private static async Task WaitStableAsync(Func<double> read)
    {
        // Takes a baseline before the first tick. For example, readings of 100, 150 and then
        // 150.05 return on the second comparison, because the change falls below 0.1.
        double previous = read();
        // After 40 ticks, about four seconds, the method returns without any signal that the value
        // never settled.
        for (int i = 0; i < 40; i++)
        {
            await Task.Delay(100);
            double current = read();
            if (Math.Abs(current - previous) < 0.1)
            {
                return;
            }
            previous = current;
        }
    }

    /// <summary>
    /// Returns null when the element is not a FormComboBox, so callers check for null before
    /// reading the combo's items.
    /// </summary>
    private static FormComboBox? ComboOf(FrameworkElement element) => element as FormComboBox;

    // ------------------------------------------------------------------
    // The checkout payment composer checks. Each returns null when it passes and the
    // failure text otherwise.
    // ------------------------------------------------------------------

    private static async Task<string?> CheckoutOpensWithOneLineAsync(IServiceProvider services)
    {
        using IServiceScope shellScope = services.CreateScope();
        (MountedCheckout? mounted, string? failure) = await MountCheckoutAsync(services, shellScope, 900, 900);
        // The mount has already cleaned up after itself when it fails, so only the failure text is
        // passed on.
        if (mounted is null)
        {
            return failure;
        }
        try
        {
            PaymentComposerViewModel composer = mounted.Composer;
            ILocalizationService loc = services.GetRequiredService<ILocalizationService>();

            // Three currencies: the state where the line's currency can be changed.
            Synthetic synthetic = SyntheticCurrencies(240m);
            // A total of 6208 with three currencies is the setup in which the line's currency can
            // be changed, so the currency selector is expected to be shown.
            composer.Initialize(
                total: 6208m,
                currencies: [synthetic.Cup, synthetic.Usd, synthetic.Eur],
                ratesToBase: synthetic.Rates,
                paymentAccounts: synthetic.Accounts);
            await SettleLayoutAsync(mounted);

            // Checks the view model first, then the realized controls, so a repeater that fails to
            // realize lines is reported separately from a wrong line count.
            if (composer.Lines.Count != 1)
            {
                return $"with 3 currencies the composer opens with {composer.Lines.Count} line(s) instead of one";
            }
            List<PaymentMethodLine> lines = RealizedLines(mounted.Body);
            if (lines.Count != 1)
            {
                return $"the repeater realized {lines.Count} line control(s), expected 1";
            }
            PaymentMethodLine control = lines[0];

            if (!IsShown(control.MethodSelector)) return "the line has no visible method selector";
            if (!IsShown(control.CurrencySelector)) return "the line's currency selector is hidden although the organization has 3 currencies";
            if (!IsShown(control.AmountField)) return "the line has no visible amount field";
            if (!FindTexts(control).Contains(composer.Lines[0].Title)) return "the line does not show its neutral title";
            // A remove control on the only line would let the composer end up with no line at all.
            if (IsShown(control.RemoveControl)) return "the only line offers a \"×\"";

            // No "main method": no text in the payment body labels a line as the main one.
            string? hint = FindTexts(mounted.Body)
                .FirstOrDefault(t => t.Contains("rincipal", StringComparison.OrdinalIgnoreCase)
                                     || t.Contains("main", StringComparison.OrdinalIgnoreCase));
            // The substring "rincipal" matches both capitalized and lowercase Spanish wording, and
            // "main" matches the English text, both case-insensitively.
            if (hint is not null)
            {
                return $"the payment body still labels a line as the main one (\"{hint}\")";
            }

            return null;
        }
        finally
        {
            // Runs on every return path, including failures, so each check leaves no open window
            // or drawer behind.
            await mounted.CloseAsync();
        }
    }

    private static async Task<string?> CheckoutChangingTheCurrencyAsync(IServiceProvider services)
    {
        using IServiceScope shellScope = services.CreateScope();
        (MountedCheckout? mounted, string? failure) = await MountCheckoutAsync(services, shellScope, 900, 900);
        if (mounted is null)
        {
            return failure;
        }
        try
        {
            PaymentComposerViewModel composer = mounted.Composer;
            // A rate of 239 makes rounding visible: 6208 / 239 = 25.9749…, which is 25.98 rounded
            // up but 25.97 rounded to the nearest cent.
            Synthetic synthetic = SyntheticCurrencies(239m);
            composer.Initialize(6208m, [synthetic.Cup, synthetic.Usd, synthetic.Eur],
                synthetic.Rates, synthetic.Accounts);
            await SettleLayoutAsync(mounted);
            PaymentLine line = composer.Lines[0];

            // Indexing [0] throws if no line control was realized.
            FormComboBox? currency = ComboOf(RealizedLines(mounted.Body)[0].CurrencySelector);
            if (currency is null)
            {
                return "the currency selector is not a FormComboBox";
            }

            // Switching the currency changes the line's own amount.
            currency.SelectedItem = line.CurrencyOptions.First(o => o.CurrencyId == synthetic.Usd.Id);
            await SettleLayoutAsync(mounted);
            if (line.CurrencyId != synthetic.Usd.Id)
            {
                return $"selecting USD left the line in {line.CurrencyCode}";
            }
            if (line.Amount != 25.98m)
            {
                return $"the USD amount is {line.Amount}, expected 25.98 (6208 / 239 rounded UP to the cent)";
            }
            // The switched line alone should still cover the whole total, so nothing remains to
            // pay.
            if (composer.Remaining != 0m)
            {
                return $"Remaining is {composer.Remaining} after the switch, expected 0";
            }

            // The summary shows the total in USD too.
            TextBlock? reference = mounted.Summary.FindName("TotalInReferenceText") as TextBlock;
            if (reference is null
                || reference.Visibility != Visibility.Visible
                || !reference.Text.Contains("USD", StringComparison.Ordinal))
            {
                return $"the summary does not show the total in USD (visibility {reference?.Visibility}, text \"{reference?.Text}\")";
            }
            // A loose check that only the whole-unit part of 25.98 appears, so the test does not
            // depend on number formatting.
            if (!reference.Text.Contains("25", StringComparison.Ordinal))
            {
                return $"the summary's USD total reads \"{reference.Text}\"";
            }
            return null;
        }
        finally
        {
            await mounted.CloseAsync();
        }
    }

    /// <summary>
    /// The segmented method selector switches the single line between cash and transfer in
    /// both directions: a transfer shows the account selector and hides the currency one,
    /// going back to cash restores the base currency, and the amount is kept throughout.
    /// </summary>
    private static async Task<string?> CheckoutChangingTheMethodAsync(IServiceProvider services)
    {
        using IServiceScope shellScope = services.CreateScope();
        (MountedCheckout? mounted, string? failure) = await MountCheckoutAsync(services, shellScope, 900, 900);
        if (mounted is null)
        {
            return failure;
        }
        try
        {
            PaymentComposerViewModel composer = mounted.Composer;
            // A rate of 240 is used here only to fill the currency set. This check is about the
            // method, not conversion.
            Synthetic synthetic = SyntheticCurrencies(240m);
            composer.Initialize(6208m, [synthetic.Cup, synthetic.Usd, synthetic.Eur],
                synthetic.Rates, synthetic.Accounts);
            await SettleLayoutAsync(mounted);
            PaymentLine line = composer.Lines[0];
            PaymentMethodLine control = RealizedLines(mounted.Body)[0];
            ILocalizationService loc = services.GetRequiredService<ILocalizationService>();

            // A fresh line starts as cash, which takes no payment account.
            if (IsShown(control.AccountSelector)) return "a cash line already shows an account selector";

            // Cash to transfer: the segment press switches the details and the currency.
            ToggleButton? transferSegment = SegmentsOf(control)
                .FirstOrDefault(b => Equals(b.Tag, PaymentLineMethod.Transfer));
            // Segments are matched by their Tag holding the method enum value. PressSegment's
            // result tells whether the press happened.
            if (transferSegment is null || !PressSegment(transferSegment))
            {
                return "the method selector has no pressable Transfer button";
            }
            await SettleLayoutAsync(mounted);
            if (!line.IsTransfer) return "choosing Transfer in the method selector did not change the line";
            if (!IsShown(control.AccountSelector)) return "a transfer line shows no account selector";
            IEnumerable? accountOptions = ComboOf(control.AccountSelector)?.ItemsSource;
            if (accountOptions is null || !accountOptions.Cast<object>().Any())
            {
                return "the transfer line's account selector lists no accounts";
            }
            // With the default flags only CUP allows transfers, so the line must land in CUP, and
            // its account must be in the same currency.
            if (line.CurrencyId != synthetic.Cup.Id || line.Account?.CurrencyId != line.CurrencyId)
            {
                return $"the line's currency ({line.CurrencyCode}) is not its account's";
            }
            if (IsShown(control.CurrencySelector)) return "a transfer line still shows a currency selector (the account fixes the currency)";
            // The amount is checked against the full 6208 total, which the single line held before
            // the switch.
            if (line.Amount != 6208m) return $"switching to Transfer changed the amount to {line.Amount}";

            // And back: cash is in the base currency and gets it restored.
            ToggleButton? cashSegment = SegmentsOf(control)
                .FirstOrDefault(b => Equals(b.Tag, PaymentLineMethod.Cash));
            if (cashSegment is null || !PressSegment(cashSegment))
            {
                return "the method selector has no pressable Cash button";
            }
            await SettleLayoutAsync(mounted);
            // The line must both be cash again and be back in the base currency, CUP.
            if (!line.IsCash || line.CurrencyId != synthetic.Cup.Id)
            {
                return "switching back to cash did not put the base currency back";
            }
            if (IsShown(control.AccountSelector)) return "the account selector stayed on screen after going back to cash";
            if (line.Amount != 6208m) return $"going back to cash lost the amount ({line.Amount})";
            if (!IsShown(control.CurrencySelector)) return "the currency selector did not come back on a cash line";
            return null;
        }
        finally
        {
            await mounted.CloseAsync();
        }
    }

    /// <summary>
    /// Two transfers at once: each line shows its own QR and full detail, both are pending,
    /// and the summary's pending-transfers note shows their count.
    /// </summary>
    private static async Task<string?> CheckoutTwoTransfersAsync(IServiceProvider services)
    {
        using IServiceScope shellScope = services.CreateScope();
        (MountedCheckout? mounted, string? failure) = await MountCheckoutAsync(services, shellScope, 1100, 900);
        // A 1100-pixel height leaves room for one cash line and two transfer lines with their QR
        // parts.
        if (mounted is null)
        {
            return failure;
        }
        try
        {
            PaymentComposerViewModel composer = mounted.Composer;
            Synthetic synthetic = SyntheticCurrencies(240m);
            composer.Initialize(6208m, [synthetic.Cup, synthetic.Usd, synthetic.Eur],
                synthetic.Rates, synthetic.Accounts);
            // Initialize leaves one cash line, so each AddLine appends after it. The two transfers
            // end up at indexes 1 and 2 of RealizedLines.
            PaymentLine first = composer.AddLine(PaymentLineMethod.Transfer);
            // The 2000 and 1000 amounts together stay below the 6208 total.
            first.Amount = 2000m;
            PaymentLine second = composer.AddLine(PaymentLineMethod.Transfer);
            second.Amount = 1000m;
            await SettleLayoutAsync(mounted);

            List<PaymentMethodLine> lines = RealizedLines(mounted.Body);
            if (lines.Count != 3)
            {
                return $"expected 3 line controls (cash + 2 transfers), found {lines.Count}";
            }
            PaymentMethodLine firstControl = lines[1];
            PaymentMethodLine secondControl = lines[2];

            // Each transfer renders its own QR and full detail, not one shared widget.
            if (!IsShown(firstControl.QrPart) || !IsShown(secondControl.QrPart))
            {
                return "one of the two transfers does not show its QR";
            }
            if (!IsShown(firstControl.DetailSection) || !IsShown(secondControl.DetailSection))
            {
                return "one of the two transfers does not show its full detail";
            }
            if (!first.IsPending || !second.IsPending)
            {
                return "the two unconfirmed transfers are not both pending";
            }
            // The summary note counts the pending lines.
            if (mounted.Summary.FindName("PendingTransfersNote") is not TextBlock note
                || note.Visibility != Visibility.Visible)
            {
                return "the summary does not mention the pending transfers";
            }
            // Only checks that the digit 2 appears, so the localized wording of the note is free
            // to change.
            if (!note.Text.Contains('2', StringComparison.Ordinal))
            {
                return $"the summary's pending note reads \"{note.Text}\", expected the count 2";
            }
            if (composer.PendingTransferCount != 2)
            {
                return $"PendingTransferCount is {composer.PendingTransferCount}, expected 2";
            }

            // Confirming one leaves the other pending.
            first.ConfirmCommand.Execute(null);
            if (first.IsPending || !second.IsPending || composer.PendingTransferCount != 1)
            {
                return "confirming one transfer changed the other's state";
            }
            return null;
        }
        finally
        {
            await mounted.CloseAsync();
        }
    }

    /// <summary>
    /// A transfer line's account selector lists only the accounts of currencies that allow
    /// transfers; with USD allowed too all three accounts are offered, and with no currency
    /// allowing transfers the method selector offers only cash.
    /// </summary>
    private static async Task<string?> CheckoutTransferFollowsCurrencySwitchAsync(IServiceProvider services)
    {
        using IServiceScope shellScope = services.CreateScope();
        (MountedCheckout? mounted, string? failure) = await MountCheckoutAsync(services, shellScope, 900, 900);
        if (mounted is null)
        {
            return failure;
        }
        try
        {
            PaymentComposerViewModel composer = mounted.Composer;
            Synthetic synthetic = SyntheticCurrencies(240m);
            composer.Initialize(6208m, [synthetic.Cup, synthetic.Usd, synthetic.Eur],
                synthetic.Rates, synthetic.Accounts);
            // The transfer is appended after the initial cash line, which is why its control is
            // read at index 1 below.
            PaymentLine transfer = composer.AddLine(PaymentLineMethod.Transfer);
            await SettleLayoutAsync(mounted);

            // Only payment accounts in the currency that allows transfers.
            List<PaymentAccountOption> options = (ComboOf(RealizedLines(mounted.Body)[1].AccountSelector)?.ItemsSource
                                                  as IEnumerable)?.Cast<PaymentAccountOption>().ToList()
                                                 ?? [];
            // With the default flags only the BANDEC and METROPOLITANO accounts, both in CUP,
            // should be offered.
            if (options.Count != 2 || options.Any(o => o.Account.CurrencyId != synthetic.Cup.Id))
            {
                return $"with transfers only in CUP the account selector offers [{string.Join(", ", options.Select(o => o.Label))}], expected the two CUP accounts";
            }

            // With USD allowed, the composer's whole account collection is on offer.
            Synthetic withUsd = SyntheticCurrencies(240m, usdTransfers: true);
            // Re-initializes the same composer with USD transfers allowed. The new line's
            // AccountOptions is read straight from the view model, so no layout pass is needed.
            composer.Initialize(6208m, [withUsd.Cup, withUsd.Usd, withUsd.Eur],
                withUsd.Rates, withUsd.Accounts);
            transfer = composer.AddLine(PaymentLineMethod.Transfer);
            if (transfer.AccountOptions.Count != 3)
            {
                return $"with USD allowed too the line lists {transfer.AccountOptions.Count} accounts, expected 3";
            }

            // With no currency allowing transfers, the method selector offers only cash.
            Synthetic noTransfers = SyntheticCurrencies(240m, usdTransfers: false, cupTransfers: false);
            // Both flags off leaves no currency that allows transfers. EUR sets no transfer flag
            // in SyntheticCurrencies.
            composer.Initialize(6208m, [noTransfers.Cup, noTransfers.Usd, noTransfers.Eur],
                noTransfers.Rates, noTransfers.Accounts);
            await SettleLayoutAsync(mounted);
            // After the re-initialization the first realized line is read again, since controls
            // from before may have been replaced.
            List<ToggleButton> segments = SegmentsOf(RealizedLines(mounted.Body)[0]);
            if (segments.Count != 1)
            {
                return $"with no currency allowing transfers the method selector offers {segments.Count} methods, expected only cash";
            }
            return null;
        }
        finally
        {
            await mounted.CloseAsync();
        }
    }

    /// <summary>
    /// One currency and no payment accounts: the line has no currency selector,
    /// "+ Agregar pago" stays on screen, and the fixed "no payment accounts" notice is not
    /// shown.
    /// </summary>
    private static async Task<string?> CheckoutSingleCurrencyNoAccountsAsync(IServiceProvider services)
    {
        using IServiceScope shellScope = services.CreateScope();
        (MountedCheckout? mounted, string? failure) = await MountCheckoutAsync(services, shellScope, 900, 900);
        if (mounted is null)
        {
            return failure;
        }
        try
        {
            PaymentComposerViewModel composer = mounted.Composer;
            ILocalizationService loc = services.GetRequiredService<ILocalizationService>();
            Synthetic synthetic = SyntheticCurrencies(240m);
            // Only the base currency and its rate of 1 are passed, with an empty account array.
            composer.Initialize(6208m, [synthetic.Cup], new Dictionary<Guid, decimal> { [synthetic.Cup.Id] = 1m },
                paymentAccounts: Array.Empty<PaymentAccount>());
            await SettleLayoutAsync(mounted);

            // With a single currency there is nothing to choose between, so the line should hide
            // its currency selector.
            if (IsShown(RealizedLines(mounted.Body)[0].CurrencySelector))
            {
                return "a single-currency organization still gets a currency selector on its line";
            }
            if (!IsShown(mounted.Body.AddButton))
            {
                return "\"+ Agregar pago\" is not on screen with one currency and no accounts";
            }

            // The notice text is resolved through localization, so the comparison is an exact
            // match against the current language's string.
            string fixedNotice = loc.Get("Str_POS_Transfer_NoAccounts");
            if (FindTexts(mounted.Body).Contains(fixedNotice))
            {
                return "the fixed \"no payment accounts\" notice is still on screen";
            }
            return null;
        }
        finally
        {
            await mounted.CloseAsync();
        }
    }
}

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Valdarex.POS.Entities;
using Valdarex.WinUI.Controls;
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Localization;

namespace Valdarex.WinUI.SelfTest;

/// <summary>
/// The shell-level self-checks. Each is a small independent scene that mounts
/// one real control on its own window.
/// </summary>
public static partial class ShellSelfTest
{
    /// <summary>
    /// The point of sale's checkout on one transfer account: two more transfer
    /// lines can be added, "+ Agregar pago" still offers a transfer, and once a
    /// cash line is added every realized line offers an enabled Transfer segment
    /// while the segments still match each line's method.
    /// </summary>
    private static async Task<string?> CheckoutOneAccountOffersTransferEverywhereAsync(IServiceProvider services)
    {
        using var shellScope = services.CreateScope();
        var (shell, failure) = await MountCheckoutAsync(services, shellScope, 1400, 900);
        if (shell is null)
        {
            return failure;
        }
        try
        {
            var composer = shell.Composer;
            var loc = services.GetRequiredService<ILocalizationService>();
            var synthetic = SyntheticOneAccount();
            composer.Initialize(6208m, [synthetic.Cup, synthetic.Usd, synthetic.Eur], synthetic.Rates,
                synthetic.Accounts, false);
            if (composer.AddLine(PaymentLineMethod.Transfer) is null)
            {
                return "the second line cannot be a transfer with one account";
            }
            if (composer.AddLine(PaymentLineMethod.Transfer) is null)
            {
                return "the third line cannot be a transfer with one account";
            }
            if (!composer.AddPaymentOptions.Any(o => o.IsTransfer))
            {
                return "\"+ Agregar pago\" stopped offering a transfer once the account was used";
            }
            composer.AddLine(PaymentLineMethod.Cash);
            await SettleLayoutAsync(shell);
            var controls = RealizedLines(shell.Body);
            var transferLabel = MethodLabel(loc, PaymentLineMethod.Transfer);
            for (var i = 0; i < controls.Count; i++)
            {
                if (!SegmentsOf(controls[i]).Any(b => Equals(b.Tag, PaymentLineMethod.Transfer) && b.IsEnabled))
                {
                    return $"line {i + 1} does not offer an enabled \"{transferLabel}\" segment with one account";
                }
            }
            return ExpectSegmentMatchesMethod(shell, "three lines on one account");
        }
        finally
        {
            await shell.CloseAsync();
        }
    }

    /// <summary>
    /// The checkout with no allowed account: the Transfer segment is either
    /// absent or disabled, and a transfer set on the line falls back to cash.
    /// </summary>
    private static async Task<string?> CheckoutNoAccountRefusedTransferAsync(IServiceProvider services)
    {
        using var shellScope = services.CreateScope();
        var (shell, failure) = await MountCheckoutAsync(services, shellScope, 900, 900);
        if (shell is null)
        {
            return failure;
        }
        try
        {
            var composer = shell.Composer;
            var loc = services.GetRequiredService<ILocalizationService>();
            var synthetic = SyntheticOneAccount();
            composer.Initialize(6208m, [synthetic.Cup, synthetic.Usd, synthetic.Eur], synthetic.Rates,
                Array.Empty<PaymentAccount>(), false);
            await SettleLayoutAsync(shell);
            var transferLabel = MethodLabel(loc, PaymentLineMethod.Transfer);
            var segment = SegmentsOf(RealizedLines(shell.Body)[0])
                .FirstOrDefault(b => Equals(b.Tag, PaymentLineMethod.Transfer));
            if (segment is not null && segment.IsEnabled)
            {
                return "with no allowed account the Transfer segment is offered and enabled";
            }
            // Set directly on the line, the transfer is refused as well.
            composer.Lines[0].Method = PaymentLineMethod.Transfer;
            await SettleLayoutAsync(shell);
            if (composer.Lines[0].Method != PaymentLineMethod.Cash)
            {
                return "the refused change left the line as a transfer";
            }
            return ExpectSegmentMatchesMethod(shell, "refused transfer");
        }
        finally
        {
            await shell.CloseAsync();
        }
    }

    /// <summary>
    /// One transfer account caps the transfer lines' sum at the total: two
    /// transfer lines together over it flag both lines, drop both QRs and leave
    /// the composer unbalanced. The typing itself runs for real through the
    /// amount field.
    /// </summary>
    private static async Task<string?> CheckoutOneAccountCapAsync(IServiceProvider services)
    {
        using var shellScope = services.CreateScope();
        var (shell, failure) = await MountCheckoutAsync(services, shellScope, 1400, 900);
        if (shell is null)
        {
            return failure;
        }
        try
        {
            var composer = shell.Composer;
            var synthetic = SyntheticOneAccount();
            composer.Initialize(6208m, [synthetic.Cup, synthetic.Usd, synthetic.Eur], synthetic.Rates,
                synthetic.Accounts, false);
            var first = composer.AddLine(PaymentLineMethod.Transfer);
            var second = composer.AddLine(PaymentLineMethod.Transfer);
            await SettleLayoutAsync(shell);
            // 2208 and 4000 fit within 6208: two valid transfer lines on the one account.
            if (!TypeAmount(RealizedLines(shell.Body)[2], "2208"))
            {
                return "cannot type 2208 on the second transfer";
            }
            await SettleLayoutAsync(shell);
            if (!TypeAmount(RealizedLines(shell.Body)[1], "4000"))
            {
                return "cannot type 4000 on the first transfer";
            }
            await SettleLayoutAsync(shell);
            var drawn = ExpectAllTransfersDrawn(shell, "valid split on one account");
            if (drawn is not null)
            {
                return drawn;
            }
            if (!TypeAmount(RealizedLines(shell.Body)[1], "7000"))
            {
                return "cannot type 7000 on the first transfer";
            }
            await SettleLayoutAsync(shell);
            if (first.Error.Length == 0 || second.Error.Length == 0)
            {
                return "two transfers over the total on one account did not flag both lines";
            }
            if (first.Qr is not null || second.Qr is not null)
            {
                return "a line in error still has a QR";
            }
            // Two amounts that each fit but together still pass the total.
            if (!TypeAmount(RealizedLines(shell.Body)[1], "4000"))
            {
                return "cannot retype 4000";
            }
            await SettleLayoutAsync(shell);
            if (!TypeAmount(RealizedLines(shell.Body)[2], "3000"))
            {
                return "cannot type 3000";
            }
            await SettleLayoutAsync(shell);
            if (first.Error.Length == 0 || second.Error.Length == 0)
            {
                return "two transfers together over the total on one account did not flag both lines";
            }
            if (composer.IsBalanced)
            {
                return "the composer is balanced while the cashless lines pass the total";
            }
            return null;
        }
        finally
        {
            await shell.CloseAsync();
        }
    }

    /// <summary>
    /// Registers the checks that the second transfer line of a split shows its
    /// own QR, whichever order its amounts are typed, corrected and switched in,
    /// and that going over the total by text drops every QR until it is fixed.
    /// </summary>
    private static async Task AddCheckoutSecondQrChecksAsync(
        Func<string, Func<Task<string?>>, Task> checkAsync,
        IServiceProvider services)
    {
        await checkAsync(
            "pos.checkout-second-transfer-shows-its-qr-after-typing-500-and-correcting-the-first",
            () => CheckoutSecondQrSequenceAsync(services, correctFirstBeforeTyping: false));
        await checkAsync(
            "pos.checkout-second-transfer-shows-its-qr-when-the-first-is-corrected-before-typing",
            () => CheckoutSecondQrSequenceAsync(services, correctFirstBeforeTyping: true));
        await checkAsync(
            "pos.checkout-second-transfer-shows-its-qr-when-switched-after-typing-the-cash-amount",
            () => CheckoutSecondQrSwitchAfterTypingAsync(services));
        await checkAsync(
            "pos.checkout-exceeding-the-cap-by-text-drops-the-qr-of-every-line-and-fixing-it-restores-them",
            () => CheckoutCapByTextRedrawsEveryLineAsync(services));
    }

    /// <summary>
    /// Types a line's amount the way the person does, through its field's own
    /// <see cref="TextBox"/>.
    /// </summary>
    private static bool TypeAmount(PaymentMethodLine control, string text)
    {
        if (control.AmountField is not FormTextBox amount)
        {
            return false;
        }
        amount.InnerTextBox.Text = text;
        return true;
    }

    /// <summary>
    /// Selects the method a line's segmented control is offering for it, the way
    /// the person selects it: a press on the segment that stands for it.
    /// </summary>
    private static bool PressMethod(
        ILocalizationService loc, PaymentMethodLine control, PaymentLineMethod method)
    {
        var button = SegmentsOf(control).FirstOrDefault(b => Equals(b.Tag, method));
        return button is not null && PressSegment(button);
    }

    /// <summary>
    /// Presses <c>"+ Agregar pago"</c> the way the person presses it,
    /// through peer-driven <see cref="ButtonAutomationPeer.Invoke"/>.
    /// </summary>
    private static bool PressAddPayment(MountedCheckout shell)
    {
        if (shell.Body.AddButton is not Button add
            || FrameworkElementAutomationPeer.FromElement(add) is not ButtonAutomationPeer addPeer)
        {
            return false;
        }
        addPeer.Invoke();
        return true;
    }

    /// <summary>
    /// The gap in "every transfer keeps the QR of its own account", judged from
    /// the composer and the realized controls together: every transfer line is
    /// error-free and has a QR, the control's QR card is the line's, and the card
    /// draws its image. Null when all of that holds, the composer reports no
    /// error and nothing is left to collect.
    /// </summary>
    private static string? ExpectAllTransfersDrawn(MountedCheckout shell, string when)
    {
        var composer = shell.Composer;
        var controls = RealizedLines(shell.Body);
        if (controls.Count != composer.Lines.Count)
        {
            return $"{when}: {controls.Count} line control(s) realized for {composer.Lines.Count} line(s)";
        }
        for (var i = 0; i < composer.Lines.Count; i++)
        {
            var line = composer.Lines[i];
            if (!line.IsTransfer)
            {
                continue;
            }
            var where = $"line {i + 1} ({line.Amount})";
            if (line.Error.Length > 0)
            {
                return $"{when}: {where} still carries the cap error \"{line.Error}\"";
            }
            if (line.Qr is null)
            {
                return $"{when}: the transfer line has no QR (the second transfer line has no QR "
                    + $"after typing 500 and correcting the first): {where} has Qr null";
            }
            if (ExpectQrCardOf(controls[i], line, where) is { } attached)
            {
                return $"{when}: {attached}";
            }
            if (((PaymentQrCard)controls[i].QrPart).QrSource is null)
            {
                return $"{when}: the QR card of {where} draws no image";
            }
        }
        if (composer.PaymentError.Length > 0)
        {
            return $"{when}: the composer reports \"{composer.PaymentError}\"";
        }
        if (composer.Remaining != 0m)
        {
            return $"{when}: {composer.Remaining} is still left to collect";
        }
        return null;
    }

    /// <summary>
    /// Two transfer lines on distinct accounts, made through the segments and
    /// "+ Agregar pago", the second typed <c>500</c> and the first <c>5708</c>.
    /// <paramref name="correctFirstBeforeTyping"/> chooses whether the first line
    /// is corrected before or only after the second is typed; both orders must
    /// end with every transfer drawn.
    /// </summary>
    private static async Task<string?> CheckoutSecondQrSequenceAsync(
        IServiceProvider services, bool correctFirstBeforeTyping)
    {
        using var shellScope = services.CreateScope();
        var (shell, failure) = await MountCheckoutAsync(services, shellScope, 1400, 900);
        if (shell is null)
        {
            return failure;
        }
        try
        {
            var composer = shell.Composer;
            var loc = services.GetRequiredService<ILocalizationService>();
            var synthetic = SyntheticDistinctAccounts();
            composer.Initialize(6208m, [synthetic.Cup, synthetic.Usd, synthetic.Eur], synthetic.Rates,
                synthetic.Accounts, false);
            await SettleLayoutAsync(shell);

            if (!PressMethod(loc, RealizedLines(shell.Body)[0], PaymentLineMethod.Transfer))
            {
                return "no Transfer segment on line 1";
            }
            await SettleLayoutAsync(shell);
            if (!PressAddPayment(shell))
            {
                return "\"+ Agregar pago\" cannot be invoked";
            }
            await SettleLayoutAsync(shell);
            if (composer.Lines.Count != 2)
            {
                return $"\"+ Agregar pago\" left {composer.Lines.Count} line(s)";
            }
            if (!PressMethod(loc, RealizedLines(shell.Body)[1], PaymentLineMethod.Transfer))
            {
                return "no Transfer segment on line 2";
            }
            await SettleLayoutAsync(shell);
            if (!composer.Lines[1].IsTransfer)
            {
                return "line 2 did not become a transfer";
            }

            if (correctFirstBeforeTyping)
            {
                if (!TypeAmount(RealizedLines(shell.Body)[0], "5708"))
                {
                    return "cannot type 5708 on line 1";
                }
                await SettleLayoutAsync(shell);
                if (!TypeAmount(RealizedLines(shell.Body)[1], "500"))
                {
                    return "cannot type 500 on line 2";
                }
            }
            else
            {
                if (!TypeAmount(RealizedLines(shell.Body)[1], "500"))
                {
                    return "cannot type 500 on line 2";
                }
                await SettleLayoutAsync(shell);
                if (!TypeAmount(RealizedLines(shell.Body)[0], "5708"))
                {
                    return "cannot type 5708 on line 1";
                }
            }
            await SettleLayoutAsync(shell);

            // Pin that the values were typed through the real boxes.
            if (composer.Lines[0].Amount != 5708m || composer.Lines[1].Amount != 500m)
            {
                return $"typed amounts did not reach the lines: {composer.Lines[0].Amount} / {composer.Lines[1].Amount}";
            }
            return ExpectAllTransfersDrawn(shell, correctFirstBeforeTyping
                ? "first corrected, then typed"
                : "typed, then first corrected");
        }
        finally
        {
            await shell.CloseAsync();
        }
    }

    /// <summary>
    /// The same sequence with the second line left on its first method while
    /// both amounts are typed, and switched to a transfer only afterwards: every
    /// transfer must still be drawn.
    /// </summary>
    private static async Task<string?> CheckoutSecondQrSwitchAfterTypingAsync(IServiceProvider services)
    {
        using var shellScope = services.CreateScope();
        var (shell, failure) = await MountCheckoutAsync(services, shellScope, 1400, 900);
        if (shell is null)
        {
            return failure;
        }
        try
        {
            var composer = shell.Composer;
            var loc = services.GetRequiredService<ILocalizationService>();
            var synthetic = SyntheticDistinctAccounts();
            composer.Initialize(6208m, [synthetic.Cup, synthetic.Usd, synthetic.Eur], synthetic.Rates,
                synthetic.Accounts, false);
            await SettleLayoutAsync(shell);
            if (!PressMethod(loc, RealizedLines(shell.Body)[0], PaymentLineMethod.Transfer))
            {
                return "no Transfer segment on line 1";
            }
            await SettleLayoutAsync(shell);
            if (!PressAddPayment(shell))
            {
                return "\"+ Agregar pago\" cannot be invoked";
            }
            await SettleLayoutAsync(shell);
            if (!TypeAmount(RealizedLines(shell.Body)[1], "500"))
            {
                return "cannot type 500 on line 2";
            }
            await SettleLayoutAsync(shell);
            if (!TypeAmount(RealizedLines(shell.Body)[0], "5708"))
            {
                return "cannot type 5708 on line 1";
            }
            await SettleLayoutAsync(shell);
            if (!PressMethod(loc, RealizedLines(shell.Body)[1], PaymentLineMethod.Transfer))
            {
                return "no Transfer segment on line 2";
            }
            await SettleLayoutAsync(shell);
            return ExpectAllTransfersDrawn(shell, "switched after typing");
        }
        finally
        {
            await shell.CloseAsync();
        }
    }

    /// <summary>
    /// Two transfer lines typed to a valid split (500 and 5708), then the first
    /// retyped to 6208 so together they pass the total: the error shows on both
    /// lines and neither may carry a QR; typing 5708 back redraws both QRs.
    /// </summary>
    private static async Task<string?> CheckoutCapByTextRedrawsEveryLineAsync(IServiceProvider services)
    {
        using var shellScope = services.CreateScope();
        var (shell, failure) = await MountCheckoutAsync(services, shellScope, 1400, 900);
        if (shell is null)
        {
            return failure;
        }
        try
        {
            var composer = shell.Composer;
            var synthetic = SyntheticDistinctAccounts();
            composer.Initialize(6208m, [synthetic.Cup, synthetic.Usd, synthetic.Eur], synthetic.Rates,
                synthetic.Accounts, false);
            var first = composer.AddLine(PaymentLineMethod.Transfer);
            var second = composer.AddLine(PaymentLineMethod.Transfer);
            await SettleLayoutAsync(shell);

            if (!TypeAmount(RealizedLines(shell.Body)[2], "500"))
            {
                return "cannot type 500 on the second transfer";
            }
            await SettleLayoutAsync(shell);
            if (!TypeAmount(RealizedLines(shell.Body)[1], "5708"))
            {
                return "cannot type 5708 on the first transfer";
            }
            await SettleLayoutAsync(shell);
            var drawn = ExpectAllTransfersDrawn(shell, "valid split by text");
            if (drawn is not null)
            {
                return drawn;
            }

            // Exceeding the total by text.
            if (!TypeAmount(RealizedLines(shell.Body)[1], "6208"))
            {
                return "cannot type 6208 on the first transfer";
            }
            await SettleLayoutAsync(shell);
            if (first.Error.Length == 0 || second.Error.Length == 0)
            {
                return "exceeding the cap by text did not flag both transfer lines";
            }
            if (first.Qr is not null || second.Qr is not null)
            {
                return "exceeding the cap by text left a QR on a line in error "
                    + $"(first {(first.Qr is null ? "none" : "drawn")}, second {(second.Qr is null ? "none" : "drawn")})";
            }

            // And back: the amount corrected, both errors go, both QRs come back.
            if (!TypeAmount(RealizedLines(shell.Body)[1], "5708"))
            {
                return "cannot retype 5708 on the first transfer";
            }
            await SettleLayoutAsync(shell);
            return ExpectAllTransfersDrawn(shell, "cap restored by text");
        }
        finally
        {
            await shell.CloseAsync();
        }
    }

    private static async Task AddComboSelectionChecksAsync(Func<string, Func<Task<string?>>, Task> checkAsync)
    {
        await checkAsync(
            "combos.edit-shows-the-stored-choice-plain",
            () => ComboShowsStoredChoiceAsync(searchable: false));
        await checkAsync(
            "combos.edit-shows-the-stored-choice-searchable",
            () => ComboShowsStoredChoiceAsync(searchable: true));
    }

    // A FormComboBox's SelectedValue must be what the control shows, whichever
    // way round the value and its rows landed.
    private static async Task<string?> ComboShowsStoredChoiceAsync(bool searchable)
    {
        var ids = new[] { Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid() };

        var scenes = new (string Setup, Func<FormComboBox, Task> Run)[]
        {
            ("list then selection", async c =>
            {
                c.ItemsSource = ComboOptions(ids);
                c.SelectedValue = ids[1];
            }),
            ("selection then list", async c =>
            {
                c.SelectedValue = ids[1];
                c.ItemsSource = ComboOptions(ids);
            }),
            ("selection is another instance of the same row", async c =>
            {
                // The shell's reloads re-derive the view models, so what the
                // combo gets bound is an equal-by-value row rather than the
                // instance the list holds.
                c.ItemsSource = ComboOptions(ids);
                c.SelectedValue = ids[1];
                c.SelectedItem = new ComboOption(ids[1], ComboOptions(ids)[1].Label);
            }),
            ("selection by value, list filled afterwards", async c =>
            {
                // The bound collection is filled only after the value is set:
                // the selection has to wait for its row.
                var live = new ObservableCollection<ComboOption>();
                c.ItemsSource = live;
                c.SelectedValue = ids[1];
                foreach (var option in ComboOptions(ids))
                {
                    live.Add(option);
                }
            }),
            ("selection by value, list assigned afterwards", async c =>
            {
                c.SelectedValue = ids[1];
                c.ItemsSource = ComboOptions(ids);
            }),
            ("list replaced by reloaded rows", async c =>
            {
                // A reload empties the bound list and refills it with rows
                // carrying the same identity but new instances.
                var live = new ObservableCollection<ComboOption>(ComboOptions(ids));
                c.ItemsSource = live;
                c.SelectedValue = ids[1];
                var reloaded = ComboOptions(ids);
                live.Clear();
                foreach (var view in reloaded)
                {
                    live.Add(view);
                }
                c.SelectedValue = ids[1];
            }),
        };
        var failures = new List<string>();
        foreach (var (name, setup) in scenes)
        {
            // Off-screen rather than hidden: a hidden window never realizes the
            // control, and a control that has never realized cannot be told apart
            // from a broken one.
            var window = new Window { Content = new FormComboBox
            {
                Label = "Combo",
                IsSearchable = searchable,
                DisplayMemberPath = nameof(ComboOption.Label),
                SelectedValuePath = nameof(ComboOption.Id),
            } };
            try
            {
                window.AppWindow.Move(new Windows.Graphics.PointInt32(-8000, -8000));
                window.Activate();
                var control = (FormComboBox)window.Content;
                if (!await WaitUntilAsync(() => control.XamlRoot is not null, 2))
                {
                    failures.Add($"{name}: never laid out");
                    continue;
                }

                try
                {
                    await setup(control);
                }
                catch (Exception setupFailure)
                {
                    failures.Add($"{name}: threw {setupFailure.GetType().Name} at {setupFailure.StackTrace}");
                    continue;
                }

                string shown = "";
                if (!await WaitUntilAsync(() =>
                    {
                        shown = ComboVisibleText(control, searchable);
                        return string.Equals(shown, "Beta", StringComparison.Ordinal);
                    }, 2))
                {
                    failures.Add($"{name}: shows '{shown}' instead of 'Beta' "
                        + $"(control item {(control.SelectedItem as ComboOption)?.Label ?? control.SelectedItem?.ToString() ?? "null"}, "
                        + $"value {control.SelectedValue ?? "null"}, inner index "
                        + $"{FindDescendant<Microsoft.UI.Xaml.Controls.ComboBox>(control)?.SelectedIndex})");
                }
            }
            finally
            {
                window.Close();
            }
        }
        return failures.Count == 0 ? null : string.Join("; ", failures);
    }

    private static string ComboVisibleText(FormComboBox control, bool searchable)
    {
        if (searchable)
        {
            return FindDescendant<AutoSuggestBox>(control)?.Text ?? "";
        }
        var inner = FindDescendant<Microsoft.UI.Xaml.Controls.ComboBox>(control);
        var box = inner?.SelectionBoxItem;
        return box switch
        {
            string text => text,
            ComboOption option => option.Label,
            _ => "",
        };
    }
}

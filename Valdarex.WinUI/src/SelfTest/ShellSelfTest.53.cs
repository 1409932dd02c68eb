/*
 * Two self-test checks that mount the checkout view, drive its payment composer through the same
 * bindings the UI uses, and read back the realized controls. Each returns null on success or a
 * message naming the first failed expectation. Both follow the same sequence: mount in a fresh
 * scope, initialize the composer with synthetic currencies and a 6208 base total, settle layout
 * after every mutation, then close the checkout in a finally. One check covers adding a cash line,
 * picking USD, the equivalent text and removal; the other checks that two transfer lines show
 * distinct QR cards.
 */
using System.Globalization;
using Valdarex.Catalog.Entities;
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Shell;
using Valdarex.Ui.Core.Views.POS;
using Valdarex.WinUI.Controls;
using Valdarex.WinUI.Navigation;
using Valdarex.WinUI.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.SelfTest;

public static partial class ShellSelfTest
{
    /// <summary>
    /// Every mutation is followed by SettleLayoutAsync because line controls are realized or torn
    /// down only on later render ticks, so reading them earlier would see stale controls.
    /// </summary>
    public static async Task<string?> RunAsync(IServiceProvider services)
    {
        using var scope = services.CreateScope();

        // A null checkout means mounting failed, and mountFailure carries the reason that is
        // returned as the test result.
        var (checkout, mountFailure) = await MountCheckoutAsync(services, scope, 900, 900);
        if (checkout is null)
        {
            return mountFailure;
        }

        // The finally closes the checkout on every early return as well as on success.
        try
        {
            var composer = checkout.Composer;
            // The 240 passed here is the USD rate that the equivalent-text and amount checks below
            // rely on.
            var synthetic = SyntheticCurrencies(240m, false, true);
            // The composer starts with a single base line holding the whole 6208, which is why one
            // added line should make two.
            composer.Initialize(
                6208m,
                new[] { synthetic.Cup, synthetic.Usd, synthetic.Eur },
                synthetic.Rates,
                synthetic.Accounts,
                false,
                null);

            await SettleLayoutAsync(checkout);
            // Add a cash line through the SAME binding the "Add payment" button uses.
            composer.AddPaymentCommand.Execute(composer.AddPaymentOptions.First(o => !o.IsTransfer));
            // The new line's selector view is realized by a lifecycle batch, which needs a
            // render tick of its own.
            await SettleLayoutAsync(checkout);

            // Index 0 is the base line and index 1 the added one, matching composer.Lines.
            var lines = RealizedLines(checkout.Body);
            if (lines.Count != 2)
            {
                return $"adding a cash line left {lines.Count} line control(s), expected 2";
            }
            var newLine = composer.Lines[1];
            var selector = ComboOf(lines[1].CurrencySelector);
            if (selector is null)
            {
                return "the added line's currency selector is not a FormComboBox";
            }
            // The selection is set on the control, not on the line model, so the CurrencyId check
            // below proves the binding carries the choice back to the model.
            selector.SelectedItem = newLine.CurrencyOptions.First(option => option.Currency == synthetic.Usd);

            // Let the menu close and the lifecycle batches run, so the rendered texts can be read.
            await SettleLayoutAsync(checkout);

            if (newLine.CurrencyId != synthetic.Usd.Id)
            {
                return $"picking USD in the selector left the line in {newLine.CurrencyCode}";
            }
            // 10 USD is 2,400 CUP at 240: driving the amount drives the equivalent's text.
            newLine.Amount = 10m;
            await SettleLayoutAsync(checkout);

            // Only substrings are checked, so the number formatting of the base amount does not
            // make the test depend on culture.
            var equivalent = newLine.EquivalentText;
            if (!equivalent.Contains("CUP", StringComparison.Ordinal) ||
                !equivalent.Contains("USD", StringComparison.Ordinal) ||
                !equivalent.Contains("240", StringComparison.Ordinal))
            {
                return $"the USD line's equivalent text is \"{equivalent}\": it should name the base amount, both codes and the rate 240";
            }
            // Comparing against the rendered texts proves the realized control shows the model's
            // string, not just that the model computed it.
            if (!FindTexts(lines[1]).Contains(equivalent))
            {
                return $"the realized USD line does not display its equivalent text \"{equivalent}\"";
            }
            // 10 USD is 2,400; the cash line keeps 3,808 CUP, no change and no remainder.
            if (composer.Lines[0].Amount != 3808 || composer.Change != 0 || composer.Remaining != 0)
            {
                return $"after 10 USD the base line is {composer.Lines[0].Amount} (expected 3808), " +
                       $"Change={composer.Change}, Remaining={composer.Remaining}";
            }

            // "×" is the "Remove payment" button: removing it removes its line.
            if (lines[1].RemoveControl is not Button { Command: { } removeCommand })
            {
                return "the added line's \"×\" button has no Command (its binding never resolved)";
            }
            // Executing the button's bound command follows the same path as a click.
            removeCommand.Execute(null);
            // Removing a line tears its realized control down on later lifecycle batches.
            await SettleLayoutAsync(checkout);
            if (composer.Lines.Count != 1)
            {
                return $"after \"×\" the composer still has {composer.Lines.Count} lines";
            }
            if (RealizedLines(checkout.Body).Count != 1)
            {
                return "after \"×\" the repeater still shows two line controls";
            }
            // Removing the 10 USD line returns its 2,400 CUP to the base line: 3808 + 2400 = 6208.
            if (composer.Lines[0].Amount != 6208)
            {
                return "after \"×\" the base line did not get its amount back";
            }
            return null;
        }
        finally
        {
            await checkout.CloseAsync();
        }
    }

    /// <summary>
    /// Checks that two transfer lines each get their own account and that each line's QR card shows
    /// that line's account, amount and image rather than the other's.
    /// </summary>
    private static async Task<string?> RunTransferQrCardsAsync(IServiceProvider services)
    {
        using var scope = services.CreateScope();

        var (checkout, mountFailure) = await MountCheckoutAsync(services, scope, 1400, 900);
        if (checkout is null)
        {
            return mountFailure;
        }

        try
        {
            var composer = checkout.Composer;
            var synthetic = SyntheticDistinctAccounts();
            composer.Initialize(
                6208m,
                new[] { synthetic.Cup, synthetic.Usd, synthetic.Eur },
                synthetic.Rates,
                synthetic.Accounts,
                false,
                null);

            // Lines are added directly through AddLine rather than the button command, since this
            // check is about the cards, not the add binding.
            var firstLine = composer.AddLine(PaymentLineMethod.Transfer);
            firstLine.Amount = 2000m;
            var secondLine = composer.AddLine(PaymentLineMethod.Transfer);
            secondLine.Amount = 1000m;
            await SettleLayoutAsync(checkout);

            // The remaining checks only make sense if the composer assigned two different
            // accounts.
            if (firstLine.Account is null || secondLine.Account is null ||
                firstLine.Account.Id == secondLine.Account.Id)
            {
                return "the two transfer lines do not use two different accounts";
            }

            // Three realized lines are expected: the base line, then the first and second
            // transfers at indexes 1 and 2.
            var lines = RealizedLines(checkout.Body);
            if (lines.Count != 3 ||
                lines[2].QrPart is not PaymentQrCard secondCard ||
                lines[1].QrPart is not PaymentQrCard firstCard)
            {
                return "the transfer lines have no PaymentQrCard to compare";
            }

            if (!IsShown(firstCard) || !IsShown(secondCard))
            {
                return "a QR card of the two transfers is not on screen";
            }
            if (!secondCard.AccountLine.Contains(secondLine.Account.AccountNumber, StringComparison.Ordinal))
            {
                return $"the second QR card says \"{secondCard.AccountLine}\", expected the second account {secondLine.Account.AccountNumber}";
            }
            if (!firstCard.AccountLine.Contains(firstLine.Account.AccountNumber, StringComparison.Ordinal))
            {
                return $"the first QR card says \"{firstCard.AccountLine}\", expected the first account {firstLine.Account.AccountNumber}";
            }
            // The amount is formatted as the card would show it, e.g. 1000 becomes "1,000.00"
            // under en-US.
            if (!secondCard.AccountLine.Contains(secondLine.Amount.ToString("N2", CultureInfo.CurrentCulture), StringComparison.Ordinal))
            {
                return $"the second QR card says \"{secondCard.AccountLine}\", expected its own amount {secondLine.Amount}";
            }
            // The substring checks alone could pass if one text named both accounts, so exact
            // equality of the two lines is ruled out too.
            if (secondCard.AccountLine == firstCard.AccountLine)
            {
                return "both QR cards carry the same account line";
            }
            if (firstLine.Qr is null || secondLine.Qr is null)
            {
                return "a transfer line has no QR image to compare";
            }
            // Reference identity is required: the two lines must hold different image objects, and
            // each card must draw its own line's instance.
            if (ReferenceEquals(firstLine.Qr, secondLine.Qr) ||
                !ReferenceEquals(secondCard.QrSource, secondLine.Qr) ||
                !ReferenceEquals(firstCard.QrSource, firstLine.Qr))
            {
                return "a QR card draws the image of the other line";
            }
            return null;
        }
        finally
        {
            await checkout.CloseAsync();
        }
    }
}

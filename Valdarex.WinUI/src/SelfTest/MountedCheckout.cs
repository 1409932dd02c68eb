using Valdarex.Catalog.Entities;
using Valdarex.POS.Entities;
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Shell;
using Valdarex.Ui.Core.Views.POS;
using Valdarex.WinUI.Controls;
using Valdarex.WinUI.Navigation;
using Valdarex.WinUI.Views;
using Microsoft.UI.Xaml;

namespace Valdarex.WinUI.SelfTest;

public static partial class ShellSelfTest
{
    /// <summary>
    /// The checkout drawer opened from the point of sale and mounted in a real
    /// <see cref="DrawerHost"/>: the POS page's window, the drawer's window and what it shows.
    /// <see cref="CloseAsync"/> closes it all again and empties the cart.
    /// </summary>
    private sealed record MountedCheckout(
        Window PageWindow,
        Window Window,
        ShellViewModel Shell,
        WinUiNavigationService Navigation,
        ICartService Cart,
        CheckoutDialogView View,
        CheckoutDialogViewModel ViewModel,
        PaymentComposer Body)
    {
        public PaymentComposerViewModel Composer => ViewModel.Composer;

        public PaymentSummary Summary => (PaymentSummary)View.FindName("Summary");

        public Task CloseAsync()
        {
            // Cancel asks the drawer to close, which takes it off the shell's stack.
            if (Shell.DrawerStack.Count > 0)
                ViewModel.CancelCommand.Execute(null);
            Window.Close();
            Navigation.ClearFrame();
            PageWindow.Close();
            Cart.Clear();
            return Task.CompletedTask;
        }
    }

    /// <summary>Currencies, their rates to the base and payment accounts, made without a database.</summary>
    private sealed record Synthetic(
        Currency Cup,
        Currency Usd,
        Currency Eur,
        IReadOnlyDictionary<Guid, decimal> Rates,
        IReadOnlyList<PaymentAccount> Accounts);
}

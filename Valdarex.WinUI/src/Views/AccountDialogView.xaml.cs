/*
 * The body of the "my account" drawer (AccountViewModel as DataContext): profile and language,
 * the password change and the PIN. Secrets are never bound: each box pushes its text into the
 * model as it changes.
 */
using Valdarex.Ui.Core.Views.Account;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.Views;

public sealed partial class AccountDialogView : UserControl
{
    public AccountDialogView()
    {
        InitializeComponent();
    }

    private AccountViewModel? ViewModel => DataContext as AccountViewModel;

    private void OnCurrentPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (ViewModel is { } viewModel) viewModel.CurrentPassword = CurrentPasswordBox.Password;
    }

    private void OnNewPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (ViewModel is { } viewModel) viewModel.NewPassword = NewPasswordBox.Password;
    }

    private void OnConfirmPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (ViewModel is { } viewModel) viewModel.ConfirmPassword = ConfirmPasswordBox.Password;
    }

    private void OnPinPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (ViewModel is { } viewModel) viewModel.PinCurrentPassword = PinPasswordBox.Password;
    }

    private void OnNewPinChanged(object sender, RoutedEventArgs e)
    {
        if (ViewModel is { } viewModel) viewModel.NewPin = NewPinBox.Password;
    }
}

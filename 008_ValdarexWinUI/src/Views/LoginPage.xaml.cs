/*
 * The sign-in screen inside LoginWindow: the device's accounts (password or PIN), the email and
 * password form, the language switch and the way to licence activation and the operator console.
 * The view model arrives as the navigation parameter and loads the accounts once it is shown.
 * Passwords are never bound: each box pushes its text into the model as it changes.
 */
using Valdarex.Ui.Core.Views.Login;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace Valdarex.WinUI.Views;

public sealed partial class LoginPage : Page
{
    public LoginPage()
    {
        InitializeComponent();
    }

    public LoginViewModel? ViewModel { get; private set; }

    /// <summary>The strip along the top of the page, which lies under the window's caption band.</summary>
    internal FrameworkElement TopBarElement => TopBar;

    /// <summary>The controls in the caption band that must stay clickable.</summary>
    internal FrameworkElement[] TopInteractive => [SpanishButton, EnglishButton];

    /// <summary>Keeps the top strip clear of the window's caption buttons.</summary>
    internal void ReserveTopRight(double inset)
    {
        TopBar.Margin = new Thickness(0, 0, inset, 0);
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        if (e.Parameter is not LoginViewModel viewModel)
        {
            return;
        }

        ViewModel = viewModel;
        DataContext = viewModel;
        Bindings.Update();
        await viewModel.InitializeAsync();
    }

    private void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (ViewModel is { } viewModel)
        {
            viewModel.Password = PasswordInput.Password;
        }
    }

    private void OnAccountClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: LoginAccountOption account })
        {
            AccountPasswordBox.Password = string.Empty;
            ViewModel?.SelectAccountCommand.Execute(account);
        }
    }

    private void OnAccountPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (ViewModel?.SelectedAccount is { } account)
        {
            account.Password = AccountPasswordBox.Password;
        }
    }

    private void OnAccountSignInClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel?.SelectedAccount is { } account)
        {
            ViewModel.SignInWithAccountCommand.Execute(account);
        }
    }
}

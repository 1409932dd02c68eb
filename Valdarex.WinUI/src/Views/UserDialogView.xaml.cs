/*
 * The body of the user drawer (UserDialogViewModel as DataContext): name, email, job title, the
 * first password, the PIN and the roles. The password is never bound: the box pushes its text into
 * the model as it changes.
 */
using Valdarex.Ui.Core.Views.Users;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.Views;

public sealed partial class UserDialogView : UserControl
{
    public UserDialogView()
    {
        InitializeComponent();
    }

    private void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is UserDialogViewModel viewModel)
        {
            viewModel.Password = PasswordInput.Password;
        }
    }
}

/*
 * The body of the recovery-code drawer (RecoveryCodeDialogViewModel as DataContext). The password
 * is never bound: the box pushes its text into the model as it changes.
 */
using Valdarex.Ui.Core.Views.Users;
using Valdarex.WinUI.Controls;
using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.Views;

public sealed partial class RecoveryCodeDialogView : UserControl
{
    public RecoveryCodeDialogView()
    {
        InitializeComponent();
        CurrentPasswordBox.RegisterPropertyChangedCallback(FormPasswordBox.PasswordProperty, (_, _) =>
        {
            if (DataContext is RecoveryCodeDialogViewModel viewModel) viewModel.CurrentPassword = CurrentPasswordBox.Password;
        });
    }
}

/*
 * The body of the register-fixed-expenses drawer (RegisterFixedExpensesDialogViewModel as DataContext): one line a pending fixed expense of the month, each with its amount, skip and stop-repeating.
 */
using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.Views;

public sealed partial class RegisterFixedExpensesDialogView : UserControl
{
    public RegisterFixedExpensesDialogView()
    {
        InitializeComponent();
    }
}

/*
 * Code-behind for a dialog body with two radio buttons, cash in and cash out.
 */
using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.Views;

public sealed partial class WithdrawCashDialogView : UserControl
{
    public WithdrawCashDialogView()
    {
        // Loads the markup; the named radio button fields are only set after this call.
        InitializeComponent();
    }
}

/*
 * Code-behind for a XAML user control whose constructor only loads the layout declared in markup.
 */
using Valdarex.Ui.Core.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.Views;

public sealed partial class PaymentAccountDialogView : UserControl
{
    public PaymentAccountDialogView()
    {
        this.InitializeComponent();
    }
}

/*
 * Minimal user control: the constructor loads its XAML-defined content and adds no other logic.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.Views;

public sealed partial class OrderPaymentDialogView : UserControl
{
    public OrderPaymentDialogView()
    {
        InitializeComponent();
    }
}

/*
 * Loads the composer's XAML and exposes its lines list and add-payment button as FrameworkElement
 * properties for outside code.
 */
using Valdarex.Ui.Core.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;

namespace Valdarex.WinUI.Controls;

public sealed partial class PaymentComposer : UserControl
{
    public PaymentComposer() => InitializeComponent();

    public FrameworkElement? LinesHost => LinesList;
    public FrameworkElement? AddButton => AddPaymentButton;
}

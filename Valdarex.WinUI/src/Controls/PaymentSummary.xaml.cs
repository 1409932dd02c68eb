using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.Controls;

/// <summary>Reference-only money summary. No item names, VAT, till accounting, or shop-book lines.</summary>
public sealed partial class PaymentSummary : UserControl
{
    public PaymentSummary() => InitializeComponent();
}

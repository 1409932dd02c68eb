using Microsoft.UI.Xaml;

namespace Valdarex.WinUI.Controls;

/// <summary>
/// The whole-checkout payments editor: every payment becomes one <see cref="PaymentMethodLine"/> stacked
/// in <see cref="LinesHost"/>, with an <see cref="AddButton"/> that appends the next one.
/// </summary>
public sealed partial class PaymentComposer
{
    /// <summary>Creates the view from the XAML definition payload.</summary>
    public PaymentComposer() => InitializeComponent();

    /// <summary>Where the composer's payment lines render.</summary>
    public FrameworkElement LinesHost => LinesList;

    /// <summary>The add-a-payment button.</summary>
    public FrameworkElement AddButton => AddPaymentButton;
}

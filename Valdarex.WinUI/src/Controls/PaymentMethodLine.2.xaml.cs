/*
 * Code-behind for one payment line: it loads the XAML, keeps the method selector matched to the
 * DataContext's Method value, and exposes the named parts as FrameworkElement properties.
 */
using Valdarex.Ui.Core.Controls;
using Valdarex.WinUI.Localization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;

namespace Valdarex.WinUI.Controls;

public sealed partial class PaymentMethodLine : UserControl
{
    public PaymentMethodLine()
    {
        InitializeComponent();
        // Once the selector settles, bring its drawn value back in step with
        // the line's Method property.
        MethodBox.SelectionSettled += (_, _) => SyncMethodSegment();
    }

    private void SyncMethodSegment()
    {
        // Reads Method by reflection, so any DataContext type with that property works; a null
        // DataContext or a missing property yields null, and the selection is left alone.
        var vm = DataContext?.GetType().GetProperty("Method")?.GetValue(DataContext);
        if (vm is { } v && !Equals(MethodBox.SelectedItem, v))
        {
            // Assigns only when the values differ, which skips a redundant selection set.
            MethodBox.SelectedItem = v;
        }
    }

    public FrameworkElement? MethodSelector => MethodBox;
    public FrameworkElement? CurrencySelector => CurrencyBox;
    public FrameworkElement? AmountField => AmountBox;
    public FrameworkElement? AccountSelector => AccountBox;
    public FrameworkElement? RemoveControl => RemoveButton;
    public FrameworkElement? DetailSection => DetailPart;
    public FrameworkElement? QrPart => QrCard;
    public FrameworkElement? Card => LineCard;
}

/*
 * Code-behind for the bill counter view, exposing one bool dependency property whose change
 * callback switches which named XAML elements are visible. Setting it from XAML or from code
 * reruns that visibility switch.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Valdarex.Ui.Core.Views.BillCounter;

namespace Valdarex.WinUI.Views;

public sealed partial class BillCounterView : UserControl
{
    public BillCounterView()
    {
        this.InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    /// <summary>
    /// The bill-counter drawer hands this view its BillCounterViewModel; the shift drawers hand it
    /// their AmountBillCounter, whose Counter is the view model the rows and totals bind to (the
    /// drawer's button opens it, which loads the configured bill values once).
    /// </summary>
    private void OnDataContextChanged(FrameworkElement sender, DataContextChangedEventArgs args)
    {
        CounterPanel.DataContext = args.NewValue is AmountBillCounter amount ? amount.Counter : args.NewValue;
    }

    public bool IsEmbedded
    {
        get => (bool)GetValue(IsEmbeddedProperty);
        set => SetValue(IsEmbeddedProperty, value);
    }

    private void ApplyEmbedded()
    {
        var embedded = IsEmbedded;
        // Embedded mode hides the hint and the action row and shows the
        // single embedded clear button instead.
        HintText.Visibility = embedded ? Visibility.Collapsed : Visibility.Visible;
        ActionsRow.Visibility = embedded ? Visibility.Collapsed : Visibility.Visible;
        EmbeddedClearButton.Visibility = embedded ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The default of false matches the XAML layout, where the clear button starts collapsed, so
    /// the view looks right before any callback has run.
    /// </summary>
    public static readonly DependencyProperty IsEmbeddedProperty =
        DependencyProperty.Register(nameof(IsEmbedded), typeof(bool), typeof(BillCounterView),
            new PropertyMetadata(false, (d, _) => ((BillCounterView)d).ApplyEmbedded()));

}

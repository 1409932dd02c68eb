/*
 * Keeps one payment line view in step with the PaymentLine in its DataContext. Follow moves a
 * single PropertyChanged subscription between lines as the context changes, drops it on unload and
 * restores it on load. The method pill labels come from a converter that reads the followed line's
 * transfer label, so they are refreshed whenever that line or its label changes. The account
 * button builds its flyout from the followed line on each click.
 */
using Valdarex.Ui.Core.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;

namespace Valdarex.WinUI.Controls;

/// <summary>
/// One payment line of the sale composer as a WinUI <see cref="UserControl"/>: the method segmented
/// selector (with the transfer pill following the line's transfer-method label), the amount field with
/// its error banner and equivalent text, the currency selector, the account picker, the remove button
/// and the QR card. The line's <see cref="Valdarex.Ui.Core.Controls.PaymentLine"/> instance is the
/// <see cref="FrameworkElement.DataContext"/>.
/// </summary>
public sealed partial class PaymentMethodLine
{
    private PaymentLine? _line;

    /// <summary>Creates the line view from the XAML definition payload and wires its per-line binding.</summary>
    public PaymentMethodLine()
    {
        InitializeComponent();
        // The delegate reads _line at conversion time instead of capturing one line, so the
        // transfer pill always reflects whichever line is currently followed.
        MethodBox.ItemLabelConverter = new PaymentLineMethodLabelConverter
        {
            TransferLabel = () => _line?.TransferLabel,
        };
        // Once the selector settles, its selection is set back to the line's method if the two
        // differ, so the shown segment tracks the model.
        MethodBox.SelectionSettled += (_, _) => SyncMethodSegment();
        DataContextChanged += (_, _) => Follow(DataContext as PaymentLine);
        Unloaded += (_, _) => Follow(null);

        // An unload detaches the line, so it is re-attached on the next load.
        Loaded += (_, _) => Follow(DataContext as PaymentLine);
    }

    /// <summary>
    /// Binds to <paramref name="line"/>'s notifications, detaching from the previous line.
    /// Binding the same instance again is a no-op.
    /// </summary>
    private void Follow(PaymentLine? line)
    {
        // Following the same instance again returns early, so no second subscription is added.
        // This happens when Loaded fires after a DataContext change already followed that line.
        if (ReferenceEquals(line, _line))
        {
            return;
        }

        if (_line is not null)
        {
            _line.PropertyChanged -= Line_PropertyChanged;
        }

        _line = line;
        if (_line is not null)
        {
            _line.PropertyChanged += Line_PropertyChanged;
        }

        // The transfer pill's content comes from the converter; refresh it for the newly bound line.
        MethodBox.RefreshLabels();
    }

    private void Line_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // The transfer pill's content comes from the converter; refresh it so a newly loaded
        // transfer-method label refreshes open lines.
        if (e.PropertyName == nameof(PaymentLine.TransferLabel))
        {
            MethodBox.RefreshLabels();
        }
    }

    private void SyncMethodSegment()
    {
        var method = _line?.Method;
        // With no followed line nothing changes, and a segment that already matches the method is
        // not reassigned.
        if (method is not null && !Equals(MethodBox.SelectedItem, method))
        {
            MethodBox.SelectedItem = method;
        }
    }

    /// <summary>
    /// The account override: a flyout of the line's account options, the current account checked;
    /// a choice sets the line's selected account option.
    /// </summary>
    private void AccountBox_Click(object sender, RoutedEventArgs e)
    {
        if (_line is null)
        {
            return;
        }

        // A new flyout is built on every click, so its options and checked item reflect the line's
        // state at that moment.
        MenuFlyout flyout = new();
        foreach (PaymentAccountOption option in _line.AccountOptions)
        {
            RadioMenuFlyoutItem item = new()
            {
                Text = option.Label,
                GroupName = "PaymentAccount",
                IsChecked = option.Account.Id == _line.Account?.Id,
                IsEnabled = option.IsEnabled,
            };
            PaymentAccountOption chosen = option;
            // The handler sets the chosen option on the line followed at click time, and does
            // nothing if the view has been detached since.
            item.Click += (_, _) =>
            {
                if (_line is not null)
                {
                    _line.SelectedAccountOption = chosen;
                }
            };
            flyout.Items.Add(item);
        }

        // The flyout opens from the method row, aligned to its bottom right edge, not from the
        // clicked button.
        flyout.ShowAt(MethodRow, new FlyoutShowOptions { Placement = FlyoutPlacementMode.BottomEdgeAlignedRight });
    }

    /// <summary>The method segmented selector.</summary>
    public FrameworkElement MethodSelector => MethodBox;

    /// <summary>The currency selector.</summary>
    public FrameworkElement CurrencySelector => CurrencyBox;

    /// <summary>The amount field.</summary>
    public FrameworkElement AmountField => AmountBox;

    /// <summary>The account picker button.</summary>
    public FrameworkElement AccountSelector => AccountBox;

    /// <summary>The removal control.</summary>
    public FrameworkElement RemoveControl => RemoveButton;

    /// <summary>The line's editing surface.</summary>
    public FrameworkElement DetailSection => DetailPart;

    /// <summary>The line's QR card.</summary>
    public FrameworkElement QrPart => QrCard;

    /// <summary>The line's card.</summary>
    public FrameworkElement Card => LineCard;
}

using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;

namespace Valdarex.WinUI.Controls;

/// <summary>
/// A design-system segmented selector: a strip of mutually-exclusive
/// <see cref="ToggleButton"/> segments that share an equal share of the width.
///
/// Items bind in through <see cref="ItemsSource"/>; the strip builds one segment per item, labels it through
/// <see cref="ItemLabelConverter"/> (the item's <c>ToString()</c> when unset), and keeps the segment that equals
/// <see cref="SelectedItem"/> checked. <see cref="SelectionSettled"/> is the hook a page uses to react once a
/// tap has committed.
/// </summary>
public sealed partial class SegmentedSelector
{
    /// <summary>Guards the two-way plumbing so a rebuild and a user tap cannot recurse into each other.</summary>
    private bool _syncing;

    /// <summary>Wires the strip; the actual segmentation happens when a source turns up.</summary>
    public SegmentedSelector() => InitializeComponent();

    /// <summary>The items the strip is built from. The strip re-segments whenever this changes.</summary>
    public System.Collections.IEnumerable? ItemsSource
    {
        get => (System.Collections.IEnumerable?)GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    public static readonly DependencyProperty ItemsSourceProperty =
        DependencyProperty.Register(nameof(ItemsSource), typeof(System.Collections.IEnumerable),
            typeof(SegmentedSelector), new PropertyMetadata(null, (d, _) => ((SegmentedSelector)d).Rebuild()));

    /// <summary>The item being shown. Two-way: tapping a segment writes it back through the binding.</summary>
    public object? SelectedItem
    {
        get => GetValue(SelectedItemProperty);
        set => SetValue(SelectedItemProperty, value);
    }

    public static readonly DependencyProperty SelectedItemProperty =
        DependencyProperty.Register(nameof(SelectedItem), typeof(object),
            typeof(SegmentedSelector), new PropertyMetadata(null, (d, _) => ((SegmentedSelector)d).UpdateChecked()));

    /// <summary>Turns an item into its displayed label. Optional; when unset the item's <c>ToString()</c> is the label.</summary>
    public IValueConverter? ItemLabelConverter
    {
        get => (IValueConverter?)GetValue(ItemLabelConverterProperty);
        set => SetValue(ItemLabelConverterProperty, value);
    }

    public static readonly DependencyProperty ItemLabelConverterProperty =
        DependencyProperty.Register(nameof(ItemLabelConverter), typeof(IValueConverter),
            typeof(SegmentedSelector), new PropertyMetadata(null, (d, _) => ((SegmentedSelector)d).Rebuild()));

    /// <summary>The segments in display order.</summary>
    public IReadOnlyList<ToggleButton> Segments => Host.Children.OfType<ToggleButton>().ToList();

    /// <summary>The display label for one item.</summary>
    private string LabelOf(object item)
        => ItemLabelConverter?.Convert(item, typeof(string), null, string.Empty) as string
           ?? item.ToString() ?? string.Empty;

    /// <summary>Re-reads each segment's label through <see cref="ItemLabelConverter"/>, for labels that change while the items stay.</summary>
    public void RefreshLabels()
    {
        foreach (var segment in Host.Children.OfType<ToggleButton>())
            segment.Content = LabelOf(segment.Tag);
    }

    /// <summary>Builds one equal-width segment per item.</summary>
    private void Rebuild()
    {
        Host.Children.Clear();
        Host.ColumnDefinitions.Clear();

        if (ItemsSource is null) return;

        var style = (Style)Application.Current.Resources["CategoryChipToggleStyle"];

        var items = 0;
        foreach (var item in ItemsSource.Cast<object>())
        {
            Host.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var segment = new ToggleButton
            {
                Style = style,
                Content = LabelOf(item),
                // The item itself, so checked-ness compares against SelectedItem directly.
                Tag = item,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(items == 0 ? 0 : 8, 0, 0, 0),
                Padding = new Thickness(8, 0, 8, 0)
            };
            // The height comes from the theme's ButtonHeightNormal token.
            segment.SetValue(FrameworkElement.HeightProperty, Application.Current.Resources["ButtonHeightNormal"]);
            segment.Checked += Segment_Checked;
            segment.Unchecked += Segment_Unchecked;
            Grid.SetColumn(segment, items++);
            Host.Children.Add(segment);
        }

        UpdateChecked();
    }

    /// <summary>Mirrors <see cref="SelectedItem"/> onto the segment carrying it.</summary>
    private void UpdateChecked()
    {
        // Sync immediately so the active segment moves with the tap.
        Apply();

        // Then once more on the next dispatcher turn, so the checked state still holds after anything the
        // tap itself settles afterwards.
        DispatcherQueue?.TryEnqueue(Apply);
    }

    private void Apply()
    {
        _syncing = true;

        try
        {

            foreach (var segment in Host.Children.OfType<ToggleButton>())
            {
                var active = Equals(segment.Tag, SelectedItem);

                segment.IsChecked = active;

                // Reassert against the settled-visual cleanup that can leave a Button/ToggleButton in an
                // unchecked presentation state even though the property is set.
                VisualStateManager.GoToState(segment, active ? "Checked" : "Unchecked", false);
            }
        }
        finally
        {
            _syncing = false;
        }
    }

    /// <summary>
    /// Raised once a tap has finished propagating: the <see cref="SelectedItem"/> binding has delivered it, so
    /// any visibility switch driven off the same tap is safe.
    /// </summary>
    public event EventHandler? SelectionSettled;

    private void Segment_Checked(object sender, RoutedEventArgs e)
    {
        if (_syncing) return;

        var segment = sender as ToggleButton;

        if (segment is null || segment.Tag is null) return;

        SelectedItem = segment.Tag;

        // Deferred so it lands after the binding above has committed the selection, not in the middle of the
        // delivery that assignment kicks off.
        DispatcherQueue?.TryEnqueue(() => SelectionSettled?.Invoke(this, EventArgs.Empty));
    }

    private void Segment_Unchecked(object sender, RoutedEventArgs e)
    {
        if (_syncing) return;

        var segment = sender as ToggleButton;

        // Tapping the active segment would toggle it off; keep the selected segment checked.
        if (segment is not null && Equals(segment.Tag, SelectedItem))
        {
            segment.IsChecked = true;
        }
    }
}

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;


namespace Valdarex.WinUI.Responsive;


/// <summary>
/// A panel that lays its cards out in rows decided by width alone, so no page hard‑codes a
/// column count. The row split comes from <see cref="CardRowLayout"/>, and <c>Star</c> is a
/// card's share of its row: 2 makes a card twice as wide as one with 1.
/// </summary>
public sealed class ReflowPanel : Panel
{
    public static readonly DependencyProperty StarProperty = DependencyProperty.RegisterAttached(
        "Star", typeof(double), typeof(ReflowPanel),
        new PropertyMetadata(1.0, OnChildPropertyChanged));

    public static readonly DependencyProperty MinCardWidthProperty = DependencyProperty.RegisterAttached(
        "MinCardWidth", typeof(double), typeof(ReflowPanel),
        new PropertyMetadata(0.0, OnChildPropertyChanged));

    public static readonly DependencyProperty AloneWhenSplitProperty = DependencyProperty.RegisterAttached(
        "AloneWhenSplit", typeof(bool), typeof(ReflowPanel),
        new PropertyMetadata(false, OnChildPropertyChanged));

    public static readonly DependencyProperty BalancedProperty = DependencyProperty.Register(
        nameof(Balanced), typeof(bool), typeof(ReflowPanel),
        new PropertyMetadata(false, OnPanelPropertyChanged));

    public static readonly DependencyProperty ColumnSpacingProperty = DependencyProperty.Register(
        nameof(ColumnSpacing), typeof(double), typeof(ReflowPanel),
        new PropertyMetadata(0.0, OnPanelPropertyChanged));

    public static readonly DependencyProperty RowSpacingProperty = DependencyProperty.Register(
        nameof(RowSpacing), typeof(double), typeof(ReflowPanel),
        new PropertyMetadata(0.0, OnPanelPropertyChanged));


    public static double GetStar(DependencyObject element)                   => (double)element.GetValue(StarProperty);
    public static void SetStar(DependencyObject element, double value)       => element.SetValue(StarProperty, value);
    public static double GetMinCardWidth(DependencyObject element)           => (double)element.GetValue(MinCardWidthProperty);
    public static void SetMinCardWidth(DependencyObject element, double value) => element.SetValue(MinCardWidthProperty, value);
    public static bool GetAloneWhenSplit(DependencyObject element)           => (bool)element.GetValue(AloneWhenSplitProperty);
    public static void SetAloneWhenSplit(DependencyObject element, bool value) => element.SetValue(AloneWhenSplitProperty, value);

    public bool Balanced { get => (bool)GetValue(BalancedProperty); set => SetValue(BalancedProperty, value); }

    public double ColumnSpacing { get => (double)GetValue(ColumnSpacingProperty); set => SetValue(ColumnSpacingProperty, value); }

    public double RowSpacing { get => (double)GetValue(RowSpacingProperty); set => SetValue(RowSpacingProperty, value); }
    /// <summary>
    /// How many cards each row holds at the current width, so tests can assert the layout
    /// decisions rather than infer them from pixel positions.
    /// </summary>
    internal IReadOnlyList<int> CurrentRows => _rows;

    /// <summary>Visible children, for the layout tests.</summary>
    internal IReadOnlyList<UIElement> VisibleChildren => Visible();

    private int[] _rows = Array.Empty<int>();

    // Any child changing a Reflow attached property must re-flow this panel — the row split
    // is computed here, so a bare InvalidateMeasure on the child would leave the panel stale.
    private static void OnChildPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => (VisualParent(d) as ReflowPanel)?.InvalidateMeasure();

    private static void OnPanelPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((ReflowPanel)d).InvalidateMeasure();

    private static DependencyObject? VisualParent(DependencyObject d)
        => Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(d);

    private List<UIElement> Visible()
        => Children.Where(c => c.Visibility == Visibility.Visible).ToList();

    protected override Size MeasureOverride(Size availableSize)
    {
        var items = Visible();
        if (items.Count == 0)
        {
            _rows = Array.Empty<int>();
            return new Size(0, 0);
        }

        var stars = items.Select(GetStar).ToArray();

        double width = availableSize.Width;

        if (double.IsInfinity(width))
        {
            // Unconstrained (e.g. inside a horizontal ScrollViewer): one row, each card at
            // its preferred width. There is no viewport to split.
            _rows = new[] { items.Count };
            double w = 0, h = 0;
            foreach (var item in items)
            {
                item.Measure(new Size(double.PositiveInfinity, availableSize.Height));
                w += item.DesiredSize.Width;
                h = Math.Max(h, item.DesiredSize.Height);
            }
            return new Size(w + ColumnSpacing * (items.Count - 1), h);
        }

        _rows = CardRowLayout.RowsFor(
            width,
            ColumnSpacing,
            stars,
            items.Select(GetMinCardWidth).ToArray(),
            _rows.Length == 0 ? null : _rows,
            items.Select(GetAloneWhenSplit).ToArray(),
            Balanced);

        double height = 0;
        int index = 0;
        for (int r = 0; r < _rows.Length; r++)
        {
            double[] widths = CardRowLayout.WidthsFor(width, ColumnSpacing, stars, index, _rows[r]);
            double rowHeight = 0;

            for (int i = 0; i < _rows[r]; i++)
            {
                items[index + i].Measure(new Size(widths[i], double.PositiveInfinity));
                rowHeight = Math.Max(rowHeight, items[index + i].DesiredSize.Height);
            }

            height += rowHeight + (r > 0 ? RowSpacing : 0);
            index += _rows[r];
        }

        return new Size(width, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var items = Visible();
        if (items.Count == 0)
        {
            return finalSize;
        }

        var stars = items.Select(GetStar).ToArray();

        // Reuse the measured rows while they still cover every visible child; otherwise fall
        // back to a single row.
        int[] rows = _rows.Sum() == items.Count ? _rows : new[] { items.Count };

        if (double.IsInfinity(finalSize.Width))
        {
            return finalSize;
        }

        double y = 0;
        int index = 0;
        for (int r = 0; r < rows.Length; r++)
        {
            double[] widths = CardRowLayout.WidthsFor(finalSize.Width, ColumnSpacing, stars, index, rows[r]);
            double rowHeight = 0;
            for (int i = 0; i < rows[r]; i++)
            {
                rowHeight = Math.Max(rowHeight, items[index + i].DesiredSize.Height);
            }

            double x = 0;
            for (int i = 0; i < rows[r]; i++)
            {
                items[index + i].Arrange(new Rect(x, y, widths[i], rowHeight));
                x += widths[i] + ColumnSpacing;
            }

            y += rowHeight + RowSpacing;
            index += rows[r];
        }

        return finalSize;
    }
}

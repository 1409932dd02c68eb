/*
 * Hosts any UIElement, given as the XAML content through Strip, inside a horizontal ScrollViewer
 * and shows left and right edge markers while content lies beyond the viewport on that side. The
 * markers are recomputed from the scroll offset whenever the host or scroller resizes or the view
 * changes. The chevron buttons and the mouse wheel scroll the strip. Left and right arrow keys
 * move focus rather than scroll.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;

namespace Valdarex.WinUI.Controls;

[ContentProperty(Name = "Strip")]
public sealed partial class TabStrip : UserControl
{
    /// <summary>
    /// Offsets within one pixel of an end count as being at that end, so a fractional leftover
    /// offset shows no edge marker.
    /// </summary>
    const double Epsilon = 1;

    public TabStrip()
    {
        InitializeComponent();
        StripHost.SizeChanged += (_, _) => UpdateEdges();
    }

    public static readonly DependencyProperty StripProperty =
        DependencyProperty.Register(nameof(Strip), typeof(UIElement), typeof(TabStrip),
            new PropertyMetadata(null, (d, e) => ((TabStrip)d).StripHost.Content = e.NewValue));
    public UIElement Strip
    {
        get => (UIElement)GetValue(StripProperty);
        set => SetValue(StripProperty, value);
    }

    public bool HasMoreBefore => Scroller.HorizontalOffset > Epsilon;
    public bool HasMoreAfter => Scroller.ScrollableWidth - Scroller.HorizontalOffset > Epsilon;
    public bool Overflows => Scroller.ScrollableWidth > Epsilon;

    /// <summary>
    /// The target offset is clamped to the range 0 to ScrollableWidth, so overshooting stops at the
    /// end. For example, offset 50 with delta -120 goes to 0. The jump is not animated.
    /// </summary>
    public void ScrollBy(double delta)
        => Scroller.ChangeView(Math.Clamp(Scroller.HorizontalOffset + delta, 0, Scroller.ScrollableWidth), null, null, disableAnimation: true);

    internal Button LeftChevron => LeftButton;
    internal Button RightChevron => RightButton;
    internal bool LeftEdgeShown => LeftEdge.Visibility == Visibility.Visible;
    internal bool RightEdgeShown => RightEdge.Visibility == Visibility.Visible;

    void UpdateEdges()
    {
        LeftEdge.Visibility = HasMoreBefore ? Visibility.Visible : Visibility.Collapsed;
        RightEdge.Visibility = HasMoreAfter ? Visibility.Visible : Visibility.Collapsed;
    }

    void Scroller_ViewChanged(object? sender, ScrollViewerViewChangedEventArgs e) => UpdateEdges();
    void Scroller_SizeChanged(object sender, SizeChangedEventArgs e) => UpdateEdges();

    /// <summary>
    /// The step is the larger of 120 and 60% of the viewport: a 150-wide viewport gives 90, so 120
    /// is used, and a 400-wide one gives 240.
    /// </summary>
    void Left_Click(object sender, RoutedEventArgs e)
        => ScrollBy(-Math.Max(120, Scroller.ViewportWidth * 0.6));

    void Right_Click(object sender, RoutedEventArgs e)
        => ScrollBy(Math.Max(120, Scroller.ViewportWidth * 0.6));

    void Scroller_PointerWheelChanged(object sender, PointerRoutedEventArgs e)
    {
        // When nothing overflows, the event stays unhandled so it can reach ancestors.
        if (!Overflows)
            return;
        var props = e.GetCurrentPoint(Scroller).Properties;
        // A vertical wheel's delta is negated, so turning down (negative delta) moves right; a
        // horizontal wheel's delta is used as is.
        var delta = props.IsHorizontalMouseWheel ? props.MouseWheelDelta : -props.MouseWheelDelta;
        Scroller.ChangeView(Math.Clamp(Scroller.HorizontalOffset + delta, 0, Scroller.ScrollableWidth), null, null, disableAnimation: false);
        e.Handled = true;
    }

    void Scroller_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != Windows.System.VirtualKey.Left && e.Key != Windows.System.VirtualKey.Right)
            return;
        // The key is marked handled only when focus actually moved, so at the first or last item
        // it keeps routing.
        if (FocusManager.TryMoveFocus(e.Key == Windows.System.VirtualKey.Left ? FocusNavigationDirection.Left : FocusNavigationDirection.Right))
            e.Handled = true;
    }
}

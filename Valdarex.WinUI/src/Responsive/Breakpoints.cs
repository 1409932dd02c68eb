/*
 * Sorts a width in device-independent pixels (DIPs) into compact, medium or wide, holds size
 * limits that the drawer layout also reads, and converts DIPs to pixels. ButtonWrapPanel measures
 * and arranges with the same row-breaking rule, so arrange relies on the desired sizes that
 * measure stored.
 */
using System;
using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.Responsive;

public static class Breakpoints
{
    public const double CompactThreshold = 900;

    public const double WideThreshold = 1300;

    public const double MinimumWindowWidth = 800;

    public const double MinimumWindowHeight = 600;

    public const double PageMinimumBesideDrawer = 560;

    public const double DrawerOverlayHysteresis = 16;

    public const double MinimumPageStripBesideOverlay = 48;

    /// <summary>
    /// Upper bounds are exclusive: 899.9 is Compact, 900 is Medium and 1300 is Wide.
    /// </summary>
    public static LayoutWidth For(double widthInDips) =>
        widthInDips < CompactThreshold ? LayoutWidth.Compact
        : widthInDips < WideThreshold ? LayoutWidth.Medium
        : LayoutWidth.Wide;

    /// <summary>
    /// At 96 dpi one pixel equals one DIP; at 144 dpi, 100 DIPs give 150 pixels, and a half pixel
    /// rounds up.
    /// </summary>
    public static int ToPhysicalPixels(double dips, double dpi) =>
        (int)Math.Round(dips * (dpi / 96.0), MidpointRounding.AwayFromZero);
}

/// <summary>
/// Places its children left to right and starts a new row whenever the next
/// one no longer fits. Collapsed children take no room.
/// </summary>
public sealed class ButtonWrapPanel : Panel
{
    protected override Windows.Foundation.Size MeasureOverride(Windows.Foundation.Size availableSize)
    {
        double rowWidth = 0, rowHeight = 0, height = 0, extent = 0;

        foreach (var child in Children)
        {
            // Unbounded height lets each child report its natural height.
            child.Measure(new Windows.Foundation.Size(availableSize.Width, double.PositiveInfinity));
            if (child.Visibility == Microsoft.UI.Xaml.Visibility.Collapsed) continue;

            var size = child.DesiredSize;

            // The rowWidth check keeps a child wider than the panel on a row of its own instead of
            // opening an empty row; at width 200, children of 120 and 100 take two rows.
            if (rowWidth > 0 && rowWidth + size.Width > availableSize.Width)
            {
                height += rowHeight;
                rowWidth = rowHeight = 0;
            }

            rowWidth += size.Width;
            rowHeight = Math.Max(rowHeight, size.Height);
            extent = Math.Max(extent, rowWidth);
        }

        // The last row's height is added here; with no visible children the size is zero.
        return new Windows.Foundation.Size(extent, height + rowHeight);
    }

    protected override Windows.Foundation.Size ArrangeOverride(Windows.Foundation.Size finalSize)
    {
        double rowWidth = 0, rowY = 0, rowHeight = 0;

        foreach (var child in Children)
        {
            if (child.Visibility == Microsoft.UI.Xaml.Visibility.Collapsed) continue;

            var size = child.DesiredSize;

            if (rowWidth > 0 && rowWidth + size.Width > finalSize.Width)
            {
                rowY += rowHeight;
                rowWidth = rowHeight = 0;
            }

            child.Arrange(new Windows.Foundation.Rect(rowWidth, rowY, size.Width, size.Height));
            rowWidth += size.Width;
            rowHeight = Math.Max(rowHeight, size.Height);
        }

        return finalSize;
    }
}

/*
 * Layout measures for the self-test: where a Grid column starts, and an element's box in another
 * element's coordinates, both from rendered sizes that exist only after layout.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.SelfTest;

public static partial class ShellSelfTest
{
    // Layout measures several pieces share (they came with ShellSelfTest.ReportsAndResponsiveActions).

    private static double ColumnLeft(Grid grid, int index)
    {
        double left = 0;
        for (int i = 0; i < index; i++)
        {
            // Sums the columns before index; widths 100 and 200 with index 2 give 300, and index 0
            // gives 0.
            left += grid.ColumnDefinitions[i].ActualWidth;
        }
        return left;
    }

    private static Windows.Foundation.Rect BoundsIn(FrameworkElement element, UIElement relativeTo) =>
        element.TransformToVisual(relativeTo)
            .TransformBounds(new Windows.Foundation.Rect(0, 0, element.ActualWidth, element.ActualHeight));
}

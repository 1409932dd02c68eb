/*
 * Decides whether a table column shows at a width: Essential always, Standard from Medium up,
 * Detail only at Wide, and any other priority always.
 */
namespace Valdarex.WinUI.Responsive;

public static class ColumnVisibility
{
    public static bool IsVisible(ColumnPriority priority, double widthInDips)
    {
        var layout = Breakpoints.For(widthInDips);
        return priority switch
        {
            ColumnPriority.Essential => true,
            ColumnPriority.Standard => layout is not LayoutWidth.Compact,
            ColumnPriority.Detail => layout is LayoutWidth.Wide,
            _ => true,
        };
    }
}

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace Valdarex.WinUI.SelfTest;

public static partial class ShellSelfTest
{
    /// <summary>Every descendant of type <typeparamref name="T"/> in <paramref name="node"/>'s subtree, in tree order.</summary>
    private static List<T> FindDescendants<T>(DependencyObject node) where T : DependencyObject
    {
        var found = new List<T>();
        CollectDescendants(node, found);
        return found;
    }

    private static void CollectDescendants<T>(DependencyObject node, List<T> found) where T : DependencyObject
    {
        var count = VisualTreeHelper.GetChildrenCount(node);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(node, i);
            if (child is T match)
            {
                found.Add(match);
            }
            CollectDescendants(child, found);
        }
    }

    /// <summary>
    /// Depth-first walk of the visual tree that yields EVERY descendant of type T rather than
    /// stopping at the first match, so several realized cards or buttons of the same type can
    /// be told apart.
    /// </summary>
    private static IEnumerable<T> FindAllDescendants<T>(DependencyObject node) where T : DependencyObject
    {
        int count = VisualTreeHelper.GetChildrenCount(node);
        for (int index = 0; index < count; index++)
        {
            var child = VisualTreeHelper.GetChild(node, index);
            if (child is T match)
                yield return match;
            foreach (var nested in FindAllDescendants<T>(child))
                yield return nested;
        }
    }

    // An element counts as visible only if neither it nor any ancestor below stopAt is collapsed.
    private static bool EffectivelyVisible(FrameworkElement element, DependencyObject stopAt)
    {
        for (DependencyObject? current = element; current is not null && !ReferenceEquals(current, stopAt); current = VisualTreeHelper.GetParent(current))
        {
            if (current is UIElement uiElement && uiElement.Visibility == Visibility.Collapsed)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Solo los elementos visibles.
    /// </summary>
    private static IEnumerable<T> Visible<T>(IEnumerable<T> nodes) where T : Microsoft.UI.Xaml.UIElement =>
        nodes.Where(n => n.Visibility == Microsoft.UI.Xaml.Visibility.Visible);
}

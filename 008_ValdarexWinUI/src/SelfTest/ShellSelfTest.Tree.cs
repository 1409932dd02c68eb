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
}

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Valdarex.WinUI.Controls;

/// <summary>
/// A thin horizontal line between the groups of a stacked form.
/// </summary>
public sealed class StackSeparator : UserControl
{
    public StackSeparator()
    {
        Content = new Border
        {
            Height = 1,
            Margin = new Thickness(0, 8, 0, 8),
            Background = (Brush)Application.Current.Resources["BorderBrush"],
        };
    }
}

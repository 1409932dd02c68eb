/*
 * Hosts one content element stretched in both directions and turns Gap into top padding through
 * the property's change callback, so setting Gap to 12 gives Padding 0,12,0,0 with the other three
 * sides at zero.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.Controls;

/// <summary>
/// Hosts a settings sub-page; <see cref="Gap"/> is the space above it.
/// </summary>
public sealed class SubPageHost : ContentControl
{
    public SubPageHost()
    {
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        VerticalContentAlignment = VerticalAlignment.Stretch;
    }

    public double Gap
    {
        get => (double)GetValue(GapProperty);
        set => SetValue(GapProperty, value);
    }

    public static readonly DependencyProperty GapProperty =
        DependencyProperty.Register(nameof(Gap), typeof(double), typeof(SubPageHost), new PropertyMetadata(0d, (d, e) => ((SubPageHost)d).Padding = new Thickness(0, (double)e.NewValue, 0, 0)));
}

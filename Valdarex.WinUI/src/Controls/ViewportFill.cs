using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.Controls;

/// <summary>
/// Sizes a ScrollViewer's single content element to the viewport height,
/// or to MinContentHeight when that is larger, and keeps it in step as the
/// ScrollViewer resizes.
/// </summary>
public static class ViewportFill
{
    public static readonly DependencyProperty MinContentHeightProperty =
        DependencyProperty.RegisterAttached(
            "MinContentHeight", typeof(double), typeof(ViewportFill),
            new PropertyMetadata(0.0, OnChanged));

    public static double GetMinContentHeight(DependencyObject d) => (double)d.GetValue(MinContentHeightProperty);
    public static void SetMinContentHeight(DependencyObject d, double value) => d.SetValue(MinContentHeightProperty, value);

    static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ScrollViewer sv)
            return;
        sv.SizeChanged -= OnSizeChanged;
        sv.SizeChanged += OnSizeChanged;
        Apply(sv);
    }

    static void OnSizeChanged(object sender, SizeChangedEventArgs e)
        => Apply((ScrollViewer)sender);

    static void Apply(ScrollViewer sv)
    {
        if (sv.Content is not FrameworkElement fe || sv.ActualHeight <= 0)
            return;
        fe.Height = Math.Max(sv.ActualHeight, GetMinContentHeight(sv));
    }
}

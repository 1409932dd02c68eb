/*
 * Static conversions for bindings: booleans, strings and references become Visibility, collapsed
 * for false, null or empty, and an object becomes an ImageSource, or null when it is another type.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;

namespace Valdarex.WinUI.Controls;

public static class VisibilityHelpers
{
    public static Visibility BoolToVisibility(bool value)
        => value ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// A whitespace-only string counts as visible.
    /// </summary>
    public static Visibility StringToVisibility(string? value)
        => string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible;

    public static Visibility NullToVisibility(object? value)
        => value is null ? Visibility.Collapsed : Visibility.Visible;

    public static ImageSource? AsImageSource(object? image) => image as ImageSource;
}

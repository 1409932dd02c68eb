/*
 * Turns a tag color name into a brush from the application resources, for one-way XAML bindings;
 * converting back throws.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;

namespace Valdarex.WinUI.Controls;

public sealed class TagColorToBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        string? key = (value as string) switch
        {
            "accent" => "PrimaryBrush",
            "success" => "SuccessBrush",
            "warning" => "WarningBrush",
            "danger" => "DangerBrush",
            "info" => "TextSecondaryBrush",
            _ => null
        };
        // Unknown names, non-string values and missing resources yield null, as does a resource
        // that is not a Brush.
        return key is not null && Application.Current.Resources.TryGetValue(key, out var brush)
            ? brush as Brush : null;
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => throw new NotSupportedException();
}

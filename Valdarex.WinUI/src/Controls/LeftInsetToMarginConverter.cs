using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;

namespace Valdarex.WinUI.Controls;

/// <summary>
/// Converts the navigation menu's left inset into a Thickness that is applied as a margin
/// around page content, so that content does not render underneath the menu column.
/// </summary>
public sealed class LeftInsetToMarginConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        double left = value is double d ? d : 16d;

        // An optional top inset can be passed via the converter parameter as an invariant-culture number.
        double top = 0, right = 16, bottom = 0;
        if (parameter is string spec && double.TryParse(spec, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double t))
            top = t;

        return new Thickness(left, top, right, bottom);
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => throw new NotSupportedException();
}

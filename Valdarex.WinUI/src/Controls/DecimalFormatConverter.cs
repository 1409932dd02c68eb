/*
 * Turns a bound decimal into display text, using the converter parameter as a numeric format
 * string, or "N2" when it is missing or empty. A parameter of "Q" sends the value to
 * CatalogTextFormat.Quantity instead. Values that are not decimals show as empty, and converting
 * back is not supported.
 */
using Valdarex.Ui.Core.Formatting;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using System.Globalization;

namespace Valdarex.WinUI.Controls;

public sealed class DecimalFormatConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        var format = parameter as string;
        if (string.IsNullOrEmpty(format))
        {
            format = "N2";
        }

        // "Q" is handled before the general path because it is not a standard numeric format
        // specifier, so passing it to decimal.ToString would throw a FormatException.
        if (format == "Q")
        {
            if (value is not decimal quantity)
            {
                return string.Empty;
            }

            return CatalogTextFormat.Quantity(quantity, CultureInfo.CurrentCulture);
        }

        if (value is not decimal number)
        {
            return string.Empty;
        }

        return number.ToString(format, CultureInfo.CurrentCulture);
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        throw new NotSupportedException();
    }
}

/*
 * Converts between a decimal and editable text in both directions: it displays with "N2" in the
 * current culture, so 1234.5 becomes "1,234.50" under en-US, and it parses typed text back through
 * DecimalInput.TryParse.
 */
using Valdarex.Ui.Core.Formatting;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using System.Globalization;

namespace Valdarex.WinUI.Controls;

public sealed class DecimalTextConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        if (value is not decimal number)
        {
            return string.Empty;
        }

        return number.ToString("N2", CultureInfo.CurrentCulture);
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        if (value is not string text || !DecimalInput.TryParse(text, out var parsed))
        {
            // Input that is not a string, or that fails to parse, returns UnsetValue instead of a
            // fallback number such as zero.
            return DependencyProperty.UnsetValue;
        }

        return parsed;
    }
}

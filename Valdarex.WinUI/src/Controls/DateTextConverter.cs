/*
 * Formats a DateTime bound value as text in the current culture, using the converter parameter as
 * the format string or "g" when there is none; any other value, including null, becomes empty, and
 * converting back is not supported.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using System.Globalization;

namespace Valdarex.WinUI.Controls;

public sealed class DateTextConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        if (value is not DateTime date)
        {
            return string.Empty;
        }

        var format = parameter as string ?? "g";
        return date.ToString(format, CultureInfo.CurrentCulture);
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        throw new NotSupportedException();
    }
}

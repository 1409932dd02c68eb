using System.Globalization;
using Microsoft.UI.Xaml.Data;
using Valdarex.Catalog.Entities;
using Valdarex.Ui.Core.Formatting;

namespace Valdarex.WinUI.Controls;

/// <summary>
/// The customers page's date badge: a stored (UTC) date, or a customer's creation date, in local
/// time; a date of today reads "today at" and the time, any other the short date.
/// </summary>
public sealed class CustomerDateBadgeText : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        DateTime? utc = value switch
        {
            Customer customer => customer.CreatedAt,
            DateTime date => date,
            _ => null,
        };

        if (utc is null)
            return string.Empty;

        var local = LocalDay.ToLocal(utc.Value);
        if (local.Date != LocalDay.Today)
            return local.ToString("d", CultureInfo.CurrentCulture);

        var todayAt = Localization.StrExtension.Localization?.Get("Str_Common_TodayAt") ?? "Str_Common_TodayAt";
        return todayAt + local.ToString("t", CultureInfo.CurrentCulture);
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => throw new NotSupportedException();
}

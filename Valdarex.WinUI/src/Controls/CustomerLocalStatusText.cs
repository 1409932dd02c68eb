using Microsoft.UI.Xaml.Data;
using Valdarex.Catalog.Entities;

namespace Valdarex.WinUI.Controls;

/// <summary>
/// The customers page's status text: a customer (or its Active flag) as the localised
/// "Active" or "Inactive".
/// </summary>
public sealed class CustomerLocalStatusText : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        bool? active = value switch
        {
            Customer customer => customer.Active,
            bool flag => flag,
            _ => null,
        };

        if (active is null)
            return string.Empty;

        var key = active.Value ? "Str_Common_Active" : "Str_Common_Inactive";
        return Localization.StrExtension.Localization?.Get(key) ?? key;
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => throw new NotSupportedException();
}

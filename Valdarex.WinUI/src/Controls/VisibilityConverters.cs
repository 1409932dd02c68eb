using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using System.Globalization;

namespace Valdarex.WinUI.Controls;

/// <summary>
/// True shows, false collapses. <see cref="IsInverted"/> or a ConverterParameter of "Invert" turns it round.
/// </summary>
public sealed class BoolToVisibilityConverter : IValueConverter
{
    public bool IsInverted { get; set; }

    public object Convert(object value, Type targetType, object parameter, string language)
    {
        var invert = IsInverted ^ string.Equals(parameter as string, "Invert", StringComparison.OrdinalIgnoreCase);
        return VisibilityHelpers.BoolToVisibility(value is true ^ invert);
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => throw new NotSupportedException();
}

/// <summary>Collapses an empty or null string.</summary>
public sealed class StringToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
        => VisibilityHelpers.StringToVisibility(value as string);

    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => throw new NotSupportedException();
}

/// <summary>Collapses a null value.</summary>
public sealed class NullToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
        => VisibilityHelpers.NullToVisibility(value);

    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => throw new NotSupportedException();
}

/// <summary>Shows an "empty list" note: visible while the count is zero.</summary>
public sealed class CountToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
        => VisibilityHelpers.BoolToVisibility(value is int count && count == 0);

    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => throw new NotSupportedException();
}

/// <summary>An integer id shown as the text a combo box option carries, and read back.</summary>
public sealed class StringToIntTextConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
        => value is int number ? number.ToString(CultureInfo.InvariantCulture) : string.Empty;

    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => int.TryParse(value as string, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number)
            ? number
            : DependencyProperty.UnsetValue;
}

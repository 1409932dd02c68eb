using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;

namespace Valdarex.WinUI.Controls;

/// <summary>
/// Fills the products list's pin icon while the product is pinned (in the stroke's brush) and
/// leaves it hollow otherwise, used inline as <c>Converter={local:PinFillConverter}</c>.
/// </summary>
public sealed class PinFillConverter : MarkupExtension, IValueConverter
{
    private static readonly SolidColorBrush Hollow = new(Microsoft.UI.Colors.Transparent);

    protected override object ProvideValue() => this;

    public object Convert(object value, Type targetType, object parameter, string language)
        => value is true ? (Brush)Application.Current.Resources["ValdarexTextSecondary"] : Hollow;

    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => throw new NotSupportedException();
}

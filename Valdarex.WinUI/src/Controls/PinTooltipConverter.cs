using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Markup;

namespace Valdarex.WinUI.Controls;

/// <summary>
/// The products list's pin button tooltip from the product's pinned flag, used inline as
/// <c>Converter={local:PinTooltipConverter}</c>; the texts are the page's own (Spanish) labels.
/// </summary>
public sealed class PinTooltipConverter : MarkupExtension, IValueConverter
{
    protected override object ProvideValue() => this;

    public object Convert(object value, Type targetType, object parameter, string language)
        => value is true ? "Quitar de destacados" : "Destacar";

    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => throw new NotSupportedException();
}

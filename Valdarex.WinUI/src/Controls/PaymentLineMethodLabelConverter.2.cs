using Valdarex.Ui.Core.Controls;
using Valdarex.WinUI.Localization;
using Microsoft.UI.Xaml.Data;

namespace Valdarex.WinUI.Controls;

/// <summary>Shows the localized method label (Cash / Transfer / QR). The raw
/// enum value is never displayed — it's a machine key.</summary>
public sealed class PaymentLineMethodLabelConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        if (value is not PaymentLineMethod m) return string.Empty;
        var key = PaymentLine.LabelKey(m);
        return StrExtension.Localization?.Get(key) ?? key;
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => throw new NotSupportedException();
}

/*
 * Turns a PaymentLineMethod into its method pill text. Any value that is not a method gives an
 * empty string. Transfer gives the live TransferLabel result when that is non-empty. Every other
 * case looks up the method's resource key, and shows the raw key when no localization is
 * available.
 */
using Valdarex.Ui.Core.Controls;
using Microsoft.UI.Xaml.Data;
using Valdarex.WinUI.Localization;

namespace Valdarex.WinUI.Controls;

/// <summary>
/// Converts a payment line's method to the short pill label from the localized resources — except the
/// transfer pill, which shows the station's transfer-method label through <see cref="TransferLabel"/>
/// when that label is set.
/// </summary>
public sealed class PaymentLineMethodLabelConverter : IValueConverter
{
    /// <summary>The station's transfer-method label, read live on each conversion; an empty or null value falls back to the resource.</summary>
    public Func<string?>? TransferLabel { get; init; }

    /// <inheritdoc />
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        if (value is not PaymentLineMethod method)
        {
            return string.Empty;
        }

        if (method == PaymentLineMethod.Transfer)
        {
            var transferLabel = TransferLabel?.Invoke();
            if (!string.IsNullOrEmpty(transferLabel))
            {
                return transferLabel;
            }
        }

        // Transfer also reaches this lookup when its label delegate is unset or returns null or
        // empty text.
        var key = PaymentLine.LabelKey(method);
        return StrExtension.Localization?.Get(key) ?? key;
    }

    /// <inheritdoc />
    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => throw new NotSupportedException();
}

// The decimal separator the operator chooses: one preference, one decision method,
// one serialized shape.

namespace Valdarex.Ui.Core.Formatting;

/// <summary>
/// The decimal separator as one system-wide choice rather than a per-language convention.
///
/// <see cref="Apply"/> changes how a number is displayed; <see cref="DecimalInput.TryParse"/>
/// reads typed numbers in either convention. <c>Auto</c> keeps the language's own separator.
/// </summary>
public static class NumberFormatPreference
{
    public const string SettingGroup = "app";
    public const string SettingName = "decimal_separator";

    public static DecimalSeparatorChoice Parse(string? payload) => payload?.Trim() switch
    {
        "." => DecimalSeparatorChoice.Point,
        "," => DecimalSeparatorChoice.Comma,
        _ => DecimalSeparatorChoice.Auto
    };

    public static string Serialize(DecimalSeparatorChoice choice) => choice switch
    {
        DecimalSeparatorChoice.Point => ".",
        DecimalSeparatorChoice.Comma => ",",
        _ => "auto"
    };

    /// <summary>
    /// The given culture with the separator switched, everything else untouched. Point and
    /// Comma swap the two roles rather than replacing the culture, so <c>1.000,00</c> and
    /// <c>1,000.00</c> group identically.
    /// </summary>
    public static System.Globalization.CultureInfo Apply(
        System.Globalization.CultureInfo languageCulture, DecimalSeparatorChoice choice)
    {
        if (choice == DecimalSeparatorChoice.Auto)
        {
            return languageCulture;
        }

        var point = choice == DecimalSeparatorChoice.Point ? "." : ",";
        var group = choice == DecimalSeparatorChoice.Point ? "," : ".";

        var culture = (System.Globalization.CultureInfo)languageCulture.Clone();
        var numbers = culture.NumberFormat;

        numbers.NumberDecimalSeparator = point;
        numbers.NumberGroupSeparator = group;
        numbers.CurrencyDecimalSeparator = point;
        numbers.CurrencyGroupSeparator = group;
        numbers.PercentDecimalSeparator = point;
        numbers.PercentGroupSeparator = group;

        return culture;
    }
}

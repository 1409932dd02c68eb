using System.Globalization;

namespace Valdarex.Ui.Core.Formatting;

/// <summary>The reader's own decimal separator — one choice, everywhere a decimal shows or is typed.</summary>
public enum DecimalSeparatorChoice
{
    /// <summary>Keep the chosen language's own separator.</summary>
    Auto,

    /// <summary>Decimals after a dot ("50.50"); thousands-grouping comma ("1,234.50").</summary>
    Point,

    /// <summary>Decimals after a comma ("50,50"); thousands-grouping dot ("1.234,50").</summary>
    Comma,
}

/// <summary>
/// Per-user decimal-separator choice, stored as a setting under (<see cref="SettingGroup"/>,
/// <see cref="SettingName"/>).
///
/// This class owns the pure reads — parse a stored payload, serialise a choice — and the pure
/// culture rebuild. Reading or writing the setting is the caller's job.
/// </summary>
public static class NumberFormatPreference
{
    public const string SettingGroup = "app";
    public const string SettingName = "decimal_separator";

    /// <summary>
    /// <paramref name="payload"/> stored in (<see cref="SettingGroup"/>, <see cref="SettingName"/>)
    /// → <see cref="DecimalSeparatorChoice"/>. A null/empty/unknown payload means
    /// <see cref="DecimalSeparatorChoice.Auto"/> — never an error; the caller decides what to log.
    /// </summary>
    public static DecimalSeparatorChoice Parse(string? payload) => payload?.Trim() switch
    {
        "." => DecimalSeparatorChoice.Point,
        "," => DecimalSeparatorChoice.Comma,
        _ => DecimalSeparatorChoice.Auto,
    };

    /// <summary>The stored payload for <paramref name="choice"/>.</summary>
    public static string Serialize(DecimalSeparatorChoice choice) => choice switch
    {
        DecimalSeparatorChoice.Point => ".",
        DecimalSeparatorChoice.Comma => ",",
        _ => "auto",
    };

    /// <summary>
    /// <paramref name="languageCulture"/> rebuilt so the user sees the separator they chose — a clone
    /// of the language culture with the decimal and group separators for numbers, currency and
    /// percentages overridden to match <paramref name="choice"/>. <see cref="DecimalSeparatorChoice.Auto"/>
    /// returns the very same instance as the input, not a clone.
    /// </summary>
    public static CultureInfo Apply(CultureInfo languageCulture, DecimalSeparatorChoice choice)
    {
        if (choice == DecimalSeparatorChoice.Auto)
        {
            return languageCulture;
        }

        var (decimalMark, groupMark) = choice == DecimalSeparatorChoice.Point ? (".", ",") : (",", ".");

        var culture = (CultureInfo)languageCulture.Clone();
        var numberFormat = culture.NumberFormat;
        numberFormat.NumberDecimalSeparator = decimalMark;
        numberFormat.NumberGroupSeparator = groupMark;
        numberFormat.CurrencyDecimalSeparator = decimalMark;
        numberFormat.CurrencyGroupSeparator = groupMark;
        numberFormat.PercentDecimalSeparator = decimalMark;
        numberFormat.PercentGroupSeparator = groupMark;

        return culture;
    }
}

// Decimal separator and date shape are decided here for the whole application.
// Money, weights, percentages and quantities all run through CatalogTextFormat, which
// formats with the culture it is given.
using System.Collections.Concurrent;

namespace Valdarex.Ui.Core.Formatting;

public static class AppCulture
{
    public const string ShortDatePattern = "dd/MM/yyyy";

    // One read-only culture per language, shared by every caller that holds no culture of its own.
    private static readonly ConcurrentDictionary<string, System.Globalization.CultureInfo> Shared =
        new(System.StringComparer.OrdinalIgnoreCase);

    public static System.Globalization.CultureInfo SharedFor(System.Globalization.CultureInfo languageCulture)
    {
        System.ArgumentNullException.ThrowIfNull(languageCulture);

        // The cached value is read-only, so handing the same instance to every caller cannot
        // let one of them change another's formatting.
        return Shared.GetOrAdd(
            languageCulture.Name,
            _ => System.Globalization.CultureInfo.ReadOnly(Apply(languageCulture, DecimalSeparatorChoice.Auto)));
    }

    public static System.Globalization.CultureInfo SharedFor(string language)
    {
        // "es" and "en" are the same two the app supports. An unexpected language falls back
        // to Spanish exactly as `For` does, so both names agree on what they would have given.
        return SharedFor(System.Globalization.CultureInfo.GetCultureInfo(
            string.Equals(language, "en", System.StringComparison.OrdinalIgnoreCase) ? "en-US" : "es-ES"));
    }

    public static System.Globalization.CultureInfo For(
        string language, DecimalSeparatorChoice decimalSeparator = DecimalSeparatorChoice.Auto)
    {
        // `GetCultureInfo` hands back a shared read-only instance, so `Apply` works on a clone.
        var languageCulture = System.Globalization.CultureInfo.GetCultureInfo(
            string.Equals(language, "en", System.StringComparison.OrdinalIgnoreCase) ? "en-US" : "es-ES");

        return Apply(languageCulture, decimalSeparator);
    }

    /// <summary>
    /// The app's culture for a chosen decimal separator. Auto keeps the language's own separator.
    /// </summary>
    public static System.Globalization.CultureInfo Apply(
        System.Globalization.CultureInfo languageCulture, DecimalSeparatorChoice decimalSeparator)
    {
        // A fresh clone either way, so neither caller can leak a mutable choice into shared state.
        var culture = (System.Globalization.CultureInfo)NumberFormatPreference.Apply(languageCulture, decimalSeparator).Clone();
        var format = culture.DateTimeFormat;

        // Operators enter dates as "22/09/2026" whatever the language, so every culture uses
        // "/" and day-month-year for short dates.
        format.DateSeparator = "/";
        format.ShortDatePattern = ShortDatePattern;

        // The English build keeps day-month-year in its long forms too.
        if (string.Equals(culture.TwoLetterISOLanguageName, "en", System.StringComparison.OrdinalIgnoreCase))
        {
            format.LongDatePattern = "dddd, d MMMM yyyy";
            format.MonthDayPattern = "d MMMM";
            format.YearMonthPattern = "MMMM yyyy";
            format.FullDateTimePattern = "dddd, d MMMM yyyy h:mm:ss tt";
        }

        return culture;
    }
}

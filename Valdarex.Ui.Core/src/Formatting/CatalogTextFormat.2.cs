using System.Globalization;

namespace Valdarex.Ui.Core.Formatting;

/// <summary>
/// Cost, content, and the catalogue's quantity format, in the culture the caller passes.
/// </summary>
public static class CatalogTextFormat
{
    /// <summary>The em dash the empty cases render; one constant so a change of mind is a change here.</summary>
    public const string Empty = "—";

    public static string Money(decimal? amount, string? currencyCode, CultureInfo culture)
    {
        if (amount is null || string.IsNullOrEmpty(currencyCode))
        {
            return Empty;
        }

        return amount.Value.ToString("N2", culture) + " " + currencyCode;
    }

    /// <summary>"12 un" or "5 kg · 12 un" — what the catalogue shows for quantity.</summary>
    public static string Presentation(decimal? content, string? unitAbbreviation, CultureInfo culture)
    {
        if (string.IsNullOrEmpty(unitAbbreviation))
        {
            return Empty;
        }

        if (content is null || content.Value <= 0)
        {
            return unitAbbreviation;
        }

        return content.Value.ToString("0.##", culture) + " " + unitAbbreviation;
    }

    /// <summary>
    /// A quantity printed on its own: whole numbers without decimals, anything else with grouping and
    /// up to three decimals, in <paramref name="culture"/>.
    /// </summary>
    public static string Quantity(decimal value, CultureInfo culture)
    {
        var whole = value == decimal.Truncate(value);
        return value.ToString(whole ? "N0" : "#,##0.###", culture);
    }
}

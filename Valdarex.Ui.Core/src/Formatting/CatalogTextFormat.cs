namespace Valdarex.Ui.Core.Formatting;

using Valdarex.Catalog.Entities;
using System.Globalization;

public static class CatalogTextFormat
{
    public const string Empty = "—";

    /// <summary>
    /// A price is shown as a number in the language's conventions with its currency code
    /// appended; it never consults <see cref="RegionInfo.CurrencySymbol"/>.
    ///
    /// Two cells that share a column must point the same way, so every renderer calls this
    /// with its own culture rather than reaching for the current one.
    /// </summary>
    public static string Money(decimal? amount, string currencyCode, CultureInfo culture)
    {
        // A missing amount or currency shows `—` rather than `0.00`. An explicit 0 is a valid
        // value and is formatted normally.
        if (amount is null || string.IsNullOrEmpty(currencyCode))
        {
            return Empty;
        }

        return amount.Value.ToString("N2", culture) + " " + currencyCode;
    }

    /// <summary>
    /// How much of something a product is packaged as - `60 kg`. A presentation with no
    /// content is a complete answer and shows the unit alone.
    /// </summary>
    public static string Presentation(decimal? content, string unitAbbreviation, CultureInfo culture)
    {
        if (string.IsNullOrEmpty(unitAbbreviation))
        {
            return Empty;
        }

        return content is > 0
            ? content.Value.ToString("0.##", culture) + " " + unitAbbreviation
            : unitAbbreviation;
    }

    /// <summary>
    /// A composite unit of measure with variable content shows its contained quantity beside
    /// the packaging name (`Saco · 50 kg`); any other unit shows its abbreviation.
    /// </summary>
    public static string Presentation(
        decimal? content, UnitOfMeasure? unit, UnitOfMeasure? baseUnit, CultureInfo culture)
    {
        if (unit is { IsComposite: true, VariableContent: true } && baseUnit is not null)
        {
            return content is > 0
                ? $"{unit.Name} · {content.Value.ToString("0.##", culture)} {baseUnit.Abbreviation}"
                : unit.Name;
        }

        return Presentation(content, unit?.Abbreviation, culture);
    }

    /// <summary>
    /// A quantity formatted for display in the given culture.
    /// </summary>
    public static string Quantity(decimal value, CultureInfo culture)
    {
        // A whole number reads as one ("12"); a fraction keeps up to three places ("1,5").
        var number = value == decimal.Truncate(value)
            ? value.ToString("N0", culture)
            : value.ToString("#,##0.###", culture);

        return number;
    }

}

/*
 * Builds a signed stock count sheet: a heading with the count code, date, place and user, an
 * optional note, a product table comparing system, counted and difference values, and a closing
 * signature line. Lines come formatted by the caller; the culture scope opened first governs the
 * title format and the date text.
 */
using System.Globalization;
using Valdarex.Ui.Core.Localization;

namespace Valdarex.Ui.Core.Services.Printing;

/// <summary>
/// Las líneas ya formateadas de una planilla de conteo: el cliente les da
/// formato y el documento se limita a ordenarlas.
/// </summary>
public sealed record StockCountPrintLine(
    string Product,
    string SystemFormatted,
    string CountedFormatted,
    string DifferenceFormatted);

/// <summary>
/// Arma la planilla de un conteo de stock: datos del conteo, la tabla con lo que
/// el sistema tenía, lo contado y la diferencia, y la línea de firma.
/// </summary>
public static class StockCountPrintDocumentBuilder
{
    public static PrintDocumentModel Build(
        string code,
        DateTime localDate,
        string placeName,
        string userName,
        string note,
        IReadOnlyList<StockCountPrintLine> lines,
        ILocalizationService loc)
    {
        using var _ = PrintCulture.Scope(loc);

        // The localized title is a format string whose placeholder takes the code; in the date
        // pattern the slash and colon are culture placeholders, so they print as the current
        // culture's date and time separators.
        var blocks = new List<PrintBlock>
        {
            new PrintHeading(string.Format(CultureInfo.CurrentCulture, loc.Get("Str_Count_PrintTitle"), code)),
            new PrintKeyValue(loc.Get("Str_Reports_ColDate"),
                localDate.ToString("dd/MM/yyyy HH:mm", CultureInfo.CurrentCulture)),
            new PrintKeyValue(loc.Get("Str_Count_Place"), placeName),
            new PrintKeyValue(loc.Get("Str_Reports_ColCashier"), userName),
        };
        // A blank or whitespace note adds no row.
        if (!string.IsNullOrWhiteSpace(note))
            blocks.Add(new PrintKeyValue(loc.Get("Str_Movements_ColNote"), note));

        blocks.Add(new PrintTable(
            new[]
            {
                loc.Get("Str_Inventory_ColProduct"),
                loc.Get("Str_Count_ColSystem"),
                loc.Get("Str_Count_ColCounted"),
                loc.Get("Str_Count_ColDifference"),
            },
            lines.Select(l => (IReadOnlyList<string>)new[]
            {
                l.Product, l.SystemFormatted, l.CountedFormatted, l.DifferenceFormatted,
            }).ToList()));

        // The signature line always comes last, after the table.
        blocks.Add(new PrintParagraph(loc.Get("Str_Count_SignedBy")));

        return new PrintDocumentModel(blocks);
    }
}

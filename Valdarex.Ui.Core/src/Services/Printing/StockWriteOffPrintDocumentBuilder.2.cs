/*
 * Turns an already-formatted write-off record into a print model: a heading with the code, rows
 * for date, place and reason, an optional beneficiary, note and cancelled notice, then the line
 * table, the total cost and two signature paragraphs. Labels and the date are formatted inside a
 * PrintCulture scope tied to the localization service. Callers pass strings only, so nothing here
 * is parsed or computed, and the total is printed as given rather than summed from the lines.
 */
using System.Globalization;
using Valdarex.Ui.Core.Localization;

namespace Valdarex.Ui.Core.Services.Printing;

/// <summary>Entrada ya formateada en la cultura del prompt (la capa UI formatea los
/// productos del local; el builder no parsea entrada de usuario).</summary>
public record StockWriteOffPrintLine(string Product, string Lot, string QuantityFormatted,
    string CostFormatted);

/// <summary>Visualización pura del comprobante de baja. El «costo» vigente al registro
/// se imprime con su etiqueta explícita (no es el PPP persistido).</summary>
public static class StockWriteOffPrintDocumentBuilder
{
    public static PrintDocumentModel Build(
        string code,
        DateTime localDate,
        string placeName,
        string reason,
        string user,
        string? beneficiary,
        string? note,
        bool cancelled,
        string totalCost,
        IReadOnlyList<StockWriteOffPrintLine> lines,
        ILocalizationService loc)
    {
        // The using declaration disposes the scope only when Build returns, so it covers every
        // CurrentCulture format call below, including the heading and the date.
        using var _ = PrintCulture.Scope(loc);

        var blocks = new List<PrintBlock>
        {
            new PrintHeading(string.Format(CultureInfo.CurrentCulture,
                loc.Get("Str_WriteOff_PrintTitle"), code)),
            new PrintKeyValue(loc.Get("Str_Reports_ColDate"),
                localDate.ToString("dd/MM/yyyy HH:mm", CultureInfo.CurrentCulture)),
            new PrintKeyValue(loc.Get("Str_WriteOff_Place"), placeName),
            new PrintKeyValue(loc.Get("Str_WriteOff_Reason"), reason),
        };

        // A null, empty or whitespace-only beneficiary or note adds no row, so the receipt never
        // shows a label with a blank value.
        if (!string.IsNullOrWhiteSpace(beneficiary))
        {
            blocks.Add(new PrintKeyValue(loc.Get("Str_WriteOff_Beneficiary"), beneficiary!));
        }

        if (!string.IsNullOrWhiteSpace(note))
        {
            blocks.Add(new PrintKeyValue(loc.Get("Str_Movements_ColNote"), note!));
        }

        // The cancelled notice goes above the table, ahead of the lines and the total.
        if (cancelled)
        {
            blocks.Add(new PrintParagraph(loc.Get("Str_WriteOff_PrintCancelled")));
        }

        blocks.Add(new PrintTable(
            Header: [
                loc.Get("Str_Inventory_ColProduct"),
                loc.Get("Str_WriteOff_ColLot"),
                loc.Get("Str_WriteOff_ColQuantity"),
                loc.Get("Str_WriteOff_ColCost"),
            ],
            Rows: [.. lines.Select(l => (IReadOnlyList<string>)[
                l.Product, l.Lot, l.QuantityFormatted, l.CostFormatted,
            ])]));

        blocks.Add(new PrintKeyValue(loc.Get("Str_WriteOff_TotalCost"), totalCost));

        // The delivering signature line carries the user's name after three spaces, while the
        // receiving line gets only its label.
        blocks.Add(new PrintParagraph(loc.Get("Str_WriteOff_SignedDelivers") + "   " + user));
        blocks.Add(new PrintParagraph(loc.Get("Str_WriteOff_SignedReceives")));

        return new PrintDocumentModel(blocks);
    }
}

/*
 * Builds the write-off delivery sheet: heading with code, date, place and reason, then optional
 * beneficiary and note rows and a cancelled notice, followed by the lines table, total cost and
 * two signature lines. All amounts arrive as text from the caller; the culture scope covers only
 * the title format and the date.
 */
using System.Globalization;
using Valdarex.Ui.Core.Localization;

namespace Valdarex.Ui.Core.Services.Printing;

/// <summary>
/// Las líneas ya formateadas del albarán de un egreso: el cliente les da
/// formato y el documento se limita a ordenarlas.
/// </summary>
public sealed record StockWriteOffPrintLine(
    string Product,
    string Lot,
    string QuantityFormatted,
    string CostFormatted);

/// <summary>
/// Arma el albarán de un egreso: el detalle que el stock ya no refleja, el
/// motivo por encima y la firma de quien lo entrega y de quien lo recibe.
/// </summary>
public static class StockWriteOffPrintDocumentBuilder
{
    public static PrintDocumentModel Build(
        string code,
        DateTime localDate,
        string placeName,
        string reason,
        string user,
        string beneficiary,
        string note,
        bool cancelled,
        string totalCost,
        IReadOnlyList<StockWriteOffPrintLine> lines,
        ILocalizationService loc)
    {
        using var _ = PrintCulture.Scope(loc);

        var blocks = new List<PrintBlock>
        {
            new PrintHeading(string.Format(CultureInfo.CurrentCulture, loc.Get("Str_WriteOff_PrintTitle"), code)),
            new PrintKeyValue(loc.Get("Str_Reports_ColDate"),
                localDate.ToString("dd/MM/yyyy HH:mm", CultureInfo.CurrentCulture)),
            new PrintKeyValue(loc.Get("Str_WriteOff_Place"), placeName),
            new PrintKeyValue(loc.Get("Str_WriteOff_Reason"), reason),
        };
        // Beneficiary and note are skipped when blank or whitespace.
        if (!string.IsNullOrWhiteSpace(beneficiary))
            blocks.Add(new PrintKeyValue(loc.Get("Str_WriteOff_Beneficiary"), beneficiary));
        if (!string.IsNullOrWhiteSpace(note))
            blocks.Add(new PrintKeyValue(loc.Get("Str_Movements_ColNote"), note));
        // A cancelled write-off still prints in full; the notice sits above the table so it is
        // read before the detail.
        if (cancelled)
            blocks.Add(new PrintParagraph(loc.Get("Str_WriteOff_PrintCancelled")));

        blocks.Add(new PrintTable(
            new[]
            {
                loc.Get("Str_Inventory_ColProduct"),
                loc.Get("Str_WriteOff_ColLot"),
                loc.Get("Str_WriteOff_ColQuantity"),
                loc.Get("Str_WriteOff_ColCost"),
            },
            lines.Select(l => (IReadOnlyList<string>)new[]
            {
                l.Product, l.Lot, l.QuantityFormatted, l.CostFormatted,
            }).ToList()));
        // totalCost is printed as passed, not summed from the lines.
        blocks.Add(new PrintKeyValue(loc.Get("Str_WriteOff_TotalCost"), totalCost));

        // The delivering signature carries the user's name after three spaces; the receiving line
        // has no name, leaving it to be filled in by hand.
        blocks.Add(new PrintParagraph(loc.Get("Str_WriteOff_SignedDelivers") + "   " + user));
        blocks.Add(new PrintParagraph(loc.Get("Str_WriteOff_SignedReceives")));

        return new PrintDocumentModel(blocks);
    }
}

/*
 * Builds the print model for a transfer receipt: a heading with the code, rows for date, origin,
 * destination and user, an optional note, a table of product, lot and quantity, and a closing
 * received-by paragraph. As in the write-off builder, labels and the date are formatted inside a
 * PrintCulture scope, and every value arrives already formatted.
 */
using System.Globalization;
using Valdarex.Ui.Core.Localization;

namespace Valdarex.Ui.Core.Services.Printing;

public record TransferPrintLine(string Product, string LotCode, string QuantityFormatted);

/// <summary>Visualización pura del comprobante de traspaso: origen, destino, líneas y
/// línea de firma. Sin columnas de costo (el traspaso no expone precio).</summary>
public static class TransferPrintDocumentBuilder
{
    public static PrintDocumentModel Build(
        string code,
        DateTime localDate,
        string fromName,
        string toName,
        string userName,
        string? note,
        IReadOnlyList<TransferPrintLine> lines,
        ILocalizationService loc)
    {
        using var _ = PrintCulture.Scope(loc);

        var blocks = new List<PrintBlock>
        {
            new PrintHeading(string.Format(CultureInfo.CurrentCulture,
                loc.Get("Str_Transfer_PrintTitle"), code)),
            new PrintKeyValue(loc.Get("Str_Reports_ColDate"),
                localDate.ToString("dd/MM/yyyy HH:mm", CultureInfo.CurrentCulture)),
            new PrintKeyValue(loc.Get("Str_Transfer_From"), fromName),
            new PrintKeyValue(loc.Get("Str_Transfer_To"), toName),
            new PrintKeyValue(loc.Get("Str_Reports_ColCashier"), userName),
        };

        // A whitespace-only note is treated like null and skipped, so no empty note row is
        // printed.
        if (!string.IsNullOrWhiteSpace(note))
        {
            blocks.Add(new PrintKeyValue(loc.Get("Str_Movements_ColNote"), note!));
        }

        // Each line becomes one row in the same order as the three headers, and no total row
        // follows.
        blocks.Add(new PrintTable(
            Headers: [loc.Get("Str_Inventory_ColProduct"), loc.Get("Str_Inventory_ColLot"), loc.Get("Str_Purchases_Quantity")],
            Rows: [.. lines.Select(l => (IReadOnlyList<string>)[l.Product, l.LotCode, l.QuantityFormatted])]));

        blocks.Add(new PrintParagraph(loc.Get("Str_Transfer_ReceivedBy")));

        return new PrintDocumentModel(blocks);
    }
}

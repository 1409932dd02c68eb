using System.Globalization;
using Valdarex.Ui.Core.Localization;

namespace Valdarex.Ui.Core.Services.Printing;

/// <summary>Visualización pura de un recuento registrado (engánchelo al pulsar el
/// historial). El costo se omite aquí porque <c>StockCount</c> no lo persiste: el
/// valor histórico proviene del ajuste resultante, que tiene documento propio.</summary>
public static class StockCountPrintDocumentBuilder
{
    /// <summary>Entradas ya formateadas en la cultura del prompt para situarse en la capa
    /// UI (donde se formatean los productos del local); el builder no parsea entrada de
    /// usuario.</summary>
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

        var blocks = new List<PrintBlock>
        {
            new PrintHeading(string.Format(CultureInfo.CurrentCulture,
                loc.Get("Str_Count_PrintTitle"), code)),
            new PrintKeyValue(loc.Get("Str_Reports_ColDate"),
                localDate.ToString("dd/MM/yyyy HH:mm", CultureInfo.CurrentCulture)),
            new PrintKeyValue(loc.Get("Str_Count_Place"), placeName),
            new PrintKeyValue(loc.Get("Str_Reports_ColCashier"), userName),
        };

        if (!string.IsNullOrWhiteSpace(note))
        {
            blocks.Add(new PrintKeyValue(loc.Get("Str_Movements_ColNote"), note));
        }

        blocks.Add(new PrintTable(
            Header: [
                loc.Get("Str_Inventory_ColProduct"),
                loc.Get("Str_Count_ColSystem"),
                loc.Get("Str_Count_ColCounted"),
                loc.Get("Str_Count_ColDifference"),
            ],
            Rows: [.. lines.Select(l => (IReadOnlyList<string>)[
                l.Product, l.SystemFormatted, l.CountedFormatted, l.DifferenceFormatted,
            ])]));

        blocks.Add(new PrintParagraph(loc.Get("Str_Count_SignedBy")));

        return new PrintDocumentModel(blocks);
    }
}

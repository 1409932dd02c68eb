/*
 * Lays out the cash shift closing slip: a title, cashier, open and close times and transaction
 * count, then a table with one row per currency, and an optional withdrawals paragraph at the end.
 * Every value arrives already formatted as text, so no culture scope is opened here and the
 * builder only orders and labels it.
 */
using Valdarex.Ui.Core.Localization;

namespace Valdarex.Ui.Core.Services.Printing;

/// <summary>
/// Arma el comprobante del cierre de caja: datos del turno, una fila por cada
/// divisa contada y, si los hay, los retiros.
/// </summary>
public static class ShiftClosePrintDocumentBuilder
{
    public static PrintDocumentModel Build(
        string cashierName,
        string openedAtText,
        string closedAtText,
        string transactionsText,
        IReadOnlyList<ShiftCloseRow> rows,
        ILocalizationService loc,
        string withdrawalsText = "")
    {
        var blocks = new List<PrintBlock>
        {
            new PrintHeading(loc.Get("Str_Shift_CloseTitle")),
            new PrintKeyValue(loc.Get("Str_Dashboard_ColCashier"), cashierName),
            new PrintKeyValue(loc.Get("Str_Shift_OpenedAt"), openedAtText),
            new PrintKeyValue(loc.Get("Str_Reports_ColClosedAt"), closedAtText),
            new PrintKeyValue(loc.Get("Str_Dashboard_Transactions"), transactionsText),
            RowsTable(rows, loc),
        };

        // Any non-empty text adds the paragraph; the empty default leaves it out.
        if (withdrawalsText.Length > 0)
            blocks.Add(new PrintParagraph(withdrawalsText));

        return new PrintDocumentModel(blocks);
    }

    private static PrintTable RowsTable(IReadOnlyList<ShiftCloseRow> rows, ILocalizationService loc)
    {
        var headers = new[]
        {
            loc.Get("Str_ShiftClose_ColCurrency"),
            loc.Get("Str_Shift_InitialAmount"),
            loc.Get("Str_Shift_Expected"),
            loc.Get("Str_Shift_ActualAmount"),
            loc.Get("Str_Shift_Difference"),
        };

        // The Expected column is filled from CashCollectedFormatted, and the cell order must match
        // the five headers above.
        var tableRows = rows.Select(r => (IReadOnlyList<string>)new[]
        {
            r.CurrencyLabel,
            r.InitialAmountFormatted,
            r.CashCollectedFormatted,
            r.CountedFormatted,
            r.DifferenceFormatted,
        }).ToList();

        return new PrintTable(headers, tableRows);
    }

}

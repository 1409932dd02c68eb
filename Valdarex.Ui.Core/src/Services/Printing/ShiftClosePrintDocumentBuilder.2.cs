/*
 * Builds the shift close printout as a fixed list: a heading, four caption and value lines, then a
 * five-column table with one row per currency. Every amount arrives already formatted in
 * ShiftCloseRow, so no number formatting happens here.
 */
using Valdarex.Ui.Core.Localization;

namespace Valdarex.Ui.Core.Services.Printing;

/// <summary>
/// Composes the SHIFT CLOSE document — the cashier, the opening and closing times, the
/// transactions, and one row per currency with its initial, expected, counted and difference
/// figures.
/// </summary>
public static class ShiftClosePrintDocumentBuilder
{
    public static PrintDocumentModel Build(
        string cashierName,
        string openedAtText,
        string closedAtText,
        string transactionsText,
        IReadOnlyList<ShiftCloseRow> rows,
        ILocalizationService loc)
    {
        // The table is the last block. Its rows follow the order of the rows argument.
        return new PrintDocumentModel(
            new List<PrintBlock>
            {
                new PrintHeading(loc.Get("Str_Shift_CloseTitle")),
                new PrintKeyValue(loc.Get("Str_Dashboard_ColCashier"), cashierName),
                new PrintKeyValue(loc.Get("Str_Shift_OpenedAt"), openedAtText),
                new PrintKeyValue(loc.Get("Str_Reports_ColClosedAt"), closedAtText),
                new PrintKeyValue(loc.Get("Str_Dashboard_Transactions"), transactionsText),
                RowsTable(rows, loc)
            }, false);
    }

    private static PrintTable RowsTable(
        IReadOnlyList<ShiftCloseRow> rows,
        ILocalizationService loc)
    {
        // These headers line up by position with the five cells built for each row below. A column
        // must be added to or removed from both arrays together.
        var headers = new[]
        {
            loc.Get("Str_ShiftClose_ColCurrency"),
            loc.Get("Str_Shift_InitialAmount"),
            loc.Get("Str_Shift_Expected"),
            loc.Get("Str_Shift_ActualAmount"),
            loc.Get("Str_Shift_Difference")
        };

        // Each row is cast to IReadOnlyList<string> to match PrintTable.Rows. ToList runs the
        // projection once here. An empty rows list gives a table with headers only.
        var table = rows.Select(row => (IReadOnlyList<string>)new[]
        {
            row.CurrencyLabel,
            row.InitialAmountFormatted,
            row.CashCollectedFormatted,
            row.CountedFormatted,
            row.DifferenceFormatted
        }).ToList();

        return new PrintTable(headers, table);
    }
}

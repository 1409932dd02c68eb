/*
 * Builds the reports printout as one ordered list of print blocks and wraps it in a
 * PrintDocumentModel. The fixed blocks (heading, filter lines, sales figures, currency totals) are
 * listed first. The optional location line is then inserted by index, and the optional expenses
 * section and the shift history are appended. All formatting runs inside a PrintCulture scope tied
 * to the localization service, so a change of block order or of the insert index changes the
 * printed and saved reports alike.
 */
using System.Globalization;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Views.Reports;

namespace Valdarex.Ui.Core.Services.Printing;

/// <summary>
/// Composes the administration REPORTS document: the title, the date and shift filters, the
/// optional location, the sales figures, the totals per currency, the optional expenses by
/// category and the shift history.
/// </summary>
public static class ReportPrintDocumentBuilder
{
    /// <param name="locationLabel">
    /// The scoped location, or empty for an unscoped (all-locations) report. When set it is
    /// printed right after the filter lines.
    /// </param>
    public static PrintDocumentModel Build(
        string pageTitle,
        string dateFromText,
        string dateToText,
        string shiftFilterLabel,
        int saleCount,
        decimal totalSold,
        decimal totalCollected,
        decimal averageTicket,
        bool showShopTotals,
        decimal totalExpenses,
        IReadOnlyList<CurrencyTotalRow> currencyTotals,
        IReadOnlyList<ExpenseCategoryRow> expensesByCategory,
        IReadOnlyList<ShiftHistoryRow> shiftHistory,
        ILocalizationService loc,
        string locationLabel = "")
    {
        // Every ToString call, including the N2 amounts and the shift dates read through
        // CultureInfo.CurrentCulture, runs inside this using block, before the scope is disposed
        // on return.
        using (PrintCulture.Scope(loc))
        {
            // The fixed blocks start at these indices: 0 heading, 1 date from, 2 date to, 3 shift
            // filter, 4 sales subheading. The location insert below depends on this order. An
            // empty currencyTotals still yields a table with its two headers and no rows.
            var document = new List<PrintBlock>
            {
                new PrintHeading(pageTitle),
                new PrintKeyValue(loc.Get("Str_Reports_DateFrom"), dateFromText),
                new PrintKeyValue(loc.Get("Str_Reports_DateTo"), dateToText),
                new PrintKeyValue(loc.Get("Str_Reports_FilterByShift"), shiftFilterLabel),
                new PrintSubheading(loc.Get("Str_Reports_Sales")),
                new PrintKeyValue(loc.Get("Str_Reports_Sales"), saleCount.ToString()),
                new PrintKeyValue(loc.Get("Str_Reports_Sold"), totalSold.ToString("N2")),
                new PrintKeyValue(loc.Get("Str_Reports_Collected"), totalCollected.ToString("N2")),
                new PrintKeyValue(loc.Get("Str_Reports_AverageTicket"), averageTicket.ToString("N2")),
                new PrintSubheading(loc.Get("Str_Reports_CurrencyTotals")),
                new PrintTable(
                    Headers:
                    [
                        loc.Get("Str_ShiftClose_ColCurrency"),
                        loc.Get("Str_Reports_ColTotal")
                    ],
                    Rows:
                    [
                        .. currencyTotals.Select(cash => (IReadOnlyList<string>)new[]
                        {
                            cash.CurrencyCode,
                            cash.Total.ToString("N2")
                        })
                    ])
            };

            // The location line sits right after the filter lines.
            if (locationLabel.Length > 0)
            {
                // Index 4 is the slot after the shift filter line, so the Sales subheading moves
                // from 4 to 5. Adding a filter line above this point means raising the index. The
                // default empty label inserts nothing.
                document.Insert(4, new PrintKeyValue(loc.Get("Str_Reports_Location"), locationLabel));
            }

            // When showShopTotals is false, totalExpenses and expensesByCategory are ignored and
            // the expenses section is omitted altogether.
            if (showShopTotals)
            {
                document.Add(new PrintSubheading(loc.Get("Str_Reports_ExpensesByCategory")));
                // The total reuses the subheading's caption. N2 gives two decimals with the
                // culture's group separator, e.g. 1234.5 prints as 1,234.50 under a comma-grouping
                // culture.
                document.Add(new PrintKeyValue(
                    loc.Get("Str_Reports_ExpensesByCategory"),
                    totalExpenses.ToString("N2")));
                document.Add(new PrintTable(
                    Headers:
                    [
                        loc.Get("Str_Expenses_Category"),
                        loc.Get("Str_Reports_ColTotal")
                    ],
                    Rows:
                    [
                        .. expensesByCategory.Select(expense => (IReadOnlyList<string>)new[]
                        {
                            expense.CategoryName,
                            expense.Total.ToString("N2")
                        })
                    ]));
            }

            // Shift history always comes last, after the expenses section when that is shown.
            document.Add(new PrintSubheading(loc.Get("Str_Reports_ShiftHistory")));
            // The five headers and the five cells of each row are in the same order, so a column
            // change touches both lists. The custom date pattern replaces "/" and ":" with the
            // current culture's date and time separators. An open shift with no ClosedAt shows the
            // localized N/A text.
            document.Add(new PrintTable(
                Headers:
                [
                    loc.Get("Str_Reports_ColCashier"),
                    loc.Get("Str_Shift_OpenedAt"),
                    loc.Get("Str_Reports_ColClosedAt"),
                    loc.Get("Str_Reports_ColStatus"),
                    loc.Get("Str_Shift_Difference")
                ],
                Rows:
                [
                    .. shiftHistory.Select(shift => (IReadOnlyList<string>)new[]
                    {
                        shift.CashierName,
                        LocalDay.ToLocal(shift.OpenedAt).ToString("dd/MM/yyyy HH:mm", CultureInfo.CurrentCulture),
                        shift.ClosedAt is { } closedAt
                            ? LocalDay.ToLocal(closedAt).ToString("dd/MM/yyyy HH:mm", CultureInfo.CurrentCulture)
                            : loc.Get("Str_Common_NA"),
                        shift.StatusText,
                        shift.TotalDifference.ToString("N2")
                    })
                ]));

            // The list is handed over in its final order.
            return new PrintDocumentModel(document, false);
        }
    }
}

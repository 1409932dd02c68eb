/*
 * Assembles the reports printout as an ordered block list: a heading, the date range and shift
 * filter, optional location and product filter lines, the sales totals, then a shift-history table
 * with one row per shift. All numbers and dates are formatted with the current culture while a
 * print culture scope is open.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Views.Reports;

namespace Valdarex.Ui.Core.Services.Printing;

/// <summary>
/// Builds the <b>Reports</b> page print document: the headline totals plus the shift-history table,
/// for the active range and shift filter. Platform-free string formatting lives here once.
/// </summary>
public static class ReportPrintDocumentBuilder
{
    /// <summary>
    /// The document for the page's CURRENT range/shift filter — a snapshot of what is on screen.
    /// <paramref name="locationLabel"/> is the selected location filter's display name —
    /// shown as its own line ONLY when the filter is set, so an org-wide report prints unchanged.
    /// </summary>
    public static PrintDocumentModel Build(
        string pageTitle,
        string dateFromText,
        string dateToText,
        string shiftFilterLabel,
        int saleCount,
        decimal totalSold,
        decimal totalCollected,
        decimal averageTicket,
        IReadOnlyList<ShiftHistoryRow> shiftHistory,
        ILocalizationService loc,
        string locationLabel = "",
        string productFilterLabel = "",
        string productFilterFigures = "")
    {
        // The scope is held until Build returns, so every CurrentCulture format below runs inside
        // it.
        using var _ = PrintCulture.Scope(loc);
        // Index 4 holds the Sales subheading, and the optional lines below are inserted in front
        // of it.
        var document = new List<PrintBlock>
        {
            new PrintHeading(pageTitle),
            new PrintKeyValue(loc.Get("Str_Reports_DateFrom"), dateFromText),
            new PrintKeyValue(loc.Get("Str_Reports_DateTo"), dateToText),
            new PrintKeyValue(loc.Get("Str_Reports_FilterByShift"), shiftFilterLabel),
            new PrintSubheading(loc.Get("Str_Reports_Sales")),
            new PrintKeyValue(loc.Get("Str_Reports_Sales"), saleCount.ToString(CultureInfo.CurrentCulture)),
            new PrintKeyValue(loc.Get("Str_Reports_Sold"), totalSold.ToString("N2", CultureInfo.CurrentCulture)),
            new PrintKeyValue(loc.Get("Str_Reports_Collected"), totalCollected.ToString("N2", CultureInfo.CurrentCulture)),
            new PrintKeyValue(loc.Get("Str_Reports_AverageTicket"), averageTicket.ToString("N2", CultureInfo.CurrentCulture)),
        };
        // The filter line + the product's own totals repeat right under the range, before the totals.
        if (productFilterLabel.Length > 0)
        {
            // Inserted before the location line, so that location, added later at the same index,
            // lands above it.
            document.Insert(4, new PrintKeyValue(loc.Get("Str_Reports_ProductFilter"), productFilterLabel));
            if (productFilterFigures.Length > 0)
            {
                // Figures passed without a filter label are dropped, because this insert sits
                // inside the label check.
                document.Insert(5, new PrintKeyValue(loc.Get("Str_Reports_ProductFilterTotals"), productFilterFigures));
            }
        }

        // The printed location label repeats the selector's exact text so the report stays
        // attributable beyond the date range.
        if (locationLabel.Length > 0)
        {
            // With every option set, the final order is heading, from, to, shift filter, location,
            // product filter, product totals, then the Sales subheading at index 7. Inserting
            // location first would put it below the product lines.
            document.Insert(4, new PrintKeyValue(loc.Get("Str_Reports_Location"), locationLabel));
        }

        // Each shift becomes one row: cashier, local open and close times as dd/MM/yyyy HH:mm,
        // status text, and the difference to two decimals. A shift still open shows the
        // not-available text instead of a close time.
        document.AddRange(
        [
            new PrintSubheading(loc.Get("Str_Reports_ShiftHistory")),
            new PrintTable(
                [
                    loc.Get("Str_Reports_ColCashier"),
                    loc.Get("Str_Shift_OpenedAt"),
                    loc.Get("Str_Reports_ColClosedAt"),
                    loc.Get("Str_Reports_ColStatus"),
                    loc.Get("Str_Shift_Difference"),
                ],
                shiftHistory.Select(s => (IReadOnlyList<string>)
                [
                    s.CashierName,
                    s.OpenedAt.ToLocal().ToString("dd/MM/yyyy HH:mm", CultureInfo.CurrentCulture),
                    s.ClosedAt?.ToLocal().ToString("dd/MM/yyyy HH:mm", CultureInfo.CurrentCulture) ?? loc.Get("Str_Common_NA"),
                    s.StatusText,
                    s.TotalDifference.ToString("N2", CultureInfo.CurrentCulture),
                ]).ToList()),
        ]);

        return new PrintDocumentModel(document);
    }
}

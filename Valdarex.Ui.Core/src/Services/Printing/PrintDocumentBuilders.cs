/*
 * Turns already-prepared values into ordered lists of print blocks and wraps them in a
 * PrintDocumentModel. The listing builder emits a heading, an optional subtitle and one table. The
 * order voucher builder emits a fixed header and totals section, then adds payment, notes and
 * cancellation sections only when they have content. It formats just the three money amounts
 * itself, so those follow CultureInfo.CurrentCulture at the time Build runs.
 */
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.ViewModels;

namespace Valdarex.Ui.Core.Services.Printing;

/// <summary>
/// IsShort is carried beside the formatted strings as a flag, not derived from them.
/// </summary>
public record ShiftCloseRow(
    string CurrencyLabel,
    string InitialAmountFormatted,
    string CashCollectedFormatted,
    string CountedFormatted,
    string DifferenceFormatted,
    bool IsShort);

/// <summary>
/// Builds the <see cref="PrintDocumentModel"/> for the simple tabular
/// listing printouts.
/// </summary>
public static class ListingPrintDocumentBuilder
{
    public static PrintDocumentModel Build(string title, string subtitle,
        IReadOnlyList<string> headers,
        IReadOnlyList<IReadOnlyList<string>> rows, bool landscape = false)
    {
        var blocks = new List<PrintBlock> { new PrintHeading(title) };
        // A null, empty or whitespace-only subtitle adds no paragraph, so the table follows the
        // heading directly.
        if (!string.IsNullOrWhiteSpace(subtitle))
            blocks.Add(new PrintParagraph(subtitle));
        blocks.Add(new PrintTable(headers, rows));
        return new PrintDocumentModel(blocks, landscape);
    }
}

/// <summary>
/// Builds the <see cref="PrintDocumentModel"/> for the order voucher.
/// Every value except the monetary totals arrives already formatted;
/// this builder only arranges them into blocks.
/// </summary>
public static class OrderVoucherPrintDocumentBuilder
{
    public static PrintDocumentModel Build(
        string customerName, string statusLabel, string dueDateFormatted,
        string currencyCode, IReadOnlyList<OrderVoucherLine> lines,
        IReadOnlyList<OrderVoucherPayment> payments, decimal total,
        decimal amountPaid, decimal balance, string notes,
        string cancellationReason, ILocalizationService loc)
    {
        var blocks = new List<PrintBlock>
        {
            new PrintHeading(customerName),
            new PrintKeyValue(loc.Get("Str_Orders_ColStatus"), statusLabel),
            new PrintKeyValue(loc.Get("Str_Orders_DueDate"), dueDateFormatted),
            LinesTable(lines, loc),
            new PrintKeyValue(loc.Get("Str_Orders_Total"), $"{total:N2} {currencyCode}"),
            new PrintKeyValue(loc.Get("Str_Orders_AmountPaid"), $"{amountPaid:N2} {currencyCode}"),
            new PrintSubheading($"{loc.Get("Str_Orders_Balance")}: {balance:N2} {currencyCode}"),
        };
        if (payments.Count > 0)
        {
            blocks.Add(new PrintSubheading(loc.Get("Str_Orders_Payments")));
            foreach (var p in payments)
                blocks.Add(new PrintKeyValue(p.DateFormatted + " · " + p.MethodLabel, p.AmountFormatted));
        }
        if (!string.IsNullOrWhiteSpace(notes))
        {
            blocks.Add(new PrintSubheading(loc.Get("Str_Orders_Notes")));
            blocks.Add(new PrintParagraph(notes));
        }
        if (!string.IsNullOrWhiteSpace(cancellationReason))
        {
            blocks.Add(new PrintSubheading(loc.Get("Str_Orders_CancellationReason")));
            blocks.Add(new PrintParagraph(cancellationReason));
        }
        // Landscape is left at its default of false, so the voucher is always portrait.
        return new PrintDocumentModel(blocks);
    }

    private static PrintTable LinesTable(IReadOnlyList<OrderVoucherLine> lines, ILocalizationService loc)
    {
        var headers = new[]
        {
            loc.Get("Str_POS_Receipt_ColDescription"),
            loc.Get("Str_POS_Receipt_ColQuantity"),
            loc.Get("Str_POS_Receipt_ColSubtotal"),
        };
        // Each line becomes a three-cell row in the same order as the headers.
        var rows = lines.Select(l => (IReadOnlyList<string>)new[]
        {
            l.Description,
            l.QuantityFormatted,
            l.SubtotalFormatted,
        }).ToList();
        return new PrintTable(headers, rows);
    }
}

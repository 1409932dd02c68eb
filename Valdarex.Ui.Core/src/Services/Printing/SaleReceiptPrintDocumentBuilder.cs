/*
 * Turns sale data into a list of print blocks for a thermal ticket: heading, date and cashier, an
 * items table, total, payments with optional QR references, change, and finally a barcode when the
 * sale number fits the pattern. Build opens a print culture scope first and holds it until it
 * returns, so the N2 and quantity formats inside, including those in ItemsTable, read the culture
 * that is current while the scope is held.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Localization;

namespace Valdarex.Ui.Core.Services.Printing;

/// <summary>
/// Arma el ticket de venta para térmica a partir de los datos de comprobante.
/// </summary>
public static partial class SaleReceiptPrintDocumentBuilder
{
    /// <param name="saleNumber">Número de venta (imprimible como barra optimizado para scanner).</param>
    public static PrintDocumentModel Build(
        string businessName,
        string saleNumber,
        string dateText,
        string cashierName,
        string baseCurrencyCode,
        IReadOnlyList<ReceiptLineItem> items,
        IReadOnlyList<ReceiptPaymentLine> payments,
        decimal total,
        decimal change,
        bool hasChange,
        ILocalizationService loc,
        bool atCost = false)
    {
        using var _ = PrintCulture.Scope(loc);

        var blocks = new List<PrintBlock>();

        if (!string.IsNullOrWhiteSpace(businessName))
            blocks.Add(new PrintHeading(businessName));
        // The sale number is always printed as text, even when a barcode of it is added at the
        // end.
        blocks.Add(new PrintHeading(saleNumber));
        blocks.Add(new PrintKeyValue(loc.Get("Str_POS_Receipt_Date"), dateText));
        blocks.Add(new PrintKeyValue(loc.Get("Str_Dashboard_ColCashier"), cashierName));

        blocks.Add(ItemsTable(items, loc));

        blocks.Add(new PrintKeyValue(loc.Get("Str_POS_Total"), $"{total:N2} {baseCurrencyCode}"));
        // The at-cost note sits right under the total it qualifies.
        if (atCost)
            blocks.Add(new PrintSubheading(loc.Get("Str_Receipt_AtCost")));

        blocks.Add(new PrintSubheading(loc.Get("Str_POS_Receipt_Payments")));
        foreach (var p in payments)
        {
            blocks.Add(new PrintKeyValue($"{p.MethodLabel} · {p.CurrencyCode}",
                p.Amount.ToString("N2", CultureInfo.CurrentCulture)));
            if (!string.IsNullOrWhiteSpace(p.QrReference))
            {
                blocks.Add(new PrintKeyValue(
                    loc.Get("Str_POS_Receipt_QrReference"), p.QrReference));
            }
        }

        // hasChange decides on its own, so a change of zero can still be printed, or a nonzero
        // value left out.
        if (hasChange)
        {
            blocks.Add(new PrintKeyValue(loc.Get("Str_POS_Change"),
                change.ToString("N2", CultureInfo.CurrentCulture)));
        }

        // Only numbers that pass IsNumber get a barcode; anything else keeps just the heading.
        if (IsNumber(saleNumber))
            blocks.Add(new PrintBarcode(saleNumber));

        return new PrintDocumentModel(blocks);
    }

    /// <remarks>"06ABF0-0000000969": prefijo hex 6 + guion + 4 dígitos o más ⇒ barra (cubre el salto a 5+ dígitos).</remarks>
    public static bool IsNumber(string text) => text is { Length: >= 8 } && SaleNumberPattern().IsMatch(text);

    /// <summary>
    /// Six uppercase hex characters, a hyphen and at least four digits: "0A1B2C-1234" matches,
    /// "0a1b2c-1234" fails on lowercase and "0A1B2C-123" on too few digits. Any match is at least
    /// 11 characters long, so the length check in IsNumber only turns away null and short text
    /// early.
    /// </summary>
    [GeneratedRegex("^[0-9A-F]{6}-[0-9]{4,}$")]
    private static partial Regex SaleNumberPattern();

    private static PrintTable ItemsTable(IReadOnlyList<ReceiptLineItem> items, ILocalizationService loc)
    {
        var headers = new[]
        {
            loc.Get("Str_POS_Receipt_ColQuantity"),
            loc.Get("Str_POS_Receipt_ColDescription"),
            loc.Get("Str_POS_Receipt_ColSubtotal"),
        };

        var rows = items.Select(i => (IReadOnlyList<string>)new[]
        {
            CatalogTextFormat.Quantity(i.Quantity, CultureInfo.CurrentCulture),
            i.ProductName,
            i.Subtotal.ToString("N2", CultureInfo.CurrentCulture),
        }).ToList();

        return new PrintTable(headers, rows);
    }

}

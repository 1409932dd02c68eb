/*
 * Builds the sale receipt as a list of print blocks in a fixed order: an optional business-name
 * heading, the sale number heading, date and cashier rows, the items table from ItemsTable, the
 * total with the base currency code, a payments subheading with one row per payment (plus a QR
 * reference row when one is set), and a change row when hasChange is set. All labels are resolved
 * while PrintCulture.Scope(loc) is open.
 */
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Localization;

namespace Valdarex.Ui.Core.Services.Printing;

/// <summary>
/// Composes the SALE RECEIPT as a structural document. Callers pass in the resolved texts;
/// the builder applies them in a fixed order so every output of the receipt carries the same
/// order.
/// </summary>
public static partial class SaleReceiptPrintDocumentBuilder
{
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
        ILocalizationService loc)
    {
        // The return sits inside the using, so the scope is disposed only after the whole model
        // has been built.
        using (PrintCulture.Scope(loc))
        {
            var document = new List<PrintBlock>();

            // A blank or whitespace-only business name adds no heading, which makes the sale
            // number the first block.
            if (!string.IsNullOrWhiteSpace(businessName))
            {
                document.Add(new PrintHeading(businessName));
            }

            document.Add(new PrintHeading(saleNumber));
            document.Add(new PrintKeyValue(loc.Get("Str_POS_Receipt_Date"), dateText));
            document.Add(new PrintKeyValue(loc.Get("Str_Dashboard_ColCashier"), cashierName));

            document.Add(ItemsTable(items, loc));

            document.Add(new PrintKeyValue(
                loc.Get("Str_POS_Total"),
                $"{total:N2} {baseCurrencyCode}"));

            document.Add(new PrintSubheading(loc.Get("Str_POS_Receipt_Payments")));

            foreach (var payment in payments)
            {
                // The label joins the method label and the currency code with " · ". The amount is
                // printed as N2 with no currency code, unlike the total.
                document.Add(new PrintKeyValue(
                    payment.MethodLabel + " · " + payment.CurrencyCode,
                    payment.Amount.ToString("N2")));

                if (!string.IsNullOrWhiteSpace(payment.QrReference))
                {
                    document.Add(new PrintKeyValue(
                        loc.Get("Str_POS_Receipt_QrReference"),
                        payment.QrReference));
                }
            }

            // Only hasChange decides this row, so a change of zero still prints when the flag is
            // true.
            if (hasChange)
            {
                document.Add(new PrintKeyValue(loc.Get("Str_POS_Change"), change.ToString("N2")));
            }

            return new PrintDocumentModel(document, false);
        }
    }

    // Columns: quantity / description / subtotal.
    private static PrintTable ItemsTable(
        IReadOnlyList<ReceiptLineItem> items,
        ILocalizationService loc)
    {
        var headers = new[]
        {
            loc.Get("Str_POS_Receipt_ColQuantity"),
            loc.Get("Str_POS_Receipt_ColDescription"),
            loc.Get("Str_POS_Receipt_ColSubtotal")
        };

        // Each row follows the header order. An empty items list yields a table with headers and
        // no rows.
        var rows = items
            .Select(item => (IReadOnlyList<string>)new[]
            {
                CatalogTextFormat.Quantity(item.Quantity, System.Globalization.CultureInfo.CurrentCulture),
                item.ProductName,
                item.Subtotal.ToString("N2")
            })
            .ToList();

        return new PrintTable(headers, rows);
    }
}

/*
 * Formats a sale's identifying number and its payment-method labels as extension methods. Number
 * builds the paper number from DeviceCode and the sequence, and falls back to ShortKey when there
 * is no sequence. The payment helpers map a method to a localisation key and append the pending
 * text.
 */
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;
using Valdarex.Ui.Core.Localization;

namespace Valdarex.Ui.Core.Services;

/// <summary>
/// How a sale is WRITTEN DOWN — its number, and how it was paid — for every screen
/// that lists one.
/// </summary>
/// <remarks>
/// These two had one copy per listing: the sales report and the order history each
/// carried their own short-key rule and their own method-label switch, which meant
/// the shift browser's dialog disagreed with the sale it showed by the paper number
/// the tills print (numbering has ONE authority, and this
/// is its reading side).
/// </remarks>
public static class SalePresentation
{
    /// <summary>The number this till reads that sale by — the paper number when it
    /// has one, otherwise the stable short key. The prefix comes from the sale's own
    /// device, not from this till's.</summary>
    public static string Number(this Sale sale)
    {
        // A sequence of zero or below gets the short key instead.
        if (sale.Sequence <= 0) return ShortKey(sale);
        // Example: a device id beginning ab12cd with Sequence 42 prints AB12CD-0042. The 0000
        // format pads to at least four digits, so 12345 prints in full.
        return $"{DeviceCode(sale.DeviceId)}-{sale.Sequence:0000}";
    }

    /// <summary>
    /// The sale's number, followed by the at-cost mark when the sale was made at cost.
    /// </summary>
    public static string NumberWithMarks(this Sale sale, ILocalizationService loc) =>
        !sale.AtCost ? Number(sale) : Number(sale) + " · " + loc.Get("Str_Sales_AtCost");

    /// <summary>The device code the paper numbers carry — six hex digits of the device
    /// GUID. Uppercase because it is printed.</summary>
    public static string DeviceCode(Guid deviceId) => deviceId.ToString("N")[..6].ToUpperInvariant();

    /// <summary>A sale's own 8-character key — its <c>IdempotencyKey</c> prefix for
    /// a sale that carries one, else the id's.</summary>
    public static string ShortKey(this Sale sale)
    {
        string? key = sale.IdempotencyKey;
        // A missing key, or one shorter than eight characters, falls back to the first eight
        // characters of the id in hyphenated form. That is its first hex group, which stays
        // lowercase, unlike DeviceCode.
        return key is { Length: >= 8 } ? key[..8] : sale.Id.ToString()[..8];
    }

    /// <summary>How a sale with this method was actually paid.</summary>
    /// <remarks>
    /// <paramref name="confirmed"/> carries whether the payment is still pending,
    /// and this is where "pending" is said, once, rather than re-invented by each report.
    /// </remarks>
    public static string PaymentMethodLabel(
        this ILocalizationService loc, PaymentMethod method, bool confirmed)
    {
        string label = loc.Get(PaymentMethodKey(method));
        // Example: an unconfirmed cash payment reads as the cash label followed by the pending
        // text in parentheses.
        return confirmed ? label : label + " (" + loc.Get("Str_Reports_SalePendingPayment") + ")";
    }

    /// <summary>
    /// Any method value not listed here maps to the generic other key.
    /// </summary>
    public static string PaymentMethodKey(PaymentMethod method) => method switch
    {
        PaymentMethod.Cash => "Str_POS_Method_Cash",
        PaymentMethod.Transfer => "Str_POS_Method_Transfer",
        PaymentMethod.Online => "Str_POS_Method_Online",
        _ => "Str_POS_Method_Other"
    };

    public static string PaymentMethodLabel(this ILocalizationService loc, SalePayment payment) =>
        PaymentMethodLabel(loc, payment.Method, !payment.IsPendingConfirmation);
}

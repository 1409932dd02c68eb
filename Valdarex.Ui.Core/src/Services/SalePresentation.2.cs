using Valdarex.Catalog.Entities;
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;

namespace Valdarex.Ui.Core.Services;

/// <summary>
/// The six-character device code, the friendly sale number and the payment
/// method labels: a friendlier face on the id people already have. The code
/// is the first six hex characters of the device id, uppercased.
/// </summary>
public static class SalePresentation
{
    /// <summary>
    /// The sale number: device code, a dash, then the device's sequence
    /// zero-padded to four. A sale without a sequence keeps its
    /// idempotency-key short form.
    /// </summary>
    public static string Number(this Sale sale)
    {
        if (sale.Sequence <= 0)
            return sale.ShortKey();

        return $"{DeviceCode(sale.DeviceId)}-{sale.Sequence:0000}";
    }

    /// <summary>The device code: the first six hex characters of the id, uppercased.</summary>
    public static string DeviceCode(Guid deviceId)
        => deviceId.ToString("N")[..6].ToUpperInvariant();

    /// <summary>
    /// First eight characters of the idempotency key — the sale's durable,
    /// device-generated identity. A key too short to carry eight falls back
    /// to the head of the sale id.
    /// </summary>
    public static string ShortKey(this Sale sale)
    {
        var key = sale.IdempotencyKey;
        return key is { Length: >= 8 } ? key[..8] : sale.Id.ToString()[..8];
    }

    /// <summary>
    /// A payment method's display label; an unconfirmed payment also reads
    /// as awaiting confirmation.
    /// </summary>
    public static string PaymentMethodLabel(this Valdarex.Ui.Core.Localization.ILocalizationService loc, PaymentMethod method, bool confirmed)
    {
        var label = loc.Get(PaymentMethodKey(method));
        return confirmed ? label : label + " (" + loc.Get("Str_Reports_SalePendingPayment") + ")";
    }

    /// <summary>The key under which a payment method's display label is catalogued.</summary>
    public static string PaymentMethodKey(PaymentMethod method) => method switch
    {
        PaymentMethod.Cash     => "Str_POS_Method_Cash",
        PaymentMethod.Transfer => "Str_POS_Method_Transfer",
        PaymentMethod.Online   => "Str_POS_Method_Online",
        _                      => "Str_POS_Method_Other",
    };

    /// <summary>A payment row's label, confirmation included.</summary>
    public static string PaymentMethodLabel(this Valdarex.Ui.Core.Localization.ILocalizationService loc, SalePayment payment)
        => loc.PaymentMethodLabel(payment.Method, !payment.IsPendingConfirmation);
}

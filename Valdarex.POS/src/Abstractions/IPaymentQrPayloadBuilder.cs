/*
 * Describes a request for a payment QR payload and selects, from the registered builders, the
 * builder for an account's kind.
 */
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;

namespace Valdarex.POS.Abstractions;

public record PaymentQrRequest(PaymentAccount Account, decimal Amount, string CurrencyCode,
                               string? Reference = null);

public static class PaymentQrPayloadBuilderExtensions
{
    /// <summary>
    /// Returns the first builder whose Kind matches; if no builder matches, it throws
    /// InvalidOperationException.
    /// </summary>
    public static IPaymentQrPayloadBuilder For(this IEnumerable<IPaymentQrPayloadBuilder> builders,
                                               PaymentAccountKind kind)
        => builders.FirstOrDefault(b => b.Kind == kind)
           ?? throw new InvalidOperationException($"No QR payload builder registered for {kind}.");
}

/*
 * Turns a payment account, amount, currency and optional reference into a QR payload string, with
 * one builder per account kind picked by For.
 */
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;

namespace Valdarex.POS.Abstractions;

public interface IPaymentQrPayloadBuilder
{
    PaymentAccountKind Kind { get; }

    string Build(PaymentQrRequest request);
}

public record PaymentQrRequest(
    PaymentAccount Account,
    decimal Amount,
    string CurrencyCode,
    string? Reference = null);

/// <summary>
/// If several builders report the same kind, FirstOrDefault returns the first in enumeration order
/// and ignores the rest.
/// </summary>
public static class PaymentQrPayloadBuilderExtensions
{
    /// <summary>Resolves the builder for an account's kind, throwing if none is registered for it.</summary>
    public static IPaymentQrPayloadBuilder For(this IEnumerable<IPaymentQrPayloadBuilder> builders, PaymentAccountKind kind) =>
        builders.FirstOrDefault(b => b.Kind == kind)
            ?? throw new InvalidOperationException($"No QR payload builder registered for {kind}.");
}

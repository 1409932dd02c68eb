/*
 * Each builder serves the single account kind named by Kind and turns a request into the text a QR
 * code encodes.
 */
using Valdarex.POS.Enums;

namespace Valdarex.POS.Abstractions;

/// <summary>Builds the QR payload encoded for a payment account kind.</summary>
public interface IPaymentQrPayloadBuilder
{
    PaymentAccountKind Kind { get; }
    string Build(PaymentQrRequest request);
}

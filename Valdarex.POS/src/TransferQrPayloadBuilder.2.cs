using System.Linq;
using Valdarex.POS.Abstractions;
using Valdarex.POS.Enums;

namespace Valdarex.POS;

/// <summary>
/// QR de transferencia: número de cuenta y teléfono de notificación de la
/// cuenta de pago, solo con sus dígitos.
/// </summary>
public class TransferQrPayloadBuilder : IPaymentQrPayloadBuilder
{
    public const string Prefix = "TRANSFERMOVIL_ETECSA,TRANSFERENCIA,";

    public PaymentAccountKind Kind => PaymentAccountKind.Transfer;

    public string Build(PaymentQrRequest request)
    {
        var account = Digits(request.Account.AccountNumber);
        var phone = Phone(request.Account.NotifyPhone);
        return $"{Prefix}{account},{phone},";
    }

    private static string Digits(string? text) => new((text ?? string.Empty).Where(char.IsAsciiDigit).ToArray());

    private static string Phone(string? text)
    {
        var digits = Digits(text);
        return digits.Length is 10 && digits.StartsWith("53", StringComparison.Ordinal)
            ? digits[2..]
            : digits;
    }
}

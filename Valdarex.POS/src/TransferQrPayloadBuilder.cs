/*
 * Builds the text of a bank-transfer QR code: a fixed prefix, the account number, the notify phone
 * and a closing comma, separated by commas. Anything that is not an ASCII digit is stripped from
 * both the account number and the phone, and null becomes empty.
 */
using Valdarex.POS.Abstractions;
using Valdarex.POS.Enums;

namespace Valdarex.POS;

/// <summary>
/// TranfirMovil of ETECSA: shown as a QR in the mobile application.
/// </summary>
public class TransferQrPayloadBuilder : IPaymentQrPayloadBuilder
{
    public const string Prefix = "TRANSFERMOVIL_ETECSA,TRANSFERENCIA,";

    public PaymentAccountKind Kind => PaymentAccountKind.Transfer;

    public string Build(PaymentQrRequest request)
        => $"{Prefix}{Digits(request.Account.AccountNumber)},{Phone(request.Account.NotifyPhone)},";

    private static string Digits(string? text)
        => new([.. (text ?? string.Empty).Where(char.IsAsciiDigit)]);

    /// <summary>The phone goes without its national code: '55512345', not '+5355512345'.</summary>
    private static string Phone(string? text)
    {
        var digits = Digits(text);
        // "+53 5551 2345" becomes "5355512345": ten digits starting with 53, so the result is
        // "55512345". A number of any other length is kept whole.
        return digits.Length == 10 && digits.StartsWith("53", StringComparison.Ordinal)
            ? digits[2..]
            : digits;
    }
}

/*
 * Builds the QR JSON by hand so the keys always appear in a fixed order. Each string value is
 * quoted and escaped through System.Text.Json. The sanitized reference must not be empty, the
 * provider number is reduced to ASCII digits, the amount is formatted with invariant culture, and
 * the merchant name is reduced to a plain upper-case title.
 */
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Valdarex.POS.Abstractions;
using Valdarex.POS.Enums;

namespace Valdarex.POS;

/// <summary>
/// The <see cref="PaymentAccountKind.Online"/> QR: a flat JSON object carrying the sale reference,
/// the amount, the currency, the provider number and a short title.
/// </summary>
public class OnlinePaymentQrPayloadBuilder : IPaymentQrPayloadBuilder
{
    private static readonly JsonSerializerOptions Options = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public PaymentAccountKind Kind => PaymentAccountKind.Online;

    public string Build(PaymentQrRequest request)
    {
        var reference = SaleQrReference.Sanitize(request.Reference);
        // The check runs after sanitizing, so a reference that sanitizes to empty also throws.
        if (reference.Length == 0)
            throw new ArgumentException("An online-payment QR needs the sale reference (id_transaccion).", nameof(request));

        // numero_proveedor is expected numeric; keep only the digits.
        var provider = new string((request.Account.ProviderNumber ?? string.Empty).Where(char.IsAsciiDigit).ToArray());

        // The amount is written as a bare JSON number, while the version is a fixed string
        // literal.
        return
            "{" +
            "\"id_transaccion\":" + Str(reference) +
            ",\"importe\":" + FormatAmount(request.Amount) +
            ",\"moneda\":" + Str(request.CurrencyCode) +
            ",\"numero_proveedor\":" + Str(provider) +
            ",\"version\":\"5\"" +
            ",\"titulo\":" + Str(Title(request.Account.MerchantName)) +
            "}";
    }

    private static string Str(string value) => JsonSerializer.Serialize(value, Options);

    /// <summary>
    /// Rounds to 2dp (half away from zero); whole amounts have no decimals (<c>100</c> → <c>"100"</c>),
    /// others have exactly two (<c>4.5</c> → <c>"4.50"</c>).
    /// </summary>
    internal static string FormatAmount(decimal amount)
    {
        // Worked examples: 4.005 becomes 4.01, and 2.999 becomes 3.00, which equals its truncation
        // and prints as "3".
        var rounded = decimal.Round(amount, 2, MidpointRounding.AwayFromZero);

        return rounded == decimal.Truncate(rounded)
            ? rounded.ToString("0", CultureInfo.InvariantCulture)
            : rounded.ToString("0.00", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Labels the transfer in the customer's bank: accents stripped, upper case, only letters A-Z,
    /// digits, '-' and '.', with runs of whitespace collapsed to one space.
    /// </summary>
    internal static string Title(string? name)
    {
        var decomposed = (name ?? string.Empty).Trim().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder();

        foreach (var ch in decomposed)
        {
            // FormD splits "é" into 'e' plus a combining mark, so skipping the mark turns "Café"
            // into "CAFE".
            if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark)
                continue; // accent stripped
            var upper = char.ToUpperInvariant(ch);
            // Other characters are dropped without adding a space. For example, "A & B" gives "A",
            // then one space, then the '&' is dropped and the second space is skipped, giving "A
            // B".
            if ((upper is >= 'A' and <= 'Z') || (upper is >= '0' and <= '9') || upper is '-' or '.')
                sb.Append(upper);
            else if (char.IsWhiteSpace(upper) && sb.Length > 0 && sb[^1] != ' ')
                sb.Append(' ');
        }

        // A space can be left at the end when only dropped characters follow it, as in "A &",
        // which becomes "A ".
        return sb.ToString().Trim();
    }
}

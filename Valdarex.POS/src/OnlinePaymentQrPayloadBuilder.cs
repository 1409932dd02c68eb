/*
 * Turns a payment request into the JSON text for an online-payment QR code without any I/O. Build
 * sanitizes the sale reference and rejects an empty one, keeps only the digits of the provider
 * number, formats the amount and normalizes the title. It then joins them in a fixed key order and
 * passes every string value through Str for JSON quoting.
 */
namespace Valdarex.POS;

using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Valdarex.POS.Abstractions;
using Valdarex.POS.Enums;

/// <summary>
/// Builds the <b>Online Payment QR</b> for an online (e-commerce) payment account
/// — the key-value JSON the integration accepts. Pure: no I/O, deterministic for a
/// fixed input.
/// <para>
/// Payload version 5, required keys only:
/// <c>id_transaccion</c> (the sanitized sale reference), <c>importe</c> (the
/// charged amount, rounded to cents), <c>moneda</c> (the charged account's
/// currency code), <c>numero_proveedor</c> (digits-only, normalized on output from
/// the free-text registered value), and <c>titulo</c> (ASCII — the account's
/// registered name normalized on output; empty when the account has none).
/// Optional keys are omitted.
/// </para>
/// The JSON is hand-built in a fixed key order with
/// <see cref="JavaScriptEncoder.UnsafeRelaxedJsonEscaping"/>, so it carries no HTML
/// escaping — no <c>+</c> escaped as <c>\u002b</c>, no <c>&amp;</c> as
/// <c>\u0026</c>, and no forward slashes escaped.
/// </summary>
public class OnlinePaymentQrPayloadBuilder : IPaymentQrPayloadBuilder
{
    // Strings still need JSON safety (a quote or control character in a value
    // would break the record), but relaxed escaping keeps '+', '&' and '/' literal.
    private static readonly JsonSerializerOptions Options =
        new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <inheritdoc/>
    public PaymentAccountKind Kind => PaymentAccountKind.Online;

    /// <inheritdoc/>
    public string Build(PaymentQrRequest request)
    {
        string reference = SaleQrReference.Sanitize(request.Reference);
        if (reference.Length == 0)
        {
            // The check runs on the sanitized value, so a reference that sanitizes to nothing is
            // rejected as well.
            throw new ArgumentException(
                "An online-payment QR needs the sale reference (id_transaccion).", nameof(request));
        }

        // A null provider number gives an empty string; otherwise only ASCII digits survive, so
        // "12-345 A" becomes "12345".
        string provider = new((request.Account.ProviderNumber ?? string.Empty)
            .Where(char.IsAsciiDigit).ToArray());

        // The keys are written verbatim and in a fixed order, which is why the
        // payload is hand-built.
        string json =
            $"{{\"id_transaccion\":{Str(reference)}" +
            $",\"importe\":{FormatAmount(request.Amount)}" +
            $",\"moneda\":{Str(request.CurrencyCode)}" +
            $",\"numero_proveedor\":{Str(provider)}" +
            $",\"version\":\"5\"" +
            $",\"titulo\":{Str(Title(request.Account.MerchantName))}}}";
        return json;
    }

    /// <summary>
    /// Returns the value as a quoted JSON string literal, with quotes and control characters
    /// escaped under the relaxed encoder.
    /// </summary>
    private static string Str(string value)
        => JsonSerializer.Serialize(value, Options);

    /// <summary>The charged amount as a bare JSON number: no currency symbol,
    /// thousand separator or space, always rounded to cents, and an integer
    /// whenever the cents are zero (<c>20000</c>, never <c>20000.00</c>).
    /// Invariant culture: the decimal point is always a period.</summary>
    internal static string FormatAmount(decimal amount)
    {
        // Rounding comes first, so 19999.995 becomes 20000.00, equals its truncation and prints as
        // 20000, while 12.5 keeps a fraction and prints as 12.50.
        decimal rounded = decimal.Round(amount, 2, MidpointRounding.AwayFromZero);
        return rounded == decimal.Truncate(rounded)
            ? rounded.ToString("0", CultureInfo.InvariantCulture)
            : rounded.ToString("0.00", CultureInfo.InvariantCulture);
    }

    /// <summary>The account title as uppercase ASCII. The registered value is
    /// normalized on output — accents stripped, uppercased, anything outside
    /// <c>A–Z 0–9 - .</c> dropped and runs of blanks collapsed to one space — so
    /// the free-text name cannot put accents or '/' on the wire. A name with
    /// nothing legal left gives an empty title.</summary>
    internal static string Title(string? name)
    {
        // Decomposing to FormD splits an accented letter into its base letter plus a combining
        // mark, which the loop then drops.
        string value = (name ?? string.Empty).Trim().Normalize(NormalizationForm.FormD);
        StringBuilder builder = new();
        foreach (char c in value)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark)
            {
                continue; // strip the accent; the letter stays
            }

            char upper = char.ToUpperInvariant(c);
            bool legal = upper is >= 'A' and <= 'Z' or >= '0' and <= '9' or '-' or '.';
            if (legal)
            {
                builder.Append(upper);
            }
            else if (char.IsWhiteSpace(upper) && builder.Length > 0 && builder[^1] != ' ')
            {
                // A blank is added only after a legal character and never twice in a row, so
                // blanks around dropped characters merge; "Café / Bar" gives CAFE BAR.
                builder.Append(' ');
            }
        }

        // Trim removes the single blank left when the name ends in dropped characters, as in "ABC
        // /" giving ABC.
        return builder.ToString().Trim();
    }
}

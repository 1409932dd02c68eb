/*
 * Builds QR references from a sale's sequence number or its id, and reduces free text to the
 * uppercase character set those references use.
 */
using System.Text;
using System.Globalization;

namespace Valdarex.POS;

/// <summary>
/// Deterministic references for the QR-printing export. When a sale has no persisted correlative number,
/// the caller passes <c>0</c> and a stable reference is derived from the sale's id. Once a persisted
/// sequence exists, the reference is <see cref="Prefix"/> plus that number.
/// </summary>
public static class SaleQrReference
{
    public const string Prefix = "VALDAREX-V";

    public static string For(Guid saleId, int sequence = 0)
    {
        // Sequence 42 becomes VALDAREX-V000042; zero or a negative sequence falls back to the first
        // eight hex digits of the id, uppercased.
        return sequence > 0
            ? Prefix + sequence.ToString("000000", CultureInfo.InvariantCulture)
            : Prefix + saleId.ToString("N").Substring(0, 8).ToUpperInvariant();
    }

    public static string Sanitize(string? reference)
    {
        var cleaned = new StringBuilder();
        var raw = (reference ?? string.Empty).Trim();
        // Keeps only ASCII letters, digits, dash and underscore after uppercasing, so "valdarex-v
        // 12" becomes "VALDAREX-V12" and null becomes empty.
        for (var index = 0; index < raw.Length; ++index)
        {
            var character = char.ToUpperInvariant(raw[index]);
            if ((character >= 'A' && character <= 'Z') || (character >= '0' && character <= '9') ||
                character == '-' || character == '_')
                cleaned.Append(character);
        }

        return cleaned.ToString();
    }
}

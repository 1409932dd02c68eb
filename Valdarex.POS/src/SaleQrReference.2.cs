using System.Globalization;
using System.Text;

namespace Valdarex.POS;

/// <summary>Builds and cleans the v0 payment reference encoded in fiscal receipt QR codes.</summary>
public static class SaleQrReference
{
    public const string Prefix = "VALDAREX-V";

    /// <summary>
    /// New receipts use a permanent server sequence. The GUID fallback preserves compatibility
    /// with sales that exist before migration and with read models that have no sequence value.
    /// </summary>
    public static string For(Guid saleId, int sequence = 0) =>
        sequence > 0
            ? Prefix + sequence.ToString("000000", CultureInfo.InvariantCulture)
            : Prefix + saleId.ToString("N")[..8].ToUpperInvariant();

    /// <summary>The cleaned receipt reference: trimmed, uppercased, keeping only
    /// A-Z, 0-9, '-' and '_', with every other character dropped — not padded,
    /// not replaced.</summary>
    public static string Sanitize(string? reference)
    {
        // Keep A-Z, 0-9, '-' and '_', uppercase, drop the rest.
        var result = new StringBuilder();
        foreach (var c in (reference ?? string.Empty).Trim())
        {
            var u = char.ToUpperInvariant(c);
            if (u is >= 'A' and <= 'Z' or >= '0' and <= '9' or '-' or '_')
                result.Append(u);
        }
        return result.ToString();
    }
}

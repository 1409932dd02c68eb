using System.Buffers.Text;
using System.Text;

namespace Valdarex.Licensing;

/// <summary>
/// <para>
/// A licence token: the signed licence document as one base64url string behind a fixed prefix,
/// so a licence travels as one pasted string.
/// </para>
/// <para>
/// The document inside is unchanged byte for byte, so the signature over it still verifies.
/// </para>
/// </summary>
public static class LicenseTokenFormat
{
    /// <summary>The fixed prefix that marks a licence token.</summary>
    public const string Prefix = "BPOS1-";

    /// <summary>The prefix plus unpadded base64url of the document's UTF-8 bytes.</summary>
    public static string Encode(string signedJson) =>
        Prefix + Base64Url.EncodeToString(Encoding.UTF8.GetBytes(signedJson));

    /// <summary>
    /// The wrapped document, out. False for anything without the prefix or that does not decode.
    /// </summary>
    public static bool TryDecode(string? token, out string json)
    {
        json = string.Empty;
        var value = token?.Trim();

        // Ordinal: the prefix has to match exactly.
        if (value is null || !value.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return false;
        }

        try
        {
            json = Encoding.UTF8.GetString(Base64Url.DecodeFromChars(value.AsSpan(Prefix.Length)));
            return json.Length > 0;
        }
        catch
        {
            // Invalid length and invalid base64 are one answer, not two to special-case.
            return false;
        }
    }
}

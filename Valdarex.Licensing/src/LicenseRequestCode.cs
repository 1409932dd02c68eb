using System.Text;
using System.Text.Json;

namespace Valdarex.Licensing;

/// <summary>
/// <para>
/// An activation request as one short, pasteable string: the organisation it is for and the
/// machine's fingerprint components.
/// </para>
/// </summary>
public static class LicenseRequestCode
{
    /// <summary>Format prefix and version. A changed body takes a changed prefix, never a silent reinterpretation.</summary>
    public const string Prefix = "BLR1.";

    /// <summary>The organisation and every fingerprint component of the machine.</summary>
    private sealed record Body(Guid OrganizationId, Dictionary<string, string> Components);

    /// <summary>The request as one paste. Base64url without padding, so nothing in it can be mangled by a mail client or a chat window.</summary>
    public static string Encode(Guid organizationId, IReadOnlyDictionary<string, string> components)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(new Body(organizationId, new(components)));
        return Prefix + Convert.ToBase64String(json).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>The request back out. Whitespace is dropped first, so the paste survives a mail client re-wrapping it.</summary>
    public static bool TryDecode(string text, out Guid organizationId, out IReadOnlyDictionary<string, string> components)
    {
        organizationId = Guid.Empty;
        components = new Dictionary<string, string>();
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var clean = new string(text.Where(c => !char.IsWhiteSpace(c)).ToArray());
        if (!clean.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return false;
        }

        try
        {
            var base64 = clean[Prefix.Length..].Replace('-', '+').Replace('_', '/');
            base64 = base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=');
            var body = JsonSerializer.Deserialize<Body>(Encoding.UTF8.GetString(Convert.FromBase64String(base64)));
            if (body is null || body.OrganizationId == Guid.Empty || body.Components is null or { Count: 0 })
            {
                return false;
            }

            organizationId = body.OrganizationId;
            components = body.Components;
            return true;
        }
        catch (Exception ex) when (ex is FormatException or JsonException or ArgumentException)
        {
            // A request that will not read is the same as no request.
            return false;
        }
    }
}

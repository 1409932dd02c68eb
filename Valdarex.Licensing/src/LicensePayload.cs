using System.Text.Json;

namespace Valdarex.Licensing;

/// <summary>
/// The byte sequence a license signature covers, shared by every signer and verifier so they
/// cannot drift apart.
/// </summary>
public static class LicensePayload
{
    /// <summary>
    /// <paramref name="licenseJson"/> with the Signature property removed (in any letter case),
    /// re-serialised compactly with the remaining properties in their original order.
    /// </summary>
    public static string GetSignableJson(string licenseJson)
    {
        using var doc = JsonDocument.Parse(licenseJson);
        return JsonSerializer.Serialize(doc.RootElement.EnumerateObject()
            .Where(p => !p.Name.Equals("Signature", StringComparison.OrdinalIgnoreCase))
            .ToDictionary(p => p.Name, p => p.Value.Clone()));
    }
}

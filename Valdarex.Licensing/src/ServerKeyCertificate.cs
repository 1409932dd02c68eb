using System.Text.Json.Serialization;

namespace Valdarex.Licensing;

/// <summary>
/// Lo que la maestra firma para el server: su clave pública y la vigencia de
/// esa clave.
/// </summary>
public sealed record ServerKeyCertificate(string Kind, string IssuedBy, string KeyId, string PublicKey, DateOnly NotBefore, DateOnly NotAfter)
{
    [JsonIgnore]
    public byte[] PublicKeyBytes => Convert.FromBase64String(PublicKey);
}

/// <summary>El certificado serializado, listo para firmar sus bytes y leer de vuelta.</summary>
public static class ServerKeyCertificateFormat
{
    public const string Kind = "server_signing_key";
    public const string Prefix = "BSK1-";

    /// <summary>Dominio de separación: la firma de un certificado no vale como firma de nada más.</summary>
    public const string DomainPrefix = "valdarex-server-key/v1\n";

    /// <summary>Identificador corto y estable de una clave pública: los 16 primeros hex de su SHA-256.</summary>
    public static string KeyIdOf(byte[] subjectPublicKeyInfo) => Convert
        .ToHexString(System.Security.Cryptography.SHA256.HashData(subjectPublicKeyInfo))[..16]
        .ToLowerInvariant();

    public static string BuildJson(byte[] serverPublicKey, DateOnly notBefore, DateOnly notAfter)
        => System.Text.Json.JsonSerializer.Serialize(new ServerKeyCertificate(
            Kind,
            "server",
            KeyIdOf(serverPublicKey),
            Convert.ToBase64String(serverPublicKey),
            notBefore,
            notAfter), Json);

    public static byte[] SignableBytes(string json) => System.Text.Encoding.UTF8.GetBytes(DomainPrefix + json);

    public static string Encode(string json, byte[] signature)
    {
        var jsonPart = System.Buffers.Text.Base64Url.EncodeToString(System.Text.Encoding.UTF8.GetBytes(json));
        var sigPart = System.Buffers.Text.Base64Url.EncodeToString(signature);
        return $"{Prefix}{jsonPart}.{sigPart}";
    }

    public static bool TryRead(string? text, out string json, out byte[] signature, out ServerKeyCertificate? parsed)
    {
        json = string.Empty;
        signature = [];
        parsed = null;

        try
        {
            var t = text?.Trim();
            if (t is null || !t.StartsWith(Prefix, StringComparison.Ordinal)) return false;

            var parts = t[Prefix.Length..].Split('.');
            if (parts.Length != 2) return false;

            json = System.Text.Encoding.UTF8.GetString(System.Buffers.Text.Base64Url.DecodeFromChars(parts[0]));
            signature = System.Buffers.Text.Base64Url.DecodeFromChars(parts[1]);
            parsed = System.Text.Json.JsonSerializer.Deserialize<ServerKeyCertificate>(json, Json);
            return parsed is not null;
        }
        catch
        {
            return false;
        }
    }

    public static bool TryVerify(string? text, out ServerKeyCertificate? certificate)
    {
        certificate = null;
        if (!TryRead(text, out var json, out var signature, out var parsed)) return false;
        if (!VendorSignature.Verify(SignableBytes(json), signature)) return false;

        if (parsed!.Kind != Kind || parsed.IssuedBy != ServerLicenseSigner.IssuedByServer) return false;

        // El KeyId tiene que corresponder a la clave que dice contener: si no, el mismo
        // certificado con un id de otra clave sería una clave disfrazada.
        try
        {
            if (parsed.KeyId != KeyIdOf(parsed.PublicKeyBytes)) return false;
        }
        catch (FormatException)
        {
            return false;
        }

        certificate = parsed;
        return true;
    }

    private static readonly System.Text.Json.JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };
}

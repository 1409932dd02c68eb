namespace Valdarex.Licensing;

/// <summary>
/// Contenido de un token de recuperación: para qué es, a qué organización, un nonce
/// único de un solo uso y cuándo caduca. Kind dice el tipo de token; quien valida exige
/// el suyo, así que ningún otro token puede colarse.
/// </summary>
public sealed record PasswordResetToken(string Kind, Guid OrganizationId, string Nonce, DateTime ExpiresAt);

/// <summary>
/// El token de recuperación de contraseña serializado, listo para que un servicio aparte firme
/// sus bytes. Carga los bytes que se firman, arma la forma de texto del token y lo lee de
/// vuelta.
/// </summary>
public static class PasswordResetTokenFormat
{
    public const string Kind = "password_reset";

    /// <summary>Dominio de separación, igual que el de un certificado: queda firmado.</summary>
    public const string DomainPrefix = "valdarex-password-reset/v1\n";

    public const string Prefix = "BPRS1-";

    public static string BuildJson(Guid organizationId, string nonce, DateTime expiresAtUtc)
        => System.Text.Json.JsonSerializer.Serialize(new PasswordResetToken(Kind, organizationId, nonce, expiresAtUtc), Json);

    public static byte[] SignableBytes(string json) => System.Text.Encoding.UTF8.GetBytes(DomainPrefix + json);

    public static string Encode(string json, byte[] signature)
    {
        var jsonPart = System.Buffers.Text.Base64Url.EncodeToString(System.Text.Encoding.UTF8.GetBytes(json));
        var sigPart = System.Buffers.Text.Base64Url.EncodeToString(signature);
        return $"{Prefix}{jsonPart}.{sigPart}";
    }

    public static bool TryRead(string? token, out string json, out byte[] signature, out PasswordResetToken? parsed)
        => TryDecode(token, out json, out signature, out parsed);

    internal static bool TryDecode(string? token, out string json, out byte[] signature, out PasswordResetToken? parsed)
    {
        json = string.Empty;
        signature = Array.Empty<byte>();
        parsed = null;

        try
        {
            var text = token?.Trim();
            if (text is null || !text.StartsWith(Prefix, StringComparison.Ordinal)) return false;

            var parts = text[Prefix.Length..].Split('.');
            if (parts.Length != 2) return false;

            json = System.Text.Encoding.UTF8.GetString(System.Buffers.Text.Base64Url.DecodeFromChars(parts[0]));
            signature = System.Buffers.Text.Base64Url.DecodeFromChars(parts[1]);
            parsed = System.Text.Json.JsonSerializer.Deserialize<PasswordResetToken>(json, Json);
            return parsed is not null;
        }
        catch
        {
            return false;
        }
    }

    private static readonly System.Text.Json.JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };
}

using System.Text.Json;
using Valdarex.Licensing.Models;

namespace Valdarex.Licensing;

/// <summary>
/// Firma tokens con la llave del server, que embebe su certificado. Un certificado
/// que no es de fiar o cuya llave no corresponde con la privada se rechaza en la fábrica.
/// </summary>
public sealed class ServerLicenseSigner : IDisposable
{
    public const string IssuedByServer = "server";

    private readonly System.Security.Cryptography.ECDsa _key;

    public string Certificate { get; }
    public ServerKeyCertificate Info { get; }

    /// <summary>
    /// Null, con el motivo, si el certificado no es de fiar o no corresponde con la
    /// llave privada.
    /// </summary>
    public static ServerLicenseSigner? TryCreate(System.Security.Cryptography.ECDsa key, string certificateText, out string? problem)
    {
        problem = null;
        if (!ServerKeyCertificateFormat.TryVerify(certificateText, out var info))
        {
            problem = "The certificate was not signed by a master key this build trusts.";
            return null;
        }

        if (!key.ExportSubjectPublicKeyInfo().AsSpan().SequenceEqual(info!.PublicKeyBytes))
        {
            problem = "The certificate is for another key than the private one.";
            return null;
        }

        return new ServerLicenseSigner(key, certificateText.Trim(), info);
    }

    private ServerLicenseSigner(System.Security.Cryptography.ECDsa key, string certificate, ServerKeyCertificate info)
    {
        _key = key;
        Certificate = certificate;
        Info = info;
    }

    /// <summary>
    /// El token firmado con llave y certificado. Firma los mismos bytes canónicos que
    /// el validador reconstruye, con el certificado incluido en el payload.
    /// </summary>
    public LicenseToken Sign(LicenseToken draft)
    {
        if (draft.OrganizationId == Guid.Empty)
            throw new InvalidOperationException("A server license is always for an organization.");
        if (draft.IssuedAt < Info.NotBefore || draft.IssuedAt > Info.NotAfter)
            throw new InvalidOperationException("The server key is not valid on the day of issue.");

        var signed = new LicenseToken
        {
            LicenseId = draft.LicenseId,
            Customer = draft.Customer,
            OrganizationId = draft.OrganizationId,
            MachineFingerprint = draft.MachineFingerprint,
            FingerprintComponents = draft.FingerprintComponents,
            IssuedAt = draft.IssuedAt,
            ExpiresAt = draft.ExpiresAt,
            Features = draft.Features,
            Grants = draft.Grants,
            IssuedBy = IssuedByServer,
            KeyCertificate = Certificate,
            Signature = string.Empty
        };

        var payload = LicensePayload.GetSignableJson(JsonSerializer.Serialize(signed));
        var signature = _key.SignData(System.Text.Encoding.UTF8.GetBytes(payload), System.Security.Cryptography.HashAlgorithmName.SHA256);

        return new LicenseToken
        {
            LicenseId = signed.LicenseId,
            Customer = signed.Customer,
            OrganizationId = signed.OrganizationId,
            MachineFingerprint = signed.MachineFingerprint,
            FingerprintComponents = signed.FingerprintComponents,
            IssuedAt = signed.IssuedAt,
            ExpiresAt = signed.ExpiresAt,
            Features = signed.Features,
            Grants = signed.Grants,
            IssuedBy = signed.IssuedBy,
            KeyCertificate = signed.KeyCertificate,
            Signature = Convert.ToBase64String(signature)
        };
    }

    public static string Encode(LicenseToken token) => LicenseTokenFormat.Encode(JsonSerializer.Serialize(token));

    public void Dispose() => _key.Dispose();
}

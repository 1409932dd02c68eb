using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Valdarex.Licensing.Abstractions;
using Valdarex.Licensing.Models;

namespace Valdarex.Licensing;

public class LicenseVerifier : ILicenseValidator
{
    private IMachineFingerprint _fingerprintService;
    private ITrustedTimeClock _trustedClock;
    private readonly IReadOnlySet<string> _retiredServerKeys;
    private const int FingerprintMaxDifferences = 1;

    private static readonly JsonSerializerOptions TokenJsonOptions = new() { PropertyNameCaseInsensitive = true };

    public LicenseVerifier(IMachineFingerprint fingerprintService, ITrustedTimeClock trustedClock, IReadOnlySet<string>? retiredServerKeys = null)
    {
        _fingerprintService = fingerprintService;
        _trustedClock = trustedClock;
        _retiredServerKeys = retiredServerKeys ?? RetiredServerKeys.Embedded;
    }

    public LicenseValidationResult Validate(
        string licenseText,
        FingerprintResult currentFingerprint,
        Guid? expectedOrganizationId = null)
    {
        // Only a BPOS1-prefixed token is accepted as a license.
        if (!LicenseTokenFormat.TryDecode(licenseText, out var json))
        {
            return LicenseValidationResult.Fail(LicenseStatus.Tampered, "That is not a license token (it starts with BPOS1-).");
        }

        LicenseToken token;
        try
        {
            token = JsonSerializer.Deserialize<LicenseToken>(json, TokenJsonOptions)
                ?? throw new InvalidOperationException("Null token");
        }
        catch
        {
            return LicenseValidationResult.Fail(LicenseStatus.Tampered, "License data could not be parsed.");
        }

        // No issuer: signed with the vendor key. "server": signed with a server key whose
        // certificate the token carries, and that certificate is checked too.
        if (token.IssuedBy.Length == 0)
        {
            if (!VerifySignature(json, token.Signature))
            {
                return LicenseValidationResult.Fail(LicenseStatus.InvalidSignature, "License signature is invalid.");
            }
        }
        else if (token.IssuedBy == "server")
        {
            if (VerifyServerIssued(json, token) is { } refusal)
            {
                return refusal;
            }
        }
        else
        {
            return LicenseValidationResult.Fail(LicenseStatus.InvalidSignature, "Unknown license issuer.");
        }

        // Guid.Empty means no organisation; a licence must be bound to a real one.
        if (token.OrganizationId == Guid.Empty)
        {
            return LicenseValidationResult.Fail(LicenseStatus.WrongOrganization, "This license is not bound to any organization.");
        }

        if (expectedOrganizationId is { } expectedOrgId && token.OrganizationId != expectedOrgId)
        {
            return LicenseValidationResult.Fail(LicenseStatus.WrongOrganization, "This license belongs to another organization.");
        }

        if (!_fingerprintService.FuzzyMatch(
                token.FingerprintComponents,
                currentFingerprint.Components,
                FingerprintMaxDifferences))
        {
            return LicenseValidationResult.Fail(LicenseStatus.FingerprintMismatch, "This license is bound to a different machine.");
        }

        if (_trustedClock.IsClockAnomaly())
        {
            return LicenseValidationResult.Fail(LicenseStatus.ClockAnomaly, "System clock appears to have been rolled back.");
        }

        if (token.ExpiresAt is { } expiresAt && DateOnly.FromDateTime(_trustedClock.GetTrustedNow()) > expiresAt)
        {
            return LicenseValidationResult.Fail(LicenseStatus.Expired, $"License expired on {expiresAt}.");
        }

        return LicenseValidationResult.Ok(token);
    }

    /// <summary>
    /// A failure, or <c>null</c> when the token is vouched for by the server key it carries.
    ///
    /// Checks, in order:
    /// <list type="bullet">
    /// <item><b>The certificate is genuine</b> and its key has not been retired.</item>
    /// <item><b>The token was issued inside the certificate's validity window</b>.</item>
    /// <item><b>That server key signed these bytes</b>.</item>
    /// </list>
    /// </summary>
    private LicenseValidationResult? VerifyServerIssued(string licenseJson, LicenseToken token)
    {
        if (!ServerKeyCertificateFormat.TryVerify(token.KeyCertificate, out var certificate))
        {
            return LicenseValidationResult.Fail(LicenseStatus.InvalidSignature, "The server key certificate is not valid.");
        }

        if (_retiredServerKeys.Contains(certificate.KeyId))
        {
            return LicenseValidationResult.Fail(LicenseStatus.InvalidSignature, "The server key that signed this license has been retired.");
        }

        // A certificate is valid for a window, and a token only from inside it.
        if (token.IssuedAt < certificate.NotBefore || token.IssuedAt > certificate.NotAfter)
        {
            return LicenseValidationResult.Fail(LicenseStatus.InvalidSignature, "The server key was not valid when this license was issued.");
        }

        try
        {
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(certificate.PublicKeyBytes, out _);

            var signable = LicensePayload.GetSignableJson(licenseJson);
            return key.VerifyData(Encoding.UTF8.GetBytes(signable), Convert.FromBase64String(token.Signature), HashAlgorithmName.SHA256)
                ? null
                : LicenseValidationResult.Fail(LicenseStatus.InvalidSignature, "License signature is invalid.");
        }
        catch
        {
            return LicenseValidationResult.Fail(LicenseStatus.InvalidSignature, "License signature is invalid.");
        }
    }

    /// <summary>The vendor key's check on the signable bytes of the document.</summary>
    private static bool VerifySignature(string licenseJson, string signatureBase64)
    {
        try
        {
            var signable = LicensePayload.GetSignableJson(licenseJson);
            return VendorSignature.Verify(Encoding.UTF8.GetBytes(signable), Convert.FromBase64String(signatureBase64));
        }
        catch
        {
            return false;
        }
    }
}

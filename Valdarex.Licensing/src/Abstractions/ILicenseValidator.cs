using Valdarex.Licensing.Models;

namespace Valdarex.Licensing.Abstractions;

public interface ILicenseValidator
{
    /// <summary>
    /// Valida el token y, si se pasa un fingerprint, también que el dispositivo corresponda.
    /// Con expectedOrganizationId, la licencia además debe ser de esa organización.
    /// </summary>
    LicenseValidationResult Validate(string licenseText, FingerprintResult? currentFingerprint, Guid? expectedOrganizationId = null);
}

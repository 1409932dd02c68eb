/*
 * Exposes the current license result and derives organization checks from its token. The
 * two-argument Activate forwards to the one-argument form by default.
 */
using Valdarex.Licensing.Models;

namespace Valdarex.Ui.Core.Services;

/// <summary>
/// The current license verdict for the running app, with a change hook.
/// </summary>
public interface ILicenseStateService
{
    LicenseValidationResult Current { get; }

    /// <summary>
    /// Verifies and activates a license token.
    /// </summary>
    LicenseValidationResult Activate(string licenseJson);

    /// <inheritdoc cref="Activate(string)"/>
    LicenseValidationResult Activate(string licenseJson, Guid organizationId) => Activate(licenseJson);

    /// <summary>
    /// The organization the current token was signed for, or null when there is no token or it
    /// names no organization.
    /// </summary>
    Guid? StoredOrganizationId => Current.Token?.OrganizationId is { } id && id != Guid.Empty ? id : null;

    /// <summary>
    /// Unlike StoredOrganizationId, this passes Guid.Empty through and ignores validity.
    /// </summary>
    Guid? OrganizationId => Current.Token?.OrganizationId;

    /// <summary>
    /// False when the license is invalid, even if the ids match, and false with no token, since
    /// null never equals a Guid.
    /// </summary>
    bool CoversOrganization(Guid organizationId) => Current.IsValid && Current.Token?.OrganizationId == organizationId;

    void Refresh() { }

    event Action? Changed;
}

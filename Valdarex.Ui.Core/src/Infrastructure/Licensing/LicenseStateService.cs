using System;
using Valdarex.Licensing;
using Valdarex.Licensing.Abstractions;
using Valdarex.Licensing.Models;
using Valdarex.Ui.Core.Services;

namespace Valdarex.Ui.Core.Infrastructure.Licensing;

/// <summary>
/// The local copy of the license token is part of the *instance's* state,
/// the same as its database — it lives in the instance's own profile,
/// filed by id, and is never shared with other instances on the same
/// machine.
/// </summary>
public class LicenseStateService : ILicenseStateService
{
    private readonly ILicenseValidator _validator;
    private readonly IMachineFingerprint _fingerprintService;
    private readonly LocalLicenseStore _licenseStore;
    private readonly Func<Guid?> _organization;
    private LicenseValidationResult? _current;

    public LicenseStateService(
        ILicenseValidator validator,
        IMachineFingerprint fingerprintService,
        LocalLicenseStore licenseStore,
        Func<Guid?>? organization = null)
    {
        _validator = validator;
        _fingerprintService = fingerprintService;
        _licenseStore = licenseStore;
        _organization = organization
            ?? (() => Instances.InstanceOrganization.Read(Instances.InstanceLocation.DatabasePath));
    }

    public LicenseValidationResult Current => _current ??= Revalidate(_licenseStore.Load(), _organization());
    public LicenseValidationResult Activate(string licenseJson) => Activate(licenseJson, _organization());

    /// <inheritdoc />
    public LicenseValidationResult Activate(string licenseJson, Guid organizationId) => Activate(licenseJson, (Guid?)organizationId);

    private LicenseValidationResult Activate(string licenseJson, Guid? organizationId)
    {
        var result = Revalidate(licenseJson, organizationId);
        if (result.IsValid)
        {
            _licenseStore.Save(licenseJson);
        }
        _current = result;
        Changed?.Invoke();
        return result;
    }

    /// <summary>
    /// Not simply Current's Token.OrganizationId: a wrong-machine or legacy
    /// no-machine license carries Token = null, which would otherwise leave
    /// the caller assuming a brand-new instance and about to overwrite a
    /// legitimate — just fingerprint-mismatched — org pointer with an
    /// unrelated newly generated id.
    /// </summary>
    public Guid? StoredOrganizationId
    {
        get
        {
            var json = _licenseStore.Load();
            if (string.IsNullOrWhiteSpace(json))
                return null;

            var result = _validator.Validate(json, _fingerprintService.Generate(), null);
            return result.IsValid ? result.Token!.OrganizationId : null;
        }
    }

    public Guid? OrganizationId => _organization();

    public bool CoversOrganization(Guid organizationId)
    {
        var json = _licenseStore.Load();
        return !string.IsNullOrWhiteSpace(json)
               && Revalidate(json, organizationId).IsValid;
    }

    public event Action? Changed;

    public void Refresh()
    {
        _current = null;
        Changed?.Invoke();
    }

    private LicenseValidationResult Revalidate(string? licenseJson, Guid? organizationId)
    {
        if (string.IsNullOrWhiteSpace(licenseJson))
            return LicenseValidationResult.Fail(LicenseStatus.NotActivated, "No license activated.");

        return _validator.Validate(licenseJson, _fingerprintService.Generate(), organizationId);
    }
}

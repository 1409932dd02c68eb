using System.Collections.Generic;
using Valdarex.Ui.Core.Services;
using Valdarex.Licensing.Abstractions;

namespace Valdarex.Ui.Core.Infrastructure.Licensing;

/// <summary>
/// Checks entitlements against the grants carried by the current license
/// token, decoded from the token on each call.
/// </summary>
public class LicenseBackedFeatureService(ILicenseStateService licenseState) : IFeatureService
{
    private Valdarex.Licensing.GrantSet Grants => Valdarex.Licensing.GrantSet.FromToken(licenseState.Current.Token);

    public bool IsEnabled(string featureKey) => Grants.IsEnabled(featureKey);
    public int? Limit(string limitKey) => Grants.Limit(limitKey);
    public IReadOnlyList<string> GetEnabledFeatures() => Grants.FeatureKeys;
}

/*
 * Answers feature and limit queries by building a grant set from a license token once, then
 * forwarding every query to it.
 */
using Valdarex.Licensing.Abstractions;
using Valdarex.Licensing.Models;

namespace Valdarex.Licensing;

public class FeatureService : IFeatureService
{
    private readonly GrantSet _grants;

    public FeatureService(LicenseToken token)
    {
        _grants = GrantSet.FromToken(token);
    }

    /// <summary>
    /// Builds a new instance from a default token on each access.
    /// </summary>
    public static FeatureService Empty => new(new LicenseToken());

    public bool IsEnabled(string featureKey) => _grants.IsEnabled(featureKey);
    public int? Limit(string limitKey) => _grants.Limit(limitKey);
    public IReadOnlyList<string> GetEnabledFeatures() => _grants.FeatureKeys;
}
